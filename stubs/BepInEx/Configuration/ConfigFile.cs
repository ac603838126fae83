// Stand-in for the mod loader's settings file (BepInEx.Configuration.ConfigFile). Written from the
// plug-in's calls. Reads "[Section]" / "Key = value" text ('#' starts a comment line), keeps values
// of keys nobody bound yet as orphans until they are bound, and rewrites the whole file after each
// Bind and each value change: sections in first-bind order, every setting with its description,
// type, default and constraint as comment lines, then the orphans.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        private readonly object _lock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly List<ConfigEntryBase> _bindOrder = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly List<ConfigDefinition> _orphanOrder = new List<ConfigDefinition>();
        private bool _suspendSave;

        public string ConfigFilePath { get; }

        /// <summary>Save the file after every value change (on by default).</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised (sender: this file) after any bound setting's value really changed.</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        /// <summary>Definitions of the bound settings, in bind order (a copy).</summary>
        public ICollection<ConfigDefinition> Keys { get { lock (_lock) return _bindOrder.Select(e => e.Definition).ToList(); } }

        public ConfigEntryBase this[ConfigDefinition key] { get { lock (_lock) return _entries[key]; } }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Returns the setting, creating it on first call. A new setting takes the file's value when
        /// there is one that parses, else the default; either is clamped by the constraint.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            if (configDescription?.AcceptableValues != null && configDescription.AcceptableValues.ValueType != typeof(T))
                throw new ArgumentException("AcceptableValues are for " + configDescription.AcceptableValues.ValueType + ", the setting is " + typeof(T));

            lock (_lock)
            {
                if (_entries.TryGetValue(definition, out ConfigEntryBase existing))
                {
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("Setting " + definition + " is already bound as " + existing.SettingType);
                }

                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                if (_orphans.TryGetValue(definition, out string stored))
                {
                    _orphans.Remove(definition);
                    _orphanOrder.Remove(definition);
                    try
                    {
                        entry.Initialize(TomlTypeConverter.ConvertToValue<T>(stored));
                    }
                    catch (Exception e)
                    {
                        Log.LogWarning("Config value of setting \"" + definition + "\" could not be parsed, the default is used. Reason: " + e.Message + "; Value: " + stored);
                    }
                }
                _entries[definition] = entry;
                _bindOrder.Add(entry);
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Reads the file again: bound settings take its values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (_lock)
            {
                var values = new List<KeyValuePair<ConfigDefinition, string>>();
                string section = string.Empty;
                foreach (string raw in File.ReadAllLines(ConfigFilePath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq < 0) continue;
                    try
                    {
                        values.Add(new KeyValuePair<ConfigDefinition, string>(
                            new ConfigDefinition(section, line.Substring(0, eq).Trim()), line.Substring(eq + 1).Trim()));
                    }
                    catch (ArgumentException e)
                    {
                        Log.LogWarning("Skipping config line \"" + line + "\": " + e.Message);
                    }
                }

                _orphans.Clear();
                _orphanOrder.Clear();
                // Values applied here come from the file, so it is not rewritten while reading.
                _suspendSave = true;
                try
                {
                    foreach (var pair in values)
                    {
                        if (_entries.TryGetValue(pair.Key, out ConfigEntryBase entry))
                        {
                            entry.SetSerializedValue(pair.Value);
                        }
                        else
                        {
                            if (!_orphans.ContainsKey(pair.Key)) _orphanOrder.Add(pair.Key);
                            _orphans[pair.Key] = pair.Value;
                        }
                    }
                }
                finally
                {
                    _suspendSave = false;
                }
            }
        }

        /// <summary>Writes every bound setting and every orphan to the file.</summary>
        public void Save()
        {
            lock (_lock)
            {
                if (_suspendSave) return;
                var sections = new List<string>();
                var bodies = new Dictionary<string, StringBuilder>();
                StringBuilder Body(string section)
                {
                    if (!bodies.TryGetValue(section, out StringBuilder sb))
                    {
                        sections.Add(section);
                        bodies[section] = sb = new StringBuilder();
                    }
                    return sb;
                }

                // Sections are written in the order their first setting was bound, and each
                // section's orphans come after its bound settings. The mod loader's own file
                // groups bound settings and orphans together and writes the sections sorted by
                // name, so a file saved by this stub can be laid out differently from one the
                // loader writes.
                foreach (ConfigEntryBase entry in _bindOrder)
                {
                    StringBuilder sb = Body(entry.Definition.Section);
                    string description = entry.Description.Description;
                    if (!string.IsNullOrEmpty(description))
                        foreach (string line in description.Replace("\r\n", "\n").Split('\n'))
                            sb.Append("## ").Append(line).Append('\n');
                    sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                    sb.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
                    if (entry.Description.AcceptableValues != null)
                        sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
                }
                foreach (ConfigDefinition orphan in _orphanOrder)
                    Body(orphan.Section).Append(orphan.Key).Append(" = ").Append(_orphans[orphan]).Append("\n\n");

                var text = new StringBuilder();
                foreach (string section in sections)
                    text.Append('[').Append(section).Append("]\n\n").Append(bodies[section]);

                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        internal void OnSettingChanged(ConfigEntryBase changedSetting)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(changedSetting));
            if (SaveOnConfigSet) Save();
        }
    }
}
