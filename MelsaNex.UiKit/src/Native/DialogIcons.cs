/*
 * Draws a warning sprite in code on first use and shows or hides it as an image overlay placed as
 * a child of a dialog's icon label. DrawWarning fills a 256×256 texture from signed distance
 * functions: a rounded triangle, and an exclamation mark built from a capsule and a circle. Make
 * wraps that texture in a sprite, and Warning caches the sprite. Show reuses the overlay it finds
 * by name under the label and creates it only the first time a sprite is shown.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal static class DialogIcons
{
    private const int Size = 256;
    private const string OverlayName = "DM Dialog Icon";
    private static readonly Color Rim = new Color(0.95f, 0.87f, 0.68f, 1f);
    private static readonly Color Top = new Color(0.98f, 0.79f, 0.33f, 1f);
    private static readonly Color Bottom = new Color(0.88f, 0.58f, 0.18f, 1f);
    private static readonly Color Mark = new Color(0.12f, 0.14f, 0.2f, 1f);
    private static Sprite _warning;
    /// <summary>
    /// Unity's overloaded != treats a destroyed sprite as null, so a destroyed sprite is rebuilt
    /// instead of being returned.
    /// </summary>
    public static Sprite Warning => _warning != null ? _warning : _warning = Make(DrawWarning(), "uikit-warning");

    public static void Show(Component iconLabel, Sprite sprite)
    {
        if (iconLabel == null) return;
        var label = iconLabel.transform;
        // The overlay is found by name, so repeated calls reuse one child instead of stacking new
        // ones.
        var overlay = label.Find(OverlayName);
        var image = overlay != null ? overlay.GetComponent<Image>() : null;
        // A null sprite only hides an existing overlay and never creates one.
        if (sprite == null)
        {
            if (image != null) image.gameObject.SetActive(false);
            return;
        }
        if (image == null)
        {
            var go = new GameObject(OverlayName) { layer = iconLabel.gameObject.layer };
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(label, false);
            // These anchors inset the overlay by 12% on every side of the label, and the zeroed
            // offsets stretch it to fill that box.
            rect.anchorMin = new Vector2(0.12f, 0.12f);
            rect.anchorMax = new Vector2(0.88f, 0.88f);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            image = go.AddComponent<Image>();
            image.preserveAspect = true;
            // The overlay is not a raycast target, so clicks still reach whatever lies under the
            // icon.
            image.raycastTarget = false;
        }

        image.sprite = sprite;
        image.gameObject.SetActive(true);
    }

    private static Sprite Make(Texture2D texture, string name)
    {
        var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100);
        sprite.name = name;
        // Keeps the sprite from being freed by an unused-asset unload while it sits in the static
        // cache.
        sprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return sprite;
    }

    private static Texture2D DrawWarning()
    {
        var pixels = new Color32[Size * Size];
        float[] rimColor = { Rim.r, Rim.g, Rim.b };
        float[] top = { Top.r, Top.g, Top.b };
        float[] bottom = { Bottom.r, Bottom.g, Bottom.b };
        float[] mark = { Mark.r, Mark.g, Mark.b };
        var source = new float[3];

        for (var y = 0; y < Size; y++)
        {
            // Gradient weight is 0 at row 33.92 and 1 at row 201.92, so y=33 gives the Bottom
            // colour and the upper rows blend fully to Top.
            var vertical = Clamp01((y - 33.92f) / 168f);
            for (var x = 0; x < Size; x++)
            {
                var px = x + 0.5f - 128f;
                var py = y + 0.5f - 101.12f;
                // Distances are negative inside the shape. Subtracting 18 grows the triangle by 18
                // pixels and rounds its corners. Pixels farther out than 1 are skipped and stay
                // all zero, which is transparent.
                var outer = Triangle(px, py, 94f) - 18f;
                if (outer > 1f) continue;

                // The +12 shift makes the face start 12 pixels inside the outer edge, which leaves
                // a band of Rim colour between the face and the edge.
                var fillCover = Cover(outer + 12f);
                var strokeCover = Cover(outer);
                var bar = Capsule(px, py, 0f, 52f, 0f, 2f, 12f);
                // A circle of radius 13, centred 28 pixels below the origin, forms the dot; the
                // capsule from y=2 to y=52 forms the bar above it.
                var dot = MathF.Sqrt(px * px + (py + 28f) * (py + 28f)) - 13f;
                var markCover = Cover(MathF.Min(bar, dot));

                for (var i = 0; i < 3; i++)
                {
                    var face = bottom[i] + (top[i] - bottom[i]) * vertical;
                    var rim = rimColor[i] + (face - rimColor[i]) * fillCover;
                    source[i] = rim + (mark[i] - rim) * markCover;
                }
                // Coverage of the outer edge becomes alpha, which gives an antialiased silhouette;
                // the colour layers rim, then face, then mark, each blended by its own coverage.
                pixels[y * Size + x] = new Color32(ToByte(source[0]), ToByte(source[1]), ToByte(source[2]), ToByte(strokeCover));
            }
        }
        var texture = new Texture2D(Size, Size, TextureFormat.RGBA32, true)
        {
            filterMode = FilterMode.Trilinear,
            wrapMode = TextureWrapMode.Clamp,
            name = "uikit-warning",
        };
        texture.SetPixels32(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<Color32>(pixels));
        // Rebuilds the mipmaps and drops the readable CPU copy, so the pixels can't be read back
        // later.
        texture.Apply(true, true);
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return texture;
    }

    /// <summary>
    /// One-pixel antialias ramp: distance -0.5 gives full coverage, 0.5 gives none, and 0 gives
    /// 0.5.
    /// </summary>
    private static float Cover(float distance) => Clamp01(0.5f - distance);
    private static float Clamp01(float v) => v < 0 ? 0 : v > 1 ? 1 : v;
    /// <summary>
    /// Rounds to the nearest byte, so 0.5 maps to 128.
    /// </summary>
    private static byte ToByte(float v) => (byte)(Clamp01(v) * 255 + .5f);

    /// <summary>
    /// Signed distance to an equilateral triangle centred on the origin, with its apex toward +y
    /// and a half-side of r; √3 is the slope of its sides. Abs folds the left half onto the right.
    /// Points past the slanted edge are reflected across it, so one edge clamp serves every side.
    /// </summary>
    private static float Triangle(float x, float y, float r)
    {
        x = MathF.Abs(x) - r;
        y += r / 1.7320508f;
        if (x + 1.7320508f * y > 0)
        {
            var ox = (x - 1.7320508f * y) / 2f;
            var oy = (-1.7320508f * x - y) / 2f;
            x = ox;
            y = oy;
        }
        x -= Math.Clamp(x, -2f * r, 0);
        var distance = MathF.Sqrt(x * x + y * y);
        // After folding, the sign follows y: the result is positive outside and negative inside.
        return y < 0 ? distance : -distance;
    }

    /// <summary>
    /// Distance from p to the segment a–b, minus r. Example: p=(0,27) with a=(0,52) and b=(0,2)
    /// gives t=0.5 and closest point (0,27), so the result is -12, which is 12 pixels inside.
    /// </summary>
    private static float Capsule(float px, float py, float ax, float ay, float bx, float by, float r)
    {
        var pax = px - ax;
        var pay = py - ay;
        var bax = bx - ax;
        var bay = by - ay;
        var t = Clamp01((pax * bax + pay * bay) / (bax * bax + bay * bay));
        var dx = pax - bax * t;
        var dy = pay - bay * t;
        return MathF.Sqrt(dx * dx + dy * dy) - r;
    }
}
