/*
 * Stand-in for BepInEx (not BepInEx): the plug-in attributes, BaseUnityPlugin with its Logger, Config and Info, a
 * ConfigFile that reads and writes a real .cfg file, ConfigEntry values clamped by AcceptableValueRange, a
 * ManualLogSource printing to the console, and a Chainloader that creates a plug-in on its manager object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public System.Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new System.Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }
    }

    /// <summary>Where BepInEx keeps its files; the host points ConfigPath at a folder of its own.</summary>
    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault()
                ?? throw new InvalidOperationException("A plug-in needs a BepInPlugin attribute.");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
            // This log source is not registered with any logger. BepInEx's plug-in base class
            // creates it through Logger.CreateLogSource, which adds it to the global list of
            // sources.
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), true, meta);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>Loads plug-ins as BepInEx does: each becomes a component of the one manager object.</summary>
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }
        public static BaseUnityPlugin Load(Type pluginType)
        {
            if (!ManagerObject) ManagerObject = new GameObject("BepInEx_Manager");
            var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(pluginType);
            PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            return plugin;
        }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public sealed class LogEventArgs : EventArgs
    {
        public object Data { get; } public LogLevel Level { get; } public ManualLogSource Source { get; }
        public LogEventArgs(object data, LogLevel level, ManualLogSource source) { Data = data; Level = level; Source = source; }
        public override string ToString() => $"[{Level,-7}:{Source.SourceName,10}] {Data}";
    }

    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;
        /// <summary>
        /// Prints every message straight to the console, then raises LogEvent. In BepInEx the
        /// source only raises the event, and the registered listeners decide where output goes. So
        /// here console lines appear even when no listener is attached.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            var e = new LogEventArgs(data, level, this);
            Console.WriteLine(e.ToString());
            LogEvent?.Invoke(this, e);
        }
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; } public string Key { get; }
        public override string ToString() => Section + "." + Key;
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }
        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue; MaxValue = maxValue;
        }
        public T MinValue { get; } public T MaxValue { get; }
        public override object Clamp(object value) { var v = (T)value; return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v; }
        public override bool IsValid(object value) => Equals(Clamp(value), value);
        public override string ToDescriptionString() => "# Acceptable value range: From " + ConfigFile.Format(MinValue) + " to " + ConfigFile.Format(MaxValue);
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags) { Description = description ?? ""; AcceptableValues = acceptableValues; Tags = tags; }
        public string Description { get; } public AcceptableValueBase AcceptableValues { get; } public object[] Tags { get; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = settingType; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        public ConfigFile ConfigFile { get; } public ConfigDefinition Definition { get; } public Type SettingType { get; }
        public object DefaultValue { get; } public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
        protected object ClampValue(object value) => Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        public string GetSerializedValue() => ConfigFile.Format(BoxedValue);
        /// <summary>
        /// Only a FormatException is caught here, and it is dropped silently. BepInEx catches any
        /// parse failure and logs a warning. Here an unknown enum name (ArgumentException from
        /// Enum.Parse) or a number too big for its type (OverflowException) escapes from Reload or
        /// Bind.
        /// </summary>
        public void SetSerializedValue(string text) { try { BoxedValue = ConfigFile.Parse(text, SettingType); } catch (FormatException) { } }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description) : base(file, definition, typeof(T), defaultValue, description)
        { value = (T)ClampValue(defaultValue); }
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T v = (T)ClampValue(value);
                if (Equals(this.value, v)) return;
                this.value = v; SettingChanged?.Invoke(this, EventArgs.Empty); ConfigFile.OnSettingChanged();
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
    }

    /// <summary>A .cfg file of [Section] blocks with "Key = Value" lines; values already in the file win over defaults.</summary>
    public sealed class ConfigFile
    {
        readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        readonly Dictionary<string, string> orphaned = new Dictionary<string, string>();
        readonly BepInPlugin owner;
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath; owner = ownerMetadata;
            if (File.Exists(configPath)) Reload(); else if (saveOnInit) Save();
        }

        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('='); if (eq < 0) continue;
                string key = section + "." + line.Substring(0, eq).Trim(), text = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(key, out ConfigEntryBase entry)) entry.SetSerializedValue(text); else orphaned[key] = text;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        /// <summary>
        /// Any type that Convert.ChangeType can handle binds here. BepInEx refuses, with an
        /// ArgumentException, a type that its TOML type converter cannot convert.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "." + key;
            if (entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries[id] = entry;
            if (orphaned.TryGetValue(id, out string text)) { orphaned.Remove(id); entry.SetSerializedValue(text); }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        internal void OnSettingChanged() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            var text = new StringBuilder();
            if (owner != null) text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version).AppendLine("## Plugin GUID: " + owner.GUID).AppendLine();
            // Only bound entries are written. Values still held in orphaned are left out, so a
            // Save removes from the file every key that is not bound yet, and each Bind triggers a
            // Save. BepInEx writes orphaned entries back to the file as well.
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in group)
                {
                    if (e.Description.Description.Length > 0) text.AppendLine("## " + e.Description.Description.Replace("\n", "\n## "));
                    text.AppendLine("# Setting type: " + e.SettingType.Name).AppendLine("# Default value: " + Format(e.DefaultValue));
                    if (e.Description.AcceptableValues != null) text.AppendLine(e.Description.AcceptableValues.ToDescriptionString());
                    text.AppendLine(e.Definition.Key + " = " + e.GetSerializedValue()).AppendLine();
                }
            }
            string dir = Path.GetDirectoryName(ConfigFilePath); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Format(object value) => value switch
        {
            null => "",
            bool b => b ? "true" : "false",
            float f => f.ToString("R", CultureInfo.InvariantCulture),
            IFormattable x => x.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Parse(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
