using TMPro;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// TMP's preferred-size path runs text shaping that can fail when the text component has no
/// usable font or shared material. Every preferred-size query goes through here instead.
/// </summary>
internal static class TmpTextSafety
{
    /// <summary>
    /// Makes the shared shaping material resolvable for components that have a font asset but
    /// no shared material, from the font's own material. Returns whether measuring is safe
    /// afterwards.
    /// </summary>
    public static bool EnsureMeasurable(TMP_Text text)
    {
        if (text == null) return false;
        try
        {
            if (text.font == null) return false;
            // Assigning the font's own material fills only a missing shared material; an existing
            // one is left alone.
            if (text.fontSharedMaterial == null)
            {
                var material = text.font.material;
                if (material == null) return false;
                text.fontSharedMaterial = material;
            }
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Managed-exception-guarded preferred size. Returns false and a zero size when the text
    /// cannot be measured, an exception is raised, or the result is NaN or infinite.
    /// </summary>
    public static bool TryPreferredValues(TMP_Text text, string value, float width, float height, out Vector2 result)
    {
        result = default;
        if (!EnsureMeasurable(text)) return false;
        try
        {
            // A null string is measured as empty text.
            result = text.GetPreferredValues(value ?? string.Empty, width, height);
            // A NaN or infinite size is reported as failure with a zero result, so layout never
            // receives non-finite values.
            if (float.IsNaN(result.x) || float.IsInfinity(result.x)
                || float.IsNaN(result.y) || float.IsInfinity(result.y))
            {
                result = default;
                return false;
            }
            return true;
        }
        catch { return false; }
    }
}
