// Stand-in for BepInEx's config: a plain file of [section] and key = value lines, the
// descriptions as comments above them. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public record ConfigDefinition(string Section, string Key);

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    /// <summary>
    /// Unlike BepInEx, which throws when minValue is not lower than maxValue, this stub makes no
    /// such check.
    /// </summary>
    public class AcceptableValueRange<T>(T minValue, T maxValue) : AcceptableValueBase where T : IComparable
    {
        public override object Clamp(object value) =>
            minValue.CompareTo(value) > 0 ? minValue : maxValue.CompareTo(value) < 0 ? maxValue : value;
    }

    public class AcceptableValueList<T>(params T[] acceptableValues) : AcceptableValueBase
    {
        // A value not in the list becomes the first one.
        public override object Clamp(object value) => acceptableValues.Contains((T)value) ? value : acceptableValues[0];
    }

    public class ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
    {
        public string Description { get; } = description;
        public AcceptableValueBase AcceptableValues { get; } = acceptableValues;
    }

    public abstract class ConfigEntryBase(Type settingType, object value, ConfigDescription description)
    {
        public ConfigDescription Description { get; } = description;
        public object BoxedValue { get; private set; } = value;

        // Text that does not parse as the setting's type leaves the value as it was.
        public void SetSerializedValue(string value)
        {
            try
            {
                object parsed = Convert.ChangeType(value.Trim(), settingType, CultureInfo.InvariantCulture);
                BoxedValue = Description.AcceptableValues?.Clamp(parsed) ?? parsed;
            }
            catch (FormatException)
            {
            }
        }
    }

    public class ConfigEntry<T>(T value, ConfigDescription description) : ConfigEntryBase(typeof(T), value, description)
    {
        public T Value => (T)BoxedValue;
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Reload();
        }

        public string ConfigFilePath { get; }

        // Entries in the file that nothing has bound; Save writes them back.
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public ICollection<ConfigDefinition> Keys => _entries.Keys;

        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigDefinition definition = new ConfigDefinition(section, key);
            ConfigEntry<T> entry = new ConfigEntry<T>(defaultValue, description);
            _entries[definition] = entry;
            // Binding a key a second time here makes a new entry in place of the old one, while
            // BepInEx returns the entry already bound.
            if (OrphanedEntries.Remove(definition, out string stored)) entry.SetSerializedValue(stored);
            Save();
            return entry;
        }

        public void Reload()
        {
            OrphanedEntries.Clear();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && eq > 0)
                {
                    ConfigDefinition definition = new ConfigDefinition(section, line[..eq].Trim());
                    string value = line[(eq + 1)..].Trim();
                    if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
        }

        public void Save()
        {
            var lines = _entries.Select(e => (e.Key, Text: Convert.ToString(e.Value.BoxedValue, CultureInfo.InvariantCulture), Comment: e.Value.Description.Description))
                .Concat(OrphanedEntries.Select(e => (e.Key, Text: e.Value, Comment: (string)null)));
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            using StreamWriter writer = new StreamWriter(ConfigFilePath);
            foreach (var group in lines.GroupBy(l => l.Key.Section))
            {
                writer.WriteLine($"[{group.Key}]");
                foreach (var (definition, text, comment) in group)
                {
                    writer.WriteLine();
                    // Only the description is written, as ## lines; BepInEx's Save also writes a
                    // header and # lines for the setting type, the default value and the
                    // acceptable values.
                    foreach (string commentLine in comment?.Split('\n') ?? []) writer.WriteLine($"## {commentLine}");
                    writer.WriteLine($"{definition.Key} = {text}");
                }
                writer.WriteLine();
            }
        }
    }
}
