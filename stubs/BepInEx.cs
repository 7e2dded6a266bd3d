// Stand-in for BepInEx (not served by any registry): the plug-in base class, its logger and a
// config file that loads and writes its values at its path, clamps to acceptable ranges and
// raises SettingChanged.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    /// <summary>
    /// Empty in this stub. BepInEx's PluginInfo carries the plug-in's metadata, instance and
    /// location.
    /// </summary>
    public class PluginInfo { }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The loader sets these before the plug-in's Awake: Paths.ConfigPath names the folder.
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new Logging.ManualLogSource(info.Name);
            // The file is created with saveOnInit true, so a missing file is written at once.
            // BepInEx passes false here and also gives the file the plug-in's metadata.
            Config = new Configuration.ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), true);
        }

        public Configuration.ConfigFile Config { get; }
        protected Logging.ManualLogSource Logger { get; }
    }

    public static class Paths
    {
        public static string ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Nothing ever fills this stub, so every lookup of another plug-in misses. In BepInEx the
        /// chainloader adds each plug-in it loads.
        /// </summary>
        public static readonly Dictionary<string, PluginInfo> PluginInfos = new();
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public class ManualLogSource
    {
        // Every line any source logged, for the host to print.
        public static readonly List<string> Lines = new();
        public static event Action<string> Logged;

        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }

        public void Log(LogLevel level, object data)
        {
            var line = $"[{level,-7}:{SourceName}] {data}";
            lock (Lines) Lines.Add(line);
            Logged?.Invoke(line);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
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
        /// <summary>
        /// No check that the minimum is below the maximum. BepInEx throws an ArgumentException in
        /// that case.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public T MinValue { get; }
        public T MaxValue { get; }
        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;
        public override string ToDescriptionString() => $"# Acceptable value range: From {MinValue} to {MaxValue}";
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are dropped in this stub. BepInEx keeps them in Tags.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public readonly struct ConfigDefinition
    {
        /// <summary>
        /// No check of the section and key for characters that would break the file. BepInEx throws
        /// an ArgumentException on such characters.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public string Section { get; }
        public string Key { get; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers) { MainKey = mainKey; Modifiers = modifiers; }
        public static readonly KeyboardShortcut Empty = new(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers { get; }

        // True in the frame the main key goes down while every modifier is held.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && (Modifiers ?? Enumerable.Empty<KeyCode>()).All(Input.GetKey);

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers ?? Enumerable.Empty<KeyCode>()));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        internal string Serialize() => BoxedValue switch
        {
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            null => "",
            var v => v.ToString(),
        };

        /// <summary>
        /// A value that fails to parse is skipped silently and the entry keeps its default. BepInEx
        /// logs a warning for such a value.
        /// </summary>
        internal void Deserialize(string text)
        {
            try
            {
                BoxedValue = SettingType == typeof(string) ? text
                    : SettingType == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text)
                    : SettingType.IsEnum ? Enum.Parse(SettingType, text, true)
                    : Convert.ChangeType(text, SettingType, CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) => value = Clamp(defaultValue);

        public T Value
        {
            get => value;
            set
            {
                var clamped = Clamp(value);
                if (Equals(this.value, clamped)) return;
                this.value = clamped;
                ConfigFile.OnSettingChanged(this);
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T raw) => Description.AcceptableValues is { } range ? (T)range.Clamp(raw) : raw;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new();
        private readonly Dictionary<(string, string), string> stored = new();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigEntryBase> Values => entries;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        // Takes the value kept in the file for this section and key, or writes the default there.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // Only entries of the same type match here, so binding a key again with another type
            // adds a second entry for that key. In BepInEx the lookup finds the first entry and
            // the cast to the new type throws.
            var existing = entries.OfType<ConfigEntry<T>>().FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key);
            if (existing != null) return existing;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, configDescription);
            entries.Add(entry);
            if (stored.TryGetValue((section, key), out var text)) entry.Deserialize(text);
            Save();
            return entry;
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            Save();
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
        }

        private void Read()
        {
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && line.IndexOf('=') is var at and > 0)
                    stored[(section, line[..at].Trim())] = line[(at + 1)..].Trim();
            }
        }

        /// <summary>
        /// Only bound entries are written, so any value read for a key that is not bound yet is
        /// dropped from the file. BepInEx keeps such orphaned values and also writes a plug-in
        /// header and a default value line for each setting.
        /// </summary>
        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in entries.GroupBy(e => e.Definition.Section))
            {
                text.Append('[').Append(group.Key).AppendLine("]").AppendLine();
                foreach (var entry in group)
                {
                    text.Append("## ").AppendLine(entry.Description.Description);
                    text.Append("# Setting type: ").AppendLine(entry.SettingType.Name);
                    if (entry.Description.AcceptableValues is { } range) text.AppendLine(range.ToDescriptionString());
                    text.Append(entry.Definition.Key).Append(" = ").AppendLine(entry.Serialize()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
