/*
 * Creates TextMeshPro labels whose LayoutElement height follows their content. A single-line label
 * has ellipsis overflow and a fixed height from MeasureLineHeight. A paragraph wraps, and its
 * AutoHeightText component does the measuring. Create attaches a WidthWatcher and an
 * AutoHeightText to every label, enabling the latter only in wrap mode. Wrap switches between the
 * two modes at runtime. Value and Size re-measure through whichever mode is active. Each setter
 * runs through UiGuard.Run and returns the widget, except the Value property.
 */
using System;
using UnityEngine;
using UnityEngine.Localization;
using UnityEngine.UI;
using TMPro;
using UObject = UnityEngine.Object;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>TMP label with optional word wrapping and automatic height.</summary>
    public sealed class UiText : UiElement
    {
        readonly TextMeshProUGUI _text;
        readonly AutoHeightText _auto;
        /// <summary>
        /// Tracks the current mode so that Value and Size choose between AutoHeightText and the
        /// fixed line height.
        /// </summary>
        bool _wrap;

        internal UiText(RectTransform root, TextMeshProUGUI text, AutoHeightText auto, bool wrap)
            : base(root)
        {
            _text = text;
            _auto = auto;
            _wrap = wrap;
        }

        internal static UiText Create(RectTransform parent, string value, bool wrap, UiTheme theme)
        {
            var rt = UiFactory.NewRect(wrap ? "DM Paragraph" : "DM Label", parent);
            try
            {
                var tm = rt.gameObject.AddComponent<TextMeshProUGUI>();
                UiFactory.ApplyFont(tm, theme);
                tm.text = value ?? string.Empty;
                tm.fontSize = 16f;
                tm.alignment = wrap
                    ? TextAlignmentOptions.TopLeft
                    : TextAlignmentOptions.Left;
                tm.color = theme != null ? theme.TextColor : AssetCatalog.DefaultTextColor;
                tm.raycastTarget = false;
                tm.enableWordWrapping = wrap;
                // Wrapped text may grow past its box because its height is adjusted to fit.
                // Single-line text is cut with an ellipsis instead.
                tm.overflowMode = wrap ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;

                var le = UiFactory.Layout(rt);
                // Without a layout element the height cannot be controlled, so the object is
                // removed and no widget is returned.
                if (le == null) { UiFactory.Destroy(rt.gameObject); return null; }
                le.flexibleWidth = 1f;
                le.minWidth = 0f;
                // With preferred width 0 and flexible width 1, the parent sets the width and long
                // text does not widen the layout.
                le.preferredWidth = 0f;
                // Single-line height is set here. In wrap mode AutoHeightText is enabled just
                // below to measure the paragraph.
                var lineHeight = MeasureLineHeight(tm);
                le.minHeight = le.preferredHeight = lineHeight;
                le.flexibleHeight = 0f;

                rt.gameObject.AddComponent<WidthWatcher>().Bind(tm);
                var auto = rt.gameObject.AddComponent<AutoHeightText>();
                auto.Bind(tm, le);
                auto.SetEnabled(wrap);
                return new UiText(rt, tm, auto, wrap);
            }
            catch (Exception error)
            {
                UiGuard.Report("text.create", error);
                UiFactory.Destroy(rt.gameObject);
                return null;
            }
        }

        /// <summary>
        /// Measures the sample "Ag" at a very wide width so it stays on one line, then rounds up
        /// and adds 1. At font size 16 a measured height of 20 gives ceil(max(20, 24)) + 1 = 25. A
        /// null text or an exception gives 24.
        /// </summary>
        internal static float MeasureLineHeight(TMP_Text text)
        {
            if (text == null) return 24f;
            try
            {
                if (TmpTextSafety.TryPreferredValues(text, "Ag", 100000f, 0f, out var size))
                    return Mathf.Ceil(Mathf.Max(size.y, text.fontSize * 1.5f)) + 1f;
                // When measuring fails, at least 24 units is used. At size 16 this also gives 25.
                return Mathf.Ceil(Mathf.Max(24f, text.fontSize * 1.5f)) + 1f;
            }
            catch { return 24f; }
        }

        /// <summary>Text displayed by the label.</summary>
        public string Value
        {
            get => _text != null ? _text.text : string.Empty;
            set
            {
                if (_text == null) return;
                UiGuard.Run("text.value", () =>
                {
                    _text.text = value ?? string.Empty;
                    if (_wrap) _auto?.MeasureNow();
                    else
                    {
                        // Without wrapping nothing is re-measured, so the graphic is marked dirty
                        // and the mesh rebuilt at once to show the new text.
                        _text.SetAllDirty();
                        _text.ForceMeshUpdate();
                    }
                });
            }
        }

        /// <summary>Enable or disable word wrapping. UI updates automatically.</summary>
        public UiText Wrap(bool on = true)
        {
            // Does nothing when the mode is unchanged. _wrap is set before the guarded block, so
            // it reflects the request even if that block throws.
            if (_text == null || _wrap == on) return this;
            _wrap = on;
            UiGuard.Run("text.wrap", () =>
            {
                _text.enableWordWrapping = on;
                _text.overflowMode = on ? TextOverflowModes.Overflow : TextOverflowModes.Ellipsis;
                _auto?.SetEnabled(on);
                var layout = Layout;
                if (layout == null) return;
                layout.flexibleWidth = 1f;
                layout.minWidth = 0f;
                layout.preferredWidth = 0f;
                layout.flexibleHeight = 0f;
                if (on)
                {
                    // The fixed single-line height is cleared, and AutoHeightText.MeasureNow is
                    // then asked to measure the wrapped text.
                    layout.minHeight = 0f;
                    layout.preferredHeight = 0f;
                    _auto?.MeasureNow();
                }
                else
                {
                    var lineHeight = MeasureLineHeight(_text);
                    layout.minHeight = layout.preferredHeight = lineHeight;
                }
            });
            return this;
        }

        /// <summary>Set TMP alignment. Returns this widget.</summary>
        public UiText Align(TextAlignmentOptions alignment)
        {
            if (_text == null) return this;
            UiGuard.Run("text.align", () => _text.alignment = alignment);
            return this;
        }

        /// <summary>Font color. Returns this widget.</summary>
        public UiText Color(Color color)
        {
            if (_text == null) return this;
            UiGuard.Run("text.color", () => _text.color = color);
            return this;
        }

        /// <summary>Font size in points. Recomputes layout height. Returns this widget.</summary>
        public UiText Size(float fontSize)
        {
            if (_text == null) return this;
            UiGuard.Run("text.size", () =>
            {
                // A non-finite size is passed to UiGuard.Finite with 16, the default size set in
                // Create, as fallback. The height is then refreshed for the active mode.
                _text.fontSize = UiGuard.Finite(fontSize, 16f);
                if (_wrap) _auto?.MeasureNow();
                else
                {
                    var layout = Layout;
                    if (layout != null) { layout.minHeight = layout.preferredHeight = MeasureLineHeight(_text); }
                }
            });
            return this;
        }
    }
}
