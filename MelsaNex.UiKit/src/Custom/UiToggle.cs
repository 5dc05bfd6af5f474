/*
 * Builds a labelled boolean checkbox row and keeps its state in sync with a caller callback.
 * Create tries a native toggle first when SkinPolicy allows it. If that attempt fails, the row is
 * destroyed, and SkinPolicy.MissingNative decides whether to build the managed checkbox or return
 * null. Once built, a toggle is either native, with _check and _button null, or managed, with
 * _native null. Set, Value and ApplyValue branch on which one it is.
 */
#nullable enable
using System;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

/// <summary>Boolean checkbox that reports changes to a caller callback. Uses the native toggle clone
/// when allowed; the managed checkbox is the fallback.</summary>
public sealed class UiToggle : UiElement
{
    private readonly Image? _check;
    private readonly TextMeshProUGUI? _label;
    private readonly Button? _button;
    private readonly Action<bool>? _onChanged;
    /// <summary>
    /// When not null, the native toggle owns both display and interaction, so ApplyValue and
    /// Interactable go to it instead of _check or _button.
    /// </summary>
    private readonly NativeToggle? _native;
    /// <summary>
    /// Last value that was set, clicked or reported by the native toggle. It is the only state of
    /// the managed checkbox, and Value falls back to it once the native toggle is no longer alive.
    /// </summary>
    private bool _value;

    internal UiToggle(RectTransform root, Image? check, TextMeshProUGUI? label, bool value, Action<bool>? onChanged,
        NativeToggle? native = null, Button? button = null) : base(root)
    {
        _check = check;
        _label = label;
        _value = value;
        _onChanged = onChanged;
        _native = native;
        _button = button;
        ApplyValue(); // show the starting state from the first frame
    }

    internal static UiToggle? Create(UiContainer parent, string label, bool value, Action<bool>? onChanged)
    {
        var runtime = parent.Runtime;
        // When native skins are not allowed, execution goes straight to the managed checkbox
        // below.
        if (SkinPolicy.AllowNative(runtime))
        {
            var row = CreateRow(parent);
            NativeToggle? native = null;
            try
            {
                UiToggle? toggle = null;
                // The callback captures toggle while it is still null, so a change the native
                // toggle reports before construction finishes is dropped by the ?. operator.
                native = SkinPolicy.TryNative("toggle", () => NativeToggle.Create(runtime.Templates, row, value,
                    v => toggle?.HandleNativeChange(v)));
                if (native != null)
                {
                    // Fixes the native control at 28x28 so the label, with flexibleWidth 1, takes
                    // the rest of the row.
                    var nativeLe = native.Go != null ? UiFactory.Layout(native.Go.GetComponent<RectTransform>()) : null;
                    if (nativeLe != null)
                    {
                        nativeLe.minWidth = nativeLe.preferredWidth = 28f;
                        nativeLe.minHeight = nativeLe.preferredHeight = 28f;
                        nativeLe.flexibleWidth = 0;
                        nativeLe.flexibleHeight = 0;
                    }

                    var text = UiFactory.AddText(row, "DM Label", label ?? string.Empty, 16f,
                        TextAlignmentOptions.Left, parent.Theme);
                    var textLayout = UiFactory.Layout(text.rectTransform);
                    if (textLayout != null)
                    {
                        textLayout.minHeight = textLayout.preferredHeight = 24f;
                        textLayout.flexibleWidth = 1;
                        textLayout.flexibleHeight = 0;
                    }

                    toggle = new UiToggle(row, null, text, value, onChanged, native, null);
                    // Binds the change handler directly now that the instance exists, replacing
                    // the null-guarded closure passed at creation.
                    native.SetChanged(toggle.HandleNativeChange);
                    return toggle;
                }
            }
            catch (Exception ex)
            {
                UiGuard.Report("toggle.native", ex);
                if (native != null)
                    UiGuard.Run("toggle.cleanup", native.Destroy);
            }

            // Reached when TryNative returned null or an exception was caught, so the unused row
            // never stays in the hierarchy.
            UiFactory.Destroy(row.gameObject);
            // If SkinPolicy.MissingNative returns false, no managed fallback is built and the
            // caller gets null.
            if (!SkinPolicy.MissingNative(runtime, "toggle")) return null;
        }

        return CreateManaged(parent, label, value, onChanged);
    }

    private static UiToggle? CreateManaged(UiContainer parent, string label, bool value, Action<bool>? onChanged)
    {
        var theme = parent.Theme;
        var row = CreateRow(parent);

        // Box: a regular button sprite — Ready while idle, Hovered under the cursor, Pressed on click;
        // the check mark is shown only when the value is set. Falls back to a plain dark box if the
        // regular button sprite didn't load.
        try
        {
            var box = UiFactory.NewRect("DM Checkbox", row);
            box.sizeDelta = new Vector2(24f, 24f);
            var boxLe = UiFactory.Layout(box);
            if (boxLe != null)
            {
                boxLe.minWidth = boxLe.preferredWidth = 24f;
                boxLe.minHeight = boxLe.preferredHeight = 24f;
                boxLe.flexibleWidth = 0;
                boxLe.flexibleHeight = 0;
            }
            var boxImg = box.gameObject.AddComponent<Image>();
            var normal = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Ready);
            if (normal != null)
            {
                boxImg.sprite = normal;
                boxImg.type = Image.Type.Sliced;
                boxImg.color = Color.white;
            }
            else boxImg.color = new Color(0.2f, 0.17f, 0.13f, 0.95f);

            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = boxImg;
            var hovered = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Hovered);
            var pressed = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Pressed);
            // Sprite swapping is enabled only when all three sprites loaded. If any one is
            // missing, the button uses colour tinting so it never swaps to a null sprite.
            if (normal != null && hovered != null && pressed != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                var states = button.spriteState;
                states.highlightedSprite = hovered; states.pressedSprite = pressed; states.selectedSprite = normal;
                button.spriteState = states;
            }
            else button.transition = Selectable.Transition.ColorTint;

            // The check mark stretches over the box with a 4px inset on every side.
            var check = UiFactory.AddImage(box, "DM Check", theme.Icon("Misc-Check"), Color.white);
            check.type = Image.Type.Simple;
            check.rectTransform.anchorMin = Vector2.zero;
            check.rectTransform.anchorMax = Vector2.one;
            // With the 24px box and 4px insets, the check mark is drawn in a 16x16 area.
            check.rectTransform.offsetMin = new Vector2(4f, 4f);
            check.rectTransform.offsetMax = new Vector2(-4f, -4f);
            check.preserveAspect = true;

            var text = UiFactory.AddText(row, "DM Label", label ?? string.Empty, 16f,
                TextAlignmentOptions.Left, theme);
            var textLayout = UiFactory.Layout(text.rectTransform);
            if (textLayout != null)
            {
                textLayout.minHeight = textLayout.preferredHeight = 24f;
                textLayout.flexibleWidth = 1;
                textLayout.flexibleHeight = 0;
            }

            var toggle = new UiToggle(row, check, text, value, onChanged, null, button);
            // Clicks reach HandleClick through the relay bound to this button.
            var relay = box.gameObject.AddComponent<ClickRelay>();
            ClickRelayRegistry.Bind(relay, button, toggle.HandleClick);
            return toggle;
        }
        catch (Exception ex)
        {
            UiGuard.Report("toggle.managed", ex);
            // On failure, the half-built row is removed and null is returned, so callers must
            // handle a missing toggle.
            UiFactory.Destroy(row.gameObject);
            return null;
        }
    }

    // ---- shared construction -----------------------------------------------------
    private static RectTransform CreateRow(UiContainer parent)
    {
        // Row with 8px spacing and a fixed 32px height that stretches horizontally. Children are
        // sized by their LayoutElements rather than force-expanded.
        var rt = UiFactory.NewRect("DM Toggle", parent.Root);
        var group = rt.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = 8f; group.padding = new RectOffset(0, 0, 0, 0);
        group.childAlignment = TextAnchor.MiddleLeft;
        group.childControlWidth = true; group.childControlHeight = true;
        group.childForceExpandWidth = false; group.childForceExpandHeight = false;
        var le = UiFactory.Layout(rt);
        if (le != null) { le.minHeight = le.preferredHeight = 32f; le.flexibleWidth = 1; le.flexibleHeight = 0; }
        return rt;
    }

    // ---- facade ------------------------------------------------------------------
    /// <summary>Reads the native toggle's state while it is alive; otherwise the stored value.</summary>
    public bool Value => _native is { IsAlive: true }
        ? UiGuard.Value("toggle.value", () => _native.Value, _value)
        : _value;

    /// <summary>
    /// Updates the stored value and the display but does not invoke the caller callback; only
    /// clicks and native changes do that. A dead element is left unchanged.
    /// </summary>
    public UiToggle Set(bool value)
    {
        if (!IsAlive) return this;
        _value = value;
        UiGuard.Run("toggle.set", ApplyValue);
        return this;
    }

    public UiToggle Text(string? value)
    {
        if (!IsAlive) return this;
        if (_label != null) UiGuard.Run("toggle.text", () => _label.text = value ?? string.Empty);
        return this;
    }

    /// <summary>
    /// Goes to the native toggle when present, otherwise to the managed button. A toggle with
    /// neither is unaffected.
    /// </summary>
    public UiToggle Interactable(bool on = true)
    {
        if (!IsAlive) return this;
        if (_native != null) UiGuard.Run("toggle.interactable", () => _native.SetInteractable(on));
        else if (_button != null) UiGuard.Run("toggle.interactable", () => _button.interactable = on);
        return this;
    }

    /// <summary>
    /// Flips the value through Set and then reports the new value, so a click on an unchecked box
    /// shows the check and passes true to the callback. Exceptions from the callback are logged and
    /// do not escape the click.
    /// </summary>
    private void HandleClick()
    {
        Set(!_value);
        try { _onChanged?.Invoke(_value); }
        catch (Exception ex) { UiLog.Error("toggle change handler: " + ex); }
    }

    /// <summary>Called by the native toggle when its value changes; stores the new value and
    /// notifies the caller.</summary>
    private void HandleNativeChange(bool value)
    {
        // Only the field is stored. ApplyValue is not called because the native toggle already
        // shows this value.
        _value = value;
        try { _onChanged?.Invoke(value); }
        catch (Exception ex) { UiLog.Error("toggle change handler: " + ex); }
    }

    private void ApplyValue()
    {
        // SetSilently pushes the value to the native toggle. For the managed checkbox, the check
        // image is enabled only when the value is true.
        if (_native != null) _native.SetSilently(_value);
        else if (_check != null) _check.enabled = _value;
    }
}
