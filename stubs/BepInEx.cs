// Small working replacement for the BepInEx plug-in host: BaseUnityPlugin, its attributes, Paths and a
// ConfigFile kept in a real "[Section]\nkey = value" file (unbound keys survive as orphaned entries).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// This is a writable field here, so the host can point it anywhere. In BepInEx it is a
        /// read-only property set by the loader.
        /// </summary>
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string guid, DependencyFlags flags = DependencyFlags.HardDependency) { DependencyGUID = guid; Flags = flags; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ConfigFile _config;
        /// <summary>The plug-in's own file, named after its GUID under Paths.ConfigPath.</summary>
        public ConfigFile Config => _config ??= new ConfigFile(Path.Combine(Paths.ConfigPath,
            (GetType().GetCustomAttribute<BepInPlugin>()?.GUID ?? GetType().Name) + ".cfg"), true);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public bool Equals(ConfigDefinition o) => o != null && Section == o.Section && Key == o.Key;
        public override bool Equals(object o) => Equals(o as ConfigDefinition);
        public override int GetHashCode() => (Section ?? "").GetHashCode() * 31 + (Key ?? "").GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public string Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public abstract Type SettingType { get; }

        internal static string Write(object v) => v is bool b ? (b ? "true" : "false")
            : Convert.ToString(v, CultureInfo.InvariantCulture);
        internal static bool TryRead(string text, Type type, out object value)
        {
            try { value = type.IsEnum ? Enum.Parse(type, text.Trim(), true) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { value = null; return false; }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T _value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile?.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        public override Type SettingType => typeof(T);
        internal void Load(T value) => _value = value;
    }

    public class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read from the file whose keys nothing has bound; written back on Save.</summary>
        internal Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string configPath, bool saveOnInit = false)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                var def = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                string text = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(def, out var e) && ConfigEntryBase.TryRead(text, e.SettingType, out object v)) e.BoxedValue = v;
                else if (e == null) OrphanedEntries[def] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            var def = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(def, out var old)) return (ConfigEntry<T>)old;
            var entry = new ConfigEntry<T> { ConfigFile = this, Definition = def, Description = description };
            entry.Load(defaultValue);
            if (OrphanedEntries.TryGetValue(def, out string text))
            {
                OrphanedEntries.Remove(def);
                if (ConfigEntryBase.TryRead(text, typeof(T), out object v)) entry.Load((T)v);
            }
            _entries[def] = entry;
            Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        /// <summary>
        /// Each setting gets only its "## description" line. BepInEx's file also carries a header
        /// and the setting type and default value for each entry.
        /// </summary>
        public void Save()
        {
            var lines = new List<(ConfigDefinition def, string desc, string value)>();
            foreach (var e in _entries.Values) lines.Add((e.Definition, e.Description, ConfigEntryBase.Write(e.BoxedValue)));
            foreach (var o in OrphanedEntries) lines.Add((o.Key, null, o.Value));
            var w = new System.Text.StringBuilder();
            foreach (var group in lines.GroupBy(l => l.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                w.Append('[').Append(group.Key).Append("]\n");
                foreach (var l in group)
                {
                    if (!string.IsNullOrEmpty(l.desc)) w.Append("## ").Append(l.desc.Replace("\n", " ")).Append('\n');
                    w.Append(l.def.Key).Append(" = ").Append(l.value).Append('\n');
                }
                w.Append('\n');
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, w.ToString());
        }
    }
}
