/*
 * Collapses unused scoreboard trail columns to zero width and scales the board so it fits the
 * screen width. The first CollapseTrail call for a trail saves its LayoutElement widths and
 * sizeDelta, adding a LayoutElement if none exists. Later calls only raise a count. Each call
 * needs a matching ReleaseTrail, and the last one restores the saved values. FitBoard caches the
 * board, found by walking up from a cell to an ancestor named "Scores", until Reset clears it.
 * Failures are logged once under a fixed key instead of being thrown.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// Shared authored-scoreboard layout policy. UiKit collapses unused trail
/// columns and scales the authored board down to fit within the screen width.
/// </summary>
internal static class ScoreboardLayout
{
    private const float SideMargin = 260f;
    private static RectTransform? _board;
    private static readonly Dictionary<GameObject, TrailState> Trails = new();

    public static void Reset() => _board = null;

    public static bool CollapseTrail(GameObject? trail)
    {
        if (trail == null) return false;
        try
        {
            // A repeat collapse only counts a new holder, so the snapshot from the first call,
            // which still holds the original widths, is the one Restore later uses.
            if (Trails.TryGetValue(trail, out var state)) { state.Count++; return true; }
            var rect = trail.transform.TryCast<RectTransform>();
            if (rect == null) return false;
            var layout = trail.GetComponent<LayoutElement>();
            var added = layout == null;
            if (layout == null) layout = trail.AddComponent<LayoutElement>();
            state = new TrailState(rect, layout, added);
            state.Collapse();
            Trails[trail] = state;
            return true;
        }
        catch (Exception e) { UiLog.Once("scoreboard:trail", "scoreboard trail: " + e.Message); return false; }
    }

    public static void ReleaseTrail(GameObject? trail)
    {
        if (trail == null || !Trails.TryGetValue(trail, out var state)) return;
        state.Count--;
        // Restores only when the last holder releases; a trail that was never collapsed returns
        // earlier without change.
        if (state.Count > 0) return;
        Trails.Remove(trail);
        try { state.Restore(); }
        catch (Exception e) { UiLog.Once("scoreboard:trail-restore", "scoreboard trail restore: " + e.Message); }
    }

    public static void FitBoard(int cellCount, Transform? anyCell)
    {
        try
        {
            if (cellCount <= 0)
            {
                // With no cells the board goes back to natural scale rather than keeping an old
                // fit.
                if (_board != null) _board.localScale = Vector3.one;
                return;
            }
            if (_board == null && anyCell != null)
            {
                for (var p = anyCell.parent; p != null; p = p.parent)
                    if (p.name == "Scores") { _board = p.TryCast<RectTransform>(); break; }
            }
            if (_board == null) return;
            var root = _board.root.transform.TryCast<RectTransform>();
            if (root == null) return;
            var currentScale = Mathf.Max(0.01f, _board.localScale.x);
            // Dividing by the current scale gives the unscaled width, so repeated fits do not
            // compound. For example, 1400 measured at scale 0.8 gives 1750.
            var naturalWidth = RectTransformUtility.CalculateRelativeRectTransformBounds(root, _board).size.x / currentScale;
            if (naturalWidth < 1f) return;
            // Leaves a 260-unit margin on each side. With a root width of 1920 and a natural width
            // of 1750, this gives 1400 / 1750 = 0.8. A natural width of 1000 gives 1.4, which is
            // clamped to 1, so the board is never enlarged.
            var fitted = Mathf.Clamp((root.rect.width - SideMargin * 2f) / naturalWidth, 0.5f, 1f);
            // The tolerance skips writes when the scale barely changes.
            if (Mathf.Abs(_board.localScale.x - fitted) > 0.005f) _board.localScale = new Vector3(fitted, fitted, 1f);
        }
        catch (Exception e) { UiLog.Once("scoreboard:fit", "scoreboard fit: " + e.Message); }
    }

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
            Rect = rect; Layout = layout; AddedLayout = addedLayout;
            PreferredWidth = layout.preferredWidth; MinWidth = layout.minWidth; FlexibleWidth = layout.flexibleWidth;
            SizeDelta = rect.sizeDelta;
        }
        public void Collapse()
        {
            Layout.preferredWidth = 0f; Layout.minWidth = 0f; Layout.flexibleWidth = 0f;
            Rect.sizeDelta = new Vector2(0f, Rect.sizeDelta.y);
            MarkParent();
        }
        public void Restore()
        {
            if (Layout != null)
            {
                Layout.preferredWidth = PreferredWidth; Layout.minWidth = MinWidth; Layout.flexibleWidth = FlexibleWidth;
            }
            if (Rect != null) Rect.sizeDelta = SizeDelta;
            MarkParent();
            // The LayoutElement is destroyed only if CollapseTrail added it; one that already
            // existed keeps its restored values.
            if (AddedLayout && Layout != null) UnityEngine.Object.Destroy(Layout);
        }
        private void MarkParent()
        {
            var parent = Rect != null ? Rect.parent : null;
            if (parent != null) LayoutRebuilder.MarkLayoutForRebuild(parent.TryCast<RectTransform>());
        }
    }
}

internal sealed class ScoreboardRowLifetime : MonoBehaviour
{
    public ScoreboardRowLifetime(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Detaches this row from its registry when Unity destroys the component.
    /// </summary>
    private void OnDestroy() => ScoreboardRowLifetimeRegistry.Detach(this);
}
