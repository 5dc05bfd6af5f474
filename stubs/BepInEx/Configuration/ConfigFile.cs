// Stand-in for BepInEx's ConfigFile: settings bound by plugins, kept in a .cfg text file in BepInEx's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly BepInPlugin _ownerMetadata;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
        private readonly List<ConfigDefinition> _order = new();
        private readonly Dictionary<ConfigDefinition, string> _orphaned = new();

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public int Count => _entries.Count;
        public ICollection<ConfigEntryBase> Values => _order.Select(d => _entries[d]).ToList();

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (_entries.TryGetValue(configDefinition, out var existing))
            {
                return existing as ConfigEntry<T>
                    ?? throw new InvalidOperationException($"The setting {configDefinition} is already bound with type {existing.SettingType.Name}");
            }
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(configDefinition);
            if (_orphaned.TryGetValue(configDefinition, out var text))
            {
                entry.LoadSerializedValue(text);
                _orphaned.Remove(configDefinition);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = _entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public void Reload()
        {
            var changed = new List<ConfigEntryBase>();
            _orphaned.Clear();
            var section = string.Empty;
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (eq < 0) continue;
                var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                var value = line.Substring(eq + 1).Trim();
                if (_entries.TryGetValue(definition, out var entry))
                {
                    if (entry.LoadSerializedValue(value) && !changed.Contains(entry)) changed.Add(entry);
                }
                else
                {
                    _orphaned[definition] = value;
                }
            }
            // BepInEx also raises a ConfigReloaded event after reloading; this stub has none.
            foreach (var entry in changed) RaiseChanged(entry);
        }

        public void Save()
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var writer = new StreamWriter(ConfigFilePath, false, new System.Text.UTF8Encoding(true));
            if (_ownerMetadata != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_ownerMetadata.Name} v{_ownerMetadata.Version}");
                writer.WriteLine($"## Plugin GUID: {_ownerMetadata.GUID}");
                writer.WriteLine();
            }
            var all = _order.Select(d => (Definition: d, Entry: _entries[d], Text: (string)null))
                .Concat(_orphaned.Select(o => (Definition: o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var group in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + group.Key + "]");
                foreach (var item in group)
                {
                    writer.WriteLine();
                    item.Entry?.WriteDescription(writer);
                    writer.WriteLine(item.Definition.Key + " = " + (item.Entry?.GetSerializedValue() ?? item.Text));
                }
                writer.WriteLine();
            }
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            if (SaveOnConfigSet) Save();
            RaiseChanged(entry);
        }

        private void RaiseChanged(ConfigEntryBase entry)
        {
            var args = new SettingChangedEventArgs(entry);
            entry.RaiseSettingChanged(this, args);
            SettingChanged?.Invoke(this, args);
        }
    }
}
