// Stand-in for the host game's RimWorld, RimWorld.Planet and Verse.Sound namespaces: skyfallers, incidents, pawns, factions, transporters, the world and sounds.
using System.Runtime.CompilerServices;
using RimWorld.Planet;
using Verse;

namespace RimWorld
{
    [AttributeUsage(AttributeTargets.Class)]
    public class DefOf : Attribute { }

    [DefOf] public static class ThingDefOf { public static ThingDef Steel, Filth_Dirt, Filth_Ash, Fire, DropPodIncoming, DropPodLeaving, ActiveDropPod; }
    [DefOf] public static class SoundDefOf { public static SoundDef Thunder_OffMap, Roof_Collapse; }
    [DefOf] public static class DamageDefOf { public static DamageDef Blunt, Smoke, Bomb; }
    [DefOf] public static class PawnKindDefOf { public static PawnKindDef SpaceRefugee; }
    [DefOf] public static class FactionDefOf { public static FactionDef Ancients; }

    public class FactionDef : Def { public bool permanentEnemy; }
    public class Faction { public FactionDef def; }

    // One faction for each FactionDef.
    public class FactionManager
    {
        public readonly List<Faction> AllFactions = DefDatabase.all.Values.OfType<FactionDef>().Select(d => new Faction { def = d }).ToList();
        public Faction FirstFactionOfDef(FactionDef facDef) => AllFactions.FirstOrDefault(f => f.def == facDef);

        public Faction RandomEnemyFaction()
        {
            var enemies = AllFactions.Where(f => f.def.permanentEnemy).ToList();
            return enemies.Count == 0 ? null : enemies[Rand.RangeInclusive(0, enemies.Count - 1)];
        }
    }

    public interface IIncidentTarget { }
    public class IncidentParms { public IIncidentTarget target; }

    public class IncidentDef : Def
    {
        public Type workerClass;
        IncidentWorker workerInt;
        public IncidentWorker Worker
        {
            get
            {
                if (workerInt == null) { workerInt = (IncidentWorker)Activator.CreateInstance(workerClass); workerInt.def = this; }
                return workerInt;
            }
        }
    }

    public class IncidentWorker
    {
        public IncidentDef def;
        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);
        protected virtual bool TryExecuteWorker(IncidentParms parms) => false;
    }

    public static class DropCellFinder
    {
        /// <summary>
        /// Always the map centre here, whereas the game searches for a suitable drop spot.
        /// </summary>
        public static IntVec3 TradeDropSpot(Map map) => map.Center;
    }

    public static class GenLocalDate
    {
        /// <summary>
        /// Uses only the map's own tick count and ignores the tile's longitude, which the game
        /// takes into account.
        /// </summary>
        public static float DayPercent(Map map) => map.ticks % 60000 / 60000f;
    }

    public static class FilthMaker
    {
        // A second filth of the same def in a cell thickens the first.
        public static bool TryMakeFilth(IntVec3 c, Map map, ThingDef filthDef, int count = 1)
        {
            var existing = c.GetThingList(map).FirstOrDefault(t => t.def == filthDef);
            // Thickens by raising stackCount without a cap, whereas the game's filth keeps a
            // thickness with a maximum.
            if (existing != null) existing.stackCount += count;
            else GenSpawn.Spawn(filthDef, c, map).stackCount = count;
            return true;
        }
    }

    public enum PawnGenerationContext { NonPlayer }

    public struct PawnGenerationRequest
    {
        public PawnKindDef KindDef;
        public Faction Faction;

        // Only the kind and the faction matter to the stand-in.
        public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer, int tile = -1,
            bool option4 = false, bool option5 = false, bool option6 = false, bool option7 = false, bool option8 = false, float option9 = 1f,
            bool option10 = false, bool option11 = false, bool option12 = false, bool option13 = false, bool option14 = false,
            bool option15 = false, bool option16 = false, bool option17 = false, bool option18 = false, float option19 = 0f, float option20 = 0f)
        {
            (KindDef, Faction) = (kind, faction);
        }
    }

    public static class PawnGenerator
    {
        public static Pawn GeneratePawn(PawnGenerationRequest request)
        {
            var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
            (pawn.kindDef, pawn.Faction) = (request.KindDef, request.Faction);
            return pawn;
        }
    }

    public static class HealthUtility
    {
        public static void DamageUntilDowned(Pawn p, bool allowBleedingWounds = true)
        {
            while (!p.Downed) p.TakeDamage(new DamageInfo(DamageDefOf.Blunt, 10f));
        }
    }

    public class SkyfallerProperties { public SoundDef floatingSound, anticipationSound; }

    // Counts ticksToImpact down and calls Impact at 0; a plain skyfaller drops what it holds there.
    public class Skyfaller : Thing, IThingHolder
    {
        public ThingOwner innerContainer;
        public float angle;
        public int ticksToImpact;

        public Skyfaller() { innerContainer = new ThingOwner<Thing>(this); }

        public ThingOwner GetDirectlyHeldThings() => innerContainer;
        public void GetChildHolders(List<IThingHolder> outChildren) => ThingOwnerUtility.AppendThingHoldersFromThings(outChildren, innerContainer);

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // A fixed 60 ticks here, whereas the game picks ticksToImpact from the def's skyfaller
            // range.
            if (!respawningAfterLoad) ticksToImpact = 60;
        }

        protected internal override void Tick()
        {
            if (--ticksToImpact <= 0) Impact();
        }

        protected virtual void Impact()
        {
            innerContainer.TryDropAll(Position, Map, ThingPlaceMode.Near);
            Destroy();
        }

        protected virtual void DrawDropSpotShadow() { }

        public override void ExposeData()
        {
            base.ExposeData();
            // Only ticksToImpact is saved, whereas the game's Skyfaller also saves its contents.
            Scribe_Values.Look(ref ticksToImpact, "ticksToImpact");
        }
    }

    public static class SkyfallerMaker
    {
        public static Skyfaller MakeSkyfaller(ThingDef skyfaller, Thing innerThing = null)
        {
            var thing = (Skyfaller)ThingMaker.MakeThing(skyfaller);
            if (innerThing != null) thing.innerContainer.TryAdd(innerThing);
            return thing;
        }
    }

    public class ActiveTransporterInfo { public ThingOwner innerContainer = new ThingOwner<Thing>(null); }

    // The pod opens as soon as it lands: its contents go to the nearest free cells.
    public class ActiveTransporter : Thing
    {
        public ActiveTransporterInfo Contents;

        public static ActiveTransporter Make(ActiveTransporterInfo info)
        {
            var pod = (ActiveTransporter)ThingMaker.MakeThing(ThingDefOf.ActiveDropPod);
            pod.Contents = info;
            return pod;
        }

        public override void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            base.SpawnSetup(map, respawningAfterLoad);
            // Drops its contents at once on spawn, whereas the game's pod waits an opening delay
            // first.
            Contents.innerContainer.TryDropAll(Position, map, ThingPlaceMode.Near);
            Destroy();
        }
    }

    // Once it has left, the arrival action brings its transporter down at the destination.
    public class DropPodLeaving : Skyfaller
    {
        public PlanetTile destinationTile;
        public TransportersArrivalAction arrivalAction;

        protected override void Impact()
        {
            arrivalAction.Arrived(((ActiveTransporter)innerContainer[0]).Contents, destinationTile);
            Destroy();
        }
    }

    public class CompLaunchable
    {
        public Thing parent;
        public ThingOwner innerContainer = new ThingOwner<Thing>(null);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TryLaunch(PlanetTile destinationTile, TransportersArrivalAction arrivalAction)
        {
            var info = new ActiveTransporterInfo();
            innerContainer.TryTransferAllToContainer(info.innerContainer);
            var leaving = (DropPodLeaving)SkyfallerMaker.MakeSkyfaller(ThingDefOf.DropPodLeaving, ActiveTransporter.Make(info));
            (leaving.destinationTile, leaving.arrivalAction) = (destinationTile, arrivalAction);
            GenSpawn.Spawn(leaving, parent.Position, parent.Map);
            parent.Destroy();
        }
    }

    public static class DropPodUtility
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void MakeDropPodAt(IntVec3 c, Map map, ActiveTransporterInfo info, Faction faction = null)
            => GenSpawn.Spawn(SkyfallerMaker.MakeSkyfaller(ThingDefOf.DropPodIncoming, ActiveTransporter.Make(info)), c, map);
    }
}

namespace RimWorld.Planet
{
    public record struct PlanetTile(int tileId)
    {
        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static implicit operator PlanetTile(int tileId) => new(tileId);
    }

    // A flat layout of 100 tiles a row, one unit apart.
    public class WorldGrid
    {
        public UnityEngine.Vector3 GetTileCenter(PlanetTile tile) => new(tile.tileId % 100, 0f, tile.tileId / 100);
    }

    public class WorldPawns
    {
        public readonly List<Pawn> AllPawns = new();
        public void RemovePawn(Pawn p) => AllPawns.Remove(p);
    }

    public static class WorldPawnsUtility
    {
        public static bool IsWorldPawn(this Pawn p) => Find.WorldPawns.AllPawns.Contains(p);
    }

    // Lands at a cell of the map on the destination tile.
    public class TransportersArrivalAction(IntVec3 cell)
    {
        public void Arrived(ActiveTransporterInfo info, PlanetTile tile) => DropPodUtility.MakeDropPodAt(cell, Find.Maps.First(m => m.Tile == tile), info);
    }
}

namespace Verse.Sound
{
    public enum MaintenanceType { None, PerTick }

    public record struct SoundInfo(TargetInfo Target, MaintenanceType Maintenance)
    {
        public static SoundInfo InMap(TargetInfo target, MaintenanceType maint = MaintenanceType.None) => new(target, maint);
    }

    public class Sustainer
    {
        public SoundDef def;
        public bool Ended;
        public int maintained;
        public void Maintain() => maintained++;
        public void End() { Ended = true; HostLog.Add($"sound {def} ended"); }
    }

    public static class SoundStarter
    {
        public static void PlayOneShot(this SoundDef soundDef, TargetInfo target) => HostLog.Add($"sound {soundDef} at {target.Cell}");

        public static Sustainer TrySpawnSustainer(this SoundDef soundDef, SoundInfo info)
        {
            HostLog.Add($"sound {soundDef} sustained at {info.Target.Cell}");
            return new Sustainer { def = soundDef };
        }
    }
}
