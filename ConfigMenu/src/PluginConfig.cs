using System.IO;

namespace ConfigMenu;

/// <summary>
/// One BepInEx plugin's configuration: its sections (for splitting the list into
/// tabs) and a snapshot of which entries exist.  The live values stay in the owning
/// <c>ConfigFile</c>, so reads are always current.
/// </summary>
internal sealed class PluginConfig
{
    public PluginConfig(string guid, string name, string version, BepInEx.Configuration.ConfigFile file)
    {
        Guid = guid;
        Name = name;
        Version = version;
        File = file;
        // Stored once at construction, so it does not follow later changes to the file's location.
        ConfigPath = DisplayPath(file.ConfigFilePath);
    }

    public string Guid { get; }
    public string Name { get; }
    public string Version { get; }
    public BepInEx.Configuration.ConfigFile File { get; }

    /// <summary>User-facing location of the .cfg file being edited.</summary>
    public string ConfigPath { get; }

    /// <summary>Categories sorted by name; BuildSections() refreshes this.</summary>
    public List<ConfigSection> Sections { get; } = new();

    /// <summary>Total number of non-empty entries; 0 means nothing to configure.</summary>
    public int EntryCount { get; private set; }

    /// <summary>
    /// Snapshot of the file: entries are read through the ConfigFile, so a rescan
    /// sees settings added since the last open.
    /// </summary>
    public void BuildSections()
    {
        Sections.Clear();
        EntryCount = 0;

        IEnumerable<BepInEx.Configuration.ConfigEntryBase> entries;
        try
        {
            // Enumerating the live ConfigFile can throw; an unreadable file then yields no
            // sections rather than aborting the scan.
            entries = File.Values;
        }
        catch (Exception)
        {
            entries = Array.Empty<BepInEx.Configuration.ConfigEntryBase>();
        }

        // A null section and an empty one fall into the same group, and both are later shown as
        // "General".
        foreach (var group in entries.GroupBy(entry => entry.Definition.Section ?? string.Empty)
                                     .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase))
        {
            var section = new ConfigSection(string.IsNullOrWhiteSpace(group.Key) ? "General" : group.Key);
            // Keys sort case-insensitively, so entries differing only by case keep their relative
            // order from the file.
            section.Entries.AddRange(group.OrderBy(entry => entry.Definition.Key, StringComparer.OrdinalIgnoreCase));
            if (section.Entries.Count == 0)
                continue;

            Sections.Add(section);
            EntryCount += section.Entries.Count;
        }
    }

    /// <summary>Show the path relative to the game folder when it sits inside it.</summary>
    private static string DisplayPath(string fullPath)
    {
        // Blank input gives an empty path rather than a bare prefix.
        if (string.IsNullOrWhiteSpace(fullPath))
            return string.Empty;

        try
        {
            var configRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(BepInEx.Paths.ConfigPath)) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(fullPath);
            // The root ends in a separator, so a sibling folder whose name starts with the config
            // folder's name does not pass.
            if (full.StartsWith(configRoot, StringComparison.OrdinalIgnoreCase))
            {
                var relative = full.Substring(configRoot.Length)
                                   .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                // Forward slashes are used so the text reads the same on every platform.
                return "BepInEx/config/" + relative.Replace('\\', '/');
            }
        }
        catch (Exception)
        {
            // fall through to the raw path
        }

        // Reached for files outside the config folder and whenever resolving either path throws.
        return fullPath.Replace('\\', '/');
    }
}

/// <summary>One category of a configuration file.</summary>
internal sealed class ConfigSection
{
    public ConfigSection(string name) => Name = name;

    public string Name { get; }
    public List<BepInEx.Configuration.ConfigEntryBase> Entries { get; } = new();
}
