/*
 * Tests the Custom widget builders inside a window: buttons, value controls, containers and their
 * layout, text, scrolling and tooltips. Window makes a fresh scope and window on each call and
 * hands back the body, so each test builds its widgets inside a callback and keeps the returned
 * handles in locals. Kinds reads the built hierarchy to tell whether each control was cloned from
 * the game or made by UiKit, and the template policy in the GameRun config decides which of the
 * two is used. Layout checks first run a couple of frames so the layout pass has placed the
 * children.
 */
using System.Collections.Generic;
using System.Linq;
using MelsaNex.UiKit.Custom;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;
using GameDropdown = DiceKingdoms.Interface.Dropdown;
using Meta = DiceKingdoms.Meta;

namespace MelsaNex.Tests;

public class WidgetTests
{
    /// <summary>
    /// The closure sets body before it calls build, so build runs against the body of the window
    /// being made, and that same body is returned for later assertions.
    /// </summary>
    private static UiContainer Window(System.Action<UiContainer> build, float width = 400, float height = 500)
    {
        var scope = MelsaNex.UiKit.UiKit.CreateScope("test.widgets");
        UiContainer body = null;
        scope.Custom.Window(w => { w.Title("Widgets").Size(width, height).Position(40, 40); body = w.Body; build(body); });
        return body;
    }

    /// <summary>
    /// Children are picked by index, so the order in which they were added decides which one a
    /// check reads.
    /// </summary>
    private static RectTransform Child(UiElement e, int i) => (RectTransform)e.Root.GetChild(i);

    // n = the game's own control cloned, m = the managed one, - = none.
    private static string Kinds(UiButton button, UiToggle toggle, UiSlider slider, UiDropdown dropdown, UiScroll scroll) =>
        (button == null ? "-" : button.Root.Find("Top") != null ? "n" : "m")
        + (toggle == null ? "-" : toggle.Root.Find("DM Checkbox") == null ? "n" : "m")
        + (slider == null ? "-" : slider.Root.name == "DM Slider" ? "n" : "m")
        + (dropdown == null ? "-" : dropdown.Root.GetComponent<TMP_Dropdown>() != null ? "n" : "m")
        + (scroll == null ? "" : scroll.Root.Find("DM Scrollbar") == null ? "-" : scroll.Root.Find("DM Scrollbar/DM Slide Area") == null ? "n" : "m");

    [Fact]
    public void ButtonsRunTheirHandlerOncePerClickUnlessDisabled()
    {
        using var run = new GameRun();
        int text = 0, icon = 0, off = 0;
        UiButton button = null, disabled = null;
        Window(body => body.Row(row =>
        {
            button = row.Button("Press", () => text++);
            row.IconButton("hammer", () => icon++, "An icon");
            disabled = row.Button("Off", () => off++)?.Interactable(false);
        }));
        // The icon button has no text, so it is clicked by its path; Off is disabled, so its count
        // stays 0.
        run.Run("click Press", "click DM Row/DM IconButton", "click Off");
        Assert.Equal((1, 1, 0), (text, icon, off));

        // Clicking Renamed moves text from 1 to 11, not 12, so OnClick replaced the first handler
        // instead of adding to it.
        button.Text("Renamed").OnClick(() => text += 10);
        disabled.Interactable(true);
        run.Run("click Renamed", "click Off");
        Assert.Equal((11, 1), (text, off));
        Assert.DoesNotContain("\"Press\"", run.Screen());
    }

    [Theory]
    [InlineData("PreferNative", "click DM Toggle/Toggle", "set DM Dropdown c", "set DM Dropdown c")]
    [InlineData("ManagedOnly", "click DM Toggle/DM Checkbox", "click DM Dropdown", "click DM Dropdown")]
    public void ValueWidgetsCallBackOncePerChange(string policy, string clickToggle, string pickDropdown, string pickAgain)
    {
        using var run = new GameRun("[Widgets]\nTemplates = " + policy + "\n");
        var calls = new List<string>();
        UiToggle toggle = null;
        UiSlider slider = null;
        UiDropdown dropdown = null;
        Window(body =>
        {
            toggle = body.Toggle("Tick", false, v => calls.Add("toggle " + v));
            slider = body.Slider(0, 10, 2, v => calls.Add("slider " + v));
            dropdown = body.Dropdown(new[] { "a", "b", "c" }, 1, i => calls.Add("dropdown " + i));
        });
        // Substring(1) drops the button letter, which is "-" because no button is passed; all
        // three value controls must be of the kind the policy picks.
        Assert.Equal(policy == "ManagedOnly" ? "mmm" : "nnn", Kinds(null, toggle, slider, dropdown, null).Substring(1));

        // Two toggle clicks give True then False; setting the slider to 7 twice gives one
        // callback, and 70 is held at the maximum of 10.
        run.Run(clickToggle, clickToggle, "set DM Slider 7", "set DM Slider 7", "set DM Slider 70", pickDropdown, pickAgain);
        // The managed dropdown cycles through its options on each click; the game's one keeps a picked value.
        var again = policy == "ManagedOnly" ? new[] { "dropdown 2", "dropdown 0" } : new[] { "dropdown 2" };
        Assert.Equal(new[] { "toggle True", "toggle False", "slider 7", "slider 10" }, calls.GetRange(0, 4));
        Assert.Equal(again, calls.GetRange(4, calls.Count - 4));
        Assert.Equal((false, 10f, again.Length == 2 ? 0 : 2), (toggle.Value, slider.Value, dropdown.Index));

        calls.Clear();
        toggle.Set(true);
        slider.Set(3);
        dropdown.Set(1);
        // Set changes the values without running the change callbacks, while the screen still
        // shows the slider's new 3.
        Assert.Empty(calls);
        Assert.Equal((true, 3f, 1), (toggle.Value, slider.Value, dropdown.Index));
        Assert.Contains("\"3\"", run.Screen());
    }

    [Fact]
    public void ContainersLayOutTheirChildrenAndClearOrRemoveThem()
    {
        using var run = new GameRun();
        UiContainer row = null, grid = null, column = null, flexible = null;
        UiButton fixedButton = null;
        var body = Window(b =>
        {
            row = b.Row(r =>
            {
                r.Column(c => c.Text("fixed"))?.FixedW(120);
                r.Column(c => c.Text("one"))?.WeightW();
                r.Column(c => c.Text("two"))?.WeightW(2);
                fixedButton = r.Button("f")?.Fixed(40, 20);
            })?.Spacing(10).Padding(4, 2);
            grid = b.Grid(3, g => { for (var i = 0; i < 5; i++) g.Button("g" + i); })?.CellSize(50, 20).Spacing(4, 2).Padding(3);
            column = b.Column(c => { c.Text("a"); c.Spacer(30); c.Separator(2); c.Text("b"); })?.Padding(5, 7).Spacing(11);
            flexible = b.Grid(g => { for (var i = 0; i < 4; i++) g.Button("x" + i); });
        }, 400, 700);
        run.Run("frames 2");

        // Row 368 wide: padding 4 each side, three gaps of 10, a fixed 120 and a fixed 40; 1:2 share the other 170.
        var widths = Enumerable.Range(0, 4).Select(i => Mathf.Round(Child(row, i).rect.width * 3f) / 3f);
        Assert.Equal(new[] { 120f, 170f / 3f, 340f / 3f, 40f }, widths, (a, b) => Mathf.Abs(a - b) < 0.01f);
        // The fixed column starts after the left padding of 4 and is 120 wide, so its centre is at
        // 64, and 64 minus 60 leaves 4.
        Assert.Equal(4f, Child(row, 0).anchoredPosition.x - 60f);
        // Grid of 3 columns: cells 50x20, spacing 4/2, padding 3.
        Assert.Equal(new Vector2(28, -13), Child(grid, 0).anchoredPosition);
        Assert.Equal(new Vector2(28, -35), Child(grid, 3).anchoredPosition);
        Assert.Equal(new Vector2(50, 20), Child(grid, 4).rect.size);
        // Column: padding 5/7, spacing 11, spacer 30, separator 2.
        Assert.Equal(new[] { 30f, 2f }, new[] { Child(column, 1).rect.height, Child(column, 2).rect.height });
        // With a top padding of 7 and spacing of 11, the spacer's centre at -58 puts its top at
        // -43, so the first text is 25 high; the separator starts 30 + 11 lower at -84 and centres
        // at -85.
        Assert.Equal(new[] { -58f, -85f }, new[] { Child(column, 1).anchoredPosition.y, Child(column, 2).anchoredPosition.y });
        // 358 is the body's 368 width less the padding of 5 on each side.
        Assert.Equal(358f, Child(column, 0).rect.width);
        // A flexible grid fits as many 100-wide cells as the width allows, until Columns fixes the count.
        Assert.Equal(Child(flexible, 0).anchoredPosition.y, Child(flexible, 2).anchoredPosition.y);
        // Columns(2) fixes the column count, so cell 2 moves to a second row and its y no longer
        // matches cell 0.
        flexible.Columns(2);
        run.Run("frames 2");
        Assert.NotEqual(Child(flexible, 0).anchoredPosition.y, Child(flexible, 2).anchoredPosition.y);

        // Remove takes only a widget under the container; Clear hides the children at once.
        grid.Remove(fixedButton);
        // fixedButton sits in row, not in grid, so grid.Remove leaves it alive.
        Assert.True(fixedButton.IsAlive);
        row.Remove(fixedButton);
        grid.Clear();
        Assert.False(grid.Root.GetChild(0).gameObject.activeSelf);
        // Removal and Clear have finished after one frame: the button is gone, row keeps its three
        // columns and grid has no children left.
        run.Run("frames 1");
        Assert.False(fixedButton.IsAlive);
        Assert.Equal((3, 0), (row.Root.childCount, grid.Root.childCount));
        // The body still holds row, grid, column and the flexible grid, which makes four children.
        Assert.True(column.IsAlive && body.Root.childCount == 4);
    }

    [Fact]
    public void TextsWrapAndUpdateAndScrollStaysWhereTheCodePinsIt()
    {
        using var run = new GameRun();
        UiText paragraph = null, label = null;
        UiScroll scroll = null;
        Window(b => scroll = b.Scroll(s =>
        {
            paragraph = s.Paragraph(string.Join(" ", Enumerable.Repeat("lorem ipsum", 40)));
            label = s.Text(string.Join(" ", Enumerable.Repeat("lorem ipsum", 40)));
            for (var i = 0; i < 30; i++) s.Text("row " + i);
        })?.FillHeight(), 400, 400);
        run.Run("frames 2");
        // Paragraph wraps the long string to many lines, over 100 high, while Text keeps the same
        // string on one line under 30.
        Assert.True(paragraph.Root.rect.height > 100f && label.Root.rect.height < 30f);
        paragraph.Value = "short";
        run.Run("frames 2");
        Assert.True(paragraph.Root.rect.height < 30f);
        Assert.Contains("DM Paragraph  \"short\"", run.Screen());

        // At the top the view stays at the top while content grows.
        var content = scroll.Content.Root;
        scroll.Content.Text("added");
        run.Run("frames 2");
        // Position 0 is the top, and the content stays at y 0 when a row is added.
        Assert.Equal((0f, 0f), (scroll.Position, content.anchoredPosition.y));
        // One wheel notch moves one 30 px line; growing content then leaves the view where the user put it.
        PointerInput.Scroll(scroll.Root.Find("DM Viewport").gameObject, new Vector2(0, -1));
        run.Run("frames 2");
        Assert.Equal(30f, content.anchoredPosition.y);
        scroll.Content.Text("more");
        run.Run("frames 2");
        Assert.Equal(30f, content.anchoredPosition.y);
        // A scrollbar value of 1 maps to Position 0, so the scrollbar and Position run in opposite
        // directions; ToBottom sets Position to 1.
        run.Run("set DM Scrollbar 1");
        Assert.Equal(0f, scroll.Position);
        scroll.ToBottom();
        Assert.Equal(1f, scroll.Position);
    }

    [Fact]
    public void TooltipsShowAfterTheHoverDelayAndHideOnExit()
    {
        using var run = new GameRun(null, "--uikit-demo");
        // Ten frames fall short of the hover delay; the tooltip shows once 30 frames have run in
        // all.
        run.Run("hover Toggle me", "frames 10");
        Assert.DoesNotContain("A toggle with the game's own tooltip.", run.Screen());
        run.Run("frames 20");
        Assert.Contains("Text  \"A toggle with the game's own tooltip.\"", run.Screen());

        // Another tipped control swaps the text; the image also reports where the pointer is.
        run.Run("hover DM Image/DM Picture", "frames 30");
        var screen = run.Screen();
        Assert.Contains("Text  \"An image: move the mouse or the wheel over it.\"", screen);
        Assert.DoesNotContain("A toggle with the game's own tooltip.", screen);
        // The hover point gives uv (0.50, 0.50), the middle of the picture.
        Assert.Contains("\"Image Move uv=(0.50, 0.50)", screen);
        PointerInput.Scroll(GameObject.Find("DM Picture"), new Vector2(0, -2));
        // The wheel delta of -2 is reported exactly as it was sent.
        Assert.Contains("\"Image wheel: -2\"", run.Screen());

        run.Run("hover none", "frames 30");
        Assert.DoesNotContain("DM Tooltip ", run.Screen());
    }

    [Theory]
    [InlineData("PreferNative", true, "nnnnn")]
    [InlineData("ManagedOnly", true, "mmmmm")]
    [InlineData("PreferNative", false, "mmmmm")]
    [InlineData("NativeOnly", false, "-----")]
    public void TemplatePolicyPicksTheGameControlsOrTheManagedOnes(string policy, bool gameHasControls, string kinds)
    {
        using var run = new GameRun("[Widgets]\nTemplates = " + policy + "\n");
        if (!gameHasControls)
        {
            // A screen without the game's controls to copy.
            foreach (var c in Object.FindObjectsOfType<DiceKingdoms.Interface.ButtonLabel>(true)) Object.DestroyImmediate(c);
            foreach (var c in Object.FindObjectsOfType<Meta.SettingInterfaceBool>(true)) Object.DestroyImmediate(c);
            foreach (var c in Object.FindObjectsOfType<Meta.SettingInterfaceFloat>(true)) Object.DestroyImmediate(c);
            foreach (var c in Object.FindObjectsOfType<GameDropdown>(true)) Object.DestroyImmediate(c);
            foreach (var c in Object.FindObjectsOfType<UnityEngine.UI.Scrollbar>(true)) Object.DestroyImmediate(c);
        }
        UiButton button = null;
        UiToggle toggle = null;
        UiSlider slider = null;
        UiDropdown dropdown = null;
        UiScroll scroll = null;
        Window(b => scroll = b.Scroll(s =>
        {
            button = s.Button("B");
            toggle = s.Toggle("T", true);
            slider = s.Slider(0, 1, 0);
            dropdown = s.Dropdown(new[] { "x" });
        }));
        // The letters cover button, toggle, slider, dropdown and scroll in that order; under
        // NativeOnly each control is null and Kinds writes "-", and the scroll exists without a
        // scrollbar, so it also gives "-".
        Assert.Equal(kinds, Kinds(button, toggle, slider, dropdown, scroll));
        // The log names the missing template together with what the policy did about it.
        if (kinds == "-----") Assert.Contains("native toggle template not found and TemplatePolicy is NativeOnly", run.Log);
        else if (!gameHasControls) Assert.Contains("native slider template not found; using the managed fallback", run.Log);
    }
}
