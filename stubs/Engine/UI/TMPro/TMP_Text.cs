// Stand-in for TextMeshPro's TMP_Text and TextMeshProUGUI (kept text and settings; sizes are a plain estimate, no drawing); Unity is not available here.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = string.Empty;
        private TMP_FontAsset _font;
        private Material _sharedMaterial;

        public virtual string text
        {
            get => _text;
            set => _text = value ?? string.Empty;
        }

        public TMP_FontAsset font
        {
            get => _font;
            set { _font = value; if (value != null && _sharedMaterial == null) _sharedMaterial = value.material; }
        }

        public virtual Material fontSharedMaterial { get => _sharedMaterial; set => _sharedMaterial = value; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        /// <summary>
        /// Stored only: this stub never changes fontSize to fit, unlike TextMeshPro's auto sizing
        /// between fontSizeMin and fontSizeMax.
        /// </summary>
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }

        public bool enableWordWrapping { get; set; } = true;

        protected override void Awake()
        {
            if (_font == null) font = TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Empty in this stub: nothing is parsed or meshed, unlike TextMeshPro, which regenerates
        /// the text mesh here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }

        private Vector2 Box
        {
            get
            {
                var rt = rectTransform;
                if (rt == null) return Vector2.zero;
                Vector4 m = margin;
                return new Vector2(rt.rect.width - m.x - m.z, rt.rect.height - m.y - m.w);
            }
        }

        private static readonly Regex Tags = new Regex("<[^<>]*>");

        // Plain estimate: each character is half the font size wide, each line 1.2 font sizes high;
        // lines wrap at maxWidth when wrapping is on. Returns the widest line and the total height.
        private Vector2 Measure(string value, float maxWidth)
        {
            string plain = Tags.Replace(value ?? string.Empty, string.Empty);
            if (plain.Length == 0) return Vector2.zero;
            float charWidth = fontSize * 0.5f, lineHeight = fontSize * 1.2f;
            bool wrap = enableWordWrapping && maxWidth > 0f && maxWidth < float.PositiveInfinity;
            int perLine = wrap ? Mathf.Max(1, (int)(maxWidth / charWidth)) : int.MaxValue;
            int lines = 0, widest = 0;
            foreach (string line in plain.Replace("\r", string.Empty).Split('\n'))
            {
                int length = line.Length;
                int count = length == 0 || !wrap ? 1 : (length + perLine - 1) / perLine;
                lines += count;
                widest = Mathf.Max(widest, Mathf.Min(length, perLine));
            }
            return new Vector2(widest * charWidth, lines * lineHeight);
        }

        private Vector2 Preferred(string value, float width)
        {
            Vector4 m = margin;
            Vector2 size = Measure(value, width > 0f ? width - m.x - m.z : float.PositiveInfinity);
            return new Vector2(size.x + m.x + m.z, size.y + m.y + m.w);
        }

        public float preferredWidth => Preferred(_text, 0f).x;
        public float preferredHeight => Preferred(_text, rectTransform != null ? rectTransform.rect.width : 0f).y;

        public Vector2 GetPreferredValues(string text) => Preferred(text, 0f);
        public Vector2 GetPreferredValues(string text, float width, float height) => Preferred(text, width);

        // The estimated text block inside the rect, centred on it.
        public Bounds textBounds
        {
            get
            {
                // Alignment is ignored here: the block is always centred on the rect, where
                // TextMeshPro's bounds follow the position the aligned text actually takes.
                Vector2 size = Measure(_text, Box.x);
                if (size == Vector2.zero) return new Bounds(Vector3.zero, Vector3.zero);
                Vector2 center = rectTransform != null ? rectTransform.rect.center : Vector2.zero;
                return new Bounds(new Vector3(center.x, center.y, 0f), new Vector3(size.x, size.y, 0f));
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
