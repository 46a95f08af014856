// Stand-in for MelonLoader: the mod base class with its logger and Harmony instance, the
// MelonInfo/MelonGame attributes, preferences saved as TOML in UserData/MelonPreferences.cfg
// (through Tomlet), coroutines, and the loader's own part (Loader below).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelonLoader.Utils;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        /// <summary>
        /// downloadLink is dropped here, while MelonLoader keeps it on the attribute.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are ignored, so nothing checks that a mod is meant for this game, as
        /// MelonLoader does before loading it.
        /// </summary>
        public MelonGameAttribute(string developer = null, string name = null) { }
    }

    public abstract class MelonMod
    {
        /// <summary>Every mod the loader has created, in load order.</summary>
        public static readonly List<MelonMod> RegisteredMelons = new List<MelonMod>();

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnLateInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [Warning] {text}");
            public void Error(string text) => Console.WriteLine($"[{_name}] [Error] {text}");
        }
    }

    public static class MelonCoroutines
    {
        private static readonly List<IEnumerator> Running = new List<IEnumerator>();

        public static object Start(IEnumerator routine)
        {
            Running.Add(routine);
            return routine;
        }

        public static void Stop(object routine) => Running.Remove(routine as IEnumerator);

        /// <summary>Advances every routine by one step; `yield return null` waits one frame.</summary>
        internal static void Pump()
        {
            // Every yield waits exactly one frame whatever is yielded, whereas MelonLoader's
            // coroutines wait out a yielded WaitForSeconds or run a yielded nested routine first.
            foreach (var routine in Running.ToList())
                if (Running.Contains(routine) && !routine.MoveNext()) Running.Remove(routine);
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }

    public class MelonPreferences_Category
    {
        internal readonly string Identifier;
        internal readonly Dictionary<string, Func<TomlValue>> Entries = new Dictionary<string, Func<TomlValue>>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        /// <summary>A value already stored in the file wins over the default.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName = null, string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            try
            {
                var stored = MelonPreferences.Stored?.GetSubTable(Identifier)?.GetValue(identifier);
                if (stored != null) entry.Value = TomletMain.To<T>(stored);
            }
            catch (Exception) { }
            Entries[identifier] = () => TomletMain.ValueFrom(entry.Value);
            return entry;
        }

        public void SaveToFile(bool printMessage = true) => MelonPreferences.Save();
    }

    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        internal static TomlDocument Stored;

        public static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName = null)
        {
            if (Stored == null && File.Exists(FilePath))
            {
                try { Stored = new TomlParser().Parse(File.ReadAllText(FilePath)); }
                catch (Exception e) { Console.WriteLine("[MelonLoader] Couldn't read " + FilePath + ": " + e.Message); }
            }
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        public static void Save()
        {
            var doc = TomlDocument.CreateEmpty();
            foreach (var category in Categories)
            {
                var table = new TomlTable { ForceNoInline = true };
                foreach (var kv in category.Entries) table.PutValue(kv.Key, kv.Value());
                doc.PutValue(category.Identifier, table);
            }
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
    }

    /// <summary>
    /// The loader's part: finds each assembly's mod by MelonInfo, creates it, applies its Harmony
    /// patches, calls its hooks, and runs frames on a clock it advances.
    /// </summary>
    public static class Loader
    {
        public const float FrameTime = 1f / 60f;

        public static void Load(params System.Reflection.Assembly[] assemblies)
        {
            var created = new List<MelonMod>();
            foreach (var assembly in assemblies)
            {
                var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(assembly, typeof(MelonInfoAttribute));
                if (info == null) throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo.");
                var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
                mod.Info = info;
                mod.LoggerInstance = new MelonLogger.Instance(info.Name);
                mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
                mod.HarmonyInstance.PatchAll(assembly);
                MelonMod.RegisteredMelons.Add(mod);
                created.Add(mod);
                Console.WriteLine($"[MelonLoader] Loaded {info.Name} v{info.Version} by {info.Author}");
            }
            foreach (var mod in created) mod.OnInitializeMelon();
            // The loader writes every preference once the mods have made theirs, and again at quit.
            MelonPreferences.Save();
            foreach (var mod in created) mod.OnLateInitializeMelon();
        }

        /// <summary>One frame: fixed update, update, coroutines, late update.</summary>
        public static void Frame()
        {
            UnityEngine.Time.deltaTime = FrameTime;
            UnityEngine.Time.realtimeSinceStartup += FrameTime;
            foreach (var mod in MelonMod.RegisteredMelons) mod.OnFixedUpdate();
            foreach (var mod in MelonMod.RegisteredMelons) mod.OnUpdate();
            MelonCoroutines.Pump();
            foreach (var mod in MelonMod.RegisteredMelons) mod.OnLateUpdate();
        }

        public static void RunFor(float seconds)
        {
            for (int i = 0, n = (int)Math.Round(seconds / FrameTime); i < n; i++) Frame();
        }

        public static void Quit()
        {
            foreach (var mod in MelonMod.RegisteredMelons) mod.OnApplicationQuit();
            MelonPreferences.Save();
        }
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Settable here so that the host can point it at the --userdata folder; in MelonLoader the
        /// loader fixes it from the game's folder.
        /// </summary>
        public static string UserDataDirectory { get; set; } = Path.GetFullPath("UserData");
    }
}
