/*
 * Builds a button widget inside a UiContainer, either by cloning a native button from the
 * runtime's templates or by drawing one from theme sprites and flat colours. Create picks the
 * path. When the skin policy allows native buttons it clones a label, icon or "?" button and wraps
 * it with FromNative. It falls back to CreateManaged only when native is not allowed or
 * MissingNative permits it. Both builders set a LayoutElement to one of three shapes: a fixed
 * square, a width measured from the text, or a flexible share of the row. The fluent setters then
 * send each change to the NativeButton when one exists, and otherwise to the held Unity Button,
 * label and icon, each inside UiGuard.Run.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using MelsaNex.UiKit.Native;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Button widget. Holds a <see cref="Root"/> <see cref="RectTransform"/>,
/// a <c>UnityEngine.UI.Button</c> and its <see cref="Image"/> background,
/// and a <see cref="TMP_Text"/> label. When constructing a button from a
/// native button asset, the components are taken from that asset instance.
/// </summary>
public sealed class UiButton : UiElement
{
    /// <summary>
    /// Kept so Icon(string) can resolve theme icon names after construction.
    /// </summary>
    private readonly UiTheme _theme;
    private readonly Button _button;
    private readonly Image _background;
    private readonly TMP_Text _label;
    /// <summary>
    /// When this is non-null, every setter routes its change here instead of to the Unity
    /// components.
    /// </summary>
    private readonly NativeButton _native;
    /// <summary>
    /// Not readonly, because SetIcon creates it later on a managed button that started without an
    /// icon.
    /// </summary>
    private Image _icon;
    /// <summary>
    /// Cached after the first OnClick so later calls rebind the same relay component.
    /// </summary>
    private ClickRelay _relay;
    private string _tooltip;
    /// <summary>
    /// Starts true, matching the white normal colour CreateManaged sets, so the dimmed look appears
    /// only after Selected(false).
    /// </summary>
    private bool _selected = true;

    /// <summary>
    /// Stores handles only; the factories set layout and click wiring. FromNative passes a null
    /// icon, so a native button's icon is reached only through _native.
    /// </summary>
    internal UiButton(RectTransform root, UiTheme theme, Button button,
                      Image background, TMP_Text label, Image icon,
                      NativeButton native = null)
        : base(root)
    {
        _theme = theme;
        _button = button;
        _background = background;
        _label = label;
        _icon = icon;
        _native = native;
    }

    // ---------------- factory ----------------

    internal static UiButton Create(UiContainer parent, string text,
                                    Action onClick, string iconName,
                                    bool fixedSize, string tooltip = null,
                                    Sprite icon = null)
    {
        UiKitRuntime runtime = parent.Runtime;
        UiTheme theme = parent.Theme;
        NativeButton native = null;

        try
        {
            // When native buttons are not allowed, control goes straight to CreateManaged.
            if (SkinPolicy.AllowNative(runtime))
            {
                // An explicit sprite wins; theme.Icon is called only for a non-empty name.
                Sprite sprite = icon ??
                    (string.IsNullOrEmpty(iconName) ? null : theme.Icon(iconName));
                // Three cases. No name and no sprite gives a text clone named "DM Button". A
                // resolved sprite gives an icon clone. A name that failed to resolve gives a label
                // clone showing the text, or "?" when the text is empty.
                if (string.IsNullOrEmpty(iconName) && sprite == null)
                {
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateLabel(
                        runtime.Templates, parent.Root, "DM Button", text, 16f, onClick));
                }
                else if (sprite != null)
                {
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateIcon(
                        runtime.Templates, parent.Root, "DM IconButton", sprite, onClick, tooltip));
                }
                else
                {
                    native = SkinPolicy.TryNative("button", () => NativeButton.CreateLabel(
                        runtime.Templates, parent.Root, "DM IconButton", string.IsNullOrEmpty(text) ? "?" : text, 16f, onClick));
                }

                // A null here means the clone attempt inside TryNative produced nothing.
                if (native != null)
                {
                    UiButton nativeButton = FromNative(parent, native, text, fixedSize);
                    if (nativeButton == null)
                    {
                        // The clone has no RectTransform root and cannot be wrapped, so it is
                        // removed before returning null.
                        native.Destroy();
                        return null;
                    }
                    // Only a tooltip with visible text is applied, through Tooltip, which also
                    // stores it in _tooltip.
                    if (!string.IsNullOrWhiteSpace(tooltip)) nativeButton.Tooltip(tooltip);
                    return nativeButton;
                }
                // When MissingNative returns false, a failed clone means no button at all rather
                // than a self-drawn substitute.
                if (!SkinPolicy.MissingNative(runtime, "button")) return null;
            }

            return CreateManaged(parent, text, onClick, iconName, fixedSize, icon);
        }
        catch (Exception ex)
        {
            // A clone may already exist when a later step throws. It is destroyed inside
            // UiGuard.Run so a second error cannot escape the catch.
            UiGuard.Report("button.create", ex);
            if (native != null) UiGuard.Run("button.cleanup", native.Destroy);
            return null;
        }
    }

    /// <summary>
    /// Assemble a Button around a native asset instance. Every handle is the instance's
    /// own — a shared template asset is never used directly.
    /// </summary>
    private static UiButton FromNative(UiContainer parent, NativeButton native,
                                       string text, bool fixedSize)
    {
        // FromNative returns null only here, when the clone has no root.
        RectTransform root = native.Rt;
        if (root == null) return null;

        TMP_Text label = native.Text;
        var button = new UiButton(root, parent.Theme, native.UnityButton, native.Face, label, null, native);

        var le = UiFactory.Layout(root);
        if (le != null)
        {
            // The height is fixed at NativeButton.SlicedFit with no vertical flex, so the row
            // height cannot stretch the button.
            le.minHeight = le.preferredHeight = NativeButton.SlicedFit; le.flexibleHeight = 0f;
            if (fixedSize)
            {
                // A fixed-size button is a square with a SlicedFit edge. SetSize resizes the clone
                // directly, and FitIcon refits its icon to the same edge.
                le.minWidth = le.preferredWidth = NativeButton.SlicedFit; le.flexibleWidth = 0f;
                native.SetSize(NativeButton.SlicedFit, NativeButton.SlicedFit);
                native.FitIcon(NativeButton.SlicedFit);
            }
            else if (parent.TextSizedButtons)
            {
                float textWidth = 0f;
                // If the label is null or measuring fails, the text width stays 0 and the floor
                // applies.
                if (label != null &&
                    TmpTextSafety.TryPreferredValues(
                        label, text ?? string.Empty, 0f, 0f, out var preferred))
                {
                    textWidth = preferred.x;
                }
                // The text is rounded up, 28 is added, and the floor is 64. For example, 50.2
                // gives 51 + 28 = 79, and empty text gives 64.
                float width = Mathf.Max(64f, Mathf.Ceil(textWidth) + 28f);
                le.minWidth = le.preferredWidth = width;
                le.flexibleWidth = 0f;
                // The clone is resized as well as its layout element, so both agree on the width.
                native.SetSize(width, NativeButton.SlicedFit);
            }
            else
            {
                // A preferred width of 0 with flexible 1 lets the button take a share of the row's
                // spare width.
                le.minWidth = le.preferredWidth = 0f;
                le.flexibleWidth = 1f;
            }
        }

        return button;
    }

    private static UiButton CreateManaged(UiContainer parent, string text,
                                          Action onClick, string iconName,
                                          bool fixedSize, Sprite iconSprite = null)
    {
        UiTheme theme = parent.Theme;
        // Created before the try so the catch can destroy it.
        var root = UiFactory.NewRect("DM Button", parent.Root);

        try
        {
            var image = root.gameObject.AddComponent<Image>();
            var btn = root.gameObject.AddComponent<Button>();
            // Makes the background the graphic that sprite swaps and colour tints act on.
            btn.targetGraphic = image;

            Sprite ready = theme.Button(AssetCatalog.ButtonVariant.Regular,
                                        AssetCatalog.ButtonState.Ready);
            Sprite hovered = theme.Button(AssetCatalog.ButtonVariant.Regular,
                                          AssetCatalog.ButtonState.Hovered);
            Sprite pressed = theme.Button(AssetCatalog.ButtonVariant.Regular,
                                          AssetCatalog.ButtonState.Pressed);
            Sprite disabled = theme.Button(AssetCatalog.ButtonVariant.Regular,
                                           AssetCatalog.ButtonState.Disabled);
            if (ready != null)
            {
                image.sprite = ready;
                image.type = Image.Type.Sliced;
                image.color = Color.white;
                // Sprite swapping needs both a hover and a pressed sprite. Otherwise the button
                // keeps its default transition over the ready sprite.
                if (hovered != null && pressed != null)
                {
                    btn.transition = Selectable.Transition.SpriteSwap;
                    var sprites = btn.spriteState;
                    sprites.highlightedSprite = hovered;
                    sprites.pressedSprite = pressed;
                    sprites.selectedSprite = ready;
                    // A missing disabled sprite falls back to the ready one, so a disabled button
                    // still shows a face.
                    sprites.disabledSprite = disabled ?? ready;
                    btn.spriteState = sprites;
                }
            }
            else
            {
                // Fallback: tinted rect when no button sprite is available.
                image.color = new Color(0.2f, 0.17f, 0.13f, 0.95f);
                // The normal tint is white, which leaves the dark base colour unchanged. The other
                // tints multiply over it for hover, press and disabled.
                btn.transition = Selectable.Transition.ColorTint;
                var colors = btn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1f, 0.96f, 0.88f, 1f);
                colors.pressedColor = new Color(0.82f, 0.76f, 0.66f, 1f);
                colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.6f);
                btn.colors = colors;
            }

            // Label.
            TMP_Text label = UiFactory.AddText(root, "DM Label",
                text ?? string.Empty, 16f,
                TextAlignmentOptions.Center, theme);
            // Stretch fills the root, and the 8-unit insets keep text off the edges.
            UiFactory.Stretch(label.rectTransform);
            label.rectTransform.offsetMin = new Vector2(8f, 0f);
            label.rectTransform.offsetMax = new Vector2(-8f, 0f);

            // Optional icon — an explicit sprite wins over the named frame.
            Image icon = null;
            // Same precedence as Create: the explicit sprite first, then the theme name.
            Sprite iconSpr = iconSprite ??
                (string.IsNullOrEmpty(iconName) ? null : theme.Icon(iconName));
            if (iconSpr != null ||
                !string.IsNullOrEmpty(iconName)) // resolution pending — keep the slot
            {
                if (iconSpr != null)
                {
                    icon = UiFactory.AddImage(root, "DM Icon", iconSpr, Color.white);
                    icon.type = Image.Type.Simple;
                    icon.preserveAspect = true;
                    var irt = icon.rectTransform;
                    irt.anchorMin = irt.anchorMax = new Vector2(0f, 0.5f);
                    irt.pivot = new Vector2(0f, 0.5f);
                    irt.sizeDelta = new Vector2(24f, 24f);
                    irt.anchoredPosition = new Vector2(8f, 0f);
                    // The label starts at 36 so it clears the icon: 8 inset plus 24 icon width
                    // plus a 4 gap.
                    label.rectTransform.offsetMin = new Vector2(36f, 0f);
                }
                else if (string.IsNullOrEmpty(text))
                {
                    // No sprite AND no text label → show a fallback so the
                    // button is never empty.
                    label.text = "?";
                }
            }

            var le = UiFactory.Layout(root);
            if (le != null)
            {
                // Self-drawn buttons are 32 high with no vertical flex.
                le.minHeight = le.preferredHeight = 32f; le.flexibleHeight = 0f;
            }

            if (le != null)
            {
                if (fixedSize)
                {
                    // A fixed-size self-drawn button is a 32 square.
                    le.minWidth = le.preferredWidth = 32f;
                    le.flexibleWidth = 0f;
                }
                else if (parent.TextSizedButtons)
                {
                    // Text-sized: fit the measured label while retaining the
                    // fixed height and side margins.
                    float textWidth = 0f;
                    if (TmpTextSafety.TryPreferredValues(
                            label, text ?? string.Empty, 0f, 0f, out var preferred))
                    {
                        textWidth = preferred.x;
                    }
                   // Unlike the native path, the width is not rounded. It is the measured width
                   // plus 24, plus 28 more when an icon is present, with a floor of 32. For
                   // example, 40 gives 64, 40 with an icon gives 92, and empty text with no icon
                   // gives 32.
                   float width = Mathf.Max(
                        32f,
                        textWidth + 24f + (icon != null ? 28f : 0f));
                    le.minWidth = le.preferredWidth = width;
                    le.flexibleWidth = 0f;
                }
                else
                {
                    le.minWidth = le.preferredWidth = 0f;
                    le.flexibleWidth = 1f;
                }
            }

            // The icon is null when no sprite resolved.
            var result = new UiButton(root, theme, btn, image, label, icon);
            // The click is bound through OnClick so self-drawn buttons use the same relay path as
            // later calls.
            result.OnClick(onClick);
            return result;
        }
        catch (Exception ex)
        {
            UiGuard.Report("button.managed", ex);
            // Removes the half-built object so no stray control is left under the parent.
            UiFactory.Destroy(root.gameObject);
            return null;
        }
    }

    // ---------------- fluent setters ----------------

    public UiButton Text(string value)
    {
        // The native path receives the value as given, while the managed path turns null into an
        // empty label.
        if (_native != null)
            UiGuard.Run("button.text", () => _native.SetText(value));
        else if (_label != null)
            UiGuard.Run("button.text", () => _label.text = value ?? string.Empty);
        return this;
    }

    public UiButton Icon(string spriteName)
    {
        // An unresolved name gives a null sprite, which SetIcon ignores.
        return SetIcon(_theme.Icon(spriteName));
    }

    /// <summary>
    /// Set a button's icon from a sprite directly (separate from text).
    /// </summary>
    public UiButton Icon(Sprite sprite) => SetIcon(sprite);

    private UiButton SetIcon(Sprite sprite)
    {
        // A dead widget or a null sprite leaves the current icon unchanged.
        if (!IsAlive || sprite == null) return this;
        if (_native != null)
        {
            UiGuard.Run("button.icon", () => _native.SetIcon(sprite));
            return this;
        }
        UiGuard.Run("button.icon", () =>
        {
            if (Root == null) return;
            // The first icon gets the same geometry as in CreateManaged and shifts the label to
            // 36. Later calls only swap the sprite and re-enable the image.
            if (_icon == null)
            {
                _icon = UiFactory.AddImage(Root, "DM Icon", sprite, Color.white);
                _icon.type = Image.Type.Simple;
                _icon.preserveAspect = true;
                var irt = _icon.rectTransform;
                irt.anchorMin = irt.anchorMax = new Vector2(0f, 0.5f);
                irt.pivot = new Vector2(0f, 0.5f);
                irt.sizeDelta = new Vector2(24f, 24f);
                irt.anchoredPosition = new Vector2(8f, 0f);
                if (_label != null)
                {
                    _label.rectTransform.offsetMin = new Vector2(36f, 0f);
                }
            }
            else
            {
                _icon.sprite = sprite;
                _icon.enabled = true;
            }
        });
        return this;
    }

    public UiButton Tooltip(string text)
    {
        _tooltip = text;
        // The tooltip goes on the root GameObject for both native and self-drawn buttons. A null
        // Root passes null to NativeTooltip.Set.
        UiGuard.Run("button.tooltip",
            () => NativeTooltip.Set(Root != null ? Root.gameObject : null, text));
        return this;
    }

    public UiButton Selected(bool selected = true)
    {
        // Set before applying, because ApplySelected reads _selected rather than the argument.
        _selected = selected;
        if (_native != null)
            UiGuard.Run("button.selected", () => _native.SetSelected(selected));
        else
            UiGuard.Run("button.selected", ApplySelected);
        return this;
    }

    public UiButton Interactable(bool on = true)
    {
        // With neither a native clone nor a Unity Button, the call changes nothing.
        if (_native != null)
            UiGuard.Run("button.interactable", () => _native.SetInteractable(on));
        else if (_button != null)
            UiGuard.Run("button.interactable", () => _button.interactable = on);
        return this;
    }

    public UiButton OnClick(Action action)
    {
        // A dead widget ignores new click handlers.
        if (!IsAlive) return this;
        // Native-asset buttons carry their own Unity button.
        if (_native != null)
        {
            UiGuard.Run("button.click", () => _native.SetClick(action));
            return this;
        }
        // A self-drawn button without a Button or root is skipped without an error.
        if (_button == null || Root == null) return this;

        RectTransform root = Root;
        UiGuard.Run("button.click", () =>
        {
            if (_relay == null)
            {
                // An existing ClickRelay on the root is reused, so repeated calls do not add a
                // second component.
                _relay = root.gameObject.GetComponent<ClickRelay>() ??
                         root.gameObject.AddComponent<ClickRelay>();
            }
            // A null action is passed through to Bind unchanged.
            ClickRelayRegistry.Bind(_relay, _button, action);
        });
        return this;
    }

    // ---------------- internals ----------------

    private void ApplySelected()
    {
        // Without both the button and its background there is nothing to dim.
        if (_button == null || _background == null) return;
        // With sprite swapping the background image is tinted to 0.55 grey when unselected.
        if (_button.transition == Selectable.Transition.SpriteSwap)
        {
            _background.color = _selected
                ? Color.white
                : new Color(0.55f, 0.55f, 0.55f, 1f);
            return;
        }
        // With colour tinting only the normal colour changes, so hover and press tints still apply
        // over it.
        var colors = _button.colors;
        colors.normalColor = _selected
            ? Color.white
            : new Color(0.55f, 0.55f, 0.55f, 1f);
        _button.colors = colors;
    }
}
