// Stand-in for BepInEx's settings file (BepInEx.Configuration): a value already in the file wins over the
// default, and the file is written with every bound entry on Bind and whenever a value is set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();

        public ConfigFile(string configFilePath)
        {
            ConfigFilePath = configFilePath;
            if (!File.Exists(configFilePath)) return;
            string section = "";
            foreach (string line in File.ReadAllLines(configFilePath).Select(l => l.Trim()))
            {
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && equals > 0) _fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, whereas BepInEx returns
        /// the entry already bound.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = _fileValues.TryGetValue(section + "." + key, out string text) ? ConfigEntryBase.Parse<T>(text) : defaultValue;
            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, description, value);
            _entries.Add(entry);
            Save();
            return entry;
        }

        internal void Save()
        {
            StringBuilder text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Section))
            {
                text.AppendLine($"[{section.Key}]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                    text.AppendLine($"## {entry.Description}").AppendLine($"{entry.Key} = {entry.SerializedValue}").AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, string description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public string Description { get; }
        internal abstract string SerializedValue { get; }

        internal static T Parse<T>(string text) =>
            typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
    }

    public class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile _file;
        private T _value;

        internal ConfigEntry(ConfigFile file, string section, string key, string description, T value) : base(section, key, description)
        {
            _file = file;
            _value = value;
        }

        public T Value
        {
            get => _value;
            set
            {
                _value = value;
                _file.Save();
            }
        }

        internal override string SerializedValue => Convert.ToString(_value, CultureInfo.InvariantCulture);
    }
}
