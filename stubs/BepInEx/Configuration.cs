// Replacement for BepInEx's configuration, written from its callers in this project: settings
// bound to a file, read back on Bind, kept within their acceptable values and written as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string _path;
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<string, string> _stored = new Dictionary<string, string>();

        // When false, a set leaves writing to Save.
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0)
                    _stored[section + "\n" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }

        // A value already in the file wins over the default, so settings survive a restart; text
        // that no longer converts keeps the default.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            // Each call appends a new entry, even when the same section and key are already bound,
            // and nothing rejects a type the converter can't handle. BepInEx instead returns the
            // existing entry for a repeated definition and throws for an unsupported type.
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), defaultValue, description);
            if (_stored.TryGetValue(section + "\n" + key, out string text))
            {
                try
                {
                    entry.Load(TomlTypeConverter.ConvertToValue(text, typeof(T)));
                }
                catch (Exception)
                {
                }
            }
            _entries.Add(entry);
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var section in _entries.GroupBy(e => e.Definition.Section))
            {
                // Only the section header, the description and the key line are written here,
                // without the setting type, default value and acceptable-value lines that BepInEx
                // puts in its files.
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section)
                {
                    if (!string.IsNullOrEmpty(entry.Description?.Description))
                        text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine(entry.Definition.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, text.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            return _entries.Select(e => new KeyValuePair<ConfigDefinition, ConfigEntryBase>(e.Definition, e)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private object _value;

        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription description)
        {
            _file = file;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description;
            Load(defaultValue);
        }

        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public object BoxedValue
        {
            get { return _value; }
            set
            {
                // Every set writes the file when SaveOnConfigSet is on, even if the value is
                // unchanged, and raises no SettingChanged event. BepInEx skips an unchanged value
                // and raises that event on a change.
                Load(value);
                if (_file.SaveOnConfigSet)
                    _file.Save();
            }
        }

        // Takes a value without writing the file, kept within the acceptable values.
        internal void Load(object value)
        {
            var acceptable = Description?.AcceptableValues;
            _value = acceptable == null ? value : acceptable.Clamp(value);
        }

        public string GetSerializedValue()
        {
            return TomlTypeConverter.ConvertToString(_value, SettingType);
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description)
        {
        }

        public T Value
        {
            get { return (T)BoxedValue; }
            set { BoxedValue = value; }
        }
    }

    public class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // Nothing here checks that min is below max; BepInEx's constructor throws an
            // ArgumentException when it is not.
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues)
        {
            // A null or empty list is accepted here, and an empty one then lets any value through
            // Clamp; BepInEx's constructor throws for either.
            AcceptableValues = acceptableValues;
        }

        // A value off the list falls back to the first one.
        public override object Clamp(object value)
        {
            return AcceptableValues.Length == 0 || Array.IndexOf(AcceptableValues, value) >= 0 ? value : AcceptableValues[0];
        }
    }

    public sealed class KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);

        private readonly KeyCode[] _modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            _modifiers = modifiers.Distinct().OrderBy(k => k).ToArray();
        }

        public KeyCode MainKey { get; }

        public override bool Equals(object obj)
        {
            var other = obj as KeyboardShortcut;
            return other != null && other.MainKey == MainKey && other._modifiers.SequenceEqual(_modifiers);
        }

        public override int GetHashCode()
        {
            return (int)MainKey;
        }

        // "LeftControl + F5": the modifiers, then the main key. The file holds the same text.
        public override string ToString()
        {
            return string.Join(" + ", _modifiers.Concat(new[] { MainKey }));
        }

        internal static KeyboardShortcut Parse(string text)
        {
            var keys = text.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim())).ToArray();
            return new KeyboardShortcut(keys.Last(), keys.Take(keys.Length - 1).ToArray());
        }
    }

    // Strings, bools, numbers (invariant culture), enums and every other type with a string
    // TypeConverter go through that converter; KeyboardShortcut through its own text.
    public static class TomlTypeConverter
    {
        public static bool CanConvert(Type type)
        {
            return type == typeof(KeyboardShortcut) || TypeDescriptor.GetConverter(type).CanConvertFrom(typeof(string));
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(KeyboardShortcut))
                return KeyboardShortcut.Parse(value);
            return TypeDescriptor.GetConverter(valueType).ConvertFromInvariantString(value);
        }

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(KeyboardShortcut))
                return value.ToString();
            return TypeDescriptor.GetConverter(valueType).ConvertToInvariantString(value);
        }
    }
}
