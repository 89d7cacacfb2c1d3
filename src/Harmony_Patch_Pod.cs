/*
 * Applies every Harmony patch in the assembly at startup and links a transporter launch to its
 * later arrival, so the arriving pod approaches at a matching angle. After
 * CompLaunchable.TryLaunch, a postfix scans the launcher's map for skyfallers not yet seen. For each
 * ActiveTransporterInfo they hold, it records the launch cell and tile. When
 * DropPodUtility.MakeDropPodAt later runs for that info, a prefix consumes the record and empties
 * the info's container. It then spawns a PhyDrop_PlayerPod shuttle carrying those things in place
 * of the vanilla pod, aimed along the route.
 */
using System.Collections.Generic;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using System;

namespace PhyDrop
{
    [StaticConstructorOnStartup]
    internal static class Harmony_Patch_Pod
    {
        static Harmony_Patch_Pod()
        {
            new Harmony("modauthor.PhyDrop").PatchAll();
        }
        
        /// <summary>
        /// Keyed by the ActiveTransporterInfo instance. Entries are removed when an arrival
        /// consumes them, and the whole dictionary is wiped once it holds more than 50.
        /// </summary>
        private static Dictionary<ActiveTransporterInfo, LaunchData> launchCache 
            = new Dictionary<ActiveTransporterInfo, LaunchData>();

        /// <summary>
        /// IDs of skyfallers already scanned, so a later launch does not record them again.
        /// </summary>
        private static HashSet<int> seenSkyfallerIds = new HashSet<int>();

        private const int MaxCacheSize = 50;

        [HarmonyPatch(typeof(CompLaunchable), nameof(CompLaunchable.TryLaunch),
            new Type[] { typeof(PlanetTile), typeof(TransportersArrivalAction) })]
        private static class Patch_TryLaunch
        {
            // The launch destroys the launcher, so its map is taken before it runs.
            private static void Prefix(CompLaunchable __instance, out Map __state) => __state = __instance.parent.Map;

            private static void Postfix(CompLaunchable __instance, Map __state)
            {
                Map map = __state;
                if (map == null) return;

                var allThings = map.listerThings.AllThings;
                for (int i = 0; i < allThings.Count; i++)
                {
                    if (!(allThings[i] is Skyfaller skyfaller) || skyfaller.innerContainer == null)
                        continue;

                    if (seenSkyfallerIds.Contains(allThings[i].thingIDNumber))
                        continue; 

                    seenSkyfallerIds.Add(allThings[i].thingIDNumber);

                    var innerContainer = skyfaller.innerContainer;
                    for (int j = 0; j < innerContainer.Count; j++)
                    {
                        if (innerContainer[j] is ActiveTransporter transporter && transporter.Contents != null)
                        {
                            // A second record for the same Contents object overwrites the first.
                            launchCache[transporter.Contents] = new LaunchData
                            {
                                mapPos = skyfaller.Position.ToVector3Shifted(),
                                originTile = (int)map.Tile
                            };

                            if (launchCache.Count > MaxCacheSize)
                                launchCache.Clear();
                        }
                    }
                }
            }
        }
        
        [HarmonyPatch(typeof(DropPodUtility), nameof(DropPodUtility.MakeDropPodAt),
            new Type[] { typeof(IntVec3), typeof(Map), typeof(ActiveTransporterInfo), typeof(Faction) })]
        private static class Patch_MakeDropPodAt
        {
            // Returning false skips the vanilla MakeDropPodAt; returning true lets it run.
            private static bool Prefix(IntVec3 c, Map map, ActiveTransporterInfo info, Faction faction = null)
            {
                if (info == null || info.innerContainer == null || map == null)
                    return true;

                // The record is removed as soon as it is found, so each launch shapes at most one
                // arrival.
                bool hasLaunchData = launchCache.TryGetValue(info, out LaunchData launchData);
                if (hasLaunchData)
                {
                    launchCache.Remove(info);
                }

                List<Thing> loot = new List<Thing>();
                // Removal runs from the end so the indexes still to be visited stay valid. World
                // pawns are taken off the world list so they can be spawned on the map.
                for (int i = info.innerContainer.Count - 1; i >= 0; i--)
                {
                    Thing item = info.innerContainer[i];
                    info.innerContainer.Remove(item);
                    if (item is Pawn p && p.IsWorldPawn())
                    {
                        Find.WorldPawns.RemovePawn(p);
                    }
                    loot.Add(item);
                }

                ThingDef skyfallerDef = DefDatabase<ThingDef>.GetNamedSilentFail("PhyDrop_PlayerPod");
                if (skyfallerDef == null) return true;

                Skyfaller_SpawningShuttle shuttle = (Skyfaller_SpawningShuttle)SkyfallerMaker.MakeSkyfaller(skyfallerDef);


                // Without a record, forcedAngle stays null and the shuttle picks a random angle.
                // On the launch map, the heading runs from the launch cell to the landing cell.
                // Across tiles, it runs between the two world tile centres, keeping only their x
                // and z components. The stored angle is the heading plus 180.
                if (hasLaunchData)
                {
                    Vector3 destMapPos = c.ToVector3Shifted();

                    if (launchData.originTile == (int)map.Tile)
                    {
                        Vector3 dirVec = (destMapPos - launchData.mapPos).normalized;
                        // After normalizing, the magnitude is about 1, or 0 when both points
                        // coincide. In the zero case the angle is left unset.
                        if (dirVec.magnitude > 0.001f)
                        {
                            float visualAngle = dirVec.AngleFlat();
                            shuttle.forcedAngle = visualAngle + 180f; 
                        }
                    }
                    else
                    {
                        Vector3 originWorldPos = Find.WorldGrid.GetTileCenter((PlanetTile)launchData.originTile);
                        Vector3 destWorldPos = Find.WorldGrid.GetTileCenter(map.Tile);
                        Vector3 dirVec = (destWorldPos - originWorldPos).normalized;

                        if (dirVec.magnitude > 0.001f)
                        {
                            float visualAngle = new Vector3(dirVec.x, 0f, dirVec.z).AngleFlat();
                            shuttle.forcedAngle = visualAngle + 180f;
                        }
                    }
                }

                shuttle.AddCargo(loot);
                GenSpawn.Spawn(shuttle, c, map);

                return false;
            }
        }
    }
}
