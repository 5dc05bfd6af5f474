/*
 * Builds and drives a clickable button inside a UI container, made either by cloning a native
 * template through NativeButton or by assembling a Unity Image, Button and TextMeshPro label by
 * hand. Create tries the native route when SkinPolicy allows it, and falls back to manual
 * construction only when that is disallowed or SkinPolicy.MissingNative permits it. The fluent
 * setters check _native first and forward to it; otherwise they change the managed components
 * directly. Each setter returns the same instance for chaining and wraps its work in UiGuard. A
 * creation failure is reported, partly built objects are destroyed, and null is returned.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MelsaNex.UiKit.Native;

namespace MelsaNex.UiKit.Custom;

public sealed class UiButton : UiElement
{
    /// <summary>
    /// Kept so that Icon(string) can resolve sprite names after construction.
    /// </summary>
    private readonly UiTheme _theme;
    private readonly Button? _button;
    private readonly Image? _background;
    private readonly TMP_Text? _label;
    /// <summary>
    /// When non-null, every setter forwards to this object instead of touching _button,
    /// _background, _label or _icon directly.
    /// </summary>
    private readonly NativeButton? _native;
    /// <summary>
    /// Null for native buttons, because FromNative passes null. On managed buttons it is set by
    /// CreateManaged or created lazily by SetIcon.
    /// </summary>
    private Image? _icon;
    /// <summary>
    /// Cached on the first managed OnClick call so that later rebinds reuse the same component.
    /// </summary>
    private ClickRelay? _relay;
    /// <summary>
    /// Recorded by Create and Tooltip. Only native buttons receive the text, through SetTooltip.
    /// </summary>
    private string? _tooltip;
    /// <summary>
    /// Starts true. ApplySelected reads it to choose a white or dimmed tint.
    /// </summary>
    private bool _selected = true;

    internal UiButton(RectTransform root, UiTheme theme, Button? button, Image? background, TMP_Text? label, Image? icon, NativeButton? native = null)
        : base(root)
    {
        _theme = theme;
        _button = button;
        _background = background;
        _label = label;
        _icon = icon;
        _native = native;
    }

    internal static UiButton? Create(UiContainer parent, string? text, System.Action? onClick, string? iconName, bool fixedSize, string? tooltip = null, Sprite? icon = null)
    {
        UiKitRuntime runtime = parent.Runtime;
        UiTheme theme = parent.Theme;
        NativeButton? native = null;
        try
        {
            // When native controls are not allowed, the whole block is skipped and the managed
            // build runs.
            if (SkinPolicy.AllowNative(runtime))
            {
                // Resolve the display sprite: an explicit sprite wins; else the
                // theme icon name.
                Sprite? displaySprite = icon ?? (string.IsNullOrEmpty(iconName) ? null : theme.Icon(iconName!));
                if (string.IsNullOrEmpty(iconName) && displaySprite == null)
                {
                    // Pure text button.
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateLabel(runtime.Templates, parent.Root, "DM Button", text, 16f, onClick));
                }
                else if (displaySprite != null)
                {
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateIcon(runtime.Templates, parent.Root, "DM IconButton", displaySprite, onClick, tooltip));
                }
                else
                {
                    // The label, or a "?" text glyph when there is none, for a requested icon
                    // button whose sprite is unresolvable.
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateLabel(runtime.Templates, parent.Root, "DM IconButton", string.IsNullOrEmpty(text) ? "?" : text, 16f, onClick, tooltip));
                }
                if (native != null)
                {
                    // FromNative returns null only when the clone has no RectTransform.
                    var nativeButton = FromNative(parent, native, text, fixedSize);
                    if (nativeButton == null)
                    {
                        // Cloned but unusable (no root): remove the stray clone now so
                        // it can't leave an invisible blocking control behind.
                        native.Destroy();
                        return null;
                    }
                    nativeButton._tooltip = tooltip;
                    return nativeButton;
                }
                // Native mandatory but all templates/clones failed: never fake it.
                if (!SkinPolicy.MissingNative(runtime, "button")) return null;
            }
            // Reached when native is disallowed, or when every native attempt failed and
            // MissingNative allowed the fallback.
            return CreateManaged(parent, text, onClick, iconName, fixedSize, icon);
        }
        catch (System.Exception error)
        {
            UiGuard.Report("button.create", error);
            // native is set only after TryNative returns, so this cleans up a clone when
            // FromNative or a later step throws. The cleanup runs in its own guard so that a
            // second failure cannot escape the catch.
            if (native != null) UiGuard.Run("button.cleanup", native.Destroy);
            return null;
        }
    }

    /// <summary>
    /// Wraps an already cloned native control without adding an icon Image, then sizes it in one of
    /// three layout modes: fixed square, width from text, or stretched.
    /// </summary>
    private static UiButton? FromNative(UiContainer parent, NativeButton native, string? text, bool fixedSize)
    {
        RectTransform? root = native.Rt;
        if (root == null) return null;
        TMP_Text? label = native.Text;
        UiButton button = new UiButton(root, parent.Theme, native.UnityButton, native.Face, label, null, native);
        LayoutElement? layout = UiFactory.Layout(root);
        if (layout != null)
        {
            // Height is pinned and made non-flexible so that a layout group cannot grow the button
            // vertically.
            layout.minHeight = layout.preferredHeight = 31.75f;
            layout.flexibleHeight = 0f;
            if (fixedSize)
            {
                layout.minWidth = layout.preferredWidth = 31.75f;
                layout.flexibleWidth = 0f;
                // Sets the clone's size directly as well as through the LayoutElement, and fits
                // the icon to the same square.
                native.SetSize(31.75f, 31.75f);
                native.FitIcon(31.75f);
            }
            else if (parent.TextSizedButtons)
            {
                // Text-sized: never stretch to the full row.
                float pw = 0f;
                if (label != null && TmpTextSafety.TryPreferredValues(label, text ?? string.Empty, 0f, 0f, out var pv)) pw = pv.x;
                // The text width is rounded up, then 28 is added, with a floor of 64. For example,
                // a measured 40.2 gives 41 + 28 = 69, while empty text or a failed measurement
                // gives max(64, 28) = 64.
                float wide = Mathf.Max(64f, Mathf.Ceil(pw) + 28f);
                layout.minWidth = layout.preferredWidth = wide;
                layout.flexibleWidth = 0f;
                native.SetSize(wide, 31.75f);
            }
            else
            {
                // Zero minimum and preferred width with a flexible weight of 1 lets the parent
                // layout share leftover row width among such buttons.
                layout.minWidth = layout.preferredWidth = 0f;
                layout.flexibleWidth = 1f;
            }
        }
        return button;
    }

    /// <summary>
    /// Builds a button from scratch: a root rect with a background Image that is the Button's
    /// target graphic, a stretched label, and an optional left-aligned icon. It then sizes the
    /// button in the same three modes as FromNative, but with 32-unit values.
    /// </summary>
    private static UiButton? CreateManaged(UiContainer parent, string? text, System.Action? onClick, string? iconName, bool fixedSize, Sprite? iconSprite = null)
    {
        UiTheme theme = parent.Theme;
        RectTransform root = UiFactory.NewRect("DM Button", parent.Root);
        // Any exception below destroys the new root, so no half-built button is left under the
        // parent.
        try
        {
            Image background = root.gameObject.AddComponent<Image>();
            Button button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            Sprite regular = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Ready);
            Sprite hover = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Hovered);
            Sprite pressed = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Pressed);
            Sprite disabled = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Disabled);
            // Theme sprites are used only when the regular sprite exists. Sprite swapping is
            // enabled only when both the hover and pressed sprites exist; otherwise the default
            // transition stays, on a sliced sprite.
            if (regular != null)
            {
                background.sprite = regular;
                background.type = Image.Type.Sliced;
                background.color = Color.white;
                if (hover != null && pressed != null)
                {
                    button.transition = Selectable.Transition.SpriteSwap;
                    var state = button.spriteState;
                    state.highlightedSprite = hover;
                    state.pressedSprite = pressed;
                    state.selectedSprite = regular;
                    // A missing disabled sprite falls back to the regular one.
                    state.disabledSprite = disabled ?? regular;
                    button.spriteState = state;
                }
            }
            else
            {
                // With no theme sprite, a flat background colour and colour tint transitions stand
                // in for the sprite states.
                background.color = new Color(0.2f, 0.17f, 0.13f, 0.95f);
                button.transition = Selectable.Transition.ColorTint;
                var colors = button.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 0.96f, 0.88f, 1f);
                colors.pressedColor = new Color(0.82f, 0.76f, 0.66f, 1f);
                colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
                button.colors = colors;
            }
            var label = UiFactory.AddText(root, "DM Label", text ?? string.Empty, 16f, TextAlignmentOptions.Center, theme);
            UiFactory.Stretch(label.rectTransform);
            // Insets the label by 8 units on each side of the stretched rect.
            label.rectTransform.offsetMin = new Vector2(8f, 0f);
            label.rectTransform.offsetMax = new Vector2(-8f, 0f);
            Image? icon = null;
            Sprite? iconSprite2 = iconSprite ?? (string.IsNullOrEmpty(iconName) ? null : theme.Icon(iconName!));
            // A resolved sprite gets an icon. A name that cannot be resolved draws no icon and
            // shows "?" only when there is no text.
            if (iconSprite2 != null || !string.IsNullOrEmpty(iconName))
            {
                if (iconSprite2 != null)
                {
                    icon = UiFactory.AddImage(root, "DM Icon", iconSprite2, Color.white);
                    icon.type = Image.Type.Simple;
                    icon.preserveAspect = true;
                    RectTransform iconRect = icon.rectTransform;
                    iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
                    iconRect.pivot = new Vector2(0f, 0.5f);
                    iconRect.sizeDelta = new Vector2(24f, 24f);
                    iconRect.anchoredPosition = new Vector2(8f, 0f);
                    // The label now starts at 36: the icon's 8 offset, plus its 24 width, plus a
                    // 4-unit gap.
                    label.rectTransform.offsetMin = new Vector2(36f, 0f);
                }
                else if (string.IsNullOrEmpty(text))
                {
                    // Icon-only request with nothing to draw: "?" glyph.
                    label.text = "?";
                }
            }
            LayoutElement? layout = UiFactory.Layout(root);
            if (layout != null)
            {
                layout.minHeight = layout.preferredHeight = 32f;
                layout.flexibleHeight = 0f;
            }
            if (layout != null)
            {
                if (fixedSize)
                {
                    layout.minWidth = layout.preferredWidth = 32f;
                    layout.flexibleWidth = 0f;
                }
                else if (parent.TextSizedButtons)
                {
                    // Shrink-to-text.
                    float pw = 0f;
                    if (TmpTextSafety.TryPreferredValues(label, text ?? string.Empty, 0f, 0f, out var pv)) pw = pv.x;
                    // The width is the measured text plus 24, with a floor of 32. For example, a
                    // measured 40 gives 64, and empty text gives 32, the same as a fixed-size
                    // button. An icon moves the label's left edge from 8 to 36, so it adds 28.
                    float wide = Mathf.Max(32f, pw + 24f + (icon != null ? 28f : 0f));
                    layout.minWidth = layout.preferredWidth = wide;
                    layout.flexibleWidth = 0f;
                }
                else
                {
                    layout.minWidth = layout.preferredWidth = 0f;
                    layout.flexibleWidth = 1f;
                }
            }
            UiButton result = new UiButton(root, theme, button, background, label, icon);
            // Clicks are bound through OnClick, so the same ClickRelay path serves both the
            // initial and later handlers.
            result.OnClick(onClick);
            return result;
        }
        catch (System.Exception error)
        {
            UiGuard.Report("button.managed", error);
            UiFactory.Destroy(root.gameObject);
            return null;
        }
    }

    public UiButton Text(string? value)
    {
        // Native buttons receive the value unchanged, including null. The managed label turns null
        // into an empty string.
        if (_native != null) UiGuard.Run("button.text", () => _native.SetText(value));
        else if (_label != null) UiGuard.Run("button.text", () => _label.text = value ?? string.Empty);
        return this;
    }

    public UiButton Icon(string spriteName)
    {
        return SetIcon(_theme.Icon(spriteName));
    }

    public UiButton Icon(Sprite sprite) => SetIcon(sprite);

    /// <summary>
    /// Does nothing on a dead element or a null sprite, so Icon(string) with an unknown name leaves
    /// any current icon in place. On a managed button, the first call creates an Image laid out
    /// like CreateManaged's icon; later calls swap the sprite and re-enable the Image.
    /// </summary>
    private UiButton SetIcon(Sprite? sprite)
    {
        if (!IsAlive || sprite == null) return this;
        if (_native != null)
        {
            UiGuard.Run("button.icon", () => _native.SetIcon(sprite));
            return this;
        }
        UiGuard.Run("button.icon", () =>
        {
            if (Root == null) return;
            if (_icon == null)
            {
                _icon = UiFactory.AddImage(Root, "DM Icon", sprite, Color.white);
                _icon.type = Image.Type.Simple;
                _icon.preserveAspect = true;
                RectTransform iconRect = _icon.rectTransform;
                iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
                iconRect.pivot = new Vector2(0f, 0.5f);
                iconRect.sizeDelta = new Vector2(24f, 24f);
                iconRect.anchoredPosition = new Vector2(8f, 0f);
                // Shifts the label to make room for the new icon, as CreateManaged does.
                if (_label != null) _label.rectTransform.offsetMin = new Vector2(36f, 0f);
            }
            else
            {
                _icon.sprite = sprite;
                _icon.enabled = true;
            }
        });
        return this;
    }

    public UiButton Tooltip(string? text)
    {
        _tooltip = text;
        // Stored even for managed buttons. The null-conditional call makes this a no-op when there
        // is no native control.
        UiGuard.Run("button.tooltip", () => _native?.SetTooltip(text));
        return this;
    }

    public UiButton Selected(bool selected = true)
    {
        // Assigned before applying, because ApplySelected reads _selected rather than taking a
        // parameter.
        _selected = selected;
        if (_native != null) UiGuard.Run("button.selected", () => _native.SetSelected(selected));
        else UiGuard.Run("button.selected", ApplySelected);
        return this;
    }

    public UiButton Interactable(bool on = true)
    {
        // Managed buttons without a Button component are left unchanged.
        if (_native != null) UiGuard.Run("button.interactable", () => _native.SetInteractable(on));
        else if (_button != null) UiGuard.Run("button.interactable", () => _button.interactable = on);
        return this;
    }

    public UiButton OnClick(System.Action? action)
    {
        // Skipped on a dead element. Managed buttons also need both the Button and the Root,
        // captured into a local before the guarded lambda runs.
        if (!IsAlive) return this;
        if (_native != null) { UiGuard.Run("button.click", () => _native.SetClick(action)); return this; }
        if (_button == null || Root == null) return this;
        RectTransform root = Root;
        UiGuard.Run("button.click", () =>
        {
            // The relay lives on the root; an existing one is reused.
            if (_relay == null) _relay = root.gameObject.GetComponent<ClickRelay>() ?? root.gameObject.AddComponent<ClickRelay>();
            ClickRelayRegistry.Bind(_relay, _button, action);
        });
        return this;
    }

    /// <summary>
    /// Dims an unselected managed button. Under sprite swap, the ColorBlock is not applied, so the
    /// background Image colour is tinted directly. Under colour tint, the normal colour in the
    /// ColorBlock is changed instead.
    /// </summary>
    private void ApplySelected()
    {
        if (_button == null || _background == null) return;
        if (_button.transition == Selectable.Transition.SpriteSwap)
        {
            _background.color = _selected ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
        }
        else
        {
            var colors = _button.colors;
            colors.normalColor = _selected ? Color.white : new Color(0.55f, 0.55f, 0.55f, 1f);
            _button.colors = colors;
        }
    }
}
