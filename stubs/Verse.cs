// Stand-in for the host game's Verse namespace: defs, things, the map with its grid and ticks, spawning, containers and effects.
using RimWorld;
using RimWorld.Planet;
using UnityEngine;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class Def
    {
        public string defName;
        public List<DefModExtension> modExtensions;
        public T GetModExtension<T>() where T : DefModExtension => modExtensions?.OfType<T>().FirstOrDefault();
        public override string ToString() => defName;
    }

    public class DefModExtension { }
    public class SoundDef : Def { }
    public class DamageDef : Def { public int defaultDamage; }
    public class PawnKindDef : Def { public ThingDef race; }
    public enum ThingCategory { None, Pawn, Item, Building, Filth, Projectile, Ethereal }

    public class GraphicData
    {
        public string texPath;
        public Vector2 drawSize = new(1f, 1f);
    }

    public class Graphic
    {
        public Material MatSingle;
        public Vector2 drawSize;
    }

    public class ThingDef : Def
    {
        public Type thingClass = typeof(Thing);
        public ThingCategory category;
        public int maxHitPoints = 100;
        public GraphicData graphicData;
        public SkyfallerProperties skyfaller;
        Graphic graphicInt;
        public Graphic graphic => graphicData == null ? null
            : graphicInt ??= new Graphic { MatSingle = MaterialPool.MatFrom(graphicData.texPath, ShaderDatabase.Transparent), drawSize = graphicData.drawSize };
    }

    public static class DefDatabase
    {
        internal static readonly Dictionary<(Type, string), Def> all = new();
    }

    public static class DefDatabase<T> where T : Def
    {
        public static T GetNamedSilentFail(string defName) => DefDatabase.all.GetValueOrDefault((typeof(T), defName)) as T;
        /// <summary>
        /// Throws for an unknown name in this stub, unlike the game, which logs an error and
        /// returns null.
        /// </summary>
        public static T GetNamed(string defName) => GetNamedSilentFail(defName) ?? throw new KeyNotFoundException($"no {typeof(T).Name} named {defName}");
    }

    public record struct IntRange(int min, int max)
    {
        public int RandomInRange => Rand.RangeInclusive(min, max);
        public override string ToString() => $"{min}~{max}";
    }

    public record struct IntVec3(int x, int y, int z)
    {
        public Vector3 ToVector3() => new(x, y, z);
        public Vector3 ToVector3Shifted() => new(x + 0.5f, y, z + 0.5f);
        public Vector3 ToVector3ShiftedWithAltitude(AltitudeLayer layer) => new(x + 0.5f, Altitudes.AltitudeFor(layer), z + 0.5f);
        public bool InBounds(Map map) => x >= 0 && z >= 0 && x < map.Size.x && z < map.Size.z;
        public List<Thing> GetThingList(Map map) => map.ThingsListAt(this);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public static class Vector3Utility
    {
        const float Deg = MathF.PI / 180f;
        // Headings turn clockwise from +z: 90 points to +x, and headings strictly between 180 and 360 point toward -x.
        public static float AngleFlat(this Vector3 v) => GenMath.PositiveMod(MathF.Atan2(v.x, v.z) / Deg, 360f);
        // FromAngleFlat(a) has the heading a + 90, so it points toward -x for a between 90 and 270.
        public static Vector3 FromAngleFlat(this float angle) => new(MathF.Cos(angle * Deg), 0f, -MathF.Sin(angle * Deg));
        public static IntVec3 ToIntVec3(this Vector3 v) => new((int)MathF.Floor(v.x), 0, (int)MathF.Floor(v.z));
    }

    public static class GenMath
    {
        public static float PositiveMod(float x, float m) => (x % m + m) % m;
    }

    public enum AltitudeLayer { MetaOverlays = 30 }

    public static class Altitudes
    {
        public static float AltitudeFor(AltitudeLayer layer) => (int)layer * 0.5f;
    }

    public static class Rand
    {
        static Random random = new();
        public static int Seed { set => random = new Random(value); }
        public static float Value => (float)random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int RangeInclusive(int min, int max) => random.Next(min, max + 1);
        public static bool Chance(float chance) => Value < chance;
    }

    public static class GenRadial
    {
        // Nearest cells first.
        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius, bool useCenter)
        {
            int r = (int)MathF.Ceiling(radius);
            return from dx in Enumerable.Range(-r, 2 * r + 1)
                   from dz in Enumerable.Range(-r, 2 * r + 1)
                   let d = dx * dx + dz * dz
                   where d <= radius * radius && (useCenter || d > 0)
                   orderby d
                   select new IntVec3(center.x + dx, 0, center.z + dz);
        }
    }

    public record struct DamageInfo(DamageDef Def, float Amount, float ArmorPenetration = 0f, float Angle = -1f, Thing Instigator = null);
    public record struct LocalTargetInfo(IntVec3 Cell) { public Vector3 CenterVector3 => Cell.ToVector3Shifted(); }
    public record struct TargetInfo(IntVec3 Cell, Map Map) { public TargetInfo(Thing thing) : this(thing.Position, thing.Map) { } }

    public class Thing : IExposable
    {
        public ThingDef def;
        public int thingIDNumber = -1, stackCount = 1, HitPoints;
        IntVec3 positionInt;
        Map mapInt;
        bool destroyed;

        public Map Map => mapInt;
        public bool Spawned => mapInt != null;
        public bool Destroyed => destroyed;
        public IntVec3 Position
        {
            get => positionInt;
            set { mapInt?.ThingsListAt(positionInt).Remove(this); positionInt = value; mapInt?.ThingsListAt(value).Add(this); }
        }
        public virtual Vector3 DrawPos => positionInt.ToVector3Shifted();

        public virtual void SpawnSetup(Map map, bool respawningAfterLoad)
        {
            mapInt = map;
            map.ThingsListAt(positionInt).Add(this);
            map.listerThings.AllThings.Add(this);
        }

        public virtual void Destroy()
        {
            // A repeated call returns quietly here, whereas the game logs an error for destroying
            // an already destroyed thing.
            if (destroyed) return;
            if (Spawned)
            {
                mapInt.ThingsListAt(positionInt).Remove(this);
                mapInt.listerThings.AllThings.Remove(this);
                mapInt = null;
            }
            destroyed = true;
        }

        public void TakeDamage(DamageInfo dinfo)
        {
            // Subtracts the amount straight from hit points and destroys at zero, skipping the
            // armor and damage workers the game applies; a pawn here loses hit points instead of
            // getting injuries.
            HitPoints -= (int)dinfo.Amount;
            if (HitPoints <= 0) Destroy();
        }

        protected internal virtual void Tick() { }
        protected internal virtual void DrawAt(Vector3 drawLoc, bool flip = false) { }

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref thingIDNumber, "id");
            Scribe_Values.Look(ref positionInt, "pos");
            Scribe_Values.Look(ref stackCount, "stackCount");
            Scribe_Values.Look(ref HitPoints, "health");
        }
    }

    public class Pawn : Thing
    {
        public PawnKindDef kindDef;
        public Faction Faction;
        /// <summary>
        /// Read here from hit points at or below half the def's maximum; the game takes it from the
        /// pawn's health state.
        /// </summary>
        public bool Downed => HitPoints <= def.maxHitPoints / 2;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Defs.Look(ref kindDef, "kindDef");
            FactionDef factionDef = Faction?.def;
            Scribe_Defs.Look(ref factionDef, "faction");
            if (Scribe.mode == LoadSaveMode.LoadingVars) Faction = Find.FactionManager.FirstFactionOfDef(factionDef);
        }
    }

    public enum ProjectileHitFlags { None = 0, All = -1 }

    public class Projectile : Thing
    {
        protected Thing launcher;
        public Vector3 origin;
        public LocalTargetInfo usedTarget, intendedTarget;
        protected int ticksToImpact;

        public virtual void Launch(Thing launcher, Vector3 origin, LocalTargetInfo usedTarget, LocalTargetInfo intendedTarget, ProjectileHitFlags hitFlags, bool preventFriendlyFire = false, Thing equipment = null, ThingDef targetCoverDef = null)
        {
            this.launcher = launcher;
            this.origin = origin;
            this.usedTarget = usedTarget;
            this.intendedTarget = intendedTarget;
        }

        protected virtual void Impact(Thing hitThing, bool blockedByShield = false) { }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_References.Look(ref launcher, "launcher");
            Scribe_Values.Look(ref origin, "origin");
            IntVec3 used = usedTarget.Cell, intended = intendedTarget.Cell;
            Scribe_Values.Look(ref used, "usedTarget");
            Scribe_Values.Look(ref intended, "intendedTarget");
            Scribe_Values.Look(ref ticksToImpact, "ticksToImpact");
            if (Scribe.mode == LoadSaveMode.LoadingVars) (usedTarget, intendedTarget) = (new(used), new(intended));
        }
    }

    public static class ThingMaker
    {
        internal static int nextId;

        public static Thing MakeThing(ThingDef def)
        {
            var thing = (Thing)Activator.CreateInstance(def.thingClass);
            thing.def = def;
            thing.thingIDNumber = ++nextId;
            thing.HitPoints = def.maxHitPoints;
            return thing;
        }
    }

    public static class Gen
    {
        // True every interval ticks of the thing's map, offset by its ID so things do not all fire on the same tick.
        public static bool IsHashIntervalTick(this Thing t, int interval) => (t.Map.ticks + t.thingIDNumber) % interval == 0;
    }

    public static class GenSpawn
    {
        public static Thing Spawn(ThingDef def, IntVec3 loc, Map map) => Spawn(ThingMaker.MakeThing(def), loc, map);

        public static Thing Spawn(Thing thing, IntVec3 loc, Map map, bool respawningAfterLoad = false)
        {
            thing.Position = loc;
            thing.SpawnSetup(map, respawningAfterLoad);
            return thing;
        }
    }

    public class ListerThings { public readonly List<Thing> AllThings = new(); }

    public class Map : IIncidentTarget
    {
        public readonly IntVec3 Size;
        public readonly PlanetTile Tile;
        public int ticks;
        public readonly ListerThings listerThings = new();
        readonly List<Thing>[] grid;

        public Map(IntVec3 size, PlanetTile tile)
        {
            (Size, Tile) = (size, tile);
            grid = Enumerable.Range(0, size.x * size.z).Select(_ => new List<Thing>()).ToArray();
        }

        public IntVec3 Center => new(Size.x / 2, 0, Size.z / 2);
        public List<Thing> ThingsListAt(IntVec3 c) => grid[c.z * Size.x + c.x];

        public void Tick()
        {
            ticks++;
            // Every spawned thing is ticked on every tick here, while the game ticks a thing only
            // as its def's ticker type schedules.
            foreach (var thing in listerThings.AllThings.ToList()) if (thing.Map == this) thing.Tick();
        }

        public void Draw()
        {
            foreach (var thing in listerThings.AllThings.ToList()) thing.DrawAt(thing.DrawPos);
        }
    }

    public static class TickManager
    {
        public static void DoSingleTick()
        {
            foreach (var map in Find.Maps.ToList()) map.Tick();
        }
    }

    public interface IThingHolder
    {
        ThingOwner GetDirectlyHeldThings();
        void GetChildHolders(List<IThingHolder> outChildren);
    }

    public enum ThingPlaceMode { Near }

    public abstract class ThingOwner : IExposable
    {
        public IThingHolder owner;
        readonly List<Thing> things = new();

        public int Count => things.Count;
        public Thing this[int index] => things[index];
        public bool Remove(Thing item) => things.Remove(item);

        public bool TryAdd(Thing item, bool canMergeWithExistingStacks = true)
        {
            // Always succeeds and never merges stacks in this stub, unlike the game, where TryAdd
            // can merge into an existing stack or return false.
            things.Add(item);
            return true;
        }

        public void TryTransferAllToContainer(ThingOwner other, bool canMergeWithExistingStacks = true)
        {
            foreach (var thing in things.ToList()) { Remove(thing); other.TryAdd(thing); }
        }

        // Near: each thing goes to the nearest in-bounds cell that holds no pawn, item or building.
        public void TryDropAll(IntVec3 dropLoc, Map map, ThingPlaceMode mode)
        {
            foreach (var thing in things.ToList())
            {
                Remove(thing);
                var cell = GenRadial.RadialCellsAround(dropLoc, 12f, true).FirstOrDefault(c => c.InBounds(map)
                    && !c.GetThingList(map).Any(t => t.def.category is ThingCategory.Pawn or ThingCategory.Item or ThingCategory.Building), dropLoc);
                GenSpawn.Spawn(thing, cell, map);
            }
        }

        public void ExposeData()
        {
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.node.Add(things.Select(Scribe.SaveThing));
            else if (Scribe.mode == LoadSaveMode.LoadingVars) things.AddRange(Scribe.node.Elements("li").Select(Scribe.LoadThing).ToList());
            else Scribe.node.Elements("li").Zip(things).ToList().ForEach(p => Scribe.Enter(p.First, p.Second));
        }
    }

    public class ThingOwner<T> : ThingOwner where T : Thing
    {
        public ThingOwner(IThingHolder owner) { this.owner = owner; }
    }

    public static class ThingOwnerUtility
    {
        public static void AppendThingHoldersFromThings(List<IThingHolder> outThingsHolders, ThingOwner container)
        {
            for (int i = 0; i < container.Count; i++) if (container[i] is IThingHolder holder) outThingsHolders.Add(holder);
        }
    }

    public static class Find
    {
        public static Map CurrentMap;
        public static List<Map> Maps;
        public static WorldPawns WorldPawns;
        public static FactionManager FactionManager;
        public static readonly WorldGrid WorldGrid = new();
        public static readonly CameraDriver CameraDriver = new();

        public static void NewGame()
        {
            (CurrentMap, Maps, WorldPawns, FactionManager) = (null, new(), new(), new());
        }
    }

    // What the effect, sound and camera stand-ins were asked to do, in order.
    public static class HostLog
    {
        public static readonly List<string> Lines = new();
        internal static void Add(FormattableString line) => Lines.Add(FormattableString.Invariant(line));
    }

    public class CameraDriver { public readonly CameraShaker shaker = new(); }
    public class CameraShaker { public void DoShake(float mag) => HostLog.Add($"shake {mag}"); }

    public static class FleckMaker
    {
        public static void ThrowDustPuff(Vector3 loc, Map map, float scale) => HostLog.Add($"fleck DustPuff {loc} x{scale}");
        public static void ThrowDustPuffThick(Vector3 loc, Map map, float scale, Color color) => HostLog.Add($"fleck DustPuffThick {loc} x{scale} {color}");
        public static void ThrowMicroSparks(Vector3 loc, Map map) => HostLog.Add($"fleck MicroSparks {loc}");
        public static void ThrowSmoke(Vector3 loc, Map map, float size) => HostLog.Add($"fleck Smoke {loc} x{size}");
    }

    public static class GenExplosion
    {
        // Damages the pawns, buildings and items within radius, and starts a fire in each cell with chanceToStartFire.
        public static void DoExplosion(IntVec3 center, Map map, float radius, DamageDef damType, Thing instigator, int damAmount = -1, float armorPenetration = -1f,
            SoundDef explosionSound = null, ThingDef weapon = null, ThingDef projectile = null, Thing intendedTarget = null,
            ThingDef postExplosionSpawnThingDef = null, float postExplosionSpawnChance = 0f, int postExplosionSpawnThingCount = 1,
            object option15 = null, object option16 = null, int option17 = 255, bool option18 = false,
            ThingDef preExplosionSpawnThingDef = null, float preExplosionSpawnChance = 0f, int preExplosionSpawnThingCount = 1,
            float chanceToStartFire = 0f, bool damageFalloff = false)
        {
            // Damage lands all at once and the spawn, falloff and unnamed options are ignored,
            // unlike the game, which spawns an explosion that spreads outward over several ticks.
            if (damAmount < 0) damAmount = damType.defaultDamage;
            HostLog.Add($"explosion {damType} at {center} radius {radius} damage {damAmount}");
            foreach (var cell in GenRadial.RadialCellsAround(center, radius, true).Where(c => c.InBounds(map)).ToList())
            {
                foreach (var thing in cell.GetThingList(map).ToList())
                    if (damAmount > 0 && thing.def.category is ThingCategory.Pawn or ThingCategory.Building or ThingCategory.Item)
                        thing.TakeDamage(new DamageInfo(damType, damAmount, armorPenetration, -1f, instigator));
                if (Rand.Chance(chanceToStartFire)) GenSpawn.Spawn(ThingDefOf.Fire, cell, map);
            }
        }
    }

    public static class MeshPool
    {
        public static readonly Mesh plane10 = new() { name = "plane10" }, plane10Flip = new() { name = "plane10Flip" };
    }

    public static class ShaderDatabase
    {
        public static readonly Shader Transparent = new() { name = "Transparent" };
    }

    public static class MaterialPool
    {
        static readonly Dictionary<(string, Shader), Material> pool = new();

        // The texture is the first Textures/<texPath>.png found in the loaded mod or the host's core folder.
        public static Material MatFrom(string texPath, Shader shader) => pool.TryGetValue((texPath, shader), out var mat) ? mat
            : pool[(texPath, shader)] = new Material { texPath = texPath, shader = shader,
                file = ModLoader.contentRoots.Select(r => Path.Combine(r, "Textures", texPath + ".png")).FirstOrDefault(File.Exists) };
    }
}
