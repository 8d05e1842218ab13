// Stand-in for the BepInEx mod loader: plug-in base class and attributes, paths, configuration files, log sources and the chainloader.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        /// <summary>
        /// A version string that System.Version cannot parse throws here; BepInEx instead leaves
        /// the plug-in's Version null.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        /// <summary>
        /// This stub has no dependency flags or version bound, so every dependency is hard; BepInEx
        /// also allows soft dependencies, whose absence does not stop a plug-in from loading.
        /// </summary>
        public BepInDependency(string DependencyGUID) { this.DependencyGUID = DependencyGUID; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        static Paths() { SetGameRoot(AppDomain.CurrentDomain.BaseDirectory); }
        /// <summary>The folder that holds the game and its BepInEx folder; the executable's folder unless set.</summary>
        public static void SetGameRoot(string root) { GameRootPath = Path.GetFullPath(root); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plugin " + GetType() + " has no BepInPlugin attribute");
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), metadata);
        }
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public string Section { get; internal set; }
        public string Key { get; internal set; }
        public string Description { get; internal set; }
        public object DefaultValue { get; internal set; }
        public abstract object BoxedValue { get; set; }
        internal string Text => Write(BoxedValue);
        /// <summary>Booleans are written in lower case, other values by their type's converter.</summary>
        internal static string Write(object value) => value is bool b ? (b ? "true" : "false") : TypeDescriptor.GetConverter(value.GetType()).ConvertToInvariantString(value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly ConfigFile file;
        T value;
        internal ConfigEntry(ConfigFile file, T value) { this.file = file; this.value = value; }
        /// <summary>
        /// Every set saves the whole file, even when the value is unchanged, and no SettingChanged
        /// event is raised; BepInEx ignores a set to the same value, raises SettingChanged on a
        /// change, and saves only while SaveOnConfigSet is on.
        /// </summary>
        public T Value { get => value; set { this.value = value; file.Save(); } }
        public override object BoxedValue { get => value; set => Value = (T)value; }
    }

    /// <summary>A settings file of sections and "Key = Value" lines; values not bound yet are kept as read.</summary>
    public sealed class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner)
        {
            ConfigFilePath = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return existing;
            T value = defaultValue;
            if (read.TryGetValue((section, key), out string text))
                try { value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text); } catch (Exception) { }
            var entry = new ConfigEntry<T>(this, value) { Section = section, Key = key, Description = description, DefaultValue = defaultValue };
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string> { "## Settings file was created by plugin " + owner?.Name + " v" + owner?.Version, "## Plugin GUID: " + owner?.GUID, "" };
            var bound = entries.Select(e => (e.Section, e.Key, e.Text, e.Description, Type: e.BoxedValue.GetType().Name, Default: ConfigEntryBase.Write(e.DefaultValue)))
                .Concat(read.Where(r => !entries.Any(e => e.Section == r.Key.Item1 && e.Key == r.Key.Item2)).Select(r => (r.Key.Item1, r.Key.Item2, r.Value, (string)null, (string)null, (string)null)));
            foreach (var group in bound.GroupBy(e => e.Item1))
            {
                lines.Add("[" + group.Key + "]");
                lines.Add("");
                foreach (var e in group)
                {
                    if (e.Item4 != null) lines.AddRange(new[] { "## " + e.Item4, "# Setting type: " + e.Item5, "# Default value: " + e.Item6 });
                    lines.Add(e.Item2 + " = " + e.Item3);
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>
    /// This enum lacks the None, Fatal and All values of BepInEx's LogLevel and is not marked as
    /// flags, so levels cannot be combined.
    /// </summary>
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public static class Logger
    {
        static readonly object sync = new object();
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        /// <summary>Every line goes to the console and to BepInEx/LogOutput.log.</summary>
        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            lock (sync)
            {
                Console.WriteLine(line);
                try { Directory.CreateDirectory(Paths.BepInExRootPath); File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine); }
                catch (IOException) { }
            }
        }
    }

    /// <summary>
    /// There are no LogDebug or LogFatal methods here as BepInEx has; Log with a level is the only
    /// way to write at Debug.
    /// </summary>
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly Logging.ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Loads every DLL in BepInEx/plugins and creates each plug-in class on the manager object,
        /// dependencies first; a plug-in whose dependency is missing is skipped.</summary>
        public static void Start()
        {
            PluginInfos.Clear();
            Directory.CreateDirectory(Paths.PluginPath);
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), "");
            ManagerObject = new GameObject("BepInEx_Manager");
            var found = new List<Type>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                try { found.AddRange(Assembly.LoadFrom(dll).GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.IsDefined(typeof(BepInPlugin), false))); }
                catch (Exception e) { log.LogError("Could not load " + Path.GetFileName(dll) + ": " + e.Message); }
            }
            var known = new HashSet<string>(found.Select(t => t.GetCustomAttribute<BepInPlugin>().GUID));
            while (found.Count > 0)
            {
                Type next = found.FirstOrDefault(t => t.GetCustomAttributes<BepInDependency>().All(d => PluginInfos.ContainsKey(d.DependencyGUID) || !known.Contains(d.DependencyGUID)));
                if (next == null) { log.LogError("Circular plug-in dependencies: " + string.Join(", ", found)); return; }
                found.Remove(next);
                BepInPlugin meta = next.GetCustomAttribute<BepInPlugin>();
                string missing = next.GetCustomAttributes<BepInDependency>().Select(d => d.DependencyGUID).FirstOrDefault(g => !PluginInfos.ContainsKey(g));
                if (missing != null) { log.LogError("Could not load [" + meta.Name + "] because it depends on " + missing); known.Remove(meta.GUID); continue; }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(next);
                PluginInfos[meta.GUID] = plugin.Info;
            }
            log.LogMessage("Chainloader startup complete");
        }
    }
}
