/*
 * Runs a crash incident on a map target. It reads the optional IncidentShuttleConfig and builds a
 * cargo list of downed refugee pawns plus one steel stack. It then loads that list into a
 * Skyfaller_SpawningShuttle and spawns it at the map's trade drop spot. From there the shuttle's
 * own code handles the descent, the slide and the release of the cargo.
 */
using RimWorld;
using System.Collections.Generic;
using Verse;

namespace PhyDrop
{
    public class IncidentWorker_CrashShuttle : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target as Map;
            if (map == null) return false;

            IncidentShuttleConfig config = def.GetModExtension<IncidentShuttleConfig>();
            
            // The cast at shuttle creation requires this def's thing class to be
            // Skyfaller_SpawningShuttle.
            ThingDef skyfaller = config?.skyfallerToSpawn ?? 
                                 DefDatabase<ThingDef>.GetNamed("My_Incoming_Shuttle");

            IntRange steelCount = config?.steelCount ?? new IntRange(30, 60);
            int pawnCount = config?.pawnCount ?? 1;

            // This is the landing cell only; the craft then slides away from it before releasing
            // the cargo.
            IntVec3 spawnCell = DropCellFinder.TradeDropSpot(map);
            List<Thing> cargo = GenerateLoot(steelCount, pawnCount);
            
            Skyfaller_SpawningShuttle shuttle = (Skyfaller_SpawningShuttle)SkyfallerMaker.MakeSkyfaller(skyfaller);
            shuttle.AddCargo(cargo);

            GenSpawn.Spawn(shuttle, spawnCell, map);

            return true;
        }

        private List<Thing> GenerateLoot(IntRange steelCount, int pawnCount)
        {
            List<Thing> list = new List<Thing>();
            
            // A pawnCount of 0 leaves only the steel in the cargo.
            for (int i = 0; i < pawnCount; i++)
            {
                PawnKindDef kind = PawnKindDefOf.SpaceRefugee;
                Faction faction = Find.FactionManager.FirstFactionOfDef(FactionDefOf.Ancients) ??
                                  Find.FactionManager.RandomEnemyFaction();

                // The arguments are positional, so check the PawnGenerationRequest constructor's
                // parameter order before changing any of them.
                PawnGenerationRequest request = new PawnGenerationRequest(
                    kind,
                    faction,
                    PawnGenerationContext.NonPlayer,
                    -1,
                    true,
                    false,
                    false,
                    false,
                    true,
                    1f,
                    false,
                    true,
                    true,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    0f,
                    0f
                );

                Pawn pawn = PawnGenerator.GeneratePawn(request);
                // Each pawn is downed before loading, so it arrives wounded when the cargo is
                // dropped.
                HealthUtility.DamageUntilDowned(pawn, false);
                list.Add(pawn);
            }

            Thing steelStack = ThingMaker.MakeThing(ThingDefOf.Steel);
            // With the default range, this is a single stack of 30 to 60 steel.
            steelStack.stackCount = steelCount.RandomInRange;
            list.Add(steelStack);
            
            return list;
        }
    }
}
