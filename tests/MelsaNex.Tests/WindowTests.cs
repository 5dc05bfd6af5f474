/*
 * Tests UiKit windows driven through the game loop: the ConfigMenu window opened from the top bar,
 * escape handling across stacked windows, failing builders and disposed scopes, and refitting when
 * the screen is resized. Window(title) searches every root whose name starts with "MelsaNex
 * UiKit", one per layer, for an active child whose title text matches, so a closed window reads as
 * null. Positions are in canvas units from the top left, with y going more negative further down.
 */
using System.Linq;
using MelsaNex.UiKit;
using TMPro;
using UnityEngine;
using Xunit;

namespace MelsaNex.Tests;

public class WindowTests
{
    // The root of the shown window titled title on any UiKit layer, or null.
    private static RectTransform Window(string title) =>
        EngineLoop.AllRoots().Where(r => r.name.StartsWith("MelsaNex UiKit"))
            .SelectMany(r => Enumerable.Range(0, r.transform.childCount).Select(i => r.transform.GetChild(i)))
            .Where(w => w.gameObject.activeSelf && w.Find("DM Title Bar/DM Title")?.GetComponent<TMP_Text>().text == title)
            .Cast<RectTransform>().FirstOrDefault();

    [Fact]
    public void ConfigMenuWindowOpensDragsGoesFullscreenRestoresAndCloses()
    {
        using var run = new GameRun();
        run.Run("click \"DM TopBar MelsaNex.ConfigMenu topbar-1\"");
        var window = Window("Mod Configuration");
        Assert.NotNull(window);
        Assert.Equal("MelsaNex UiKit [Above]", window.parent.name);
        Assert.Equal(new Vector2(500, -230), window.anchoredPosition); // centred 920x620 on 1920x1080

        run.Run("drag \"Mod Configuration\" 100 -50");
        // A drag of 100, -50 moves the window by exactly that amount: 500 + 100 and -230 - 50.
        Assert.Equal(new Vector2(600, -280), window.anchoredPosition);
        run.Run("drag \"Mod Configuration\" 5000 5000");
        // Being held on screen stops x at 1920 - 920 = 1000 and y at the top edge, 0.
        Assert.Equal(new Vector2(1000, 0), window.anchoredPosition); // held on screen

        run.Run("click \"Full screen\"");
        Assert.Equal(Vector2.zero, window.anchorMin);
        Assert.Equal(Vector2.one, window.anchorMax);
        run.Run("drag \"Mod Configuration\" -300 0");
        // Full screen stretches the window to the whole 1920x1080 canvas and ignores the drag.
        Assert.Equal(new Vector2(1920, 1080), window.rect.size); // no drag while fullscreen
        run.Run("click Window");
        // Window brings back the position and size the window had before full screen.
        Assert.Equal(new Vector2(1000, 0), window.anchoredPosition);
        Assert.Equal(new Vector2(920, 620), window.sizeDelta);

        // The title bar's icon button closes the window; reopening it and pressing escape closes
        // it again.
        run.Run("click \"DM Title Buttons/DM IconButton\"");
        Assert.Null(Window("Mod Configuration"));
        run.Run("click \"DM TopBar MelsaNex.ConfigMenu topbar-1\"");
        Assert.NotNull(Window("Mod Configuration"));
        run.Run("key escape");
        Assert.Null(Window("Mod Configuration"));
    }

    [Fact]
    public void EscapeClosesTheTopWindowButNotWhileTyping()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.windows");
        var closed = 0;
        var low = scope.Custom.Window(w => w.Title("Low").Draggable().OnClose(() => closed++));
        scope.Custom.Window(w => w.Title("Front").Draggable());
        var high = scope.Custom.Window(w => w.Title("High").Layer(Layer.Game).SortingOrder(200));
        Assert.Equal(201, high.Root.GetComponent<Canvas>().sortingOrder); // game layer (HUD + 1) + 200, above the overlay's 100
        run.Run("click Low"); // raises Low over Front

        var field = new GameObject("Field", typeof(RectTransform));
        field.transform.SetParent(high.Body.Root, false);
        field.AddComponent<TMP_InputField>();
        // While the input field has focus, escape does nothing, so High stays open.
        run.Run("click Field", "key escape");
        Assert.NotNull(Window("High"));

        // Escape closes High first even though Low was just raised, because High sits on the game
        // layer; the next escape closes Low, its OnClose runs once, and Front stays open.
        run.Run("click Low", "key escape");
        Assert.Null(Window("High"));
        run.Run("key escape");
        Assert.Null(Window("Low"));
        Assert.Equal(1, closed);
        Assert.NotNull(Window("Front"));
        Assert.False(low.IsAlive);
    }

    [Fact]
    public void ThrowingBuilderGivesNullAndDisposedScopeIsRefusedOnce()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.windows");
        // A throwing builder makes Window return null and leaves no window shown after a frame,
        // and the scope can still make windows.
        Assert.Null(scope.Custom.Window(w => { w.Title("Broken"); throw new System.InvalidOperationException("boom"); }));
        run.Run("frames 1");
        Assert.Null(Window("Broken"));
        Assert.Contains("window.build failed", run.Log);
        Assert.NotNull(scope.Custom.Window(w => w.Title("Fine")));

        scope.Dispose();
        Assert.Null(scope.Custom.Window());
        Assert.Null(scope.Custom.Window());
        // The two refused calls log the refusal only a single time.
        Assert.Single(run.Log.Split('\n'), l => l.Contains("cannot create a window in a disposed scope"));
    }

    [Fact]
    public void WindowsRefitWhenTheScreenSizeChanges()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.windows");
        var window = scope.Custom.Window(w => w.Title("Edge").Size(300, 200).Position(1500, 850));
        Assert.Equal(new Vector2(1500, -850), window.Root.anchoredPosition);
        EngineLoop.SetScreenSize(1000, 1000); // the scaled canvas becomes 1440x1440
        run.Run("frames 2");
        // To keep its 300 width on the 1440 canvas, the window moves x to 1440 - 300 = 1140; 850
        // plus the 200 height still fits in 1440, so y stays the same.
        Assert.Equal(new Vector2(1140, -850), window.Root.anchoredPosition);
    }
}
