/*
 * Builds a compact horizontal slider with a numeric readout, trying a template-based NativeSlider
 * first when SkinPolicy allows it and otherwise building its own Unity UI hierarchy. Create cleans
 * up the range, then takes the native path, the managed path, or returns null when
 * SkinPolicy.MissingNative refuses the fallback. Each successful path ends the same way: it wraps
 * the Slider and label in a UiSlider, fills the label once, and binds a SliderRelay to
 * HandleValue. HandleValue refreshes the readout before calling the user callback. The fluent
 * setters change value, range, format and snapping through UiGuard.Run and return the same widget.
 */
using System;
using System.Globalization;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using UObject = UnityEngine.Object;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>Compact slider with a live numeric readout.</summary>
    public sealed class UiSlider : UiElement
    {
        /// <summary>
        /// Either path can leave this null, so every member checks it before touching the control.
        /// </summary>
        readonly Slider _slider;
        readonly TMP_Text _label;
        readonly Action<float> _onChanged;
        /// <summary>
        /// Invariant numeric format for the readout. With "0.##", 0.5 shows "0.5", 3 shows "3" and
        /// 1.234 shows "1.23".
        /// </summary>
        string _format = "0.##";

        internal UiSlider(RectTransform root, Slider slider, TMP_Text label, Action<float> onChanged)
            : base(root)
        {
            _slider = slider;
            _label = label;
            _onChanged = onChanged;
        }

        internal static UiSlider Create(UiContainer parent, float min, float max, float value,
            Action<float> onChanged)
        {
            var runtime = parent.Runtime;
            min = UiGuard.Finite(min, 0f);
            max = UiGuard.Finite(max, min + 1f);
            // Forces a non-empty range. With min 5 and max 2, max becomes 6, and a value of 10 is
            // then clamped to 6.
            if (max <= min) max = min + 1f;
            value = Mathf.Clamp(UiGuard.Finite(value, min), min, max);

            if (SkinPolicy.AllowNative(runtime))
            {
                NativeSlider native = null;
                try
                {
                    native = SkinPolicy.TryNative("slider",
                        () => NativeSlider.Create(runtime.Templates, parent.Root, min, max, value));
                    if (native != null)
                    {
                        var rt = native.Rt;
                        // A native slider without a root rect cannot be wrapped. Any slider object
                        // it made is destroyed so no half-built control stays in the parent, and
                        // the managed slider is built instead.
                        if (rt == null)
                        {
                            var go = native.Slider != null ? native.Slider.gameObject : null;
                            if (go != null) UiFactory.Destroy(go);
                            return CreateManaged(parent, min, max, value, onChanged);
                        }
                        // Some templates have no readout, so a 44×24 right-aligned label is added
                        // inside the native row, matching the managed label's size.
                        if (native.ValueText == null)
                        {
                            var extra = UiFactory.AddText(rt, "DM Value", string.Empty, 14f,
                                TextAlignmentOptions.Right, parent.Theme, false);
                            var valueLayout = UiFactory.Layout(extra.rectTransform);
                            if (valueLayout != null)
                            {
                                valueLayout.minWidth = valueLayout.preferredWidth = 44f;
                                valueLayout.minHeight = valueLayout.preferredHeight = 24f;
                                valueLayout.flexibleWidth = 0f; valueLayout.flexibleHeight = 0f;
                            }
                            native.ValueText = extra;
                        }
                        var rowLayout = UiFactory.Layout(rt);
                        if (rowLayout != null)
                        {
                            rowLayout.minWidth = 160f;
                            // Row height comes from the template's own height rather than the
                            // managed 32, and the row stretches to fill the available width.
                            rowLayout.preferredHeight = rowLayout.minHeight = native.Height;
                            rowLayout.flexibleWidth = 1f; rowLayout.flexibleHeight = 0f;
                        }
                        var widget = new UiSlider(rt, native.Slider, native.ValueText, onChanged);
                        widget.UpdateLabel();
                        // The relay goes on the native root here, but on the inner slider rect in
                        // the managed path.
                        var relay = rt.gameObject.AddComponent<SliderRelay>();
                        SliderRelayRegistry.Bind(relay, native.Slider, widget.HandleValue);
                        return widget;
                    }
                }
                catch (Exception ex)
                {
                    UiGuard.Report("slider.native", ex);
                    // Removes whatever native hierarchy was created before the exception, so that
                    // falling back does not leave two sliders under the parent.
                    if (native?.Rt != null)
                        UiGuard.Run("slider.cleanup", () => UiFactory.Destroy(native.Rt.gameObject));
                }
                // Reached when the native attempt returns null or throws. The skin policy decides
                // whether to fall back to the managed slider or to create nothing.
                if (!SkinPolicy.MissingNative(runtime, "slider")) return null;
            }
            return CreateManaged(parent, min, max, value, onChanged);
        }

        static UiSlider CreateManaged(UiContainer parent, float min, float max, float value, Action<float> onChanged)
        {
            var theme = parent.Theme;
            // The row holds the slider track and the readout side by side. On failure the whole
            // row is destroyed, which also removes every child created so far.
            var row = UiFactory.NewRect("DM Slider Row", parent.Root);
            try
            {
            var hl = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = 8f;
            hl.padding = new RectOffset(0, 0, 0, 0);
            hl.childAlignment = TextAnchor.MiddleLeft;
            hl.childControlWidth = true; hl.childControlHeight = true;
            // Children fill the row's height. Width comes from their layout elements, so the track
            // takes the spare width and the label stays at 44.
            hl.childForceExpandWidth = false; hl.childForceExpandHeight = true;
            var rowLayout = UiFactory.Layout(row);
            if (rowLayout != null)
            {
                rowLayout.minHeight = rowLayout.preferredHeight = 32f;
                rowLayout.flexibleWidth = 1f; rowLayout.flexibleHeight = 0f;
            }

            var rt = UiFactory.NewRect("DM Slider", row);
            var layout = UiFactory.Layout(rt);
            if (layout != null)
            {
                layout.minHeight = layout.preferredHeight = 32f;
                layout.flexibleWidth = 1f; layout.flexibleHeight = 0f;
            }

            var background = rt.gameObject.AddComponent<Image>();
            background.color = new Color(0.16f, 0.14f, 0.12f, 0.95f);
            background.raycastTarget = true;

            // The fill is inset 6 units on every side so the background shows as a border around
            // it.
            var fillArea = UiFactory.NewRect("DM Fill Area", rt);
            fillArea.anchorMin = new Vector2(0f, 0f);
            fillArea.anchorMax = new Vector2(1f, 1f);
            fillArea.offsetMin = new Vector2(6f, 6f);
            fillArea.offsetMax = new Vector2(-6f, -6f);
            var fill = UiFactory.NewRect("DM Fill", fillArea);
            fill.anchorMin = Vector2.zero; fill.anchorMax = Vector2.one;
            fill.offsetMin = Vector2.zero; fill.offsetMax = Vector2.zero;
            var fillImage = fill.gameObject.AddComponent<Image>();
            fillImage.color = new Color(0.78f, 0.61f, 0.34f, 1f);
            fillImage.raycastTarget = false;

            // The handle area is inset 8 units horizontally so the 14-unit-wide handle stays
            // inside the track at both ends.
            var handleArea = UiFactory.NewRect("DM Handle Area", rt);
            handleArea.anchorMin = Vector2.zero;
            handleArea.anchorMax = Vector2.one;
            handleArea.offsetMin = new Vector2(8f, 0f);
            handleArea.offsetMax = new Vector2(-8f, 0f);
            var handle = UiFactory.NewRect("DM Handle", handleArea);
            handle.sizeDelta = new Vector2(14f, 24f);
            var handleImage = handle.gameObject.AddComponent<Image>();
            handleImage.color = new Color(0.93f, 0.89f, 0.8f, 1f);
            handleImage.raycastTarget = false;

            var slider = rt.gameObject.AddComponent<Slider>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            // Pointer hits land on the background image. The fill and handle images have raycasts
            // turned off so they do not take the input.
            slider.targetGraphic = background;
            slider.direction = Slider.Direction.LeftToRight;
            slider.minValue = min;
            // Repeats Create's range guard so this method also holds up if called with an empty or
            // reversed range.
            slider.maxValue = max > min ? max : min + 1f;
            slider.wholeNumbers = false;
            slider.value = Mathf.Clamp(value, slider.minValue, slider.maxValue);

            // The label is a sibling of the slider inside the row, not a child of the slider rect.
            var labelText = UiFactory.AddText(row, "DM Value", string.Empty,
                14f, TextAlignmentOptions.Right, theme, false);
            var labelLayout = UiFactory.Layout(labelText.rectTransform);
            if (labelLayout != null)
            {
                labelLayout.minWidth = labelLayout.preferredWidth = 44f;
                labelLayout.minHeight = labelLayout.preferredHeight = 24f;
                labelLayout.flexibleWidth = 0f; labelLayout.flexibleHeight = 0f;
            }

            var widget = new UiSlider(row, slider, labelText, onChanged);
            widget.UpdateLabel();

            var relay = rt.gameObject.AddComponent<SliderRelay>();
            SliderRelayRegistry.Bind(relay, slider, widget.HandleValue);
            return widget;
            }
            catch (Exception ex)
            {
                UiGuard.Report("slider.managed", ex);
                UiFactory.Destroy(row.gameObject);
                return null;
            }
        }

        /// <summary>Current slider value.</summary>
        public float Value => _slider != null ? _slider.value : 0f;

        /// <summary>Set value. Clamped to current range, no change event fires.</summary>
        public UiSlider Set(float value)
        {
            if (_slider == null) return this;
            UiGuard.Run("slider.set", () =>
            {
                // Uses Unity's SetValueWithoutNotify, so Slider.onValueChanged is not raised. A
                // non-finite input is passed to UiGuard.Finite with the current value as fallback,
                // then clamped to the slider's current min and max.
                _slider.SetValueWithoutNotify(Mathf.Clamp(UiGuard.Finite(value, _slider.value), _slider.minValue, _slider.maxValue));
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Change range. Current value is clamped to the new range.</summary>
        public UiSlider Range(float min, float max)
        {
            if (_slider == null) return this;
            UiGuard.Run("slider.range", () =>
            {
                min = UiGuard.Finite(min, 0f);
                max = UiGuard.Finite(max, min + 1f);
                // The same guard as Create: a max at or below min becomes min + 1. The label is
                // refreshed afterwards because the value may have been clamped.
                NativeSlider.SetRangeSilently(_slider, min, max > min ? max : min + 1f);
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Invariant numeric format for the readout (e.g. "0.0", "P0", "F3").</summary>
        public UiSlider Format(string format)
        {
            if (!IsAlive) return this;
            // Blank or null input restores the default "0.##".
            var candidate = string.IsNullOrWhiteSpace(format) ? "0.##" : format;
            try
            {
                // A trial format of zero checks the pattern. An invalid pattern throws, and the
                // catch logs it once and keeps the default.
                0f.ToString(candidate, CultureInfo.InvariantCulture);
                _format = candidate;
            }
            catch
            {
                UiLog.Once("slider:format", $"invalid slider number format '{candidate}'; using 0.##");
                _format = "0.##";
            }
            UpdateLabel();
            return this;
        }

        /// <summary>Snap to whole numbers.</summary>
        public UiSlider WholeNumbers(bool on = true)
        {
            if (!IsAlive) return this;
            UiGuard.Run("slider.whole-numbers", () =>
            {
                if (_slider != null) _slider.wholeNumbers = on;
                // Redraws the readout after snapping is toggled, since the slider value may now be
                // a rounded whole number.
                UpdateLabel();
            });
            return this;
        }

        /// <summary>Enable or disable interaction.</summary>
        public UiSlider Interactable(bool on = true)
        {
            if (!IsAlive) return this;
            if (_slider != null)
                UiGuard.Run("slider.interactable", () => _slider.interactable = on);
            return this;
        }

        /// <summary>
        /// Runs through the relay bound in Create. The label is updated before the callback, and
        /// callback exceptions are logged so they do not reach the slider's event.
        /// </summary>
        void HandleValue(float value)
        {
            UpdateLabel();
            try { _onChanged?.Invoke(value); }
            catch (Exception error) { UiLog.Error($"slider change handler: {error}"); }
        }

        void UpdateLabel()
        {
            // Either reference can be missing after a partial build, and then the readout is
            // simply not updated.
            if (_label == null || _slider == null) return;
            UiGuard.Run("slider.label", () =>
                _label.text = _slider.value.ToString(_format, CultureInfo.InvariantCulture));
        }
    }
}
