/*
 * Builds a Unity UI tree. Each widget method checks that the container is alive, creates the
 * widget for this container inside a tagged UiGuard call and returns it. Row, Column and Grid
 * instead go through BuildGroup, which adds a nested UiContainer and passes it to a build
 * callback. Styling methods return this for chaining and adjust the LayoutGroup in _layout
 * according to its concrete type. Nested groups share Theme and Runtime, and ChildAdded fires
 * after a button is added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

public sealed class UiContainer : UiElement
{
    /// <summary>
    /// Layout group on Root. Spacing and Padding act only on horizontal, vertical or grid groups,
    /// Columns and CellSize only on grids, and any other group is left as is.
    /// </summary>
    private readonly LayoutGroup _layout;

    /// <summary>
    /// textSizedButtons defaults to false. BuildGroup relies on that default, so nested rows,
    /// columns and grids never take on the parent's setting.
    /// </summary>
    internal UiContainer(RectTransform root, LayoutGroup layout, UiTheme theme, UiKitRuntime runtime, bool textSizedButtons = false) : base(root)
    {
        _layout = layout;
        Theme = theme;
        Runtime = runtime;
        TextSizedButtons = textSizedButtons;
    }

    internal UiTheme Theme { get; }
    internal UiKitRuntime Runtime { get; }
    internal bool TextSizedButtons { get; }
    /// <summary>
    /// Raised by NotifyChildAdded. BuildGroup does not copy it to nested containers, so buttons
    /// added inside a Row or Column do not raise the parent's handler.
    /// </summary>
    internal Action ChildAdded { get; set; }

    public UiText Text(string text)
    {
        if (!EnsureAlive()) return null;
        // Text and Paragraph differ only in the flag passed to UiText.Create. Both attach to Root
        // directly and, unlike buttons, do not raise ChildAdded.
        return UiGuard.Func("container.text", () => UiText.Create(Root, text, false, Theme));
    }

    public UiText Paragraph(string text)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.paragraph", () => UiText.Create(Root, text, true, Theme));
    }

    public UiButton Button(string text, Action onClick = null)
    {
        if (!EnsureAlive()) return null;
        var button = UiGuard.Func("container.button", () => UiButton.Create(this, text, onClick, null, false, null, null));
        // A null result means no button was made, so ChildAdded is raised only for a real button.
        NotifyChildAdded(button != null);
        return button;
    }

    public UiButton IconButton(string sprite, Action onClick = null, string tooltip = null)
    {
        if (!EnsureAlive()) return null;
        var button = UiGuard.Func("container.icon-button", () => UiButton.Create(this, string.Empty, onClick, sprite, true, tooltip, null));
        if (button is not null)
        {
            // Tooltip is also called on the new button, in its own guarded step, before ChildAdded
            // is raised.
            UiGuard.Run("container.icon-button.tooltip", () => button.Tooltip(tooltip));
            NotifyChildAdded(true);
        }
        return button;
    }

    public UiButton IconButton(Sprite icon, Action onClick = null, string tooltip = null)
    {
        if (!EnsureAlive()) return null;
        var button = UiGuard.Func("container.icon-button", () => UiButton.Create(this, string.Empty, onClick, null, true, tooltip, icon));
        if (button is not null)
        {
            UiGuard.Run("container.icon-button.tooltip", () => button.Tooltip(tooltip));
            NotifyChildAdded(true);
        }
        return button;
    }

    public UiToggle Toggle(string label, bool value, Action<bool> onChanged = null)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.toggle", () => UiToggle.Create(this, label, value, onChanged));
    }

    public UiSlider Slider(float min, float max, float value, Action<float> onChanged = null)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.slider", () => UiSlider.Create(this, min, max, value, onChanged));
    }

    public UiDropdown Dropdown(IEnumerable<string> options, int index = 0, Action<int> onChanged = null)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.dropdown", () => UiDropdown.Create(this, options, index, onChanged));
    }

    public UiImage Image(Texture texture = null)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.image", () => UiImage.Create(this, texture));
    }

    public UiScroll Scroll(Action<UiContainer> build)
    {
        if (!EnsureAlive()) return null;
        return UiGuard.Func("container.scroll", () => UiScroll.Create(this, build));
    }

    public UiContainer Row(Action<UiContainer> build)
    {
        // Row children are force-expanded to the row height but keep their own widths. Column does
        // the reverse and stretches each child across its width.
        return BuildGroup("DM Row", rect =>
        {
            var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            Configure(layout, true);
            return layout;
        }, build);
    }

    public UiContainer Column(Action<UiContainer> build)
    {
        return BuildGroup("DM Column", rect =>
        {
            var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            Configure(layout, false);
            return layout;
        }, build);
    }

    /// <summary>
    /// With no column count the constraint is Flexible, so Unity fits as many 100×100 cells per row
    /// as the width allows. Columns can later fix the count.
    /// </summary>
    public UiContainer Grid(Action<UiContainer> build = null)
    {
        if (!EnsureAlive()) return null;
        return BuildGroup("DM Grid", rect =>
        {
            var layout = rect.gameObject.AddComponent<GridLayoutGroup>();
            layout.spacing = new Vector2(6f, 6f);
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.Flexible;
            layout.cellSize = new Vector2(100f, 100f);
            var element = UiFactory.Layout(rect);
            if (element != null) element.flexibleWidth = 1f;
            return layout;
        }, build);
    }

    public UiContainer Grid(int columns, Action<UiContainer> build)
    {
        return Grid(columns, 100f, 100f, build);
    }

    public UiContainer Grid(int columns, float cellWidth, float cellHeight, Action<UiContainer> build)
    {
        // The count is clamped to 1..100, so 0 becomes 1 and 250 becomes 100. Cell sizes fall back
        // to 100 through UiGuard.Finite, and Mathf.Max keeps each size at 0 or above.
        var columnCount = Mathf.Clamp(columns, 1, 100);
        var width = Mathf.Max(0f, UiGuard.Finite(cellWidth, 100f));
        var height = Mathf.Max(0f, UiGuard.Finite(cellHeight, 100f));
        return BuildGroup("DM Grid", rect =>
        {
            var layout = rect.gameObject.AddComponent<GridLayoutGroup>();
            layout.spacing = new Vector2(6f, 6f);
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            layout.constraintCount = columnCount;
            layout.cellSize = new Vector2(width, height);
            var element = UiFactory.Layout(rect);
            if (element != null) element.flexibleWidth = 1f;
            return layout;
        }, build);
    }

    public UiContainer Spacer(float height = 8f)
    {
        // A dead container returns this rather than null, so chained layout calls still compile
        // and run; they just do nothing.
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.spacer", () =>
        {
            var layout = UiFactory.Layout(UiFactory.NewRect("DM Spacer", Root));
            if (layout == null) return;
            // Min and preferred height are set equal and both flexible sizes are zeroed, so the
            // gap stays exactly this tall and never drops below 0.
            layout.minHeight = layout.preferredHeight = Mathf.Max(0f, UiGuard.Finite(height, 8f));
            layout.flexibleWidth = 0f;
            layout.flexibleHeight = 0f;
        });
        return this;
    }

    public UiContainer Separator(float height = 1f)
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.separator", () =>
        {
            var image = UiFactory.AddImage(Root, "DM Separator", null, new Color(1f, 1f, 1f, 0.1f));
            var layout = image == null ? null : UiFactory.Layout(image.rectTransform);
            if (layout == null) return;
            var resolved = Mathf.Max(0f, UiGuard.Finite(height, 1f));
            layout.minHeight = layout.preferredHeight = resolved;
            layout.flexibleWidth = 1f;
            layout.flexibleHeight = 0f;
        });
        return this;
    }

    public UiContainer Spacing(float spacing) => Spacing(spacing, spacing);

    public UiContainer Spacing(float horizontal, float vertical)
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.spacing", () =>
        {
            var x = Mathf.Max(0f, UiGuard.Finite(horizontal, 0f));
            var y = Mathf.Max(0f, UiGuard.Finite(vertical, 0f));
            // Each group type reads only the axis it lays out. Spacing(4, 10) sets 4 on a row, 10
            // on a column and (4, 10) on a grid.
            if (_layout is HorizontalLayoutGroup horizontalGroup) horizontalGroup.spacing = x;
            else if (_layout is VerticalLayoutGroup verticalGroup) verticalGroup.spacing = y;
            else if (_layout is GridLayoutGroup grid) grid.spacing = new Vector2(x, y);
        });
        return this;
    }

    public UiContainer Padding(float all) => Padding(all, all);

    public UiContainer Padding(float horizontal, float vertical)
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.padding", () =>
        {
            // RectOffset takes ints, so values are rounded and clamped to 0..10000: 3.6 becomes 4
            // and -5 becomes 0. The horizontal value fills left and right, the vertical value top
            // and bottom.
            var x = Mathf.Clamp(Mathf.RoundToInt(UiGuard.Finite(horizontal, 0f)), 0, 10000);
            var y = Mathf.Clamp(Mathf.RoundToInt(UiGuard.Finite(vertical, 0f)), 0, 10000);
            var padding = new RectOffset(x, x, y, y);
            if (_layout is HorizontalLayoutGroup horizontalGroup) horizontalGroup.padding = padding;
            else if (_layout is VerticalLayoutGroup verticalGroup) verticalGroup.padding = padding;
            else if (_layout is GridLayoutGroup grid) grid.padding = padding;
        });
        return this;
    }

    public UiContainer Columns(int columns)
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.columns", () =>
        {
            // Only grids react. The call switches even a flexible Grid() to a fixed column count,
            // clamped to 1..100.
            if (_layout is GridLayoutGroup grid)
            {
                grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
                grid.constraintCount = Mathf.Clamp(columns, 1, 100);
            }
        });
        return this;
    }

    public UiContainer CellSize(float width, float height)
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.cell-size", () =>
        {
            // Unlike Grid(columns, width, height), the UiGuard.Finite fallback here is 0 rather
            // than 100.
            if (_layout is GridLayoutGroup grid) grid.cellSize = new Vector2(Mathf.Max(0f, UiGuard.Finite(width, 0f)), Mathf.Max(0f, UiGuard.Finite(height, 0f)));
        });
        return this;
    }

    public UiContainer Clear()
    {
        if (!EnsureAlive()) return this;
        UiGuard.Run("container.clear", () =>
        {
            var root = Root;
            if (root == null) return;
            // Children are walked from the last index down. Each one is deactivated before
            // UiFactory.Destroy, so Unity layout groups, which skip inactive children, stop giving
            // it space at once.
            for (var i = root.childCount - 1; i >= 0; i--)
            {
                var child = root.GetChild(i);
                if (child == null) continue;
                child.gameObject.SetActive(false);
                UiFactory.Destroy(child.gameObject);
            }
        });
        return this;
    }

    public UiContainer Remove(UiElement element)
    {
        // Checks IsAlive rather than EnsureAlive, so a dead container ignores the call without
        // logging.
        if (element is null || !IsAlive) return this;
        UiGuard.Run("container.remove", () =>
        {
            var target = element.Root;
            var root = Root;
            // Transform.IsChildOf also matches the root itself and any deeper descendant. An
            // element anywhere inside this container, including the container itself, is disposed;
            // elements outside it are left alone.
            if (target != null && root != null && target.IsChildOf(root)) element.Dispose();
        });
        return this;
    }

    /// <summary>
    /// Shared builder for Row, Column and Grid. It adds a named rect under Root, lets createLayout
    /// attach and configure the group, wraps both in a new UiContainer and hands that to build. If
    /// build disposes the child, null is returned. An exception from the setup or from build is
    /// reported under "container." plus the name, and the half-built rect is destroyed.
    /// </summary>
    private UiContainer BuildGroup(string name, Func<RectTransform, LayoutGroup> createLayout, Action<UiContainer> build)
    {
        if (!EnsureAlive()) return null;
        RectTransform rect = null;
        try
        {
            rect = UiFactory.NewRect(name, Root);
            var layout = createLayout(rect);
            var child = new UiContainer(rect, layout, Theme, Runtime);
            build?.Invoke(child);
            return child.IsAlive ? child : null;
        }
        catch (Exception exception)
        {
            UiGuard.Report("container." + name, exception);
            if (rect != null) UiGuard.Run("container.cleanup", () => UiFactory.Destroy(rect.gameObject));
            return null;
        }
    }

    /// <summary>
    /// Only the button methods call this, passing whether a button was created; the handler runs
    /// inside UiGuard.Run.
    /// </summary>
    private void NotifyChildAdded(bool added)
    {
        if (!added) return;
        UiGuard.Run("container.child-added", () => ChildAdded?.Invoke());
    }

    /// <summary>
    /// When this returns false, widget methods return null and styling methods return this; the
    /// warning goes to UiLog.Once under a fixed key.
    /// </summary>
    private bool EnsureAlive()
    {
        if (IsAlive) return true;
        UiLog.Once("container:disposed", "cannot add widgets to a disposed container");
        return false;
    }

    /// <summary>
    /// Rows and columns get 6 px spacing, no padding and upper-left alignment, and the group
    /// controls child sizes. Force-expand is set only on the cross axis: height for rows, width for
    /// columns.
    /// </summary>
    private static void Configure(HorizontalOrVerticalLayoutGroup layout, bool horizontal)
    {
        layout.spacing = 6f;
        layout.padding = new RectOffset(0, 0, 0, 0);
        layout.childAlignment = TextAnchor.UpperLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = !horizontal;
        layout.childForceExpandHeight = horizontal;
    }
}
