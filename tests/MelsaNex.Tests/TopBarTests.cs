/*
 * Checks mod buttons in the game's top bars, both on the main menu and in a match, by reading the
 * bars at their transform paths. Buttons are added through a scope's Native.TopBar, are named "DM
 * TopBar" plus the scope name and id, and sit ahead of the game's own buttons in Order. The
 * ConfigMenu scope's button is present in every bar. Handles keep state such as interactability
 * across scenes, and disposing the scope removes its buttons.
 */
using System.Linq;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;
using UnityEngine;
using Xunit;

namespace MelsaNex.Tests;

public class TopBarTests
{
    private const string MenuBar = "Main Menu/Top Right/Top Right Buttons";
    private const string MatchBar = "Interface/Meta/Buttons";
    private const string ConfigMenuButton = "DM TopBar MelsaNex.ConfigMenu topbar-1";

    [Fact]
    public void ButtonsSitByOrderRunTheirHandlerFollowTheSceneAndGoWithTheScope()
    {
        using var run = new GameRun();
        var clicks = 0;
        var scope = UiKit.UiKit.CreateScope("tests.topbar");
        TopBarButtonHandle early = null;
        // WhenReady defers the adds, so the handle stored in early is checked only after a frame
        // has run.
        scope.WhenReady(ui =>
        {
            // No id is given here, so this button gets the generated id topbar-1; its Order of 150
            // places it after ConfigMenu's 100, while early's -5 places that one first.
            ui.Native.TopBar.AddIconButton("hammer", "Late button", () => clicks += 10, 150);
            early = ui.Native.TopBar.Add(new TopBarButtonSpec { Id = "early", IconName = "hammer", Tooltip = "Early button", Order = -5, OnClick = () => clicks++ });
        });
        run.Run("frames 1");
        Assert.Same(early, scope.Native.TopBar.Get("early"));
        // Mod buttons by Order (ConfigMenu's is 100), all ahead of the game's own.
        Assert.Equal(new[] { "DM TopBar tests.topbar early", ConfigMenuButton, "DM TopBar tests.topbar topbar-1", "Rules", "Settings" }, Bar(MenuBar));

        run.Run("hover \"DM TopBar tests.topbar early\"");
        Assert.Contains("\"Early button\"", run.Screen());
        run.Run("click \"DM TopBar tests.topbar early\"");
        Assert.Equal(1, clicks);

        run.Run("scene match");
        Assert.Equal(new[] { "DM TopBar tests.topbar early", ConfigMenuButton, "DM TopBar tests.topbar topbar-1", "Scoreboard", "Rules", "Settings" }, Bar(MatchBar));
        run.Run("click \"DM TopBar tests.topbar topbar-1\"");
        // The late button adds 10 to the one click already counted, giving 11.
        Assert.Equal(11, clicks);

        scope.Dispose();
        run.Run("frames 1");
        Assert.Equal(new[] { ConfigMenuButton, "Scoreboard", "Rules", "Settings" }, Bar(MatchBar));
        Assert.Null(scope.Native.TopBar.Get("early"));
    }

    [Fact]
    public void DisabledButtonIgnoresClicksAndStaysDisabledInTheNextScenesBar()
    {
        using var run = new GameRun();
        var clicks = 0;
        var handle = UiKit.UiKit.CreateScope("tests.topbar").Native.TopBar.AddIconButton("hammer", "Off", () => clicks++);
        // This is set before the match scene loads, and the button built in the new bar still
        // reports disabled.
        handle.SetInteractable(false);
        run.Run("scene match", "click \"DM TopBar tests.topbar topbar-1\"");
        Assert.Contains("DM TopBar tests.topbar topbar-1  button  disabled", run.Screen());
        Assert.Equal(0, clicks);

        handle.SetInteractable(true);
        run.Run("click \"DM TopBar tests.topbar topbar-1\"");
        Assert.Equal(1, clicks);
    }

    // Names of the active buttons in a bar, left to right.
    private static string[] Bar(string path)
    {
        var bar = GameObject.Find(path).transform;
        return Enumerable.Range(0, bar.childCount).Select(bar.GetChild).Where(c => c.gameObject.activeSelf).Select(c => c.gameObject.name).ToArray();
    }
}
