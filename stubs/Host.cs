// Stand-in for the host game's own part: loading a mod's About, Defs and static constructors, and saving and loading a map.
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class ModMetaData
    {
        public string name, packageId;
        public readonly List<Def> defs = new();
    }

    public static class ModLoader
    {
        internal static readonly List<string> contentRoots = new();

        // Reads About/About.xml, the host's core defs and the mod's Defs/*.xml, binds the DefOf classes, starts a new game and
        // runs the static constructor of each [StaticConstructorOnStartup] class of the mod's assembly.
        public static ModMetaData Load(string modDir, Assembly assembly)
        {
            var about = XElement.Load(Path.Combine(modDir, "About", "About.xml"));
            var mod = new ModMetaData { name = (string)about.Element("name"), packageId = (string)about.Element("packageId") };
            string core = Path.Combine(AppContext.BaseDirectory, "Core");
            contentRoots.Clear();
            contentRoots.AddRange([modDir, core]);
            DefDatabase.all.Clear();
            var refs = new List<(object, FieldInfo, string)>();
            LoadDefs(core, refs, new List<Def>());
            LoadDefs(modDir, refs, mod.defs);
            foreach (var (obj, field, defName) in refs)
                field.SetValue(obj, DefDatabase.all.GetValueOrDefault((field.FieldType, defName)) ?? throw new KeyNotFoundException($"no {field.FieldType.Name} named {defName}"));
            foreach (var type in typeof(DefOf).Assembly.GetTypes().Where(t => t.IsDefined(typeof(DefOf))))
                foreach (var field in type.GetFields()) field.SetValue(null, DefDatabase.all[(field.FieldType, field.Name)]);
            Find.NewGame();
            foreach (var type in assembly.GetTypes().Where(t => t.IsDefined(typeof(StaticConstructorOnStartup))))
                RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return mod;
        }

        static void LoadDefs(string dir, List<(object, FieldInfo, string)> refs, List<Def> loaded)
        {
            foreach (var file in Directory.GetFiles(Path.Combine(dir, "Defs"), "*.xml", SearchOption.AllDirectories).Order())
                foreach (var element in XElement.Load(file).Elements())
                {
                    var type = typeof(Def).Assembly.GetTypes().First(t => t.Name == element.Name.LocalName && typeof(Def).IsAssignableFrom(t));
                    var def = (Def)ReadObject(element, type, refs);
                    DefDatabase.all[(type, def.defName)] = def;
                    loaded.Add(def);
                }
        }

        // One field per element; a Class attribute names the type; def fields are given by defName and set once all defs are read.
        static object ReadObject(XElement element, Type type, List<(object, FieldInfo, string)> refs)
        {
            if (element.Attribute("Class") is { } cls) type = ParseHelper.TypeNamed(cls.Value);
            var obj = Activator.CreateInstance(type);
            foreach (var child in element.Elements())
            {
                var field = type.GetField(child.Name.LocalName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                    ?? throw new MissingFieldException(type.Name, child.Name.LocalName);
                var ft = field.FieldType;
                if (typeof(Def).IsAssignableFrom(ft)) refs.Add((obj, field, child.Value.Trim()));
                else if (ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(ft);
                    foreach (var li in child.Elements("li")) list.Add(ReadObject(li, ft.GetGenericArguments()[0], refs));
                    field.SetValue(obj, list);
                }
                else if (ft.IsValueType || ft == typeof(string) || ft == typeof(Type)) field.SetValue(obj, ParseHelper.FromString(child.Value, ft));
                else field.SetValue(obj, ReadObject(child, ft, refs));
            }
            return obj;
        }
    }

    public static class ParseHelper
    {
        public static Type TypeNamed(string name) => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null)
            ?? throw new TypeLoadException(name);

        // IntRange is written "30~60"; vectors and cells "(1, 2, 3)".
        public static object FromString(string s, Type type)
        {
            s = s.Trim();
            if (type == typeof(string)) return s;
            if (type == typeof(Type)) return TypeNamed(s);
            if (type.IsEnum) return Enum.Parse(type, s);
            if (type == typeof(IntRange)) { var p = s.Split('~'); return new IntRange(int.Parse(p[0]), int.Parse(p[^1])); }
            if (type != typeof(Vector2) && type != typeof(Vector3) && type != typeof(IntVec3)) return Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
            var n = s.Trim('(', ')').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            if (type == typeof(Vector2)) return new Vector2(n[0], n[1]);
            if (type == typeof(Vector3)) return new Vector3(n[0], n[1], n[2]);
            return new IntVec3((int)n[0], (int)n[1], (int)n[2]);
        }
    }

    public interface IExposable { void ExposeData(); }
    /// <summary>
    /// The game's LoadSaveMode also has ResolvingCrossRefs between LoadingVars and PostLoadInit;
    /// this stub lacks it, so Scribe_References resolves in PostLoadInit instead.
    /// </summary>
    public enum LoadSaveMode { Inactive, Saving, LoadingVars, PostLoadInit }
    public enum LookMode { Value }

    // Saving writes each Look as an XML element; loading reads the vars first, then runs ExposeData again in PostLoadInit.
    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XElement node;
        internal static readonly List<Thing> loaded = new();

        internal static void Write(string label, object value) =>
            node.Add(new XElement(label, value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString()));

        internal static void Enter(XElement element, IExposable exposable)
        {
            var outer = node;
            node = element;
            exposable.ExposeData();
            node = outer;
        }

        internal static XElement SaveThing(Thing thing)
        {
            var element = new XElement("li");
            Enter(element, thing);
            return element;
        }

        // Each thing is made from its def's thingClass and keeps its saved id.
        internal static Thing LoadThing(XElement element)
        {
            var thing = (Thing)Activator.CreateInstance(DefDatabase<ThingDef>.GetNamed((string)element.Element("def")).thingClass);
            Enter(element, thing);
            loaded.Add(thing);
            ThingMaker.nextId = Math.Max(ThingMaker.nextId, thing.thingIDNumber);
            return thing;
        }

        public static void SaveMap(Map map, string path)
        {
            mode = LoadSaveMode.Saving;
            new XElement("map", new XAttribute("size", map.Size), new XAttribute("tile", (int)map.Tile), new XAttribute("ticks", map.ticks),
                map.listerThings.AllThings.Select(SaveThing)).Save(path);
            mode = LoadSaveMode.Inactive;
        }

        // Loads the saved things into a new map and spawns each with respawningAfterLoad true.
        public static Map LoadMap(string path)
        {
            var root = XElement.Load(path);
            var map = new Map((IntVec3)ParseHelper.FromString((string)root.Attribute("size"), typeof(IntVec3)), (int)root.Attribute("tile")) { ticks = (int)root.Attribute("ticks") };
            loaded.Clear();
            mode = LoadSaveMode.LoadingVars;
            var elements = root.Elements("li").ToList();
            var things = elements.Select(LoadThing).ToList();
            mode = LoadSaveMode.PostLoadInit;
            for (int i = 0; i < things.Count; i++) Enter(elements[i], things[i]);
            mode = LoadSaveMode.Inactive;
            foreach (var thing in things) GenSpawn.Spawn(thing, thing.Position, map, true);
            return map;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default)
        {
            // Writes the value even when it equals defaultValue, whereas the game's
            // Scribe_Values.Look leaves such a value out unless forceSave is set.
            if (Scribe.mode == LoadSaveMode.Saving) Scribe.Write(label, value);
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                value = Scribe.node.Element(label) is { } e ? (T)ParseHelper.FromString(e.Value, typeof(T)) : defaultValue;
        }
    }

    public static class Scribe_Defs
    {
        public static void Look<T>(ref T value, string label) where T : Def
        {
            if (Scribe.mode == LoadSaveMode.Saving && value != null) Scribe.Write(label, value.defName);
            else if (Scribe.mode == LoadSaveMode.LoadingVars) value = DefDatabase<T>.GetNamedSilentFail((string)Scribe.node.Element(label));
        }
    }

    public static class Scribe_References
    {
        public static void Look<T>(ref T refee, string label) where T : Thing
        {
            // Saves the raw thingIDNumber, whereas the game saves the thing's unique load ID
            // string.
            if (Scribe.mode == LoadSaveMode.Saving && refee != null) Scribe.Write(label, refee.thingIDNumber);
            else if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                var id = (int?)Scribe.node.Element(label);
                refee = (T)Scribe.loaded.FirstOrDefault(t => t.thingIDNumber == id);
            }
        }
    }

    public static class Scribe_Deep
    {
        public static void Look<T>(ref T target, string label, params object[] ctorArgs) where T : IExposable
        {
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                if (target == null) return;
                var saved = new XElement(label, new XAttribute("Class", target.GetType().AssemblyQualifiedName));
                Scribe.node.Add(saved);
                Scribe.Enter(saved, target);
                return;
            }
            if (Scribe.node.Element(label) is not { } element) return;
            if (Scribe.mode == LoadSaveMode.LoadingVars) target = (T)Activator.CreateInstance(Type.GetType((string)element.Attribute("Class")), ctorArgs);
            Scribe.Enter(element, target);
        }
    }

    public static class Scribe_Collections
    {
        public static void Look<T>(ref HashSet<T> set, string label, LookMode lookMode)
        {
            if (Scribe.mode == LoadSaveMode.Saving && set != null)
                Scribe.node.Add(new XElement(label, set.Select(v => new XElement("li", Convert.ToString(v, CultureInfo.InvariantCulture)))));
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
                set = Scribe.node.Element(label)?.Elements("li").Select(e => (T)ParseHelper.FromString(e.Value, typeof(T))).ToHashSet();
        }
    }
}
