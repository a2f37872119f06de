/*
 * Stand-in for BepInEx, the plugin loader that hosts BrireNo, which cannot be had here. It holds
 * the plugin base class with its Logger and Config, the plugin attributes, Chainloader.PluginInfos,
 * the log source (lines go to the console) and a ConfigFile that does its real work on a .cfg file
 * under Paths.ConfigPath: Bind returns the stored value, ranges clamp, lists fall back to their
 * first value, SettingChanged fires on every change, Save/Reload/SaveOnConfigSet work, and bool,
 * int, string and enum values serialize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// The GUID and flags are discarded here; BepInEx keeps them on the attribute as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    /// <summary>
    /// PluginInfo has no members here, while in BepInEx it carries the loaded plugin's metadata,
    /// instance and location.
    /// </summary>
    public class PluginInfo { }

    public static class Paths
    {
        /// <summary>
        /// This path is settable here and built from the current directory; in BepInEx it comes
        /// from the BepInEx root folder and callers cannot set it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true);
        }

        protected Logging.ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing fills this dictionary here, so it stays empty unless code adds to it; BepInEx's
        /// chainloader fills it with every loaded plugin, keyed by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);
        /// <summary>
        /// Lines go straight to the console here, while BepInEx hands each entry to its registered
        /// log listeners; LogDebug, LogMessage and LogFatal are also absent.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description; AcceptableValues = acceptableValues; Tags = tags;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        /// <summary>
        /// BepInEx's AcceptableValueBase also declares ToDescriptionString, which its config file
        /// writes above each setting; there is no counterpart here.
        /// </summary>
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : (MaxValue.CompareTo(value) < 0 ? MaxValue : value);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }
        public T[] AcceptableValues { get; }
        public override object Clamp(object value)
            => value is T v && AcceptableValues.Any(a => a.Equals(v)) ? value : AcceptableValues[0];
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);
        public void SetSerializedValue(string value) { BoxedValue = Deserialize(value, SettingType); }

        internal object ClampValue(object value)
            => Description?.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        internal static string Serialize(object value)
        {
            switch (value)
            {
                case bool b: return b ? "true" : "false";
                case int i: return i.ToString(CultureInfo.InvariantCulture);
                case string s: return s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
                default: return value.ToString();
            }
        }

        /// <summary>
        /// Only bool, int, enums and strings are read back here, whereas BepInEx's type converter
        /// also handles float, double and other registered types.
        /// </summary>
        internal static object Deserialize(string text, Type type)
        {
            text = text.Trim();
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] != '\\' || i + 1 == text.Length) { sb.Append(text[i]); continue; }
                char n = text[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n);
            }
            return sb.ToString();
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
            m_value = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => m_value;
            set
            {
                value = (T)ClampValue(value);
                if (Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> m_entries = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> m_orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        private static string Id(string section, string key) => section + "\u0001" + key;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = Id(section, key);
            if (m_entries.TryGetValue(id, out var existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            m_entries[id] = entry;
            if (m_orphans.TryGetValue(id, out var stored))
            {
                m_orphans.Remove(id);
                try { entry.SetSerializedValue(stored); } catch (FormatException) { } catch (ArgumentException) { }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        /// <summary>Reads the file into the bound entries; unknown keys are kept for a later Bind.</summary>
        public void Reload()
        {
            bool save = SaveOnConfigSet;
            SaveOnConfigSet = false;
            try
            {
                string section = "";
                foreach (var raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    string id = Id(section, line.Substring(0, eq).Trim()), value = line.Substring(eq + 1).Trim();
                    if (!m_entries.TryGetValue(id, out var entry)) { m_orphans[id] = value; continue; }
                    try { entry.SetSerializedValue(value); } catch (FormatException) { } catch (ArgumentException) { }
                }
            }
            finally { SaveOnConfigSet = save; }
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var lines = m_entries.Values.Select(e => (e.Definition.Section, e.Definition.Key, Text: Describe(e) + e.Definition.Key + " = " + e.GetSerializedValue()))
                .Concat(m_orphans.Select(o => (Section: o.Key.Split('\u0001')[0], Key: o.Key.Split('\u0001')[1], Text: o.Key.Split('\u0001')[1] + " = " + o.Value)));
            foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var l in section) sb.Append(l.Text).Append("\n\n");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        /// <summary>
        /// Unlike BepInEx, no acceptable-value line is written under the default value.
        /// </summary>
        private static string Describe(ConfigEntryBase e)
            => (e.Description != null ? "## " + e.Description.Description.Replace("\n", "\n## ") + "\n" : "")
               + "# Setting type: " + e.SettingType.Name + "\n# Default value: " + ConfigEntryBase.Serialize(e.DefaultValue) + "\n";
    }
}
