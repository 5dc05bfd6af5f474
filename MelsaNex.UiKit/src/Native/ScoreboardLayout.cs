/*
 * Shrinks scoreboard trail objects to zero width and scales the "Scores" board so it fits inside
 * its canvas with a fixed margin on each side. Collapsed trails are reference-counted in one
 * static dictionary: each CollapseTrail must be matched by a ReleaseTrail, and only the last
 * release puts back the widths captured at the first collapse. The board is found once by walking
 * up from a cell and stays cached until Reset clears it. Failures are logged once per key and
 * reported as false or ignored.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal static class ScoreboardLayout
{
    /// <summary>
    /// Canvas units kept free on each side of the board; FitBoard subtracts twice this from the
    /// canvas width.
    /// </summary>
    private const float SideMargin = 260f;
    /// <summary>
    /// Keyed by trail object; each entry holds the first collapse's snapshot and how many callers
    /// currently want that trail collapsed.
    /// </summary>
    private static readonly Dictionary<GameObject, TrailState> Trails = new();
    private static RectTransform? _board;

    public static void Reset() => _board = null;

    public static bool CollapseTrail(GameObject? trail)
    {
        if (trail == null) return false;
        try
        {
            // A repeat collapse only raises the count, so the snapshot keeps the widths from
            // before the first collapse rather than the zeroed ones.
            if (Trails.TryGetValue(trail, out var existing)) { existing.Count++; return true; }
            var rect = trail.transform.TryCast<RectTransform>();
            if (rect == null) return false;
            var layout = trail.GetComponent<LayoutElement>();
            // Recorded so Restore destroys a LayoutElement added here instead of leaving it on the
            // trail.
            var addedLayout = layout == null;
            if (layout == null) layout = trail.AddComponent<LayoutElement>();
            var entry = new TrailState(rect, layout, addedLayout);
            entry.Collapse();
            Trails[trail] = entry;
            return true;
        }
        catch (Exception ex)
        {
            UiLog.Once("scoreboard:trail", $"scoreboard trail: {ex.Message}");
            return false;
        }
    }

    public static void ReleaseTrail(GameObject? trail)
    {
        if (trail == null || !Trails.TryGetValue(trail, out var entry)) return;
        // Two collapses then one release leave Count at 1 and the trail still collapsed; the
        // second release reaches 0 and restores.
        if (--entry.Count > 0) return;
        // Removed before restoring, so a restore that throws leaves no stale entry behind.
        Trails.Remove(trail);
        try { entry.Restore(); }
        catch (Exception ex) { UiLog.Once("scoreboard:trail-restore", $"scoreboard trail restore: {ex.Message}"); }
    }

    public static void FitBoard(int cellCount, Transform? anyCell)
    {
        try
        {
            // With no cells the board returns to its natural size.
            if (cellCount <= 0)
            {
                if (_board != null) _board.localScale = Vector3.one;
                return;
            }
            if (_board == null && anyCell != null)
            {
                // Takes the first ancestor named "Scores"; the result is reused on later calls
                // until Reset.
                for (var t = anyCell.parent; t != null; t = t.parent)
                    if (t.name == "Scores") { _board = t.TryCast<RectTransform>(); break; }
            }
            if (_board == null) return;
            var canvas = _board.root.TryCast<RectTransform>();
            if (canvas == null) return;
            // The floor avoids dividing by zero; dividing the measured width by the current scale
            // gives the width at scale 1, so each call fits against the same base instead of
            // compounding the previous fit.
            var current = Mathf.Max(0.01f, _board.localScale.x);
            var naturalWidth = RectTransformUtility.CalculateRelativeRectTransformBounds(canvas, _board).size.x / current;
            if (naturalWidth < 1f) return;
            // Example: a 1920-wide canvas and a 2000-wide board give (1920 - 520) / 2000 = 0.7;
            // wide canvases cap at 1 and narrow ones stop at 0.5.
            var fit = Mathf.Clamp((canvas.rect.width - SideMargin * 2f) / naturalWidth, 0.5f, 1.0f);
            // Changes of half a percent or less are skipped, so repeated calls do not keep
            // rewriting the transform.
            if (Mathf.Abs(_board.localScale.x - fit) > 0.005f) _board.localScale = new Vector3(fit, fit, 1f);
        }
        catch (Exception ex)
        {
            UiLog.Once("scoreboard:fit", $"scoreboard fit: {ex.Message}");
        }
    }

    /// <summary>
    /// Snapshot of a trail's LayoutElement widths and RectTransform size, taken before the first
    /// collapse, plus the live count of collapse requests.
    /// </summary>
    private sealed class TrailState
    {
        public int Count { get; set; } = 1;
        private RectTransform Rect { get; }
        private LayoutElement Layout { get; }
        private bool AddedLayout { get; }
        private float PreferredWidth { get; }
        private float MinWidth { get; }
        private float FlexibleWidth { get; }
        private Vector2 SizeDelta { get; }

        public TrailState(RectTransform rect, LayoutElement layout, bool addedLayout)
        {
            Rect = rect;
            Layout = layout;
            AddedLayout = addedLayout;
            PreferredWidth = layout.preferredWidth;
            MinWidth = layout.minWidth;
            FlexibleWidth = layout.flexibleWidth;
            SizeDelta = rect.sizeDelta;
        }

        public void Collapse()
        {
            // Keep the trail in hierarchy so result animations targeting its
            // child NumberHolders never receive a null transform.
            Layout.preferredWidth = 0f;
            Layout.minWidth = 0f;
            Layout.flexibleWidth = 0f;
            // Only the width goes to zero; the height is kept.
            Rect.sizeDelta = new Vector2(0f, Rect.sizeDelta.y);
            MarkParent();
        }

        public void Restore()
        {
            // These checks cover Unity objects destroyed while the trail was collapsed.
            if (Layout != null)
            {
                Layout.preferredWidth = PreferredWidth;
                Layout.minWidth = MinWidth;
                Layout.flexibleWidth = FlexibleWidth;
            }
            if (Rect != null) Rect.sizeDelta = SizeDelta;
            MarkParent();
            // Destroyed only after the widths are put back and the parent is marked for rebuild.
            if (AddedLayout && Layout != null) UnityEngine.Object.Destroy(Layout);
        }

        /// <summary>
        /// The parent's layout must be recomputed so the siblings close or reopen the gap.
        /// </summary>
        private void MarkParent()
        {
            var parent = Rect != null ? Rect.parent : null;
            if (parent != null) LayoutRebuilder.MarkLayoutForRebuild(parent.TryCast<RectTransform>());
        }
    }
}

internal sealed class ScoreboardRowLifetime : MonoBehaviour
{
    /// <summary>
    /// The IntPtr constructor lets the IL2CPP interop layer wrap an existing native instance of
    /// this component.
    /// </summary>
    public ScoreboardRowLifetime(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Destruction of the object carrying this component is reported to
    /// ScoreboardRowLifetimeRegistry.
    /// </summary>
    private void OnDestroy() => ScoreboardRowLifetimeRegistry.Detach(this);
}
