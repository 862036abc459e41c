// Stands in for the BepInEx loader's configuration: the settings file in the loader's text format,
// its entries and value conversion, written from what the plug-in calls. It is not the loader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    /// <summary>
    /// The section and key are not checked here, while BepInEx rejects names with certain
    /// characters or with whitespace at either end.
    /// </summary>
    public sealed record ConfigDefinition(string Section, string Key);

    public sealed class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Nothing checks that minValue is below maxValue, while BepInEx's constructor throws when it
    /// is not.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public sealed class ConfigFile
    {
        private static readonly ManualLogSource log = new ManualLogSource("BepInEx");
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        /// <summary>Values read for keys that are not bound; Save writes them back.</summary>
        private readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing))
                return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            entries[definition] = entry;
            if (orphans.Remove(definition, out string text))
                entry.SetSerializedValue(text);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public bool Remove(ConfigDefinition key) => entries.Remove(key);

        /// <summary>Reads the file again; each bound entry takes its value through SetSerializedValue.</summary>
        public void Reload()
        {
            orphans.Clear();
            // No ConfigReloaded event follows the read here, unlike BepInEx, which raises one
            // after a reload.
            Read();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var lines = new List<string>();
            var values = entries.Keys.Concat(orphans.Keys).OrderBy(key => key.Section, StringComparer.Ordinal);
            foreach (var section in values.GroupBy(key => key.Section))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (var definition in section)
                {
                    if (entries.TryGetValue(definition, out var entry))
                    {
                        if (!string.IsNullOrEmpty(entry.Description?.Description))
                            lines.Add("## " + entry.Description.Description);
                        lines.Add("# Setting type: " + entry.SettingType.Name);
                        lines.Add("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
                    }
                    lines.Add(definition.Key + " = " + (entry != null ? entry.GetSerializedValue() : orphans[definition]));
                    lines.Add("");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal void Changed()
        {
            if (SaveOnConfigSet)
                Save();
        }

        internal static void Warn(string text) => log.LogWarning(text);

        private void Read()
        {
            if (!File.Exists(ConfigFilePath))
                return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                    section = line.Substring(1, line.Length - 2);
                else if (equals >= 0)
                {
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    string text = line.Substring(equals + 1).Trim();
                    if (entries.TryGetValue(definition, out var entry))
                        entry.SetSerializedValue(text);
                    else
                        orphans[definition] = text;
                }
            }
        }
    }

    public abstract class ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
    {
        public ConfigFile ConfigFile { get; } = configFile;
        public ConfigDefinition Definition { get; } = definition;
        public Type SettingType { get; } = settingType;
        public object DefaultValue { get; } = defaultValue;
        public ConfigDescription Description { get; } = description;
        public abstract object BoxedValue { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Text that does not parse keeps the old value.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetSerializedValue(string value)
        {
            // Only a FormatException keeps the old value here, and any other exception propagates;
            // BepInEx catches every exception from the conversion and logs a warning.
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (FormatException) { ConfigFile.Warn("Could not read " + Definition.Section + "." + Definition.Key + " = " + value + "; the old value stays."); }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T current;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description) => current = Clamp(defaultValue);

        public event EventHandler SettingChanged;

        /// <summary>Clamped to the acceptable values; SettingChanged is raised only when the value changes.</summary>
        public T Value
        {
            get => current;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(current, value))
                    return;
                current = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Changed();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T input) => Description?.AcceptableValues == null ? input : (T)Description.AcceptableValues.Clamp(input);
    }

    /// <summary>Converts the bound types to and from the file's text.</summary>
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType == typeof(float))
                return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(string))
                return ((string)value).Replace("\\", "\\\\").Replace("\r", "\\r").Replace("\n", "\\n");
            if (valueType == typeof(KeyboardShortcut))
                return value.ToString();
            // Any type besides these four throws here, while BepInEx's converter also handles
            // others, such as numbers and enums.
            throw new NotSupportedException("No conversion for " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType == typeof(float))
                return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(string))
                return Unescape(value);
            if (valueType == typeof(KeyboardShortcut))
                return KeyboardShortcut.Deserialize(value);
            throw new NotSupportedException("No conversion for " + valueType);
        }

        private static string Unescape(string value)
        {
            var text = new System.Text.StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] != '\\' || i + 1 == value.Length)
                    text.Append(value[i]);
                else
                    text.Append(value[++i] switch { 'n' => '\n', 'r' => '\r', var other => other });
            }
            return text.ToString();
        }
    }

    /// <summary>A main key and the modifiers held with it; text like "F7" or "F7 + LeftShift".</summary>
    public readonly struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            this.modifiers = modifiers;
        }

        public KeyCode MainKey { get; }
        /// <summary>
        /// Other modifier keys held at the same time do not stop a match here, while BepInEx does
        /// not count a shortcut as down when an extra modifier is held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey) && (modifiers ?? Array.Empty<KeyCode>()).All(Input.GetKey);

        public static KeyboardShortcut Deserialize(string text)
        {
            // An unknown key name throws here, so SetSerializedValue keeps the old shortcut;
            // BepInEx logs an error and gives Empty instead.
            var keys = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => Enum.TryParse(name, out KeyCode key) ? key : throw new FormatException("Unknown key " + name)).ToArray();
            return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public override string ToString() => MainKey == KeyCode.None ? "" : string.Join(" + ", new[] { MainKey }.Concat(modifiers ?? Array.Empty<KeyCode>()));
        public bool Equals(KeyboardShortcut other) => ToString() == other.ToString();
        public override bool Equals(object other) => other is KeyboardShortcut shortcut && Equals(shortcut);
        public override int GetHashCode() => ToString().GetHashCode();
    }
}
