// Stand-in for BepInEx's IL2CPP chainloader: finds [BepInPlugin] classes, orders them by dependency, loads and unloads them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;

namespace GameHost
{
    /// <summary>
    /// Collects concrete BasePlugin classes marked with BepInPlugin from the given assemblies in
    /// ordinal GUID order. It then repeatedly loads the first pending plugin whose dependencies are
    /// loaded, or are soft and absent. Once none qualifies, every plugin still pending is logged as
    /// failed. Each plugin is registered in the chainloader before it is constructed. UnloadAll
    /// unloads in reverse load order and then clears the chainloader.
    /// </summary>
    internal sealed class PluginLoader
    {
        private readonly ManualLogSource _log = new ManualLogSource("BepInEx");
        private readonly List<(BepInPlugin Metadata, BasePlugin Plugin)> _loaded = new();

        public void LoadAll(params Assembly[] assemblies)
        {
            IL2CPPChainloader.Instance = new IL2CPPChainloader();
            var found = assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BasePlugin).IsAssignableFrom(t))
                .Select(t => (Type: t, Metadata: t.GetCustomAttribute<BepInPlugin>(),
                    Dependencies: t.GetCustomAttributes<BepInDependency>().ToList()))
                .Where(p => p.Metadata != null)
                .OrderBy(p => p.Metadata.GUID, StringComparer.Ordinal)
                .ToList();
            _log.LogMessage($"{found.Count} plugin(s) to load");

            var guids = new HashSet<string>(found.Select(p => p.Metadata.GUID));
            var pending = found.ToList();
            var done = new HashSet<string>();
            while (pending.Count > 0)
            {
                var next = pending.FirstOrDefault(p => p.Dependencies.All(d => done.Contains(d.DependencyGUID) ||
                    (!guids.Contains(d.DependencyGUID) && (d.Flags & BepInDependency.DependencyFlags.HardDependency) == 0)));
                if (next.Type == null)
                {
                    foreach (var p in pending)
                    {
                        var missing = p.Dependencies.Where(d => !done.Contains(d.DependencyGUID)).Select(d => d.DependencyGUID);
                        _log.LogError($"Could not load [{p.Metadata.Name} {p.Metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    }
                    break;
                }
                pending.Remove(next);
                done.Add(next.Metadata.GUID);
                Load(next.Type, next.Metadata);
            }
            _log.LogMessage("Chainloader startup complete");
        }

        private void Load(Type type, BepInPlugin metadata)
        {
            _log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
            var info = new PluginInfo { Metadata = metadata };
            IL2CPPChainloader.Instance.Plugins[metadata.GUID] = info;
            try
            {
                var plugin = (BasePlugin)Activator.CreateInstance(type);
                info.Instance = plugin;
                _loaded.Add((metadata, plugin));
                plugin.Load();
            }
            catch (Exception e)
            {
                _log.LogError($"Error loading [{metadata.Name}]: {(e is TargetInvocationException t ? t.InnerException : e)}");
            }
        }

        public void UnloadAll()
        {
            for (var i = _loaded.Count - 1; i >= 0; i--)
            {
                var (metadata, plugin) = _loaded[i];
                _log.LogInfo($"Unloading [{metadata.Name} {metadata.Version}]");
                try
                {
                    plugin.Unload();
                }
                catch (Exception e)
                {
                    _log.LogError($"Error unloading [{metadata.Name}]: {e}");
                }
            }
            _loaded.Clear();
            IL2CPPChainloader.Instance = null;
        }
    }
}
