/*
 * Checks the UiKit demo started by config and by the --uikit-demo argument. It covers the window
 * and its layers showing and hiding, the top-bar buttons' order, the interactable switch and the
 * close button. It also covers answers from the rules civilization, a dialog and an image scroll.
 * Line picks one trimmed screen line so an assert can look at a single button, and gives an empty
 * string when nothing matches.
 */
using System;
using System.Linq;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace MelsaNex.Tests;

public class DemoTests
{
    private const string Hammer = "DM TopBar melsanex.uikit.demo topbar-1";
    private const string Order5 = "DM TopBar melsanex.uikit.demo uikit.demo.interactable";
    private const string Order15 = "DM TopBar melsanex.uikit.demo uikit.demo.order";
    private const string MainTitle = "DM Title  \"UiKit demo\"";

    private static string Line(string screen, string start) =>
        screen.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal)) ?? "";

    [Fact]
    public void DemoEnabledShowsTheDemoAClickAnswersAndTurningItOffHidesIt()
    {
        // The cfg is written before start, so the demo opens as the plugin loads.
        using var run = new GameRun("[Demo]\nEnabled = true\n");
        var screen = run.Screen();
        Assert.Contains(MainTitle, screen);
        Assert.Contains("DM Title  \"Layer.Game\"", screen);
        Assert.Contains("DM Title  \"Layer.BehindGame\"", screen);
        Assert.Contains("DM Label  \"Ready.\"", screen);

        run.Run("click Click me");
        Assert.Contains("DM Label  \"Text button clicked.\"", run.Screen());

        var plugin = (BasePlugin)IL2CPPChainloader.Instance.Plugins["MelsaNex.UiKit"].Instance;
        Assert.True(plugin.Config.TryGetEntry<bool>("Demo", "Enabled", out var enabled));
        // Changing the entry from code takes effect after one frame, with no menu involved.
        enabled.Value = false;
        run.Run("frames 1");
        screen = run.Screen();
        Assert.DoesNotContain(MainTitle, screen);
        Assert.DoesNotContain("Layer.Game", screen);

        enabled.Value = true;
        run.Run("frames 1");
        // Switching it back on shows the earlier clicked label again, so the demo keeps its state
        // while hidden.
        Assert.Contains("DM Label  \"Text button clicked.\"", run.Screen());
    }

    [Fact]
    public void TopBarButtonsSitInOrderSwitchInteractableAndToggleTheWindowUntilItIsClosed()
    {
        // No config here: the argument alone starts the demo.
        using var run = new GameRun(null, "--uikit-demo");
        var screen = run.Screen();
        // Screen offsets of the three demo buttons and the game's Rules button. order[0] >= 0,
        // with each later offset larger, means all four are printed in this order.
        var order = new[] { Hammer, Order5, Order15, "Rules  button" }.Select(s => screen.IndexOf(s, StringComparison.Ordinal)).ToArray();
        Assert.True(order[0] >= 0 && order[0] < order[1] && order[1] < order[2] && order[2] < order[3], screen);
        // The top-bar lookup logged no failure.
        Assert.DoesNotContain("TopBar.Get did not return", run.Log);

        // Clicking Order5 makes Order15 non-interactable, and clicking it again restores it.
        run.Run("click " + Order5);
        Assert.Contains("disabled", Line(run.Screen(), Order15));
        run.Run("click " + Order15);
        Assert.Contains(MainTitle, run.Screen());
        run.Run("click " + Order5);
        Assert.DoesNotContain("disabled", Line(run.Screen(), Order15));

        // Hidden by its button, the demo stays hidden across a scene change; the button brings it back.
        run.Run("click " + Hammer, "scene match");
        Assert.DoesNotContain(MainTitle, run.Screen());
        run.Run("click " + Hammer);
        Assert.Contains(MainTitle, run.Screen());

        // The window's own close ends the demo: its top-bar buttons go with it.
        run.Run("click MelsaNex UiKit [Above]/DM Window/DM Title Bar/DM Title Buttons/DM IconButton");
        screen = run.Screen();
        Assert.DoesNotContain(MainTitle, screen);
        Assert.DoesNotContain("melsanex.uikit.demo", screen);
    }

    [Fact]
    public void RulesCivilizationDialogAnswersAndImageWheelReachTheDemo()
    {
        using var run = new GameRun(null, "--uikit-demo");
        // Picking UiKit civilization selects dropdown index 4.
        run.Run("open rules", "set Civilization UiKit civilization");
        Assert.Contains("dropdown=4 \"UiKit civilization\"", run.Screen());
        run.Run("click Close");

        // Ask is available in the match scene; each answer updates the label once.
        run.Run("scene match", "click Ask", "click Yes");
        Assert.Contains("DM Label  \"Dialog: confirmed\"", run.Screen());
        run.Run("click Ask", "click No");
        Assert.Contains("DM Label  \"Dialog: cancelled\"", run.Screen());

        var picture = GameObject.FindObjectsOfType<RectTransform>().First(t => t.name == "DM Picture").gameObject;
        // A vertical scroll of 240 on the picture shows as a wheel count of 2 after one frame.
        PointerInput.Scroll(picture, new Vector2(0, 240));
        run.Run("frames 1");
        Assert.Contains("DM Label  \"Image wheel: 2\"", run.Screen());
    }
}
