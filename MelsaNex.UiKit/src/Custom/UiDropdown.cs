/*
 * Presents a single-choice selector in one of two forms. One is a native dropdown built from the
 * runtime's templates when SkinPolicy allows it; the other is a managed button that steps to the
 * next option on each click. Both keep the options in _options and the selection in _index, held
 * inside the list's range. A user change in either form updates _index and then calls onChanged,
 * whose exceptions are logged. Set and Options change the selection without calling it.
 */
using System;
using System.Collections.Generic;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

public sealed class UiDropdown : UiElement
{
    private readonly List<string> _options;
    private readonly TMP_Text _label;
    private readonly Button _button;
    private readonly Action<int> _onChanged;
    private readonly NativeDropdown _native;
    private int _index;

    internal UiDropdown(RectTransform root, List<string> options, int index, TMP_Text label, Button button, Action<int> onChanged, NativeDropdown native) : base(root)
    {
        _options = options;
        // _options must be assigned before ClampIndex runs, since it reads the list. Only the
        // managed form writes its label here, because the native form shows its own text.
        _index = ClampIndex(index);
        _label = label;
        _button = button;
        _onChanged = onChanged;
        _native = native;
        if (_native is null) UpdateLabel();
    }

    /// <summary>
    /// Options are normalized first, so both forms get the same non-empty list. A native dropdown
    /// without a RectTransform is destroyed and replaced by a managed one. If building the native
    /// one throws or yields nothing, SkinPolicy.MissingNative decides between a managed fallback
    /// and returning null.
    /// </summary>
    internal static UiDropdown Create(UiContainer parent, IEnumerable<string> options, int index, Action<int> onChanged)
    {
        var runtime = parent.Runtime;
        var values = Normalize(options);
        if (SkinPolicy.AllowNative(runtime))
        {
            NativeDropdown native = null;
            try
            {
                native = SkinPolicy.TryNative("dropdown", () => NativeDropdown.Create(runtime.Templates, parent.Root, values, index));
                if (native is not null)
                {
                    var rect = native.Rt;
                    if (rect == null)
                    {
                        native.Destroy();
                        return CreateManaged(parent, values, index, onChanged);
                    }
                    var dropdownLayout = UiFactory.Layout(rect);
                    if (dropdownLayout != null)
                    {
                        dropdownLayout.minHeight = dropdownLayout.preferredHeight = native.Height;
                        dropdownLayout.flexibleWidth = 1f;
                        dropdownLayout.flexibleHeight = 0f;
                    }
                    // The starting index comes from native.Index, not the requested index. The
                    // change hook is attached only once the wrapper exists.
                    var nativeDropdown = new UiDropdown(rect, values, native.Index, null, null, onChanged, native);
                    native.SetChanged(nativeDropdown.HandleNativeChange);
                    return nativeDropdown;
                }
            }
            catch (Exception exception)
            {
                UiGuard.Report("dropdown.native", exception);
                if (native is not null) UiGuard.Run("dropdown.cleanup", native.Destroy);
            }
            if (!SkinPolicy.MissingNative(runtime, "dropdown")) return null;
        }
        return CreateManaged(parent, values, index, onChanged);
    }

    /// <summary>
    /// Builds the managed form: a themed button with a left-aligned label and a ▼ marker, fixed at
    /// 32 px high. On any exception the rect is destroyed and null is returned.
    /// </summary>
    private static UiDropdown CreateManaged(UiContainer parent, List<string> values, int index, Action<int> onChanged)
    {
        var theme = parent.Theme;
        var rect = UiFactory.NewRect("DM Dropdown", parent.Root);
        try
        {
            var image = rect.gameObject.AddComponent<Image>();
            var normal = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Ready);
            if (normal != null)
            {
                image.sprite = normal;
                image.type = Image.Type.Sliced;
                image.color = Color.white;
            }
            else
            {
                image.color = new Color(0.2f, 0.17f, 0.13f, 0.95f);
            }
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            var hovered = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Hovered);
            var pressed = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Pressed);
            // Sprite swapping is turned on only when all three state sprites exist; otherwise the
            // Button keeps its default transition.
            if (normal != null && hovered != null && pressed != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                var state = button.spriteState;
                state.highlightedSprite = hovered;
                state.pressedSprite = pressed;
                state.selectedSprite = normal;
                button.spriteState = state;
            }
            var label = UiFactory.AddText(rect, "DM Label", string.Empty, 16f, TextAlignmentOptions.MidlineLeft, theme);
            label.rectTransform.anchorMin = Vector2.zero;
            label.rectTransform.anchorMax = Vector2.one;
            // The label starts 10 px from the left and stops 26 px from the right, where the 20 px
            // wide arrow sits 8 px in from the edge.
            label.rectTransform.offsetMin = new Vector2(10f, 0f);
            label.rectTransform.offsetMax = new Vector2(-26f, 0f);
            var arrow = UiFactory.AddText(rect, "DM Arrow", "▼", 12f, TextAlignmentOptions.MidlineRight, theme);
            arrow.rectTransform.anchorMin = new Vector2(1f, 0f);
            arrow.rectTransform.anchorMax = new Vector2(1f, 1f);
            arrow.rectTransform.pivot = new Vector2(1f, 0.5f);
            arrow.rectTransform.sizeDelta = new Vector2(20f, 0f);
            arrow.rectTransform.anchoredPosition = new Vector2(-8f, 0f);
            var layout = UiFactory.Layout(rect);
            if (layout != null)
            {
                layout.minHeight = layout.preferredHeight = 32f;
                layout.flexibleWidth = 1f;
                layout.flexibleHeight = 0f;
            }
            var dropdown = new UiDropdown(rect, values, index, label, button, onChanged, null);
            ClickRelayRegistry.Bind(rect.gameObject.AddComponent<ClickRelay>(), button, dropdown.Cycle);
            return dropdown;
        }
        catch (Exception exception)
        {
            UiGuard.Report("dropdown.managed", exception);
            UiFactory.Destroy(rect.gameObject);
            return null;
        }
    }

    public int Index => _index;

    public string Selected
    {
        get
        {
            if (_index < 0 || _index >= _options.Count) return string.Empty;
            return _options[_index];
        }
    }

    public int Count => _options.Count;

    public UiDropdown Set(int index)
    {
        if (!IsAlive) return this;
        // The index is clamped, so Set(9) with three options selects 2. The native form is updated
        // silently and the managed label is refreshed, and onChanged is not called.
        _index = ClampIndex(index);
        if (_native is not null) UiGuard.Run("dropdown.set", () => _native.SetSilently(_index));
        else UiGuard.Run("dropdown.set", UpdateLabel);
        return this;
    }

    public UiDropdown Options(IEnumerable<string> options)
    {
        if (!IsAlive) return this;
        List<string> values;
        // Normalizing before clearing means an enumeration that throws leaves the old options and
        // selection untouched.
        try { values = Normalize(options); }
        catch (Exception exception)
        {
            UiGuard.Report("dropdown.options", exception);
            return this;
        }
        _options.Clear();
        _options.AddRange(values);
        // The current selection is kept where it still fits: index 4 becomes 2 after a switch to
        // three options.
        _index = ClampIndex(_index);
        if (_native is not null) UiGuard.Run("dropdown.options", () => _native.SetOptions(_options, _index));
        else UiGuard.Run("dropdown.options", UpdateLabel);
        return this;
    }

    public UiDropdown Interactable(bool on = true)
    {
        if (!IsAlive) return this;
        if (_native is not null) UiGuard.Run("dropdown.interactable", () => _native.SetInteractable(on));
        else if (_button != null) UiGuard.Run("dropdown.interactable", () => _button.interactable = on);
        return this;
    }

    /// <summary>
    /// With three options, -1 gives 0, 1 stays 1 and 7 gives 2. An empty list gives 0.
    /// </summary>
    private int ClampIndex(int index)
    {
        if (_options.Count == 0) return 0;
        if (index < 0) return 0;
        if (index < _options.Count) return index;
        return _options.Count - 1;
    }

    private void Cycle()
    {
        if (_options.Count == 0) return;
        // Wraps around, so with three options index 2 steps to 0. The label changes before the
        // handler runs, and handler exceptions are logged instead of thrown into the click.
        _index = (_index + 1) % _options.Count;
        UpdateLabel();
        try { _onChanged?.Invoke(_index); }
        catch (Exception exception)
        {
            UiLog.Error("dropdown change handler: " + exception);
        }
    }

    private void HandleNativeChange(int index)
    {
        // The native form shows its own text, so only _index is updated, after clamping the
        // incoming index.
        _index = ClampIndex(index);
        try { _onChanged?.Invoke(_index); }
        catch (Exception exception)
        {
            UiLog.Error("dropdown change handler: " + exception);
        }
    }

    private void UpdateLabel()
    {
        if (_label != null) _label.text = Selected;
    }

    private static List<string> Normalize(IEnumerable<string> options)
    {
        var values = new List<string>();
        if (options is not null)
            foreach (var option in options)
                values.Add(option ?? string.Empty);
        // Null entries become empty strings, and a null or empty source yields one empty entry, so
        // the list is never empty.
        if (values.Count == 0) values.Add(string.Empty);
        return values;
    }
}
