/*
 * Boots the UiKit library as a BepInEx IL2CPP plugin. It reads two config settings, turns them
 * into a UiOptions and passes that to UiKit.Initialize. The demo setting is then watched, so
 * changing it shows or hides the demo windows, but that hook is made only when initialization
 * succeeds. Load, Unload and the toggle handler each catch and log every exception, so no failure
 * from the library reaches the loader.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace MelsaNex.UiKit;

[BepInPlugin("MelsaNex.UiKit", "UiKit", "1.1.0")]
public sealed class Plugin : BasePlugin
{
    public override void Load()
    {
        try
        {
            LoadCore();
        }
        catch (Exception exception)
        {
            Log.LogError("UiKit plugin failed to load; the library will stay unavailable: " + exception);
        }
    }

    private void LoadCore()
    {
        var demo = Config.Bind("Demo", "Enabled", false,
            "Show the library's built-in test windows after a scene with the game UI loads. Use the Rebuild button inside the demo after entering a match to re-scan native templates. Can also be enabled with the command-line flag --uikit-demo.");
        var templates = Config.Bind("Widgets", "Templates", "PreferNative",
            "Widget skin policy: PreferNative, ManagedOnly or NativeOnly.");

        // Enum.TryParse also accepts numeric strings such as "7" that match no member, so
        // IsDefined rejects those too; parsing ignores case, so a value differing only in case is
        // accepted.
        if (!Enum.TryParse(templates.Value, true, out TemplatePolicy policy) || !Enum.IsDefined(typeof(TemplatePolicy), policy))
        {
            Log.LogWarning($"unknown Widgets/Templates value '{templates.Value}'; using {TemplatePolicy.PreferNative}");
            policy = TemplatePolicy.PreferNative;
        }

        // The command-line flag only turns the demo on at startup and is never written to the
        // config, so the toggle below follows the config value alone.
        var options = new UiOptions
        {
            Templates = policy,
            EnableDemo = demo.Value || HasCommandLineFlag("--uikit-demo")
        };
        if (UiKit.Initialize(this, options) == null)
        {
            Log.LogError("UiKit runtime initialization failed; mods calling UiKit.CreateScope will receive null");
            return;
        }

        demo.SettingChanged += (_, _) =>
        {
            try
            {
                if (demo.Value) UiKit.ShowDemo();
                else UiKit.HideDemo();
            }
            catch (Exception exception) { Log.LogError("UiKit demo toggle failed: " + exception); }
        };
    }

    public override bool Unload()
    {
        try { UiKit.Shutdown(); }
        catch (Exception exception) { Log.LogError("UiKit shutdown failed: " + exception); }
        // Reports success even when shutdown threw, since that error is already logged.
        return true;
    }

    private static bool HasCommandLineFlag(string flag)
    {
        var args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
            if (string.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
