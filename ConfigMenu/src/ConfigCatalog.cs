/*
 * Builds the menu's list of plugin configurations from the plugins the IL2CPP chainloader already
 * holds, keeping only those with at least one config entry. Each plugin is read inside its own try
 * block, so one plugin's failure is logged and skipped while the rest still load. The result is
 * sorted by display name, then by GUID, both ignoring case.
 */
using BepInEx.Unity.IL2CPP;

namespace ConfigMenu;

/// <summary>
/// Finds the configuration files of all loaded plugins.  It inspects the plugin instances
/// already held by the BepInEx chainloader, so nothing new is loaded from disk.
/// </summary>
internal static class ConfigCatalog
{
    /// <param name="log">logs per-plugin failures instead of aborting the whole scan.</param>
    public static List<PluginConfig> Scan(BepInEx.Logging.ManualLogSource? log)
    {
        var catalog = new List<PluginConfig>();

        try
        {
            var chainloader = IL2CPPChainloader.Instance;
            if (chainloader is null)
            {
                log?.LogWarning("ConfigMenu: the BepInEx chainloader is not available yet.");
                return catalog;
            }

            foreach (var pair in chainloader.Plugins)
            {
                try
                {
                    var info = pair.Value;
                    if (info?.Instance is not BepInEx.Unity.IL2CPP.BasePlugin plugin)
                        continue;

                    var config = plugin.Config;
                    if (config is null || config.Count == 0)
                        continue;

                    // Blank metadata falls back step by step: a missing GUID uses the
                    // chainloader's dictionary key, and a missing name then uses that GUID.
                    var guid = string.IsNullOrWhiteSpace(info.Metadata?.GUID) ? pair.Key : info.Metadata.GUID;
                    var name = string.IsNullOrWhiteSpace(info.Metadata?.Name) ? guid : info.Metadata.Name;
                    var version = info.Metadata?.Version?.ToString() ?? string.Empty;

                    var pluginConfig = new PluginConfig(guid, name, version, config);
                    // EntryCount is only set by BuildSections, so it must run before the check
                    // below.
                    pluginConfig.BuildSections();
                    if (pluginConfig.EntryCount == 0)
                        continue;

                    catalog.Add(pluginConfig);
                }
                catch (Exception inner)
                {
                    log?.LogWarning($"ConfigMenu: could not read the configuration of '{pair.Key}': {inner.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // Plugins added before the failure are still returned, sorted.
            log?.LogError($"ConfigMenu: configuration scan failed: {ex}");
        }

        return catalog.OrderBy(plugin => plugin.Name, StringComparer.OrdinalIgnoreCase)
                      .ThenBy(plugin => plugin.Guid, StringComparer.OrdinalIgnoreCase)
                      .ToList();
    }
}
