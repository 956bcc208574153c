// Stand-in for the BepInEx plug-in loader: the plug-in base class and attributes, config files,
// log sources, and a chainloader that the host calls with the plug-in types to load.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID; this.Flags = Flags;
        }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>The path of the plug-in's assembly.</summary>
        public string Location { get; internal set; }
    }

    /// <summary>
    /// Unlike BepInEx's BaseUnityPlugin, which also gives each plug-in a Config file under
    /// Paths.ConfigPath named after its GUID, this stub offers only Info and Logger.
    /// </summary>
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info
                : new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Logger = new ManualLogSource(metadata.Name);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        /// <summary>The loader's config folder, BepInEx/config beside the game.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>
        /// What the loader does at game start: orders the plug-ins so that each comes after the ones
        /// it depends on, skips one whose hard dependency is missing, records each in PluginInfos
        /// and adds it to the one manager GameObject.
        /// </summary>
        public static void Load(params Type[] pluginTypes)
        {
            // Unlike BepInEx, which finds plug-ins by scanning its plugins folder, this stub loads
            // only the types passed in.
            var byGuid = pluginTypes.ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var done = new HashSet<string>();
            void Visit(string guid, Type type)
            {
                if (!done.Add(guid)) return;
                foreach (var dependency in type.GetCustomAttributes<BepInDependency>())
                {
                    if (byGuid.TryGetValue(dependency.DependencyGUID, out Type other)) Visit(dependency.DependencyGUID, other);
                    if ((dependency.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(dependency.DependencyGUID))
                    {
                        Console.WriteLine($"[Error  :   BepInEx] Could not load [{guid}] because it has missing dependencies: {dependency.DependencyGUID}");
                        return;
                    }
                }
                var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>(), Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Metadata.Name} {info.Metadata.Version}]");
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
            }
            foreach (var pair in byGuid) Visit(pair.Key, pair.Value);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        /// <summary>Every line written, for the host to read back.</summary>
        public static readonly List<string> Lines = new List<string>();
        private void Log(string level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Lines.Add(line);
            Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        public override string ToDescriptionString() => FormattableString.Invariant($"# Acceptable value range: From {MinValue} to {MaxValue}");
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description; AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key, defaultText;
        internal ConfigDescription description;
        internal Type type;
        internal abstract string Text { get; }
        internal abstract void Parse(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;
        internal ConfigEntry(ConfigFile file) { this.file = file; }
        /// <summary>Setting the value clamps it to the acceptable range and saves the file.</summary>
        public T Value
        {
            get => value;
            set
            {
                // BepInEx returns without saving when the clamped value equals the current one,
                // and raises SettingChanged on a change. This stub saves the file on every set and
                // has no such event.
                this.value = description?.AcceptableValues != null ? (T)description.AcceptableValues.Clamp(value) : value;
                file.Save();
            }
        }
        internal override string Text => Convert.ToString(value, CultureInfo.InvariantCulture);
        internal override void Parse(string text)
        {
            try { Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); }
            catch (FormatException) { }
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly BepInPlugin owner;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();

        /// <summary>Reads the file when it exists; Save writes it with every bound entry.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            path = configPath;
            owner = ownerMetadata;
            if (File.Exists(path))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains("="))
                        stored[(section, line.Substring(0, line.IndexOf('=')).Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        /// <summary>
        /// BepInEx hands back the existing entry when the same section and key are bound again.
        /// This stub adds a second entry, so Save writes the key twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var entry = new ConfigEntry<T>(this) { section = section, key = key, description = configDescription, type = typeof(T) };
            entry.defaultText = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            entries.Add(entry);
            entry.Value = defaultValue;
            if (stored.TryGetValue((section, key), out string text)) entry.Parse(text);
            return entry;
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using var writer = new StreamWriter(path);
            if (owner != null) writer.WriteLine($"## Settings file was created by plugin {owner.Name} v{owner.Version}\n## Plugin GUID: {owner.GUID}");
            foreach (var group in entries.GroupBy(e => e.section))
            {
                writer.WriteLine($"\n[{group.Key}]");
                foreach (ConfigEntryBase entry in group)
                {
                    writer.WriteLine($"\n## {entry.description?.Description}\n# Setting type: {entry.type.Name}\n# Default value: {entry.defaultText}");
                    if (entry.description?.AcceptableValues != null) writer.WriteLine(entry.description.AcceptableValues.ToDescriptionString());
                    writer.WriteLine($"{entry.key} = {entry.Text}");
                }
            }
        }
    }
}
