using System;
using System.Globalization;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// Wraps a clone of the game's float setting as a standalone slider, with the value label on the
/// left and the track after it. Create returns null when there is no template or no slider in the
/// clone.
/// </summary>
internal sealed class NativeSlider
    {
        public RectTransform? Rt { get; private set; }
        public Slider? Slider { get; private set; }

        /// <summary>The value label shown beside the track.</summary>
        public TMP_Text? ValueText { get; internal set; }
        public float Height { get; private set; } = 32f;
        public bool IsAlive => Rt != null && Slider != null;
        public float Value => Slider != null ? Slider.value : 0f;

        // The value side of the strip is a fixed column beside the track.
        private const float ValueWidth = 44f;
        private const float ValueGap = 8f;
        private const float ValuePadding = 10f;

        private Action<float>? _changed;
        private UnityAction<float>? _unity;
        private string _format = "0.##";

        /// <summary>
        /// How far the handle overhangs the left end of the track, in pixels.
        /// </summary>
        private float _handleLeft;

        private NativeSlider()
        {
        }

        public static NativeSlider? Create(
            TemplateCatalog? templates, Transform parent, float min, float max, float value)
        {
            var template = templates?.FloatSetting();
            if (template == null) return null;

            // The setting component would wire the save; only its slider and label
            // are kept.
            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, Staging.Root);
            clone.name = "DM Slider";
            NativeButton.StripForeign(clone);

            SettingInterfaceFloat? setting = clone.GetComponent<SettingInterfaceFloat>();
            Slider? found = setting != null ? setting.slider : null;
            // Falls back to any slider in the clone, inactive ones included.
            if (found == null) found = clone.GetComponentInChildren<Slider>(true);
            TMP_Text? label = setting != null && setting.label != null ? setting.label.visual : null;
            if (label == null) label = clone.GetComponentInChildren<TMP_Text>(true);

            // Destroyed at once, so it is gone before the clone is parented and activated below.
            if (setting != null) UnityEngine.Object.DestroyImmediate(setting);
            if (found == null)
            {
                // Destroy is deferred, so the clone stays under Staging.Root until the end of the
                // frame.
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            NativeButton.RepairBaseButtons(clone);

            // An enabled layout group on a strip fights the absolute positioning below.
            HorizontalOrVerticalLayoutGroup group =
                clone.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null) group.enabled = false;

            RectTransform? rt = clone.GetComponent<RectTransform>();
            float height = rt != null ? rt.rect.height : 0f;
            if (height <= 1f && rt != null) height = rt.sizeDelta.y;
            // An unknown height of 1 or less becomes 32, then it is clamped to 24..48. A measured
            // 60 gives 48, and 20 gives 24.
            height = Mathf.Clamp(height > 1f ? height : 32f, 24f, 48f);

            clone.transform.SetParent(parent, false);
            clone.SetActive(true);

            // The game's OnValueChanged also wrote the save, so drop every listener
            // on the game's own slider.
            found.onValueChanged = new Slider.SliderEvent();
            found.wholeNumbers = false;
            found.minValue = min;
            // An empty or inverted range becomes one unit wide. For example, min 5 with max 5
            // gives 5..6.
            found.maxValue = max > min ? max : min + 1f;
            found.SetValueWithoutNotify(Mathf.Clamp(value, found.minValue, found.maxValue));

            // Keep the handle's full width inside the track at both ends of its travel.
            HandleOverhang(found, out float overLeft, out float overRight);
            LayoutParts(label, found, overLeft, overRight);

            // _handleLeft is kept so FitValueColumn can add it back whenever it moves the track's
            // left edge.
            NativeSlider native = new()
            {
                Rt = rt,
                Slider = found,
                ValueText = label,
                Height = height,
                _handleLeft = overLeft
            };
            native.UpdateLabel();
            native.FitValueColumn();
            return native;
        }

        /// <summary>
        /// Replaces any earlier callback. The previous Unity listener is removed first, so at most
        /// one is registered, and null leaves none.
        /// </summary>
        public void SetChanged(Action<float>? changed)
        {
            _changed = changed;
            if (Slider == null) return;
            if (_unity != null) Slider.onValueChanged.RemoveListener(_unity);
            if (changed == null)
            {
                _unity = null;
                return;
            }
            Action<float> managed = OnValueChanged;
            _unity = Il2CppDelegates.ToUnityActionFloat(managed);
            // If the conversion fails, no listener is added: _changed is stored but never called.
            if (_unity == null) return;
            Slider.onValueChanged.AddListener(_unity);
            Il2CppDelegates.Hold(Slider.gameObject, managed, _unity!);
        }

        public void SetFormat(string? format)
        {
            _format = string.IsNullOrEmpty(format) ? "0.##" : format!;
            // A new format can change the label's width, so the column is refitted.
            FitValueColumn();
            UpdateLabel();
        }

        /// <summary>Switches whole-number stepping; when on, the range and the
        /// value are rounded to whole numbers.</summary>
        public void SetWholeNumbers(bool on)
        {
            if (Slider == null) return;
            Slider.wholeNumbers = on;
            if (on)
            {
                // Rounding can change the range, for example 0.4..9.6 becomes 0..10, which is why
                // the column is refitted only in this branch.
                Slider.minValue = Mathf.Round(Slider.minValue);
                Slider.maxValue = Mathf.Round(Slider.maxValue);
                Slider.SetValueWithoutNotify(Mathf.Round(Slider.value));
                FitValueColumn();
            }
            UpdateLabel();
        }

        public void SetValueSilently(float value)
        {
            if (Slider == null) return;
            Slider.SetValueWithoutNotify(Mathf.Clamp(value, Slider.minValue, Slider.maxValue));
            UpdateLabel();
        }

        public void SetRange(float min, float max)
        {
            if (Slider == null) return;
            // Same one-unit rule as in Create.
            SetRangeSilently(Slider, min, max > min ? max : min + 1f);
            FitValueColumn();
            UpdateLabel();
        }

        /// <summary>Sets the range and pulls the current value into it without firing the callback.
        /// A bound set past the value would clamp it with the callback, so the range is widened
        /// first and narrowed after the silent clamp.</summary>
        internal static void SetRangeSilently(Slider slider, float min, float max)
        {
            slider.minValue = Mathf.Min(min, slider.minValue);
            slider.maxValue = Mathf.Max(max, slider.maxValue);
            slider.SetValueWithoutNotify(Mathf.Clamp(slider.value, min, max));
            slider.minValue = min;
            slider.maxValue = max;
        }

        /// <summary>
        /// Size the value column to the widest label this slider can show, so the
        /// formatted text is never clipped, and start the track after it. Widths are
        /// measured with the text component itself, over the range ends and the
        /// midpoint.
        /// </summary>
        private void FitValueColumn()
        {
            TMP_Text? label = ValueText;
            Slider? slider = Slider;
            if (label == null || slider == null) return;
            // The column is never narrower than ValueWidth. With a widest text of 50 it is 60 wide
            // (50 + 10 padding), and the track starts at 60 + 8 + _handleLeft.
            float width = ValueWidth;
            // A format string that fails to format or measure leaves the column at ValueWidth.
            try
            {
                float min = slider.minValue;
                float max = slider.maxValue;
                // The midpoint catches fractional labels the ends miss. For a range of 0..1 with
                // "0.##", the ends give "0" and "1", but the midpoint gives "0.5".
                foreach (float candidate in new[] { min, max, (min + max) * 0.5f })
                {
                    string text = candidate.ToString(_format, CultureInfo.InvariantCulture);
                    width = Mathf.Max(width, label.GetPreferredValues(text).x + ValuePadding);
                }
            }
            catch { width = ValueWidth; }

            // The column holds the widest label, and the track starts after it.
            RectTransform labelRect = label.rectTransform;
            labelRect.sizeDelta = new Vector2(width, labelRect.sizeDelta.y);

            RectTransform? track = slider.GetComponent<RectTransform>();
            if (track == null) return;
            // Only the left edge moves. The right inset set by LayoutParts, which holds the
            // handle's right overhang, is kept.
            track.offsetMin = new Vector2(width + ValueGap + _handleLeft, track.offsetMin.y);
        }

        /// <summary>
        /// How far the handle's full width sticks out past each end of the track. The
        /// handle is laid out centered, so its overhang is half its width minus what
        /// the track's own insets already account for.
        /// </summary>
        private static void HandleOverhang(Slider slider, out float left, out float right)
        {
            left = right = 0f;
            try
            {
                RectTransform? handle = slider.handleRect;
                if (handle == null) return;
                // With equal x anchors, the handle's width lives in sizeDelta. With stretched
                // anchors, sizeDelta is relative, so the resolved rect width is used.
                float handleWidth = Mathf.Approximately(handle.anchorMin.x, handle.anchorMax.x)
                    ? handle.sizeDelta.x
                    : handle.rect.width;
                // A width of 1 or less is treated as unknown, which means no overhang.
                if (handleWidth <= 1f) return;
                float overhang = handleWidth * 0.5f;

                // The handle area's insets within its slider.
                // offsetMin measures from the bottom-left, offsetMax from the top-right.
                RectTransform? area = handle.parent != null ? handle.parent.GetComponent<RectTransform>() : null;
                float areaLeft = area != null ? area.offsetMin.x : 0f;
                float areaRight = area != null ? -area.offsetMax.x : 0f;
                // A 20-wide handle in an area inset 6 on the left overhangs by 10 - 6 = 4. Insets
                // larger than half the handle clamp to 0.
                left = Mathf.Max(0f, overhang - areaLeft);
                right = Mathf.Max(0f, overhang - areaRight);
            }
            catch { left = right = 0f; }
        }

        /// <summary>
        /// The label updates before the callback, so it stays correct even if the callback throws.
        /// Exceptions are logged and not passed back into the slider event.
        /// </summary>
        private void OnValueChanged(float value)
        {
            UpdateLabel();
            try
            {
                _changed?.Invoke(value);
            }
            catch (Exception ex)
            {
                UiLog.Error("native slider: " + ex);
            }
            NativeButton.Deselect();
        }

        /// <summary>
        /// Pins the label to the left middle at ValueWidth, and stretches the track across the
        /// strip, centered vertically.
        /// </summary>
        private static void LayoutParts(TMP_Text? label, Slider slider, float handleLeft, float handleRight)
        {
            if (label != null)
            {
                RectTransform labelRect = label.rectTransform;
                labelRect.anchorMin = labelRect.anchorMax = new Vector2(0f, 0.5f);
                labelRect.pivot = new Vector2(0f, 0.5f);
                labelRect.anchoredPosition = Vector2.zero;
                labelRect.sizeDelta = new Vector2(ValueWidth, 32f);
                label.alignment = TextAlignmentOptions.Left;
            }

            RectTransform? track = slider != null ? slider.GetComponent<RectTransform>() : null;
            if (track == null) return;
            float height = track.rect.height;
            if (height <= 1f) height = track.sizeDelta.y;
            // An unknown track height falls back to 20, then it is clamped to 16..32.
            height = Mathf.Clamp(height > 1f ? height : 20f, 16f, 32f);
            track.anchorMin = new Vector2(0f, 0.5f);
            track.anchorMax = new Vector2(1f, 0.5f);
            track.pivot = new Vector2(0.5f, 0.5f);
            // Without a value label the track fills the strip.
            float leftInset = label != null ? ValueWidth + ValueGap : 0f;
            track.offsetMin = new Vector2(leftInset + handleLeft, -height * 0.5f);
            // The right inset keeps the handle inside the strip at the maximum end.
            track.offsetMax = new Vector2(-handleRight, height * 0.5f);
        }

        /// <summary>
        /// A format that throws is replaced by "0.##" for the rest of this slider's life.
        /// </summary>
        private void UpdateLabel()
        {
            if (ValueText == null || Slider == null) return;
            try
            {
                ValueText.text = Slider.value.ToString(_format, CultureInfo.InvariantCulture);
            }
            catch
            {
                _format = "0.##";
                ValueText.text = Slider.value.ToString(_format, CultureInfo.InvariantCulture);
            }
        }
    }
