// Does the host's part for the mod and no more: loads it from the repository root, makes maps, ticks them and prints what happens.
// Verbs: (none) lists the loaded defs and patches; incident, launch, saveload, draw. Options: --seed N, --size N, --wall x,z, --pawn x,z.
using System.Collections;
using System.Reflection;
using HarmonyLib;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

// Loads the assembly named PhyDrop and the mod folder found by climbing from the program's base
// directory to the first folder holding About/About.xml, then runs the verb given by the first
// argument that does not start with "--". StartIncident builds a seeded map with optional walls
// and pawns and fires the mod's first incident. Run ticks every map, compares each thing's cell
// and hit points with a snapshot from the tick before, and reads new HostLog lines. Launch,
// SaveLoad and Draw reuse these helpers, and the exit code is 1 only for an unknown verb.
string verb = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "";
// Parses only the argument right after --name, because First stops the lazy Select after one item;
// a missing flag, or one given last with nothing after it, gives fallback, and a value that is not
// a number throws. With "--size 80" this yields 80, otherwise 60.
int Option(string name, int fallback) => args.SkipWhile(a => a != "--" + name).Skip(1).Select(int.Parse).DefaultIfEmpty(fallback).First();
// The flag may repeat, and each x,z pair becomes a cell at height 0, so "--wall 3,4 --wall 5,4"
// gives (3, 0, 4) and (5, 0, 4); a flag with nothing after it is skipped.
List<IntVec3> Cells(string name) => args.Select((a, i) => (a, i)).Where(p => p.a == "--" + name && p.i + 1 < args.Length)
    .Select(p => args[p.i + 1].Split(',').Select(int.Parse).ToArray()).Select(n => new IntVec3(n[0], 0, n[1])).ToList();
int seed = Option("seed", 1), size = Option("size", 60);

// If no folder up the chain has About/About.xml, root ends null and the current directory is used
// instead.
var root = new DirectoryInfo(AppContext.BaseDirectory);
while (root != null && !File.Exists(Path.Combine(root.FullName, "About", "About.xml"))) root = root.Parent;
var assembly = Assembly.Load("PhyDrop");
var mod = ModLoader.Load(root?.FullName ?? Directory.GetCurrentDirectory(), assembly);
Console.WriteLine($"loaded {mod.name} ({mod.packageId})");

switch (verb)
{
    case "": ListMod(); break;
    case "incident": Run(StartIncident()); break;
    case "launch": Launch(); break;
    case "saveload": SaveLoad(); break;
    case "draw": Draw(); break;
    default: Console.WriteLine("verbs: (none), incident, launch, saveload, draw"); return 1;
}
return 0;

void ListMod()
{
    foreach (var def in mod.defs)
    {
        // Any def that is neither a ThingDef nor an IncidentDef makes this cast throw.
        var cls = def is ThingDef td ? td.thingClass : ((IncidentDef)def).workerClass;
        Console.WriteLine($"{def.GetType().Name} {def.defName}: {cls.FullName}");
        foreach (var ext in def.modExtensions ?? new())
        {
            // A fresh instance of the same extension type supplies the default values, so only
            // fields whose values differ from a newly constructed one are printed; the type needs
            // a parameterless constructor.
            var plain = Activator.CreateInstance(ext.GetType());
            var set = ext.GetType().GetFields().Where(f => !Equals(f.GetValue(ext), f.GetValue(plain))).Select(f => $"{f.Name} {f.GetValue(ext)}");
            Console.WriteLine($"  {ext.GetType().Name} {string.Join(", ", set)}");
        }
    }
    // Prints only prefixes and postfixes for each patched method, each with its declaring class,
    // method name and Harmony owner id.
    foreach (var method in Harmony.GetAllPatchedMethods())
    {
        var info = Harmony.GetPatchInfo(method);
        string Names(IEnumerable<Patch> patches) => string.Join(", ", patches.Select(p => $"{p.PatchMethod.DeclaringType.FullName}.{p.PatchMethod.Name} ({p.owner})"));
        Console.WriteLine($"patched {method.DeclaringType.FullName}.{method.Name}: prefixes [{Names(info.Prefixes)}] postfixes [{Names(info.Postfixes)}]");
    }
}

// The map becomes current only when no map is current yet, so Find.CurrentMap keeps pointing at
// the first map made.
Map NewMap(int tile)
{
    var map = new Map(new IntVec3(size, 1, size), tile);
    Find.Maps.Add(map);
    Find.CurrentMap ??= map;
    return map;
}

// Rand is seeded before anything random happens, so the same --seed and cells repeat the same run.
// The pawns get no faction because the request names none.
Map StartIncident()
{
    Find.NewGame();
    Rand.Seed = seed;
    var map = NewMap(0);
    foreach (var c in Cells("wall")) GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("Wall"), c, map);
    foreach (var c in Cells("pawn")) GenSpawn.Spawn(PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.SpaceRefugee)), c, map);
    var incident = mod.defs.OfType<IncidentDef>().First();
    Console.WriteLine($"{incident.defName} on a {size}x{size} map, seed {seed}: {incident.Worker.TryExecute(new IncidentParms { target = map })}");
    return map;
}

string Describe(Thing t) => t switch
{
    Pawn p => $"{p.def.defName} ({p.kindDef?.defName}, faction {p.Faction?.def.defName ?? "none"}, downed {p.Downed}, hp {p.HitPoints})",
    _ => t.stackCount > 1 ? $"{t.def.defName} x{t.stackCount}" : t.def.defName,
};
string Cargo(ThingOwner owner) => "[" + string.Join(", ", Enumerable.Range(0, owner.Count).Select(i => Describe(owner[i]))) + "]";
// Finds instance fields of the runtime type, public or private; a private field declared only on a
// base class is not found, and then, as for a missing name, the result is null.
object Field(object o, string name) => o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(o);

// Ticks every map until no skyfaller or projectile is left, or until stopAt says so; prints each step unless quiet.
// Returns where the last slide ended.
string Run(Map map, bool quiet = false, Func<bool> stopAt = null)
{
    // Holds each thing's cell and hit points as of the last check; every report in the loop comes
    // from comparing against this.
    var seen = new Dictionary<Thing, (IntVec3 cell, int hp)>();
    foreach (var m in Find.Maps) foreach (var t in m.listerThings.AllThings) seen[t] = (t.Position, t.HitPoints);
    void Say(string s) { if (!quiet) Console.WriteLine(s); }
    // Skyfallers that exist before the first tick are announced here, because the loop only
    // reports things that appear after a tick.
    foreach (var t in seen.Keys.Where(t => t is Skyfaller)) Say($"tick {Find.CurrentMap.ticks}: {Arrival(t)}");
    // logged is the count of HostLog lines already handled; fleck lines are counted rather than
    // printed.
    int logged = HostLog.Lines.Count, flecks = 0;
    string end = "none";
    // Stops after 5000 ticks or once no map holds a Skyfaller or Projectile; if none exists at the
    // start, nothing ticks and the result stays "none".
    for (int tick = 0; tick < 5000 && Find.Maps.Any(m => m.listerThings.AllThings.Any(t => t is Skyfaller or Projectile)); tick++)
    {
        // Checked before ticking, so the state stopAt matched is still there when Run returns.
        if (stopAt?.Invoke() == true) return end;
        TickManager.DoSingleTick();
        // The label uses the ticks of the map passed in, even though all maps are scanned.
        string at = $"tick {map.ticks}:";
        foreach (var line in HostLog.Lines.Skip(logged)) if (line.StartsWith("fleck")) flecks++; else Say($"{at} {line}");
        logged = HostLog.Lines.Count;
        var now = Find.Maps.SelectMany(m => m.listerThings.AllThings).ToList();
        // Iterates a copy because entries are updated and removed inside the loop.
        foreach (var (t, (cell, hp)) in seen.ToList())
        {
            if (t.HitPoints != hp) Say($"{at} hit {Describe(t)} at {cell}: {hp} -> {t.HitPoints}{(t.Destroyed ? ", destroyed" : "")}");
            if (t is Projectile && t.Spawned && t.Position != cell) Say($"{at}   slide {t.Position}");
            if (t.Spawned) { seen[t] = (t.Position, t.HitPoints); continue; }
            seen.Remove(t);
            if (t is Projectile)
            {
                // A projectile whose last draw position rounds to a cell outside the map counts as
                // having left; e.g. on a 60-wide map, a draw x of 60.4 rounds to cell 60, out of
                // bounds, so it left past the last seen cell.
                bool left = !t.DrawPos.ToIntVec3().InBounds(map);
                end = left ? $"left the map past {cell}" : $"stopped at {cell}";
                Say($"{at} slide {end}");
            }
            else if (t is Skyfaller) Say($"{at} {t.def.defName} {(t is DropPodLeaving ? "left" : "impact")} at {cell}");
            else if (t.def.category is ThingCategory.Pawn or ThingCategory.Building) Say($"{at} {Describe(t)} destroyed at {cell}");
        }
        // now was gathered right after the tick, so anything that appears and vanishes within the
        // same tick is never reported.
        foreach (var t in now.Where(t => !seen.ContainsKey(t)))
        {
            seen[t] = (t.Position, t.HitPoints);
            Say($"{at} " + t switch
            {
                Skyfaller => Arrival(t),
                Projectile p => $"projectile {p.def.defName} starts at {p.origin}, heading {(p.usedTarget.CenterVector3 - p.origin).AngleFlat()} toward {p.usedTarget.Cell}, cargo {Cargo(((IThingHolder)p).GetDirectlyHeldThings())}",
                _ when t.def.category == ThingCategory.Filth => $"filth {t.def.defName} at {t.Position}",
                _ => $"{Describe(t)} at {t.Position} on tile {t.Map.Tile.tileId}",
            });
        }
    }
    Say($"flecks thrown: {flecks}");
    return end;
}

// The is var pattern always matches, so the long form depends only on t being an IThingHolder; a
// missing or null forcedAngle prints as unset.
string Arrival(Thing t) => t is IThingHolder h && Field(t, "forcedAngle") is var forced
    ? $"{t.def.defName} ({t.GetType().Name}) at {t.Position} on tile {t.Map.Tile.tileId}, angle {((Skyfaller)t).angle}, forcedAngle {forced ?? "unset"}, cargo {Cargo(h.GetDirectlyHeldThings())}"
    : $"{t.def.defName} at {t.Position}";

// Makes two launches from tile 10: the first to a cell on the home map itself, the second to the
// map on tile 12. Each gets a new transporter at (size/4, size/4), for size 60 cell (15, 0, 15),
// aimed at (45, 0, 45) and then (15, 0, 30).
void Launch()
{
    Find.NewGame();
    Rand.Seed = seed;
    var home = NewMap(10);
    var other = NewMap(12);
    // Reads the mod's private static launchCache by reflection; this throws if the type or the
    // field cannot be found.
    var cache = (IDictionary)assembly.GetType("PhyDrop.Harmony_Patch_Pod").GetField("launchCache", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    foreach (var (dest, cell) in new[] { (home, new IntVec3(size * 3 / 4, 0, size * 3 / 4)), (other, new IntVec3(size / 4, 0, size / 2)) })
    {
        var transporter = GenSpawn.Spawn(DefDatabase<ThingDef>.GetNamed("Transporter"), new IntVec3(size / 4, 0, size / 4), home);
        var comp = new CompLaunchable { parent = transporter };
        var steel = ThingMaker.MakeThing(ThingDefOf.Steel);
        steel.stackCount = 40;
        var pawn = PawnGenerator.GeneratePawn(new PawnGenerationRequest(PawnKindDefOf.SpaceRefugee));
        // The pawn is made a world pawn first, so the printouts before and after the flight show
        // whether it is still counted as one.
        Find.WorldPawns.AllPawns.Add(pawn);
        comp.innerContainer.TryAdd(steel);
        comp.innerContainer.TryAdd(pawn);
        Console.WriteLine($"\nlaunch from {transporter.Position} on tile 10 to {cell} on tile {dest.Tile.tileId}; the pawn is a world pawn: {pawn.IsWorldPawn()}");
        comp.TryLaunch(dest.Tile, new TransportersArrivalAction(cell));
        foreach (DictionaryEntry e in cache) Console.WriteLine($"record taken at launch: mapPos {Field(e.Value, "mapPos")}, originTile {Field(e.Value, "originTile")}");
        // Ticks every map, so a pod flying to tile 12 is followed there too.
        Run(home);
        Console.WriteLine($"the pawn is a world pawn: {pawn.IsWorldPawn()}; on tile {pawn.Map?.Tile.tileId} at {pawn.Position}; steel at {steel.Position}");
    }
}

// For each stop point, runs the incident once uninterrupted as a reference, then reruns it with
// the same seed, stops, saves, loads and finishes the run on the loaded map, so both slide endings
// can be compared.
void SaveLoad()
{
    string file = Path.Combine(Path.GetTempPath(), "phydrop-save.xml");
    Thing Find1<T>() => Verse.Find.CurrentMap.listerThings.AllThings.FirstOrDefault(t => t is T);
    string State(Thing t) => t is Skyfaller s
        ? $"angle {s.angle}, ticksToImpact {s.ticksToImpact}, cargo {Cargo(((IThingHolder)t).GetDirectlyHeldThings())}"
        : $"position {t.DrawPos}, velocity {Field(t, "velocity")}, cargo {Cargo(((IThingHolder)t).GetDirectlyHeldThings())}, hit {string.Join(" ", (HashSet<int>)Field(t, "hitTargets"))}";
    foreach (var (what, stop) in new (string, Func<bool>)[] {
        ("shuttle a tick before impact", () => Find1<Skyfaller>() is Skyfaller s && s.ticksToImpact == 1),
        ("projectile mid-slide", () => Find1<Projectile>() is Projectile p && new Vector3(p.DrawPos.x - p.origin.x, 0f, p.DrawPos.z - p.origin.z).magnitude > 6f) })
    {
        Console.WriteLine($"\n{what}:");
        Console.WriteLine($"without a save the slide ends: {Run(StartIncident(), true)}");
        var map = StartIncident();
        Run(map, true, stop);
        // A skyfaller is preferred when both kinds are present.
        var thing = Find1<Skyfaller>() ?? Find1<Projectile>();
        Console.WriteLine($"before the save: {State(thing)}");
        Scribe.SaveMap(map, file);
        var loaded = Scribe.LoadMap(file);
        (Verse.Find.CurrentMap, Verse.Find.Maps) = (loaded, new() { loaded });
        // The loaded thing is a new object, so it is matched by thingIDNumber.
        Console.WriteLine($"after the load:  {State(loaded.listerThings.AllThings.First(t => t.thingIDNumber == thing.thingIDNumber))}");
        Console.WriteLine($"with the save the slide ends: {Run(loaded, true)}");
    }
}

// Prints the draw calls of frames at ticks 1, 125 and 249 and at 1 and 20 ticks after the first
// projectile appears, stopping by tick 399 or when nothing is falling or sliding.
void Draw()
{
    var map = StartIncident();
    int landed = -1;
    for (int tick = 1; tick < 400 && map.listerThings.AllThings.Any(t => t is Skyfaller or Projectile); tick++)
    {
        TickManager.DoSingleTick();
        if (landed < 0 && map.listerThings.AllThings.Any(t => t is Projectile)) landed = tick;
        // Example: if a projectile first shows at tick 60, frames are drawn at ticks 1, 61, 80,
        // 125 and 249, as long as something is still falling or sliding.
        if (tick is not (1 or 125 or 249) && (landed < 0 || tick != landed + 1 && tick != landed + 20)) continue;
        // Cleared before drawing so only this frame's calls are printed.
        Graphics.calls.Clear();
        map.Draw();
        Console.WriteLine($"frame at tick {tick}:");
        foreach (var c in Graphics.calls)
            Console.WriteLine($"  {c.mesh.name} at {c.matrix.position} turn {c.matrix.rotation.angle} scale {c.matrix.scale} {c.material.texPath} ({(c.material.file == null ? "no file" : "file")}){(c.color is { } col ? " colour " + col : "")}");
    }
}
