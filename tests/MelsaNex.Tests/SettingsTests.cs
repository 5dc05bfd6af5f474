/*
 * Drives the settings integration end to end through a GameRun, which runs the game from scripted
 * commands and reads the rendered screen back as text. Each test makes a UiKit scope, registers
 * tabs or blocks on its Native.Settings, opens the settings screen, and then checks callbacks,
 * handles and screen lines. Disposing the scope is the cleanup path, and the rows must leave the
 * screen within a couple of frames of Dispose. A config string passed to GameRun sets the template
 * policy; under ManagedOnly the game's settings screen gets no rows at all.
 */
using System;
using System.Linq;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace MelsaNex.Tests;

public class SettingsTests
{
    [Fact]
    public void TabAndBlockRowsWorkAndStayWithTheSettingsScreenUntilTheScopeIsDisposed()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.settings");
        // Each callback writes into a local so the test checks the value passed, not just that a
        // call happened; toggled starts null, so a call that never comes fails Assert.False.
        bool? toggled = null;
        var count = 3;
        var slid = -1f;
        var picked = -1;
        var keyClicks = 0;
        SettingsRowHandle info = null;
        scope.Native.Settings.AddTab("t.tab", "Test tab", tab =>
        {
            tab.AddToggle("Tab toggle", true, value => toggled = value);
            // The stepper text is read from the getter every time, so after "click +" moves count
            // from 3 to 4 the screen shows "n4".
            tab.AddStepper("Tab counter", () => "n" + count, delta => count += delta);
        });
        scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "t.block", Page = SettingsPage.Game, Title = "Test block",
            Build = block =>
            {
                info = block.AddInfo("info start");
                // The callback receives 7 when the slider is set to 7.4, so this slider keeps to
                // whole values.
                block.AddSlider("Block slider", 0, 10, 4, value => slid = value, "0", true);
                block.AddDropdown("Block dropdown", new[] { "A", "B" }, 0, index => picked = index);
                block.AddKey("Block key", "F7", () => keyClicks++);
            },
        });

        // Rows exist only once the settings screen is open, so the callbacks can fire only from
        // these scripted steps.
        run.Run("open settings", "click Test tab", "set \"Tab toggle\" off", "click +");
        Assert.False(toggled);
        Assert.Equal(4, count);
        Assert.Contains("DM Settings Value  \"n4\"", run.Screen());

        run.Run("click Game", "set \"Block slider\" 7.4", "set \"Block dropdown\" B", "click F7");
        // SetText on a handle kept from Build changes the shown row after the build has finished.
        info.SetText("info changed");
        Assert.Equal(7f, slid);
        Assert.Equal(1, picked);
        Assert.Equal(1, keyClicks);
        var screen = run.Screen();
        Assert.Contains("DM Settings Header  \"Test block\"", screen);
        Assert.Contains("DM Settings Info  \"info changed\"", screen);

        // Reopening regenerates the game's pages; the block comes back with its values.
        run.Run("click Settings/Close Button", "open settings");
        screen = run.Screen();
        Assert.Contains("DM Settings Info  \"info changed\"", screen);
        Assert.Contains("slider=7 (0..10)", screen);
        Assert.Contains("dropdown=1 \"B\" of 2", screen);

        // After the switch to the match scene the tab is rebuilt with the toggle still off and the
        // counter still at n4; the Interface line confirms that the match screen is loaded.
        run.Run("scene match", "open settings", "click Test tab");
        screen = run.Screen();
        Assert.Contains("Interface", screen);
        Assert.Contains("toggle=off", screen);
        Assert.Contains("DM Settings Value  \"n4\"", screen);

        // Dispose takes effect over the following frames, so two frames run before the screen is
        // read.
        scope.Dispose();
        run.Run("frames 2");
        screen = run.Screen();
        Assert.DoesNotContain("Test tab", screen);
        Assert.DoesNotContain("DM Settings", screen);
    }

    [Fact]
    public void BlockIdsBuildOnceAFailedBuildLeavesNothingAndLateRowsAppearAtOnce()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.settings");
        var builds = 0;
        var first = scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "t.block", Title = "Test block", Build = block => { builds++; block.AddToggle("Once", true, null); },
        });
        // The second registration under the same id returns the first handle, and its Build never
        // runs, so builds stays 1.
        var again = scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "t.block", Title = "Test block", Build = block => { builds++; block.AddToggle("Twice", true, null); },
        });
        var broken = scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "t.broken", Title = "Broken block", Build = _ => throw new InvalidOperationException("boom"),
        });
        Assert.Same(first, again);
        Assert.Equal(1, builds);
        Assert.Null(broken);

        run.Run("open settings");
        // A row added to a block while the screen is already open appears after a single frame.
        first.AddInfo("added late");
        run.Run("frames 1");
        var screen = run.Screen();
        Assert.True(first.IsAttached);
        Assert.Contains("\"Once\"", screen);
        Assert.DoesNotContain("Twice", screen);
        Assert.DoesNotContain("Broken block", screen);
        Assert.Contains("DM Settings Info  \"added late\"", screen);
    }

    [Fact]
    public void LobbyBlockGetsOnlyTheBoxFitAndGivesItBack()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.lobby");
        scope.Native.Settings.AddBlock(new SettingsBlockSpec
        {
            Id = "t.lobby", Page = SettingsPage.Lobby, Title = "Lobby block",
            Build = block => { for (var i = 0; i < 12; i++) block.AddToggle("Lobby row " + i, true, null); },
        });
        run.Run("open settings", "click Lobby", "frames 3");
        var mask = UnityEngine.Object.FindObjectsOfType<RectMask2D>(true).First(m => m.transform.parent.parent.name == "Lobby");
        var close = GameObject.Find("Close Button").transform;
        // The clip is padded 2 at the top and bottom, with no room made for Close and no Close shift.
        Assert.Equal(new Vector4(0, 2, 0, 2), mask.padding);
        Assert.Null(close.Find("DM Shifted"));

        scope.Dispose();
        run.Run("frames 2");
        Assert.Equal(Vector4.zero, mask.padding);
    }

    [Fact]
    public void ManagedOnlyPolicyLeavesTheGamesSettingsScreenAlone()
    {
        using var run = new GameRun("[Widgets]\nTemplates = ManagedOnly\n");
        var scope = UiKit.UiKit.CreateScope("test.settings");
        var tab = scope.Native.Settings.AddTab("t.tab", "Test tab", t => t.AddToggle("Tab toggle", true, null));
        var block = scope.Native.Settings.AddBlock(new SettingsBlockSpec { Id = "t.block", Title = "Test block" });
        run.Run("open settings", "scene match", "open settings");
        Assert.Equal(NativeState.Unsupported, tab.State);
        Assert.Equal(NativeState.Unsupported, block.State);
        Assert.DoesNotContain("DM Settings", run.Screen());
    }
}
