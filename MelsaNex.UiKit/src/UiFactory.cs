/*
 * Builds UI objects, each on a new GameObject that already carries a RectTransform. The object is
 * parented without keeping world position, and sliced images and TextMeshPro text are styled from
 * an optional UiTheme. Layout returns an existing LayoutElement or adds one. The Destroy overloads
 * skip null or already destroyed objects.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit;

internal static class UiFactory
{
    /// <summary>
    /// Built once and passed to the GameObject constructor, so the object gets a RectTransform
    /// instead of a plain Transform.
    /// </summary>
    private static readonly Il2CppReferenceArray<Il2CppSystem.Type> RectTypes = BuildRectTypes();

    private static Il2CppReferenceArray<Il2CppSystem.Type> BuildRectTypes()
    {
        var types = new Il2CppReferenceArray<Il2CppSystem.Type>(1);
        types[0] = Il2CppType.Of<RectTransform>();
        return types;
    }

    public static RectTransform NewRect(string name, Transform parent)
    {
        var go = new GameObject(name, RectTypes);
        var rect = go.GetComponent<RectTransform>();
        if (parent != null)
        {
            // Passing false keeps local values, so the new rect sits relative to its parent rather
            // than preserving world position.
            rect.SetParent(parent, false);
            // Inheriting the parent's layer keeps the object on the same camera and raycast layers
            // as its parent.
            go.layer = parent.gameObject.layer;
        }
        else
        {
            go.layer = 5; // UI layer
        }
        return rect;
    }

    public static void Stretch(RectTransform rect)
    {
        if (rect == null)
        {
            return;
        }
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    public static Image AddImage(RectTransform parent, string name, Sprite? sprite, Color? color = null,
        bool raycast = false)
    {
        var rect = NewRect(name, parent);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        // A sprite is drawn sliced so its borders survive resizing; with no sprite the image is a
        // plain colored rect.
        image.type = sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        image.color = color ?? Color.white;
        image.raycastTarget = raycast;
        return image;
    }

    public static TextMeshProUGUI AddText(RectTransform parent, string name, string? value,
        float size, TextAlignmentOptions align, UiTheme? theme, bool raycast = false)
    {
        var rect = NewRect(name, parent);
        var text = rect.gameObject.AddComponent<TextMeshProUGUI>();
        ApplyFont(text, theme);
        text.text = value ?? string.Empty;
        text.fontSize = size;
        text.alignment = align;
        // Without a theme, the text falls back to the catalog default color.
        text.color = theme?.TextColor ?? AssetCatalog.DefaultTextColor;
        text.raycastTarget = raycast;
        return text;
    }

    /// <summary>
    /// A theme's own material wins. Otherwise the font's default material is used, so the font and
    /// material stay matched when only the font is set.
    /// </summary>
    public static void ApplyFont(TMP_Text? text, UiTheme? theme)
    {
        if (text == null || theme == null)
        {
            return;
        }
        var font = theme.Font;
        if (font != null)
        {
            text.font = font;
        }
        var material = theme.FontMaterial;
        if (material != null)
        {
            text.fontSharedMaterial = material;
        }
        else if (font != null)
        {
            text.fontSharedMaterial = font.material;
        }
    }

    public static LayoutElement? Layout(RectTransform? rect)
    {
        if (rect == null)
        {
            return null;
        }
        // Get-or-add keeps one LayoutElement per object across repeated calls.
        return rect.gameObject.GetComponent<LayoutElement>()
               ?? rect.gameObject.AddComponent<LayoutElement>();
    }

    public static void Destroy(Object obj)
    {
        // Unity's overloaded null check also treats already destroyed objects as null.
        if (obj != null)
        {
            Object.Destroy(obj);
        }
    }

    public static void Destroy(GameObject? go)
    {
        if (go != null)
        {
            Object.Destroy(go);
        }
    }
}
