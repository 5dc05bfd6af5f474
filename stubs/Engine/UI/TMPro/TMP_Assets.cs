// Stand-in for TextMeshPro's assets and enums (TMP_FontAsset, TMP_Settings, ShaderUtilities, alignment/overflow options); Unity is not available here.
namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264,
        Left = 513, Center = 514, Right = 516, Justified = 520,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028,
        BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052,
        MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100,
        CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196
    }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public abstract class TMP_Asset : UnityEngine.ScriptableObject
    {
        public UnityEngine.Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
        public UnityEngine.Texture2D atlasTexture { get; set; }
    }

    public static class TMP_Settings
    {
        private static TMP_FontAsset _default;

        // The font new texts get when none is set: a plain asset with its own material.
        public static TMP_FontAsset defaultFontAsset
        {
            get
            {
                if (_default == null)
                {
                    // The created asset gets no atlas texture or glyphs, unlike TextMeshPro's
                    // default font asset, which is loaded from its settings resource.
                    _default = UnityEngine.ScriptableObject.CreateInstance<TMP_FontAsset>();
                    _default.name = "LiberationSans SDF";
                    _default.material = new UnityEngine.Material(UnityEngine.Shader.Find("TextMeshPro/Distance Field")) { name = "LiberationSans SDF Material" };
                }
                return _default;
            }
        }
    }

    public static class ShaderUtilities
    {
        public static int ID_MainTex => UnityEngine.Shader.PropertyToID("_MainTex");
    }
}
