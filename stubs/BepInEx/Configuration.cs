// Stand-in for BepInEx 5's configuration: a ConfigFile keeps its entries in a .cfg file
// ([Section] headers, "Key = Value" lines), reads saved values when an entry is bound, and saves
// on every change, so settings persist between runs and can be edited by hand.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// Takes min and max as given, where BepInEx's own constructor throws when min is not below
        /// max.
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
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        /// <summary>
        /// Uses TypeDescriptor's invariant converters, where BepInEx converts values with its own
        /// TOML type converter.
        /// </summary>
        private static readonly TypeConverter Converter = TypeDescriptor.GetConverter(typeof(T));
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description, string savedValue)
            : base(file, section, key, description)
        {
            _value = Clamp(defaultValue);
            if (savedValue != null)
            {
                try
                {
                    _value = Clamp((T)Converter.ConvertFromInvariantString(savedValue));
                }
                catch (Exception)
                {
                    // An unreadable saved value leaves the default, as BepInEx does.
                }
            }
        }

        /// <summary>Raised only when a set changes the value.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set
            {
                T clamped = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(clamped, _value))
                {
                    return;
                }

                _value = clamped;
                ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public override string GetSerializedValue() => Converter.ConvertToInvariantString(_value);

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly Dictionary<(string, string), string> _saved = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (!line.StartsWith("#") && line.Contains('='))
                    {
                        int split = line.IndexOf('=');
                        _saved[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Binding the same key twice returns the first entry.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            foreach (ConfigEntryBase existing in _entries)
            {
                if (existing.Section == section && existing.Key == key)
                {
                    return (ConfigEntry<T>)existing;
                }
            }

            _saved.TryGetValue((section, key), out string savedValue);
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(string.Empty), savedValue);
            _entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>Writes every bound entry, and saved keys not bound in this run, grouped by section.</summary>
        public void Save()
        {
            var values = new Dictionary<(string, string), string>(_saved);
            var comments = new Dictionary<(string, string), string>();
            foreach (ConfigEntryBase entry in _entries)
            {
                values[(entry.Section, entry.Key)] = entry.GetSerializedValue();
                comments[(entry.Section, entry.Key)] = entry.Description.Description;
            }

            var text = new StringBuilder();
            foreach (IGrouping<string, KeyValuePair<(string, string), string>> section in values.GroupBy(p => p.Key.Item1).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).AppendLine("]").AppendLine();
                foreach (KeyValuePair<(string, string), string> pair in section)
                {
                    if (comments.TryGetValue(pair.Key, out string comment) && !string.IsNullOrEmpty(comment))
                    {
                        // Only the description goes above a key; BepInEx also writes the setting's
                        // type, default value and acceptable range as # lines.
                        text.Append("## ").AppendLine(comment);
                    }
                    text.Append(pair.Key.Item2).Append(" = ").AppendLine(pair.Value).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }
}
