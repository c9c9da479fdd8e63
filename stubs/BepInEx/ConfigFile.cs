// Stand-in for BepInEx.Configuration (BepInEx can't be had here): a config file in BepInEx's plain
// text format, read when present and written with defaults and descriptions when not; entries that
// save the file whenever their value changes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _readValues = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Reload();
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntryBase this[string section, string key] => _entries.FirstOrDefault(e => e.Section == section && e.Key == key);

        /// <summary>Returns the same entry for the same section and key; a value read from the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            if (this[section, key] is ConfigEntry<T> existing)
            {
                return existing;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            _entries.Add(entry);
            if (_readValues.TryGetValue((section, key), out string serialized))
            {
                entry.Load(serialized);
            }
            else
            {
                // Only a key the file lacks needs writing, with its default.
                Save();
            }
            return entry;
        }

        /// <summary>
        /// Unlike BepInEx, whose Reload also gives each bound entry the value it reads, this stub
        /// only refreshes the stored text. Entries bound earlier keep their values, and only a
        /// later Bind of a new key picks the text up.
        /// </summary>
        public void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains('='))
                {
                    int split = line.IndexOf('=');
                    _readValues[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                }
            }
        }

        public void Save()
        {
            var text = new StringBuilder();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{group.Key}]").AppendLine();
                foreach (var entry in group)
                {
                    entry.WriteDescription(text);
                    text.AppendLine($"{entry.Key} = {entry.GetSerializedValue()}").AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, Type settingType, object defaultValue, ConfigDescription description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription("");
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(BoxedValue);

        /// <summary>Parses the text as the setting's type; throws when it can't.</summary>
        public void SetSerializedValue(string value) => BoxedValue = TypeDescriptor.GetConverter(SettingType).ConvertFromInvariantString(value);

        internal void WriteDescription(StringBuilder text)
        {
            text.AppendLine($"## {Description.Description}");
            text.AppendLine($"# Setting type: {SettingType.Name}");
            text.AppendLine($"# Default value: {TypeDescriptor.GetConverter(SettingType).ConvertToInvariantString(DefaultValue)}");
            if (Description.AcceptableValues != null)
            {
                text.AppendLine($"# {Description.AcceptableValues.ToDescriptionString()}");
            }
            else if (SettingType.IsEnum)
            {
                text.AppendLine($"# Acceptable values: {string.Join(", ", Enum.GetNames(SettingType))}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, ConfigDescription description)
            : base(configFile, section, key, typeof(T), defaultValue, description)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Kept within the acceptable values; a change saves the file.</summary>
        public T Value
        {
            get => _value;
            set
            {
                T newValue = Clamp(value);
                if (!Equals(newValue, _value))
                {
                    _value = newValue;
                    ConfigFile.Save();
                }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>
        /// An unreadable value is dropped silently, and any exception the clamp throws is dropped
        /// too. The public SetSerializedValue throws instead, where BepInEx logs a warning and
        /// keeps the old value.
        /// </summary>
        internal void Load(string serialized)
        {
            try
            {
                _value = Clamp((T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(serialized));
            }
            catch (Exception)
            {
                // An unreadable value keeps the default, and the next save writes the default back.
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// No check is made on the bounds, unlike BepInEx, which throws when the minimum is not
        /// lower than the maximum. With reversed bounds, Clamp returns MinValue for anything below
        /// it, even values above MaxValue.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
            {
                return MinValue;
            }
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() => FormattableString.Invariant($"Acceptable value range: From {MinValue} to {MaxValue}");
    }
}
