/*
 * Entry point that reads the demo and template-policy settings, initializes the UiKit runtime with
 * them, and wires the demo setting to show or hide the demo at runtime; Unload shuts the runtime
 * down. Failures in loading, toggling and shutdown are logged rather than thrown.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using System;
using System.Reflection;
using UnityEngine;

namespace MelsaNex.UiKit;

[BepInPlugin("MelsaNex.UiKit", "UiKit", "1.0.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        try
        {
            LoadCore();
        }
        catch (Exception e)
        {
            Log.LogError("UiKit plugin failed to load; the library will stay unavailable: " + e);
        }
    }

    private void LoadCore()
    {
        var demoConfig = Config.Bind("Demo", "Enabled", false,
            "Show the library's built-in test windows after a scene with the game UI loads. "
            + "Use the Rebuild button inside the demo after entering a match to re-scan native templates. "
            + "Can also be enabled with the command-line flag --uikit-demo.");
        var templateConfig = Config.Bind("Widgets", "Templates", nameof(TemplatePolicy.PreferNative),
            "Widget skin policy: PreferNative, ManagedOnly or NativeOnly.");
        // Parsing ignores case. IsDefined also rejects numeric text such as '7', which TryParse
        // accepts as an undefined enum value. Both cases log a warning and use PreferNative.
        if (!Enum.TryParse(templateConfig.Value, true, out TemplatePolicy templatePolicy)
            || !Enum.IsDefined(typeof(TemplatePolicy), templatePolicy))
        {
            Log.LogWarning($"unknown Widgets/Templates value '{templateConfig.Value}'; using {TemplatePolicy.PreferNative}");
            templatePolicy = TemplatePolicy.PreferNative;
        }
        var runtime = UiKit.Initialize(this, new UiOptions
        {
            Templates = templatePolicy,
            EnableDemo = demoConfig.Value || HasCommandLineFlag("--uikit-demo"),
        });
        // On this path the setting-change hook is never attached, so toggling the demo later does
        // nothing.
        if (runtime == null)
        {
            Log.LogError("UiKit runtime initialization failed; mods calling UiKit.CreateScope will receive null");
            return;
        }
        demoConfig.SettingChanged += (_, _) =>
        {
            try
            {
                if (demoConfig.Value)
                    UiKit.ShowDemo();
                else
                    UiKit.HideDemo();
            }
            catch (Exception e)
            {
                Log.LogError("UiKit demo toggle failed: " + e);
            }
        };
    }

    public override bool Unload()
    {
        try
        {
            UiKit.Shutdown();
        }
        catch (Exception e)
        {
            Log.LogError("UiKit shutdown failed: " + e);
        }
        // Reports success even when shutdown threw.
        return true;
    }

    private static bool HasCommandLineFlag(string flag)
    {
        foreach (var argument in Environment.GetCommandLineArgs())
        {
            // Only an exact, case-insensitive match counts, so '--UIKIT-DEMO' matches but
            // '--uikit-demo=1' does not.
            if (string.Equals(argument, flag, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
