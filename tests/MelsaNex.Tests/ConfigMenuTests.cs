/*
 * Drives the config menu through Host text commands (hover, click, set, screen) and checks the
 * printed screen and the .cfg files on disk. The tests cover opening the menu from its top-bar
 * button, one row per entry kind with changes saved and reported, and bad, hand-edited or
 * unwritable files. Config reaches a mod's ConfigFile through the loaded chainloader, so entries a
 * test binds appear once the menu is refreshed. Row cuts out one entry's printed lines so each
 * assert looks at a single row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using GameHost;
using Xunit;

namespace MelsaNex.Tests;

public class ConfigMenuTests
{
    /// <summary>
    /// Name of the menu's top-bar object, matched as a path suffix by hover and click.
    /// </summary>
    private const string MenuButton = "DM TopBar MelsaNex.ConfigMenu topbar-1";

    /// <summary>
    /// A flags enum, for which the second test asserts that the menu prints no row.
    /// </summary>
    [Flags] public enum Parts { None = 0, A = 1, B = 2 }
    public enum Quality { Low, Medium, High }

    [Fact]
    public void TopBarButtonOpensTheWindowAndFlippingDemoEnabledWritesTheCfgAndShowsTheDemo()
    {
        using var run = new GameRun();
        // Hovering alone already shows the button's tooltip text, before any click.
        run.Run("hover " + MenuButton);
        Assert.Contains("\"Mod configuration\"", run.Screen());

        run.Run("click " + MenuButton);
        var screen = run.Screen();
        Assert.Contains("DM Title  \"Mod Configuration\"", screen);
        // The asserts require ConfigMenu to be listed above UiKit. The number after a name tracks
        // entries: UiKit (2) becomes UiKit (10) after the second test binds eight more.
        Assert.True(screen.IndexOf("\"ConfigMenu (3)\"") < screen.IndexOf("\"UiKit (2)\""));

        // Opens UiKit's page, then clicks the toggle on the first row's path, which is
        // Demo/Enabled. The value is saved at once and the demo window appears.
        run.Run("click UiKit (2)", "click DM Content/DM Row/DM Toggle/DM Toggle/Toggle");
        screen = run.Screen();
        Assert.Contains("Enabled = true", File.ReadAllText(run.ConfigPath("MelsaNex.UiKit")));
        Assert.Contains("DM Title  \"UiKit demo\"", screen);
        Assert.Contains("\"Saved Demo/Enabled.\"", screen);

        // Reset returns Demo/Enabled to its default of false, which both rewrites the file and
        // closes the demo.
        run.Run("click Reset");
        Assert.Contains("Enabled = false", File.ReadAllText(run.ConfigPath("MelsaNex.UiKit")));
        screen = run.Screen();
        Assert.DoesNotContain("\"UiKit demo\"", screen);
        Assert.Contains("\"Reset Demo/Enabled to default.\"", screen);

        // A second click on the same top-bar button closes the window.
        run.Run("click " + MenuButton);
        Assert.DoesNotContain("Mod Configuration", run.Screen());
    }

    [Fact]
    public void EachEntryGetsTheRowOfItsKindAndItsChangesReachTheFile()
    {
        using var run = new GameRun();
        // Entries bound here after startup reach the menu only after the Refresh click below;
        // SettingChanged records the key of each value the menu saves.
        var ui = Config("MelsaNex.UiKit");
        ui.Bind("Extra", "Mode", Quality.Medium, "enum");
        ui.Bind("Extra", "Parts", Parts.A, "flags enum");
        ui.Bind("Extra", "Color", "Red", new ConfigDescription("list", new AcceptableValueList<string>("Red", "Green")));
        ui.Bind("Extra", "Volume", 0.5f, new ConfigDescription("float range", new AcceptableValueRange<float>(0f, 1f)));
        ui.Bind("Extra", "Count", 3, new ConfigDescription("int range", new AcceptableValueRange<int>(0, 10)));
        ui.Bind("Extra", "Big", 3L, new ConfigDescription("long range", new AcceptableValueRange<long>(0, 10)));
        ui.Bind("Extra", "Wide", 5d, new ConfigDescription("wide range", new AcceptableValueRange<double>(0d, 1e7)));
        ui.Bind("Extra", "Speed", 250f, "no range");
        Config("MelsaNex.ConfigMenu").Bind("UI", "Note", "hello", "text");
        var changed = new List<string>();
        ui.SettingChanged += (_, e) => changed.Add(e.ChangedSetting.Definition.Key);

        run.Run("click " + MenuButton, "click Refresh");
        var screen = run.Screen();
        Assert.Contains("\"Refreshed: 2 mod(s) with settings.\"", screen);
        // Note's row is marked read-only and disappears once ShowReadOnly is switched off.
        Assert.Contains("\"read-only\"", Row(screen, "Note"));
        run.Run("set ShowReadOnly off");
        Assert.DoesNotContain("\"Note\"", run.Screen());

        run.Run("click UiKit (10)");
        screen = run.Screen();
        // Enums and acceptable-value lists become dropdowns showing index, text and option count;
        // float and int ranges become sliders showing their bounds.
        Assert.Contains("dropdown=1 \"Medium\" of 3", Row(screen, "Mode"));
        Assert.Contains("dropdown=0 \"Red\" of 2", Row(screen, "Color"));
        Assert.Contains("slider=0.5 (0..1)", Row(screen, "Volume"));
        Assert.Contains("slider=3 (0..10)", Row(screen, "Count"));
        // The long range, the wide double range and the unranged float get no slider; their hint
        // prints a step instead.
        Assert.Contains("\"long range  Step: 1\"", Row(screen, "Big"));
        Assert.Contains("\"wide range  Step: 0.1\"", Row(screen, "Wide"));
        Assert.Contains("\"no range  Step: 10\"", Row(screen, "Speed"));
        Assert.DoesNotContain("\"Parts\"", screen);
        Assert.DoesNotContain("\"Templates\"", screen);

        // Each set is saved on its own. The + click lands on Big's row and raises it by its step
        // of 1, from 3 to 4.
        run.Run("set Mode High", "set Color Green", "set Volume 0.3333", "set Count 7", "click +");
        screen = run.Screen();
        // The field shows Volume with three decimals while the file keeps 0.3333.
        Assert.Contains("Value  \"0.333\"", Row(screen, "Volume"));
        Assert.Contains("\"4\"", Row(screen, "Big"));
        Assert.Contains("\"Saved Extra/Big.\"", screen);
        var cfg = File.ReadAllText(run.ConfigPath("MelsaNex.UiKit"));
        foreach (var line in new[] { "Mode = High", "Color = Green", "Volume = 0.3333", "Count = 7", "Big = 4" })
            Assert.Contains(line, cfg);
        // Distinct keeps each key once, in the order it was first changed, since a key may be
        // reported more than once.
        Assert.Equal(new[] { "Mode", "Color", "Volume", "Count", "Big" }, changed.Distinct());
    }

    [Fact]
    public void InvalidAndHandEditedValuesAndFailedWritesShowInTheWindow()
    {
        // Builds its own folder instead of using GameRun, because both cfg files must exist before
        // startup and GameRun writes only the UiKit one.
        var folder = Path.Combine(Path.GetTempPath(), "melsanex-" + Guid.NewGuid().ToString("N"));
        var configDir = Path.Combine(folder, "BepInEx", "config");
        var menuCfg = Path.Combine(configDir, "MelsaNex.ConfigMenu.cfg");
        var uiCfg = Path.Combine(configDir, "MelsaNex.UiKit.cfg");
        Directory.CreateDirectory(configDir);
        // TopBarOrder holds text that cannot parse as a number, and OpenOnStart opens the window
        // without a click.
        File.WriteAllText(menuCfg, "[UI]\nTopBarOrder = abc\nOpenOnStart = true\n");
        File.WriteAllText(uiCfg, "[Widgets]\nTemplates = Fancy\n");
        var host = Host.Start(folder);
        try
        {
            var screen = host.Run("screen");
            Assert.Contains("DM Title  \"Mod Configuration\"", screen);
            // The unparsable value falls back to 100 and the failure is logged.
            Assert.Contains("\"100\"", Row(screen, "TopBarOrder"));
            Assert.Contains("\"UI.TopBarOrder\" could not be parsed", host.Log);

            // The Replace relies on the default 100 having been written back into the file at
            // load; otherwise the edit changes nothing and the 42 check fails.
            File.WriteAllText(menuCfg, File.ReadAllText(menuCfg).Replace("TopBarOrder = 100", "TopBarOrder = 42"));
            host.Run("click Reload");
            screen = host.Run("screen");
            Assert.Contains("\"42\"", Row(screen, "TopBarOrder"));
            Assert.Contains("\"Reloaded BepInEx/config/MelsaNex.ConfigMenu.cfg from disk.\"", screen);

            // Templates shows the Fancy value from the hand-written UiKit file.
            host.Run("click UiKit (2)");
            Assert.Contains("\"Fancy\"", Row(host.Run("screen"), "Templates"));

            // The UiKit file can no longer be written: a set and Save all report it, the other file is still saved.
            File.Delete(uiCfg);
            // A folder at the UiKit cfg path makes its writes fail. Deleting the menu cfg lets
            // Save all show that it recreates that file.
            Directory.CreateDirectory(uiCfg);
            File.Delete(menuCfg);
            host.Run("click DM Content/DM Row/DM Toggle/DM Toggle/Toggle");
            screen = host.Run("screen");
            Assert.Contains("\"Could not save Enabled: ", screen);
            // The failed save leaves the demo off.
            Assert.DoesNotContain("\"UiKit demo\"", screen);
            host.Run("click Save all");
            // One file written and one failed: the menu file is saved even though the UiKit file
            // cannot be.
            Assert.Contains("\"Saved 1 file(s); 1 failed.\"", host.Run("screen"));
            Assert.Contains("TopBarOrder = 42", File.ReadAllText(menuCfg));
        }
        finally
        {
            host.Quit();
            // An IOException during cleanup is ignored so that a leftover folder does not fail the
            // test.
            try { Directory.Delete(folder, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Casts the chainloader's plugin instance for the GUID to BasePlugin to reach its ConfigFile,
    /// the same one the menu edits.
    /// </summary>
    private static ConfigFile Config(string guid) => ((BasePlugin)IL2CPPChainloader.Instance.Plugins[guid].Instance).Config;

    // The printed lines of one entry row: from its label to its hint paragraph.
    private static string Row(string screen, string key)
    {
        var lines = screen.Split('\n');
        var start = Array.FindIndex(lines, l => l.Trim() == "DM Label  \"" + key + "\"");
        Assert.True(start >= 0, "no row " + key);
        // The search starts at the label line, and the returned range includes both the label and
        // the paragraph line.
        var end = Array.FindIndex(lines, start, l => l.TrimStart().StartsWith("DM Paragraph"));
        return string.Join("\n", lines[start..(end + 1)]);
    }
}
