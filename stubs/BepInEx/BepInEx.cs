// Stand-in for BepInEx's plugin attributes, base plugin class, config files, log sources, paths and
// plugin loader, written for this plugin's tests; not BepInEx.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        internal readonly string DependencyGUID;
        internal readonly DependencyFlags Flags;
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        ConfigFile config;
        ManualLogSource logger;

        /// <summary>
        /// Real BepInEx reads this attribute and builds Config and Logger in the BaseUnityPlugin
        /// constructor, throwing there if the attribute is absent. Here the lookup, and the throw,
        /// happen only when Config or Logger is first used.
        /// </summary>
        internal BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>()
            ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute");

        // Created on first use from the class's [BepInPlugin]: <ConfigPath>/<GUID>.cfg.
        public ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), false, Metadata);

        protected ManualLogSource Logger => logger ??= BepInEx.Logging.Logger.CreateLogSource(Metadata.Name);
    }

    public static class Paths
    {
        static string gameRoot = Path.GetFullPath(AppContext.BaseDirectory);

        public static string GameRootPath => gameRoot;
        public static string BepInExRootPath => Path.Combine(gameRoot, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");

        // Host hook: choose the game folder the config and cache folders live under.
        public static void SetGameRoot(string folder) { gameRoot = Path.GetFullPath(folder); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");

        // Host side: GUID -> the loaded plugin component.
        public static readonly Dictionary<string, BaseUnityPlugin> PluginInfos = new Dictionary<string, BaseUnityPlugin>();

        // Host hook: reads [BepInPlugin], logs "Loading [Name Version]", adds the plugin to a new
        // GameObject named after its GUID (so Awake runs). Returns null when loading failed.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            if (pluginType == null) throw new ArgumentNullException(nameof(pluginType));
            var meta = pluginType.GetCustomAttribute<BepInPlugin>();
            if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(pluginType) || pluginType.IsAbstract)
                throw new ArgumentException(pluginType.FullName + " is not a BepInEx plugin");
            if (PluginInfos.TryGetValue(meta.GUID, out var existing) && existing)
            {
                Log.LogWarning($"Skipping [{meta.Name} {meta.Version}] because a plugin with GUID {meta.GUID} is already loaded");
                return existing;
            }
            Log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
            try
            {
                var plugin = (BaseUnityPlugin)new GameObject(meta.GUID).AddComponent(pluginType);
                PluginInfos[meta.GUID] = plugin;
                return plugin;
            }
            catch (Exception ex)
            {
                Log.LogError($"Error loading [{meta.Name} {meta.Version}]: {ex}");
                PluginInfos.Remove(meta.GUID);
                return null;
            }
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        // Host side: every line written by any log source, as printed to the console.
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(string level, string source, object data)
        {
            var line = $"[{level,-7}:{source}] {data}";
            lock (Lines) Lines.Add(line);
            Console.Out.WriteLine(line);
        }
    }

    /// <summary>
    /// This stub has only the Info, Warning and Error levels. The real ManualLogSource also logs at
    /// Debug, Message and Fatal, and through a general Log(level, data) call.
    /// </summary>
    public class ManualLogSource
    {
        readonly string SourceName;
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void LogInfo(object data) => Logger.Write("Info", SourceName, data);
        public void LogWarning(object data) => Logger.Write("Warning", SourceName, data);
        public void LogError(object data) => Logger.Write("Error", SourceName, data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        internal readonly string Description;
        internal readonly AcceptableValueBase AcceptableValues;
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T MinValue, MaxValue;
        public AcceptableValueRange(T minValue, T maxValue)
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }
        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (v.CompareTo(MinValue) < 0) return MinValue;
            if (v.CompareTo(MaxValue) > 0) return MaxValue;
            return v;
        }
        internal override string ToDescriptionString() =>
            $"# Acceptable value range: From {ConfigFile.Format(MinValue)} to {ConfigFile.Format(MaxValue)}";
    }

    public abstract class ConfigEntryBase
    {
        internal string Section, Key;
        internal ConfigDescription Description;
        internal ConfigFile File;
        internal abstract Type SettingType { get; }
        internal abstract object DefaultBoxed { get; }
        internal abstract object CurrentBoxed { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        readonly T defaultValue;
        T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            File = file; Section = section; Key = key; Description = description ?? new ConfigDescription("");
            this.defaultValue = Clamp(defaultValue);
            value = this.defaultValue;
        }

        public T Value
        {
            get => value;
            // Here a changed value is always written straight to disk. The real setter also raises
            // SettingChanged and saves only while SaveOnConfigSet is on; neither the event nor
            // that switch exists in this stub.
            set
            {
                var v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, this.value)) return;
                this.value = v;
                File.Save();
            }
        }

        internal void Load(T v) { value = Clamp(v); }
        T Clamp(T v) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(v) : v;
        internal override Type SettingType => typeof(T);
        internal override object DefaultBoxed => defaultValue;
        internal override object CurrentBoxed => value;
    }

    public class ConfigFile
    {
        readonly string path;
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet, kept so a save does not lose them.
        readonly Dictionary<(string, string), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            path = Path.GetFullPath(configPath);
            owner = ownerMetadata;
            if (File.Exists(path)) Read();
            if (saveOnInit) Save();
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // This stub only checks that names are non-empty, then trims them. Real BepInEx throws
            // on leading or trailing whitespace, and on characters such as =, brackets and quotes
            // in a section or key.
            if (string.IsNullOrWhiteSpace(section) || string.IsNullOrWhiteSpace(key)) throw new ArgumentException("Section and key must be non-empty");
            section = section.Trim(); key = key.Trim();
            lock (entries)
            {
                var existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
                if (existing != null)
                    return existing as ConfigEntry<T> ?? throw new ArgumentException($"Setting [{section}] {key} is already bound with type {existing.SettingType.Name}");
                var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
                if (orphans.TryGetValue((section, key), out var text))
                {
                    orphans.Remove((section, key));
                    try { entry.Load((T)Parse(text, typeof(T))); }
                    catch (Exception)
                    {
                        Logger.Write("Warning", "BepInEx", $"Config value of setting \"{section}.{key}\" could not be parsed and will be ignored. Reason: invalid value \"{text}\"");
                    }
                }
                entries.Add(entry);
                Save();
                return entry;
            }
        }

        internal static object Parse(string text, Type type)
        {
            // Strings come back exactly as stored in this stub. The real TOML converter unescapes
            // backslash sequences when reading and escapes them when writing.
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(bool)) return bool.Parse(text);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);
            return value?.ToString() ?? "";
        }

        internal void Save()
        {
            lock (entries)
            {
                var sb = new StringBuilder();
                if (owner != null)
                    sb.Append("## Settings file was created by plugin ").Append(owner.Name).Append(" v").Append(owner.Version).AppendLine()
                      .Append("## Plugin GUID: ").Append(owner.GUID).AppendLine().AppendLine();
                var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Item1)).Distinct().OrderBy(s => s, StringComparer.Ordinal);
                foreach (var section in sections)
                {
                    sb.Append('[').Append(section).Append(']').AppendLine().AppendLine();
                    foreach (var e in entries.Where(e => e.Section == section).OrderBy(e => e.Key, StringComparer.Ordinal))
                    {
                        if (!string.IsNullOrEmpty(e.Description.Description))
                            foreach (var d in e.Description.Description.Split('\n')) sb.Append("## ").Append(d.TrimEnd('\r')).AppendLine();
                        sb.Append("# Setting type: ").Append(e.SettingType.Name).AppendLine();
                        sb.Append("# Default value: ").Append(Format(e.DefaultBoxed)).AppendLine();
                        if (e.Description.AcceptableValues != null) sb.Append(e.Description.AcceptableValues.ToDescriptionString()).AppendLine();
                        else if (e.SettingType.IsEnum) sb.Append("# Acceptable values: ").Append(string.Join(", ", Enum.GetNames(e.SettingType))).AppendLine();
                        sb.Append(e.Key).Append(" = ").Append(Format(e.CurrentBoxed)).AppendLine().AppendLine();
                    }
                    foreach (var o in orphans.Where(o => o.Key.Item1 == section).OrderBy(o => o.Key.Item2, StringComparer.Ordinal))
                        sb.Append(o.Key.Item2).Append(" = ").Append(o.Value).AppendLine().AppendLine();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
        }
    }
}
