// Stand-in for BepInEx's ConfigFile: binds settings and keeps them in a real .cfg file in BepInEx's layout.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        readonly Dictionary<ConfigDefinition, IConfigEntry> entries = new Dictionary<ConfigDefinition, IConfigEntry>();
        // Values read from the file for settings that nobody has bound yet; a later Bind takes them up.
        readonly Dictionary<ConfigDefinition, string> orphans = new Dictionary<ConfigDefinition, string>();
        readonly BepInPlugin owner;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        internal ConfigFile(string configPath, bool saveOnInit, BepInPlugin owner)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            this.owner = owner;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (entries.TryGetValue(definition, out var existing)) return (ConfigEntry<T>)existing;
            if (!ConfigValues.Supports(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription ?? new ConfigDescription(""));
            entries.Add(definition, entry);
            if (orphans.TryGetValue(definition, out var text))
            {
                ((IConfigEntry)entry).Load(text);
                orphans.Remove(definition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        internal void OnSettingChanged()
        {
            if (SaveOnConfigSet) Save();
        }

        // Reads the file: "[Section]" starts a section, "Key = Value" sets a setting, lines starting with '#' are comments.
        internal void Reload()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, split).Trim());
                string value = line.Substring(split + 1).Trim();
                if (entries.TryGetValue(definition, out var entry)) entry.Load(value);
                else orphans[definition] = value;
            }
        }

        /// <summary>
        /// Internal in this stub, while BepInEx's Save and Reload are public.
        /// </summary>
        internal void Save()
        {
            var text = new StringBuilder();
            if (owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + owner.Name + " v" + owner.Version);
                text.AppendLine("## Plugin GUID: " + owner.GUID);
                text.AppendLine();
            }
            var settings = entries.Keys.Select(d => (d, (string)null)).Concat(orphans.Select(o => (o.Key, o.Value)));
            foreach (var section in settings.GroupBy(s => s.Item1.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + section.Key + "]");
                text.AppendLine();
                foreach (var (definition, orphan) in section.OrderBy(s => s.Item1.Key, StringComparer.Ordinal))
                {
                    if (orphan != null)
                    {
                        text.AppendLine(definition.Key + " = " + orphan);
                        text.AppendLine();
                        continue;
                    }
                    var entry = entries[definition];
                    if (entry.Description.Description.Length > 0)
                        foreach (string line in entry.Description.Description.Split('\n')) text.AppendLine("## " + line.TrimEnd('\r'));
                    text.AppendLine("# Setting type: " + entry.SettingType.Name);
                    text.AppendLine("# Default value: " + entry.DefaultText);
                    // For a [Flags] enum, BepInEx also writes a line saying that several values
                    // can be joined with commas, but this stub does not.
                    if (entry.Description.AcceptableValues != null) text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
                    else if (entry.SettingType.IsEnum) text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
                    text.AppendLine(definition.Key + " = " + entry.Text);
                    text.AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }
    }

    public partial class ConfigDefinition
    {
        /// <summary>
        /// This stub does not check the names, while BepInEx throws ArgumentException for '=',
        /// newlines, brackets or surrounding whitespace in a section or key.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }

        public string Key { get; }

        public override bool Equals(object obj) => obj is ConfigDefinition other && other.Section == Section && other.Key == Key;

        public override int GetHashCode() => HashCode.Combine(Section, Key);
    }

    public partial class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            // In this stub a null description becomes empty text, while BepInEx throws
            // ArgumentNullException.
            Description = description ?? "";
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }

        public AcceptableValueBase AcceptableValues { get; }
    }
}
