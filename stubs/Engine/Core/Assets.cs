// Stand-in for UnityEngine's asset types (Texture, Texture2D, Sprite, Material, Shader) and Resources: data only, no drawing.
using System;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum SpriteMeshType { FullRect, Tight }

    public class Texture : Object
    {
        internal int widthValue, heightValue;
        public Texture() { }
        public virtual int width { get => widthValue; set => widthValue = value; }
        public virtual int height { get => heightValue; set => heightValue = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public float mipMapBias { get; set; }
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            widthValue = width;
            heightValue = height;
            this.format = format;
            _pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }
        public static Texture2D whiteTexture
        {
            get
            {
                if (!IsAlive(_white))
                {
                    _white = new Texture2D(4, 4) { name = "UnityWhite" };
                    _white.SetPixels(Enumerable.Repeat(Color.white, 16).ToArray());
                }
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors) => SetPixels(colors.Select(c => (Color)c).ToArray());
        public void SetPixels32(Il2CppStructArray<Color32> colors) => SetPixels32(colors.ToArray());
        public void SetPixels(Color[] colors) => Array.Copy(colors, _pixels, Math.Min(colors.Length, _pixels.Length));
        /// <summary>
        /// Empty here, as is the other overload; Unity uploads the pixel changes to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border) =>
            new() { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit, border = border };
    }

    public class Shader : Object
    {
        private static readonly System.Collections.Generic.List<string> Properties = new();
        public Shader() { }
        public static int PropertyToID(string name)
        {
            lock (Properties)
            {
                var i = Properties.IndexOf(name);
                if (i < 0) { Properties.Add(name); i = Properties.Count - 1; }
                return i + 1;
            }
        }
        /// <summary>
        /// Unity returns null for an unknown shader name; this stub makes a new Shader with that
        /// name instead.
        /// </summary>
        public static Shader Find(string name) =>
            Live.OfType<Shader>().FirstOrDefault(s => s.name == name) ?? new Shader { name = name };
    }

    public class Material : Object
    {
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? string.Empty; }
        private static readonly int MainTex = Shader.PropertyToID("_MainTex");
        private readonly System.Collections.Generic.Dictionary<int, Texture> _textures = new();
        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        /// <summary>
        /// Unity answers from the shader's property list; here only _MainTex and ids already given
        /// a texture count.
        /// </summary>
        public bool HasProperty(int id) => id == MainTex || _textures.ContainsKey(id);
        public Texture GetTexture(int id) => _textures.TryGetValue(id, out var t) ? t : null;
        public void SetTexture(int id, Texture texture) => _textures[id] = texture;
    }

    public static class Resources
    {
        public static Il2CppReferenceArray<T> FindObjectsOfTypeAll<T>() where T : Object => FindObjectsOfTypeAll(typeof(T)).OfType<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
        public static Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            FindObjectsOfTypeAll(type.SystemType);
    }
}
