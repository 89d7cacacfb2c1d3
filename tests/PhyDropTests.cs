/*
 * Exercises the shuttle mod through the host's classes: HostTest loads the mod once and then gives
 * every test a fresh game, seed 1 and an empty effect log, and its helpers make maps, launch
 * slides and tick until things settle. The test classes check that the defs and both Harmony
 * patches are in place, that the crash incident lands a shuttle whose slide drops its cargo, that
 * a player launch arrives as an aimed shuttle, that a save and load midway changes no end
 * position, and what each frame draws. Parallel runs are turned off because all of this goes
 * through static state: Find, HostLog, Graphics.calls, Rand and the defs.
 */
using System.Reflection;
using HarmonyLib;
using PhyDrop;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Loads the mod once as the host does, then starts a new game for each test.
public abstract class HostTest
{
    /// <summary>
    /// Loaded once for the whole run and shared by every test, so anything a test changes in the
    /// defs stays changed for the tests after it.
    /// </summary>
    static readonly ModMetaData Mod = Load();

    static ModMetaData Load()
    {
        // Climbs from the build folder to the first folder holding About/About.xml; if no folder
        // holds it, dir becomes null and the next check throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
        // Passes that root folder and the already loaded assembly that holds ShuttleModExtension.
        return ModLoader.Load(dir.FullName, typeof(ShuttleModExtension).Assembly);
    }

    protected HostTest()
    {
        // Reading Mod makes sure the one-time load has run before the game state below is reset,
        // since without a static constructor the runtime may put off the field initializer.
        _ = Mod;
        Find.NewGame();
        // A fixed seed makes random ranges, such as the steel count, repeat from run to run.
        Rand.Seed = 1;
        // Cleared so log checks only see what this test caused; Graphics.calls is not reset here,
        // so the draw test clears it itself.
        HostLog.Lines.Clear();
    }

    protected static Map NewMap(int tile = 0)
    {
        var map = new Map(new IntVec3(60, 1, 60), tile);
        Find.Maps.Add(map);
        // Only the first map made becomes current; later ones leave it as it is.
        Find.CurrentMap ??= map;
        return map;
    }

    protected static List<Thing> Things(Map map) => map.listerThings.AllThings;
    /// <summary>
    /// GetField on the runtime type does not find private fields declared in a base class; a name
    /// it does not find gives null, and GetValue then throws.
    /// </summary>
    protected static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(o);

    // Ticks all maps until nothing falls or slides, or until the condition holds.
    protected static void Run(Func<bool> until = null)
    {
        // The checks come before each tick, so a condition that is already true runs no tick; with
        // until null, only the falling and sliding check and the cap of 5000 ticks stop the loop.
        for (int i = 0; i < 5000 && until?.Invoke() != true && Find.Maps.Any(m => Things(m).Any(t => t is Skyfaller or Projectile)); i++)
            TickManager.DoSingleTick();
    }

    protected static Projectile_SlidingShuttle Slide(Map map, IntVec3 from, IntVec3 toward, params Thing[] cargo)
    {
        // Cargo goes in before Launch, with no launcher; the origin is the cell's corner, (10, 0,
        // 10) for cell (10, 0, 10), not its centre.
        var p = (Projectile_SlidingShuttle)GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("My_Sliding_Shuttle_Projectile"), from, map);
        foreach (var t in cargo) p.innerContainer.TryAdd(t);
        p.Launch(null, from.ToVector3(), new LocalTargetInfo(toward), new LocalTargetInfo(toward), ProjectileHitFlags.All);
        return p;
    }

    protected static Thing Steel(int count)
    {
        var steel = ThingMaker.MakeThing(ThingDefOf.Steel);
        steel.stackCount = count;
        return steel;
    }
}

public class LoadTests : HostTest
{
    [Fact]
    public void ModLoadsWithItsDefsAndBothPatches()
    {
        // Single throws unless there is exactly one postfix, and that postfix's owner must be the
        // mod's Harmony ID.
        Assert.Equal("modauthor.PhyDrop", Harmony.GetPatchInfo(AccessTools.Method(typeof(CompLaunchable), "TryLaunch")).Postfixes.Single().owner);
        Assert.Single(Harmony.GetPatchInfo(AccessTools.Method(typeof(DropPodUtility), "MakeDropPodAt")).Prefixes);
        foreach (var name in new[] { "My_Incoming_Shuttle", "PhyDrop_PlayerPod" })
        {
            // Both the incident shuttle and the player pod must use the shuttle skyfaller class,
            // and their extension must name a sliding projectile def.
            var def = DefDatabase<ThingDef>.GetNamed(name);
            Assert.Equal(typeof(Skyfaller_SpawningShuttle), def.thingClass);
            Assert.Equal(typeof(Projectile_SlidingShuttle), def.GetModExtension<ShuttleModExtension>().projectileToSpawn.thingClass);
        }
        var incident = DefDatabase<IncidentDef>.GetNamed("PhyDrop_CrashShuttle");
        Assert.IsType<IncidentWorker_CrashShuttle>(incident.Worker);
        Assert.Equal(new IntRange(30, 60), incident.GetModExtension<IncidentShuttleConfig>().steelCount);
    }
}

public class IncidentTests : HostTest
{
    /// <summary>
    /// A target that is not a Map; the worker is expected to refuse it and return false.
    /// </summary>
    class NotAMap : IIncidentTarget { }

    [Fact]
    public void IncidentLandsSlidesAndDropsDownedRefugeeAndSteel()
    {
        var map = NewMap();
        var incident = DefDatabase<IncidentDef>.GetNamed("PhyDrop_CrashShuttle");
        Assert.True(incident.Worker.TryExecute(new IncidentParms { target = map }));
        var shuttle = (Skyfaller_SpawningShuttle)Things(map).Single(t => t is Skyfaller);
        // On the 60 by 60 map that is (30, 0, 30).
        Assert.Equal(map.Center, shuttle.Position);
        Run();
        var pawn = Things(map).OfType<Pawn>().Single();
        Assert.True(pawn.Downed);
        Assert.Equal("Ancients", pawn.Faction.def.defName);
        Assert.InRange(Things(map).Single(t => t.def == ThingDefOf.Steel).stackCount, 30, 60);
        Assert.Contains(Things(map), t => t.def == ThingDefOf.Filth_Dirt);
        // Explosion log lines begin with the damage def's name, so this looks for one with Smoke
        // damage.
        Assert.Contains(HostLog.Lines, l => l.StartsWith("explosion Smoke"));
        Assert.NotEqual(map.Center, pawn.Position);
        Assert.False(incident.Worker.TryExecute(new IncidentParms { target = new NotAMap() }));
    }

    [Fact]
    public void EachThingInTheWayIsHitOnceAndSlowsTheSlide()
    {
        var map = NewMap();
        // No cargo and nothing in the way: its stop column is the baseline for the blocked run.
        Slide(map, new IntVec3(10, 0, 10), new IntVec3(50, 0, 10));
        Run();
        int freeStop = Things(map).Single(t => t.def == ThingDefOf.Steel).Position.x;
        // The trailing space keeps DustPuffThick lines out of the puff count.
        int puffs = HostLog.Lines.Count(l => l.StartsWith("fleck DustPuff ")), sparks = HostLog.Lines.Count(l => l.StartsWith("fleck MicroSparks"));
        // About one spark line per five puff lines; with 23 puffs, 4 or 5 sparks pass.
        Assert.InRange(sparks, puffs / 5, puffs / 5 + 1);

        var blocked = NewMap();
        // Four cells ahead of the start on the slide's row, so the slide must pass through it.
        var pawn = GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.SpaceRefugee)), new IntVec3(14, 0, 10), blocked);
        Slide(blocked, new IntVec3(10, 0, 10), new IntVec3(50, 0, 10));
        Run();
        // Exactly 50 damage means the pawn was hit once, not on every tick it overlapped.
        Assert.Equal(pawn.def.maxHitPoints - 50, pawn.HitPoints);
        // Hitting something shortens the slide, so the steel stops at a lower x than in the free
        // run.
        Assert.True(Things(blocked).Single(t => t.def == ThingDefOf.Steel).Position.x < freeStop);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void EmptySlideLeavesScrapAndExplodesOnlyWhenTheDefSaysSo(bool explode)
    {
        var props = DefDatabase<ThingDef>.GetNamed("My_Sliding_Shuttle_Projectile").GetModExtension<ShuttleModExtension>();
        // The def is shared by all tests because the mod loads once, so the finally sets it back
        // to false.
        props.explodeOnStop = explode;
        try
        {
            var map = NewMap();
            var p = Slide(map, new IntVec3(10, 0, 10), new IntVec3(50, 0, 10));
            Run();
            Assert.True(p.Destroyed);
            // An empty slide still leaves one stack of 10 steel.
            Assert.Equal(10, Things(map).Single(t => t.def == ThingDefOf.Steel).stackCount);
            // Matches the explosion log line for the Bomb damage def.
            Assert.Equal(explode, HostLog.Lines.Any(l => l.StartsWith("explosion Bomb")));
        }
        finally { props.explodeOnStop = false; }
    }

    [Fact]
    public void LeavingTheMapDropsNothing()
    {
        var map = NewMap();
        // The aim is 4 cells away at x 59, the last column, so the slide runs off the map, and
        // none of its 40 steel may land.
        var p = Slide(map, new IntVec3(55, 0, 10), new IntVec3(59, 0, 10), Steel(40));
        Run();
        Assert.True(p.Destroyed);
        Assert.DoesNotContain(Things(map), t => t.def == ThingDefOf.Steel);
    }
}

public class LaunchTests : HostTest
{
    [Theory]
    [InlineData(10, 225f)]
    [InlineData(12, 270f)]
    public void ArrivingPodIsAShuttleAimedAlongTheRoute(int destTile, float angle)
    {
        // Tile 10 is the home map: destTile 10 lands the pods back on it, and 12 adds a second map
        // at tile 12.
        var home = NewMap(10);
        var dest = destTile == 10 ? home : NewMap(destTile);
        var comp = new CompLaunchable { parent = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("Transporter"), new IntVec3(15, 0, 15), home) };
        var pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.SpaceRefugee));
        // Registered as a world pawn so the end can check that landing takes it out of that list.
        Find.WorldPawns.AllPawns.Add(pawn);
        // NewMap only makes the first map current, so this points Find.CurrentMap at the
        // destination.
        Find.CurrentMap = dest;
        comp.innerContainer.TryAdd(Steel(40));
        comp.innerContainer.TryAdd(pawn);
        // Goes through the mod's postfix on TryLaunch; the arrival cell is (44, 0, 44).
        comp.TryLaunch(dest.Tile, new TransportersArrivalAction(new IntVec3(44, 0, 44)));
        // Stops as soon as the shuttle appears, before it lands, so its angle can be read while it
        // falls.
        Run(() => Things(dest).Any(t => t is Skyfaller_SpawningShuttle));
        var shuttle = Things(dest).OfType<Skyfaller_SpawningShuttle>().Single();
        Assert.Equal("PhyDrop_PlayerPod", shuttle.def.defName);
        Assert.Equal(angle, shuttle.forcedAngle.Value, 2);
        Run();
        Assert.False(pawn.IsWorldPawn());
        Assert.Same(dest, pawn.Map);
        // The 40 steel must arrive as one unsplit stack.
        Assert.Contains(Things(dest), t => t.def == ThingDefOf.Steel && t.stackCount == 40);
    }

    [Fact]
    public void ArrivalWithoutARecordLeavesTheAngleToChance()
    {
        var map = NewMap();
        var info = new ActiveTransporterInfo();
        info.innerContainer.TryAdd(Steel(40));
        // Called directly, with no launch before it, so the pod has no route on record.
        DropPodUtility.MakeDropPodAt(new IntVec3(30, 0, 30), map, info);
        var shuttle = Things(map).OfType<Skyfaller_SpawningShuttle>().Single();
        Assert.Null(shuttle.forcedAngle);
        // The whole container moves into the shuttle: nothing is left in info, and the shuttle
        // holds the one steel stack.
        Assert.Equal(0, info.innerContainer.Count);
        Assert.Equal(1, shuttle.GetDirectlyHeldThings().Count);
    }
}

public class SaveLoadTests : HostTest
{
    static Map RoundTrip(Map map)
    {
        // Writes the map to a temporary file, reads it back as a new Map and makes that the only
        // and current map; the old object stays usable through the references already held.
        string file = Path.GetTempFileName();
        Scribe.SaveMap(map, file);
        var loaded = Scribe.LoadMap(file);
        (Find.CurrentMap, Find.Maps) = (loaded, new() { loaded });
        return loaded;
    }

    [Fact]
    public void ShuttleAndProjectileCarryOnAfterALoad()
    {
        var map = NewMap();
        // Placed near the landing cell (30, 0, 30), so the slide has something to hit.
        GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.SpaceRefugee)), new IntVec3(27, 0, 26), map);
        DefDatabase<IncidentDef>.GetNamed("PhyDrop_CrashShuttle").Worker.TryExecute(new IncidentParms { target = map });
        var shuttle = (Skyfaller)Things(map).Single(t => t is Skyfaller);
        // Saves while the shuttle is still falling, 100 ticks from impact.
        Run(() => shuttle.ticksToImpact == 100);
        var loadedShuttle = (Skyfaller)Things(RoundTrip(map)).Single(t => t is Skyfaller);
        Assert.Equal((shuttle.angle, 100), (loadedShuttle.angle, loadedShuttle.ticksToImpact));
        // The incident's two cargo things must survive the load.
        Assert.Equal(2, ((IThingHolder)loadedShuttle).GetDirectlyHeldThings().Count);

        // After the round trip the current map is the loaded copy, so flying is already a loaded
        // map.
        var flying = Find.CurrentMap;
        Projectile_SlidingShuttle P(Map m) => Things(m).OfType<Projectile_SlidingShuttle>().SingleOrDefault();
        // Runs until the slide has hit at least one thing, so the saved hitTargets set is not
        // empty.
        Run(() => P(flying) is { } p && Field<HashSet<int>>(p, "hitTargets").Count > 0);
        var sliding = P(flying);
        var loaded = RoundTrip(flying);
        var after = P(loaded);
        foreach (var name in new[] { "exactPosition", "velocity" }) Assert.Equal(Field<Vector3>(sliding, name), Field<Vector3>(after, name));
        Assert.Equal(Field<HashSet<int>>(sliding, "hitTargets"), Field<HashSet<int>>(after, "hitTargets"));
        Assert.Equal(2, after.innerContainer.Count);
        Run();
        // Final cells of items and pawns, keyed by ID; Thing.ExposeData saves the ID, so the same
        // thing has the same key in both maps.
        var ends = Things(loaded).Where(t => t.def.category == ThingCategory.Item || t is Pawn).ToDictionary(t => t.thingIDNumber, t => t.Position);
        (Find.CurrentMap, Find.Maps) = (flying, new() { flying });
        // The map from before the second save is run to its end as well, and its final cells must
        // match those of the loaded copy.
        Run();
        Assert.Equal(ends, Things(flying).Where(t => t.def.category == ThingCategory.Item || t is Pawn).ToDictionary(t => t.thingIDNumber, t => t.Position));
    }
}

public class DrawTests : HostTest
{
    [Fact]
    public void FramesDrawTheTurnedSpriteAndTheFadingShadow()
    {
        var map = NewMap();
        var shuttle = (Skyfaller_SpawningShuttle)SkyfallerMaker.MakeSkyfaller(DefDatabase<ThingDef>.GetNamed("My_Incoming_Shuttle"));
        shuttle.forcedAngle = 100f;
        GenSpawn.Spawn(shuttle, new IntVec3(30, 0, 30), map);
        // Freezes the shuttle 125 ticks before impact, the state the values below are worked out
        // for.
        Run(() => shuttle.ticksToImpact == 125);
        Graphics.calls.Clear();
        map.Draw();
        // The shadow is expected as the first draw call and the sprite as the second.
        var (shadow, sprite) = (Graphics.calls[0], Graphics.calls[1]);
        // About 0.731, compared to 3 decimals.
        Assert.Equal(0.9f * Mathf.Pow(0.5f, 0.3f), shadow.color.Value.a, 3);
        Assert.Equal(2.75f, shadow.matrix.scale.x, 3);
        // forcedAngle 100 is expected to draw the flipped mesh turned to 280.
        Assert.Equal((MeshPool.plane10Flip, 280f), (sprite.mesh, sprite.matrix.rotation.angle));
        Assert.Equal(shuttle.DrawPos, sprite.matrix.position);

        Run(() => shuttle.Destroyed);
        var mine = Slide(map, new IntVec3(10, 0, 10), new IntVec3(50, 0, 10));
        TickManager.DoSingleTick();
        // The other projectile is the one the landed shuttle left behind.
        var theirs = Things(map).OfType<Projectile_SlidingShuttle>().Single(p => p != mine);
        Graphics.calls.Clear();
        map.Draw();
        var turn = Field<Vector3>(theirs, "velocity").AngleFlat();
        // Its heading is expected between 180 and 360, the range that points toward -x.
        Assert.InRange(turn, 180f, 360f);
        // Draw calls are matched to projectiles by exact position, using field-by-field Vector3
        // equality.
        var drawn = Graphics.calls.Single(c => c.matrix.position.Equals(mine.DrawPos));
        Assert.Equal(MeshPool.plane10, drawn.mesh);
        // Moving toward +x gives a heading near 90, drawn with the plain mesh.
        Assert.InRange(drawn.matrix.rotation.angle, 89f, 91f);
        // Toward -x the flipped mesh is used, turned by the heading itself.
        Assert.Equal((MeshPool.plane10Flip, turn), Graphics.calls.Where(c => c.matrix.position.Equals(theirs.DrawPos)).Select(c => (c.mesh, c.matrix.rotation.angle)).Single());
    }
}
