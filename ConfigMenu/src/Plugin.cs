/*
 * Loads the plugin by binding three UI settings, creating a UiKit scope with a ConfigWindow on it,
 * and adding a top-bar button once the UI is ready. The button toggles the window, and the window
 * can also open at start. If no scope is created, an error is logged and neither window nor button
 * exists. Unload disposes the window before the scope.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using MelsaNex.UiKit;
using UnityEngine;

namespace ConfigMenu;

[BepInPlugin(MyPluginInfo.PLUGIN_GUID, MyPluginInfo.PLUGIN_NAME, MyPluginInfo.PLUGIN_VERSION)]
[BepInDependency("MelsaNex.UiKit", BepInDependency.DependencyFlags.HardDependency)]
public sealed class Plugin : BasePlugin
{
    internal static ManualLogSource Log;
    internal static ConfigEntry<int> TopBarOrder;
    internal static ConfigEntry<bool> ShowReadOnly;
    internal static ConfigEntry<bool> OpenOnStart;

    private UiScope _ui;
    private ConfigWindow _window;

    public override void Load()
    {
        Log = base.Log;

        TopBarOrder = Config.Bind("UI", "TopBarOrder", 100,
            "Order of the ConfigMenu button among mod buttons in the game's top-right bar. Lower values come first. Takes effect after a restart.");
        ShowReadOnly = Config.Bind("UI", "ShowReadOnly", true,
            "Show settings that ConfigMenu cannot edit in this version (strings and advanced types) as read-only rows. Takes effect immediately.");
        OpenOnStart = Config.Bind("UI", "OpenOnStart", false,
            "Open the configuration window automatically after the game's UI is ready. Intended for testing and screenshots.");

        _ui = UiKit.CreateScope(MyPluginInfo.PLUGIN_GUID);
        if (_ui == null)
        {
            Log.LogError("ConfigMenu: UiKit is not available; the configuration window will not open.");
            return;
        }
        _window = new ConfigWindow(_ui, Log);

        _ui.WhenReady(ui =>
        {
            try
            {
                // Falls back to the hammer icon when the theme has no settings icon.
                var icon = ui.Custom.Theme.Icon("settings") != null ? "settings" : "hammer";
                // The null checks and the fallback of 100, which matches the bound default, keep
                // the callback working if the window or entry is null.
                ui.Native.TopBar.AddIconButton(icon, "Mod configuration",
                    () => _window?.Toggle(), TopBarOrder?.Value ?? 100);

                if (OpenOnStart?.Value == true)
                {
                    _window?.Open();
                }
            }
            catch (System.Exception ex)
            {
                // The error is logged and swallowed, so a failed registration does not escape the
                // ready callback.
                Log.LogError($"ConfigMenu: could not register the top-bar button: {ex}");
            }
        });

        Log.LogInfo($"Plugin {MyPluginInfo.PLUGIN_GUID} is loaded!");
    }

    public override bool Unload()
    {
        // The window is disposed before the scope it was built on, and the fields are nulled so a
        // repeated Unload does nothing.
        _window?.Dispose();
        _window = null;
        _ui?.Dispose();
        _ui = null;
        return true;
    }
}
