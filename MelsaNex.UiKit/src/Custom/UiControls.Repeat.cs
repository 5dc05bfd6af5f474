/*
 * Builds three Unity UI controls on TextMeshPro: a slider with a numeric readout, a text label or
 * paragraph, and a checkbox toggle. The slider and toggle first try a template-based native
 * version when SkinPolicy allows it. If that yields nothing or throws, they build a hand-made
 * hierarchy instead, unless MissingNative says not to. A failed build reports the exception,
 * destroys what was created and returns null. User input reaches private handlers through relays
 * or native callbacks; these refresh the visuals, then call the caller's callback. The fluent
 * setters change state without calling that callback.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using MelsaNex.UiKit.Native;

namespace MelsaNex.UiKit.Custom
{
    // ----------------------------------------------------------------- slider
    /// <summary>
    /// A horizontal slider with a number readout.
    /// </summary>
    public sealed class UiSlider : UiElement
    {
        /// <summary>
        /// Source of truth for the value; Value, the setters and the readout all read from it, so
        /// each path null-checks it.
        /// </summary>
        private readonly Slider _slider;
        private readonly TMP_Text _label;
        private readonly Action<float> _onChanged;
        /// <summary>
        /// Format string for the readout, always applied with the invariant culture; Format
        /// replaces it only after a test format succeeds.
        /// </summary>
        private string _format = "0.##";

        internal UiSlider(RectTransform root, Slider slider, TMP_Text label, Action<float> onChanged)
            : base(root)
        {
            _slider = slider;
            _label = label;
            _onChanged = onChanged;
        }

        /// <summary>
        /// Sanitizes the range before building either variant, so both receive min &lt; max and a
        /// value inside it. For example, min 5 with max 3 turns max into 6, and a value of 10 is
        /// then clamped to 6.
        /// </summary>
        internal static UiSlider Create(UiContainer parent, float min, float max, float value,
            Action<float> onChanged)
        {
            var runtime = parent.Runtime;
            // min is sanitized first because max's fallback, and the min < max repair below, are
            // both derived from it.
            min = UiGuard.Finite(min, 0f);
            max = UiGuard.Finite(max, min + 1f);
            if (max <= min) max = min + 1f;
            value = Mathf.Clamp(UiGuard.Finite(value, min), min, max);
            if (SkinPolicy.AllowNative(runtime))
            {
                NativeSlider native = null;
                try
                {
                    native = SkinPolicy.TryNative("slider", () => NativeSlider.Create(runtime.Templates, parent.Root, min, max, value));
                    if (native != null)
                    {
                        var nativeRoot = native.Rt;
                        // A native slider without a root cannot be laid out, so its slider object
                        // is destroyed if present and the managed version is built instead of
                        // returning a broken control.
                        if (nativeRoot == null)
                        {
                            var owned = native.Slider != null ? native.Slider.gameObject : null;
                            if (owned != null) UiFactory.Destroy(owned);
                            return CreateManaged(parent, min, max, value, onChanged);
                        }
                        // Some native templates have no readout, so one is added under the native
                        // root with the same fixed 44 by 24 size as the managed readout.
                        if (native.ValueText == null)
                        {
                            var value_out = UiFactory.AddText(nativeRoot, "DM Value", string.Empty, 14f,
                                TextAlignmentOptions.MidlineRight, parent.Theme);
                            var valueLayout = UiFactory.Layout(value_out.rectTransform);
                            if (valueLayout != null)
                            {
                                valueLayout.minWidth = valueLayout.preferredWidth = 44f;
                                valueLayout.minHeight = valueLayout.preferredHeight = 24f;
                                valueLayout.flexibleWidth = 0f; valueLayout.flexibleHeight = 0f;
                            }
                            native.ValueText = value_out;
                        }
                        // The native root gets at least 160 px of width, stretches to fill spare
                        // width and keeps the template's own height.
                        var layout = UiFactory.Layout(nativeRoot);
                        if (layout != null)
                        {
                            layout.minWidth = 160f;
                            layout.preferredHeight = layout.minHeight = native.Height;
                            layout.flexibleWidth = 1f;
                            layout.flexibleHeight = 0f;
                        }
                        var nativeResult = new UiSlider(nativeRoot, native.Slider, native.ValueText, onChanged);
                        // Fills the readout with the initial value, since HandleValue only runs on
                        // later changes.
                        nativeResult.UpdateLabel();
                        // The relay sits on the native root's object and forwards slider changes
                        // to HandleValue, which updates the label and then calls onChanged.
                        SliderRelayRegistry.Bind(nativeRoot.gameObject.AddComponent<SliderRelay>(),
                            native.Slider, nativeResult.HandleValue);
                        return nativeResult;
                    }
                }
                catch (Exception exception)
                {
                    UiGuard.Report("slider.native", exception);
                    // Destroys the partly built native root so no orphaned object stays under the
                    // parent before any fallback is built.
                    if (native?.Rt != null) UiGuard.Run("slider.cleanup", () => UiFactory.Destroy(native.Rt.gameObject));
                }
                // Reached when the native factory returned null or threw; if MissingNative returns
                // false, no managed fallback is built and the caller gets null.
                if (!SkinPolicy.MissingNative(runtime, "slider")) return null;
            }

            return CreateManaged(parent, min, max, value, onChanged);
        }

        private static UiSlider CreateManaged(UiContainer parent, float min, float max, float value,
            Action<float> onChanged)
        {
            var theme = parent.Theme;
            // The row is created outside the try so the catch can destroy it with every child
            // built so far.
            var row = UiFactory.NewRect("DM Slider Row", parent.Root);
            try
            {
            // The row lays out the slider, which takes the flexible width, and the readout, which
            // keeps a fixed 44 px, side by side with 8 px between them.
            var rowGroup = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = 8f;
            rowGroup.padding = new RectOffset(0, 0, 0, 0);
            rowGroup.childAlignment = TextAnchor.MiddleLeft;
            rowGroup.childControlWidth = true; rowGroup.childControlHeight = true;
            rowGroup.childForceExpandWidth = false; rowGroup.childForceExpandHeight = true;
            var rowLayout = UiFactory.Layout(row);
            if (rowLayout != null)
            {
                rowLayout.minHeight = rowLayout.preferredHeight = 32f;
                rowLayout.flexibleWidth = 1f; rowLayout.flexibleHeight = 0f;
            }

            var sliderRoot = UiFactory.NewRect("DM Slider", row);
            var layout = UiFactory.Layout(sliderRoot);
            if (layout != null)
            {
                layout.minHeight = layout.preferredHeight = 32f;
                layout.flexibleWidth = 1f; layout.flexibleHeight = 0f;
            }
            // The background is both the slider's target graphic and the only raycast target, so a
            // click anywhere on the track reaches the slider; fill and handle ignore raycasts.
            var background = sliderRoot.gameObject.AddComponent<Image>();
            background.color = new Color(0.16f, 0.14f, 0.12f, 0.95f);
            background.raycastTarget = true;

            // The fill area is inset 6 px on every side; the fill stretches inside it, and the
            // Slider moves the fill's anchors to show the value.
            var fillArea = UiFactory.NewRect("DM Fill Area", sliderRoot);
            fillArea.anchorMin = new Vector2(0f, 0f); fillArea.anchorMax = new Vector2(1f, 1f);
            fillArea.offsetMin = new Vector2(6f, 6f); fillArea.offsetMax = new Vector2(-6f, -6f);
            var fill = UiFactory.NewRect("DM Fill", fillArea);
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero; fill.offsetMax = Vector2.zero;
            var fillImage = fill.gameObject.AddComponent<Image>();
            fillImage.color = new Color(0.78f, 0.61f, 0.34f, 1f);
            fillImage.raycastTarget = false;

            // The handle area is inset 8 px horizontally. At the minimum the 14 px handle is
            // centred 8 px from the left edge, spanning 1 to 15 px, so it stays inside the track
            // at either end.
            var handleArea = UiFactory.NewRect("DM Handle Area", sliderRoot);
            handleArea.anchorMin = Vector2.zero; handleArea.anchorMax = Vector2.one;
            handleArea.offsetMin = new Vector2(8f, 0f); handleArea.offsetMax = new Vector2(-8f, 0f);
            var handle = UiFactory.NewRect("DM Handle", handleArea);
            handle.sizeDelta = new Vector2(14f, 24f);
            var handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.93f, 0.89f, 0.8f, 1f);
            handleImage.raycastTarget = false;

            var slider = sliderRoot.gameObject.AddComponent<Slider>();
            slider.fillRect = fill; slider.handleRect = handle;
            slider.targetGraphic = background;
            slider.direction = Slider.Direction.LeftToRight;
            // Repeats the min < max repair so this builder keeps that invariant on its own.
            slider.minValue = min; slider.maxValue = max > min ? max : min + 1f;
            slider.wholeNumbers = false;
            // The value is assigned before the relay is bound, so this assignment cannot reach
            // onChanged.
            slider.value = Mathf.Clamp(value, slider.minValue, slider.maxValue);

            var value_out = UiFactory.AddText(row, "DM Value", string.Empty, 14f,
                TextAlignmentOptions.MidlineRight, theme);
            var valueLayout = UiFactory.Layout(value_out.rectTransform);
            if (valueLayout != null)
            {
                valueLayout.minWidth = valueLayout.preferredWidth = 44f;
                valueLayout.minHeight = valueLayout.preferredHeight = 24f;
                valueLayout.flexibleWidth = 0f; valueLayout.flexibleHeight = 0f;
            }
            // The element's root is the whole row, so removing the element also removes the
            // readout beside the slider.
            var result = new UiSlider(row, slider, value_out, onChanged);
            result.UpdateLabel();
            SliderRelayRegistry.Bind(sliderRoot.gameObject.AddComponent<SliderRelay>(), slider,
                result.HandleValue);
            return result;
            }
            catch (Exception exception)
            {
                // Any failure during construction destroys the row with everything under it and
                // returns null, matching the native path's cleanup.
                UiGuard.Report("slider.managed", exception);
                UiFactory.Destroy(row.gameObject);
                return null;
            }
        }

        /// <summary>Current slider value.</summary>
        public float Value => _slider != null ? _slider.value : 0f;

        /// <summary>Set the value without firing the change handler.</summary>
        public UiSlider Set(float value)
        {
            // Clamps to the current range; a non-finite value falls back to the current value.
            // SetValueWithoutNotify bypasses the relay, so the label is refreshed here by hand.
            if (_slider == null) return this;
            UiGuard.Run("slider.set", () =>
            {
                _slider.SetValueWithoutNotify(Mathf.Clamp(UiGuard.Finite(value, _slider.value), _slider.minValue, _slider.maxValue));
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Change the inclusive range, clamping the current value when needed.</summary>
        public UiSlider Range(float min, float max)
        {
            // A degenerate range is repaired as in Create: Range(5, 5) becomes 5 to 6.
            if (_slider == null) return this;
            UiGuard.Run("slider.range", () =>
            {
                min = UiGuard.Finite(min, 0f); max = UiGuard.Finite(max, min + 1f);
                max = max > min ? max : min + 1f;
                // Narrowing the range can move the value; it is clamped silently, so the change
                // handler does not see it. A bound set below the value would re-clamp it with
                // notification, so the range is widened first and narrowed after the clamp.
                _slider.minValue = Mathf.Min(min, _slider.minValue); _slider.maxValue = Mathf.Max(max, _slider.maxValue);
                // Worked case: value 8 in [0, 10], Range(0, 5). The bounds are first widened to
                // [0, 10], 8 is silently clamped to 5, then the bounds become [0, 5]; the value
                // already fits, so nothing is notified.
                _slider.SetValueWithoutNotify(Mathf.Clamp(_slider.value, min, max));
                _slider.minValue = min; _slider.maxValue = max;
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Value-readout number format, e.g. <c>"0.##"</c> or <c>"F2"</c>.</summary>
        public UiSlider Format(string format)
        {
            // Null or whitespace selects "0.##". Formatting 0 throws for an invalid pattern, which
            // rejects it before UpdateLabel could fail with it. With "0.##", a value of 3.14159
            // reads "3.14".
            if (!IsAlive) return this;
            var candidate = string.IsNullOrWhiteSpace(format) ? "0.##" : format;
            try { 0f.ToString(candidate, System.Globalization.CultureInfo.InvariantCulture); _format = candidate; }
            catch { UiLog.Once("slider:format", "invalid slider number format '" + candidate + "'; using 0.##"); _format = "0.##"; }
            UpdateLabel();
            return this;
        }

        /// <summary>Constrain the slider to whole numbers.</summary>
        public UiSlider WholeNumbers(bool on = true)
        {
            if (!IsAlive) return this;
            // The label is refreshed afterwards so the readout shows the slider's value as it
            // stands after the flag changes.
            UiGuard.Run("slider.whole-numbers", () =>
            {
                if (_slider != null) _slider.wholeNumbers = on;
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Enable or disable user interaction.</summary>
        public UiSlider Interactable(bool on = true)
        {
            if (!IsAlive) return this;
            if (_slider != null) UiGuard.Run("slider.interactable", () => _slider.interactable = on);
            return this;
        }

        /// <summary>
        /// Called by the relay on user changes. The label is updated before the callback, and an
        /// exception from the callback is logged rather than propagated into the slider's event.
        /// </summary>
        private void HandleValue(float value)
        {
            UpdateLabel();
            try { _onChanged?.Invoke(value); }
            catch (Exception exception) { UiLog.Error("slider change handler: " + exception); }
        }

        private void UpdateLabel()
        {
            if (_label == null || _slider == null) return;
            // The invariant culture keeps '.' as the decimal separator whatever the system locale.
            UiGuard.Run("slider.label", () => _label.text = _slider.value.ToString(_format, System.Globalization.CultureInfo.InvariantCulture));
        }
    }

    // ----------------------------------------------------------------- text
    /// <summary>
    /// A TextMeshPro label or paragraph. <c>Wrap()</c> turns it into a
    /// multi-line paragraph that measures its own height after the host
    /// width becomes known.
    /// </summary>
    public sealed class UiText : UiElement
    {
        private readonly TextMeshProUGUI _text;
        /// <summary>
        /// Height-measuring component; it is enabled only while the text wraps, and single-line
        /// text uses MeasureLineHeight instead.
        /// </summary>
        private readonly AutoHeightText _auto;
        /// <summary>
        /// Mirrors the current mode so Wrap can skip a call that changes nothing and Value and Size
        /// can pick how to remeasure.
        /// </summary>
        private bool _wrap;

        internal UiText(RectTransform root, TextMeshProUGUI text, AutoHeightText auto, bool wrap)
            : base(root)
        {
            _text = text;
            _auto = auto;
            _wrap = wrap;
        }

        internal static UiText Create(RectTransform parent, string value, bool wrap,
            UiTheme theme)
        {
            // The object is created before the try so every later failure can destroy it.
            var rect = UiFactory.NewRect(wrap ? "DM Paragraph" : "DM Label", parent);
            try
            {
            var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
            UiFactory.ApplyFont(text, theme);
            text.text = value ?? string.Empty;
            text.fontSize = 16f;
            text.alignment = wrap ? TextAlignmentOptions.TopLeft : TextAlignmentOptions.Left;
            text.color = theme != null ? theme.TextColor : AssetCatalog.DefaultTextColor;
            text.raycastTarget = false;
            text.enableWordWrapping = wrap;
            // A wrapped paragraph keeps all lines and grows in height; a single-line label cuts
            // overflowing text off with an ellipsis.
            text.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;

            var layout = UiFactory.Layout(rect);
            // Without a layout element, height cannot be controlled, so the text is discarded and
            // null returned.
            if (layout == null) { UiFactory.Destroy(rect.gameObject); return null; }
            // Zero min and preferred width with flexible width 1 let the parent decide the width;
            // height starts at one measured line.
            layout.flexibleWidth = 1f; layout.minWidth = 0f; layout.preferredWidth = 0f;
            var lineHeight = MeasureLineHeight(text);
            layout.minHeight = layout.preferredHeight = lineHeight;
            layout.flexibleHeight = 0f;

            // Both helper components are added even for a label, so Wrap can switch modes later
            // just by enabling or disabling the height component.
            rect.gameObject.AddComponent<WidthWatcher>().Bind(text);
            var auto = rect.gameObject.AddComponent<AutoHeightText>();
            auto.Bind(text, layout);
            auto.SetEnabled(wrap);
            return new UiText(rect, text, auto, wrap);
            }
            catch (Exception exception)
            {
                UiGuard.Report("text.create", exception);
                UiFactory.Destroy(rect.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Measures "Ag", which spans ascender and descender, at an effectively unlimited width so
        /// it never wraps. At font size 16 a measured height of 21.3 is raised to 24, then 1 is
        /// added, giving 25.
        /// </summary>
        internal static float MeasureLineHeight(TMP_Text text)
        {
            if (text == null) return 24f;
            try
            {
                if (TmpTextSafety.TryPreferredValues(text, "Ag", 100000f, 0f, out var size))
                    return Mathf.Ceil(Mathf.Max(size.y, text.fontSize * 1.5f)) + 1f;
                // Used when measurement does not succeed: at size 20 this gives max(24, 30) + 1 =
                // 31.
                return Mathf.Ceil(Mathf.Max(24f, text.fontSize * 1.5f)) + 1f;
            }
            catch { return 24f; }
        }

        /// <summary>The displayed string.</summary>
        public string Value
        {
            get => _text != null ? _text.text : string.Empty;
            set
            {
                if (_text == null) return;
                UiGuard.Run("text.value", () =>
                {
                    _text.text = value ?? string.Empty;
                    // Wrapped text gets a new height for its new content. Single-line text keeps
                    // its fixed height but is marked dirty and its mesh is rebuilt so the change
                    // shows at once.
                    if (_wrap) _auto?.MeasureNow();
                    else { _text.SetAllDirty(); _text.ForceMeshUpdate(); }
                });
            }
        }

        /// <summary>Turn word-wrapping and automatic height on or off.</summary>
        public UiText Wrap(bool on = true)
        {
            // Returns early when the mode is unchanged, avoiding a needless remeasure.
            if (_text == null || _wrap == on) return this;
            _wrap = on;
            UiGuard.Run("text.wrap", () =>
            {
                _text.enableWordWrapping = on;
                _text.overflowMode = on ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
                _auto?.SetEnabled(on);
                var layout = Layout;
                if (layout == null) return;
                layout.flexibleWidth = 1f; layout.minWidth = 0f; layout.preferredWidth = 0f;
                layout.flexibleHeight = 0f;
                if (on)
                {
                    // Heights are zeroed before MeasureNow, so the height component sets them from
                    // the wrapped content rather than keeping the single-line value.
                    layout.minHeight = 0f; layout.preferredHeight = 0f; _auto?.MeasureNow();
                }
                else
                {
                    // Going back to single-line restores a fixed one-line height measured at the
                    // current font size.
                    var h = MeasureLineHeight(_text);
                    layout.minHeight = layout.preferredHeight = h;
                }
            });
            return this;
        }

        /// <summary>Set the horizontal and vertical text alignment.</summary>
        public UiText Align(TextAlignmentOptions alignment)
        {
            if (_text == null) return this;
            UiGuard.Run("text.align", () => _text.alignment = alignment);
            return this;
        }

        /// <summary>Set the text colour.</summary>
        public UiText Color(Color color)
        {
            if (_text == null) return this;
            UiGuard.Run("text.color", () => _text.color = color);
            return this;
        }

        /// <summary>Set the font size, remeasuring single-line text.</summary>
        public UiText Size(float fontSize)
        {
            if (_text == null) return this;
            UiGuard.Run("text.size", () =>
            {
                // A non-finite size falls back to 16.
                _text.fontSize = UiGuard.Finite(fontSize, 16f);
                if (_wrap)
                    _auto?.MeasureNow();
                else
                {
                    // A single line's fixed height came from the old font size, so it is measured
                    // again here.
                    var layout = Layout;
                    if (layout != null) { var h = MeasureLineHeight(_text); layout.minHeight = layout.preferredHeight = h; }
                }
            });
            return this;
        }
    }

    // ----------------------------------------------------------------- toggle
    /// <summary>A label plus a checkbox that toggles a boolean.</summary>
    public sealed class UiToggle : UiElement
    {
        /// <summary>
        /// The check image exists only in the managed variant; the native variant draws its own
        /// state.
        /// </summary>
        private readonly Image _check;
        private readonly TextMeshProUGUI _label;
        /// <summary>
        /// Present only in the managed variant; Interactable uses it when there is no native
        /// toggle.
        /// </summary>
        private readonly Button _button;
        private readonly Action<bool> _onChanged;
        private readonly NativeToggle _native;
        /// <summary>
        /// Cached state. It is the only state in the managed variant and the fallback when the
        /// native toggle is dead or cannot be read.
        /// </summary>
        private bool _value;

        internal UiToggle(RectTransform root, Image check, TextMeshProUGUI label, bool value,
            Action<bool> onChanged, NativeToggle native = null, Button button = null)
            : base(root)
        {
            _check = check;
            _label = label;
            _value = value;
            _onChanged = onChanged;
            _native = native;
            _button = button;
            // Brings the visuals in line with the initial value as soon as the element exists.
            ApplyValue();
        }

        internal static UiToggle Create(UiContainer parent, string label, bool value,
            Action<bool> onChanged)
        {
            var runtime = parent.Runtime;
            if (SkinPolicy.AllowNative(runtime))
            {
                // The row is built before the native toggle because the toggle is created inside
                // it.
                var row = CreateRow(parent);
                NativeToggle native = null;
                try
                {
                    UiToggle result = null;
                    // The lambda captures result while it is still null, so any change reported
                    // during NativeToggle.Create is dropped; SetChanged below then binds the
                    // handler directly.
                    native = SkinPolicy.TryNative("toggle", () => NativeToggle.Create(runtime.Templates, row, value, state => result?.HandleNativeChange(state)));
                    if (native != null)
                    {
                        var nativeRoot = native.Go;
                        var nativeLayout = nativeRoot != null ? UiFactory.Layout(nativeRoot.GetComponent<RectTransform>()) : null;
                        if (nativeLayout != null)
                        {
                            // The native checkbox is held to a fixed 28 by 28 so the label beside
                            // it takes the remaining width.
                            nativeLayout.minWidth = nativeLayout.preferredWidth = 28f;
                            nativeLayout.minHeight = nativeLayout.preferredHeight = 28f;
                            nativeLayout.flexibleWidth = 0f; nativeLayout.flexibleHeight = 0f;
                        }
                        var labelNative = UiFactory.AddText(row, "DM Label", label ?? string.Empty, 16f, TextAlignmentOptions.MidlineLeft, parent.Theme);
                        var nativeLabelLayout = UiFactory.Layout(labelNative.rectTransform);
                        if (nativeLabelLayout != null)
                        {
                            nativeLabelLayout.minHeight = nativeLabelLayout.preferredHeight = 24f;
                            nativeLabelLayout.flexibleWidth = 1f; nativeLabelLayout.flexibleHeight = 0f;
                        }
                        result = new UiToggle(row, null, labelNative, value, onChanged, native);
                        native.SetChanged(result.HandleNativeChange);
                        return result;
                    }
                }
                catch (Exception exception)
                {
                    UiGuard.Report("toggle.native", exception);
                    // The native toggle is destroyed through its own Destroy.
                    if (native != null) UiGuard.Run("toggle.cleanup", native.Destroy);
                }
                // Reached only when the native toggle was null or threw, so the unused row is
                // removed before any managed row is built.
                UiFactory.Destroy(row.gameObject);
                if (!SkinPolicy.MissingNative(runtime, "toggle")) return null;
            }

            return CreateManaged(parent, label, value, onChanged);
        }

        private static UiToggle CreateManaged(UiContainer parent, string label, bool value,
            Action<bool> onChanged)
        {
            var theme = parent.Theme;
            var row = CreateRow(parent);
            try
            {
            var box = UiFactory.NewRect("DM Checkbox", row);
            box.sizeDelta = new Vector2(24f, 24f);
            var boxLayout = UiFactory.Layout(box);
            if (boxLayout != null)
            {
                boxLayout.minWidth = boxLayout.preferredWidth = 24f;
                boxLayout.minHeight = boxLayout.preferredHeight = 24f;
                boxLayout.flexibleWidth = 0f; boxLayout.flexibleHeight = 0f;
            }
            var knob = box.gameObject.AddComponent<Image>();
            // The checkbox uses the theme's regular button sprite when one exists, and a flat
            // colour otherwise.
            var knobSprite = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Ready);
            if (knobSprite != null)
            {
                knob.sprite = knobSprite;
                knob.type = Image.Type.Sliced;
                knob.color = Color.white;
            }
            else knob.color = new Color(0.2f, 0.17f, 0.13f, 0.95f);
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = knob;
            var hoverSprite = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Hovered);
            var pressedSprite = theme.Button(AssetCatalog.ButtonVariant.Regular, AssetCatalog.ButtonState.Pressed);
            // Sprite swapping needs all three sprites; if any is missing, the button tints colours
            // instead. The ready sprite is also used as the selected sprite, so a box that keeps
            // focus after a click looks unpressed.
            if (knobSprite != null && hoverSprite != null && pressedSprite != null)
            {
                button.transition = Selectable.Transition.SpriteSwap;
                var state = button.spriteState;
                state.highlightedSprite = hoverSprite;
                state.pressedSprite = pressedSprite;
                state.selectedSprite = knobSprite;
                button.spriteState = state;
            }
            else button.transition = Selectable.Transition.ColorTint;

            // The check mark is inset 4 px inside the 24 px box and keeps its aspect; ApplyValue
            // shows or hides it by enabling the image.
            var check = UiFactory.AddImage(box, "DM Check", theme.Icon("Misc-Check"), Color.white, fill: false);
            check.type = Image.Type.Simple; // simple, never 9-sliced
            check.rectTransform.anchorMin = Vector2.zero;
            check.rectTransform.anchorMax = Vector2.one;
            check.rectTransform.offsetMin = new Vector2(4f, 4f);
            check.rectTransform.offsetMax = new Vector2(-4f, -4f);
            check.preserveAspect = true;

            var text = UiFactory.AddText(row, "DM Label", label ?? string.Empty, 16f,
                TextAlignmentOptions.MidlineLeft, theme);
            var labelLayout = UiFactory.Layout(text.rectTransform);
            if (labelLayout != null)
            {
                labelLayout.minHeight = labelLayout.preferredHeight = 24f;
                labelLayout.flexibleWidth = 1f; labelLayout.flexibleHeight = 0f;
            }

            var result = new UiToggle(row, check, text, value, onChanged, null, button);
            // A button click reaches HandleClick through the relay, which flips the value and then
            // notifies.
            ClickRelayRegistry.Bind(box.gameObject.AddComponent<ClickRelay>(), button, result.HandleClick);
            return result;
            }
            catch (Exception exception)
            {
                UiGuard.Report("toggle.managed", exception);
                UiFactory.Destroy(row.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Shared row for both variants: a 32 px high horizontal group whose children are sized by
        /// their own layout elements, without forced height expansion.
        /// </summary>
        private static RectTransform CreateRow(UiContainer parent)
        {
            var row = UiFactory.NewRect("DM Toggle", parent.Root);
            var group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            group.spacing = 8f;
            group.padding = new RectOffset(0, 0, 0, 0);
            group.childAlignment = TextAnchor.MiddleLeft;
            group.childControlWidth = true; group.childControlHeight = true;
            group.childForceExpandWidth = false; group.childForceExpandHeight = false;
            var layout = UiFactory.Layout(row);
            if (layout != null)
            {
                layout.minHeight = layout.preferredHeight = 32f;
                layout.flexibleWidth = 1f; layout.flexibleHeight = 0f;
            }
            return row;
        }

        /// <summary>Current toggle value.</summary>
        public bool Value
        {
            get
            {
                // Reads the live native state when possible, falling back to the cached value.
                if (_native == null || !_native.IsAlive) return _value;
                return UiGuard.Value("toggle.value", () => _native.Value, _value);
            }
        }

        /// <summary>Set the value without firing the change handler, with visual update.</summary>
        public UiToggle Set(bool value)
        {
            if (!IsAlive) return this;
            // The cache is updated first because ApplyValue reads it. The native toggle is set
            // silently, so no callback fires from either variant.
            _value = value;
            UiGuard.Run("toggle.set", ApplyValue);
            return this;
        }

        /// <summary>Update the label text.</summary>
        public UiToggle Text(string value)
        {
            if (!IsAlive) return this;
            if (_label != null) UiGuard.Run("toggle.text", () => _label.text = value ?? string.Empty);
            return this;
        }

        /// <summary>Enable or disable user interaction.</summary>
        public UiToggle Interactable(bool on = true)
        {
            if (!IsAlive) return this;
            // Native toggles handle interactability themselves; the managed variant toggles its
            // button.
            if (_native != null) UiGuard.Run("toggle.interactable", () => _native.SetInteractable(on));
            else if (_button != null) UiGuard.Run("toggle.interactable", () => _button.interactable = on);
            return this;
        }

        private void HandleClick()
        {
            // Set flips the cache and updates the check mark, then the callback receives the new
            // value.
            Set(!_value);
            try { _onChanged?.Invoke(_value); }
            catch (Exception exception) { UiLog.Error("toggle change handler: " + exception); }
        }

        /// <summary>
        /// The native toggle already shows the new state, so only the cache is updated before
        /// notifying, with no call to ApplyValue.
        /// </summary>
        private void HandleNativeChange(bool value)
        {
            _value = value;
            try { _onChanged?.Invoke(value); }
            catch (Exception exception) { UiLog.Error("toggle change handler: " + exception); }
        }

        private void ApplyValue()
        {
            if (_native != null) { _native.SetSilently(_value); return; }
            if (_check != null) _check.enabled = _value;
        }
    }
}
