using System.Collections.Generic;
using TMPro;
using UnityEngine;
using DKMeta = DiceKingdoms.Meta;

namespace MelsaNex.UiKit.Native;

// Settings page sections start with a header row named "DM Settings Header".
// A long heading can run into the page's control column. Re-centre it between
// the holder's left edge and the control column, but only when its natural
// width would overlap; shorter headings keep their original margins.
internal static class SettingsHeaderAlign
{
    internal const string HeaderName = "DM Settings Header";
    private const float RightReserve = 24f;
    /// <summary>
    /// Keyed by native pointer together with instance id, so a pointer reused by a different title
    /// recaptures its margin instead of inheriting a stale one.
    /// </summary>
    private static readonly Dictionary<nint, (int id, Vector4 margin)> Original = new();

    public static void Apply(DKMeta.SettingSetInterface set)
    {
        var holder = set != null ? set.holder : null;
        if (holder == null || !holder.gameObject.activeInHierarchy) return;
        var column = ControlLeft(holder);
        // Without a measurable control column, headings are left untouched.
        if (column <= 0f) return;
        for (var i = 0; i < holder.childCount; i++)
        {
            var child = holder.GetChild(i);
            if (child == null || child.name != HeaderName || !child.gameObject.activeSelf) continue;
            var title = child.GetComponentInChildren<TMP_Text>(true);
            if (title != null) Fit(title, holder, column);
        }
    }

    public static void Forget() => Original.Clear();

    // The left edge of the first active entry's controls -- the settings value
    // column, measured from the visible graphics inside its content holder.
    private static float ControlLeft(RectTransform holder)
    {
        for (var i = 0; i < holder.childCount; i++)
        {
            var child = holder.GetChild(i);
            if (child == null || !child.gameObject.activeSelf) continue;
            var entry = child.GetComponent<DKMeta.SettingEntryInterface>();
            var content = entry != null ? entry.contentHolder : null;
            if (content == null || !content.gameObject.activeInHierarchy) continue;
            var best = float.MaxValue;
            var graphics = content.GetComponentsInChildren<UnityEngine.UI.Graphic>(false);
            for (var g = 0; g < graphics.Length; g++)
            {
                var graphic = graphics[g];
                if (graphic == null || graphic.transform == content) continue;
                var rt = graphic.rectTransform;
                // Graphics under 4 units in either size are skipped, so they don't set the column
                // edge.
                if (rt.rect.width < 4f || rt.rect.height < 4f) continue;
                var x = holder.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.xMin, 0f, 0f))).x;
                if (x < best) best = x;
            }
            if (best < float.MaxValue) return best - holder.rect.xMin;
        }
        return 0f;
    }

    private static void Fit(TMP_Text title, RectTransform holder, float column)
    {
        var rt = title.rectTransform;
        // Converts the title's local units into holder units, and the margins are converted back
        // with the same factor.
        var toHolder = rt.lossyScale.x / Mathf.Max(1e-6f, holder.lossyScale.x);
        if (toHolder <= 0f) return;

        var id = title.GetInstanceID();
        Vector4 original;
        // The original margin is captured once. Later passes compute from it, not from a margin
        // already shifted by an earlier pass.
        if (Original.TryGetValue(title.Pointer, out var remembered) && remembered.id == id) original = remembered.margin;
        else Original[title.Pointer] = (id, original = title.margin);

        var naturalWidth = title.textBounds.size.x * toHolder;
        // textBounds can be empty before the mesh is built, so force one update and measure again.
        if (naturalWidth <= 1f) { title.ForceMeshUpdate(); naturalWidth = title.textBounds.size.x * toHolder; }
        if (naturalWidth <= 1f) return; // no natural width yet -- never move on a guess

        var slot = holder.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.xMin, 0f, 0f))).x - holder.rect.xMin;
        var ceiling = holder.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.xMax, 0f, 0f))).x - holder.rect.xMin;
        var naturalLeft = slot + original.x * toHolder;           // where it starts today
        var naturalRight = ceiling - original.z * toHolder;       // where it ends today
        // This is the left edge of the text if it sat centred between its natural edges.
        var center = (naturalLeft + naturalRight - naturalWidth) * 0.5f;
        // For example: slot 0, ceiling 800, margins 0, width 700, column 300. Center is 50 and
        // min(300, 76) is 76, so target is 76 and shift is 26. The left margin grows by 52 when
        // toHolder is 1.
        var target = Mathf.Max(center, Mathf.Min(column, ceiling - RightReserve - naturalWidth));
        var shift = target - center;
        // Widening only the left margin by twice the shift moves text centred in the box by the
        // shift.
        var desired = shift > 0.5f
            ? new Vector4(original.x + 2f * shift / toHolder, original.y, original.z, original.w)
            : original;
        if (Mathf.Abs(title.margin.x - desired.x) < 0.5f) return;
        // Wrapping is turned off so the narrower box doesn't break the heading onto two lines.
        if (shift > 0.5f) { title.enableWordWrapping = false; title.overflowMode = TextOverflowModes.Overflow; }
        title.margin = desired;
    }
}
