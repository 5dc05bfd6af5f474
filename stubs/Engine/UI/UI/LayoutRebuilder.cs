// Stand-in for UnityEngine.UI.LayoutRebuilder and the layout pass of the UI (a plain version of Unity's layout rules), run every frame before rendering.
using System.Collections.Generic;
using TMPro;

namespace UnityEngine.UI
{
    public static class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot != null) LayoutPass.Rebuild(layoutRoot);
        }

        // The next frame's pass rebuilds every layout anyway.
        public static void MarkLayoutForRebuild(RectTransform rect) => LayoutPass.Hook();
    }

    internal static class LayoutPass
    {
        private struct Sizes { public float Min, Preferred, Flexible; }

        private static bool _hooked;
        private static readonly Dictionary<(RectTransform, int), Sizes> Cache = new();

        public static void Hook()
        {
            if (_hooked) return;
            _hooked = true;
            // Nothing is laid out automatically until the first MarkLayoutForRebuild call
            // subscribes this; from then on every root layout is rebuilt on every
            // willRenderCanvases, dirty or not, unlike Unity, which rebuilds only the layouts
            // marked for rebuild.
            Canvas.willRenderCanvases += Frame;
        }

        // Rebuilds every layout root under the active root canvases.
        private static void Frame()
        {
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
                if (canvas != null && canvas.isRootCanvas && canvas.transform is RectTransform rt) RebuildRoots(rt);
        }

        private static void RebuildRoots(RectTransform rt)
        {
            if (!rt.gameObject.activeInHierarchy) return;
            var parent = rt.parent as RectTransform;
            if (HasController(rt) && (parent == null || Group(parent) == null)) Rebuild(rt);
            for (int i = 0; i < rt.childCount; i++)
                if (rt.GetChild(i) is RectTransform child) RebuildRoots(child);
        }

        public static void Rebuild(RectTransform root)
        {
            for (int axis = 0; axis < 2; axis++)
            {
                Cache.Clear();
                Control(root, axis);
            }
            Cache.Clear();
        }

        private static T Enabled<T>(Component c) where T : Behaviour
        {
            var b = c.GetComponent<T>();
            return b != null && b.isActiveAndEnabled ? b : null;
        }

        private static LayoutGroup Group(RectTransform rt) => Enabled<LayoutGroup>(rt);

        private static bool HasController(RectTransform rt) =>
            Group(rt) != null || Enabled<ContentSizeFitter>(rt) != null || Enabled<AspectRatioFitter>(rt) != null;

        // Self controllers first, then the group places the children, then the children's own controllers.
        private static void Control(RectTransform rt, int axis)
        {
            if (!HasController(rt)) return;
            var fitter = Enabled<ContentSizeFitter>(rt);
            if (fitter != null)
            {
                var fit = axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    var s = Get(rt, axis);
                    rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == ContentSizeFitter.FitMode.MinSize ? s.Min : s.Preferred);
                    Cache.Clear();
                }
            }
            var aspect = Enabled<AspectRatioFitter>(rt);
            if (aspect != null) Aspect(rt, aspect, axis);
            var group = Group(rt);
            if (group is HorizontalOrVerticalLayoutGroup line) Place(rt, line, axis, line is VerticalLayoutGroup);
            else if (group is GridLayoutGroup grid && axis == 1) PlaceGrid(rt, grid);
            foreach (var child in Children(rt, false)) Control(child, axis);
        }

        private static List<RectTransform> Children(RectTransform rt, bool forLayout)
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < rt.childCount; i++)
            {
                if (rt.GetChild(i) is not RectTransform child || !child.gameObject.activeInHierarchy) continue;
                if (forLayout)
                {
                    var element = Enabled<LayoutElement>(child);
                    if (element != null && element.ignoreLayout) continue;
                }
                list.Add(child);
            }
            return list;
        }

        // Min, preferred and flexible size of rt on axis: a LayoutElement's set values win over the
        // computed ones (layout group totals, text size).
        private static Sizes Get(RectTransform rt, int axis)
        {
            if (Cache.TryGetValue((rt, axis), out var cached)) return cached;
            var s = new Sizes { Min = 0f, Preferred = 0f, Flexible = -1f };
            var group = Group(rt);
            if (group is HorizontalOrVerticalLayoutGroup line) s = Totals(rt, line, axis, line is VerticalLayoutGroup);
            else if (group is GridLayoutGroup grid) s = GridTotals(rt, grid, axis);
            else
            {
                // Only TMP_Text supplies a size here; any other content (an Image, for example)
                // counts as 0 preferred, where Unity asks every layout element on the object,
                // including an Image's sprite size.
                var text = Enabled<TMP_Text>(rt);
                if (text != null) s.Preferred = axis == 0 ? text.preferredWidth : text.preferredHeight;
            }
            var element = Enabled<LayoutElement>(rt);
            if (element != null)
            {
                float min = axis == 0 ? element.minWidth : element.minHeight;
                float preferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                float flexible = axis == 0 ? element.flexibleWidth : element.flexibleHeight;
                if (min >= 0f) s.Min = min;
                if (preferred >= 0f) s.Preferred = preferred;
                if (flexible >= 0f) s.Flexible = flexible;
            }
            s.Preferred = Mathf.Max(s.Min, s.Preferred);
            if (s.Flexible < 0f) s.Flexible = 0f;
            Cache[(rt, axis)] = s;
            return s;
        }

        private static float Padding(LayoutGroup g, int axis) => axis == 0 ? g.padding.horizontal : g.padding.vertical;

        private static Sizes Child(RectTransform child, HorizontalOrVerticalLayoutGroup g, int axis)
        {
            bool control = axis == 0 ? g.childControlWidth : g.childControlHeight;
            bool expand = axis == 0 ? g.childForceExpandWidth : g.childForceExpandHeight;
            Sizes s = control ? Get(child, axis) : new Sizes { Min = child.sizeDelta[axis], Preferred = child.sizeDelta[axis], Flexible = 0f };
            if (expand) s.Flexible = Mathf.Max(s.Flexible, 1f);
            return s;
        }

        private static Sizes Totals(RectTransform rt, HorizontalOrVerticalLayoutGroup g, int axis, bool vertical)
        {
            float padding = Padding(g, axis);
            var total = new Sizes { Min = padding, Preferred = padding, Flexible = 0f };
            bool across = vertical ^ (axis == 1);
            var children = Children(rt, true);
            foreach (var child in children)
            {
                var s = Child(child, g, axis);
                if (across)
                {
                    total.Min = Mathf.Max(total.Min, s.Min + padding);
                    total.Preferred = Mathf.Max(total.Preferred, s.Preferred + padding);
                    total.Flexible = Mathf.Max(total.Flexible, s.Flexible);
                }
                else
                {
                    total.Min += s.Min + g.spacing;
                    total.Preferred += s.Preferred + g.spacing;
                    total.Flexible += s.Flexible;
                }
            }
            if (!across && children.Count > 0) { total.Min -= g.spacing; total.Preferred -= g.spacing; }
            total.Preferred = Mathf.Max(total.Min, total.Preferred);
            return total;
        }

        private static float Alignment(LayoutGroup g, int axis) =>
            axis == 0 ? (int)g.childAlignment % 3 * 0.5f : (int)g.childAlignment / 3 * 0.5f;

        private static float StartOffset(RectTransform rt, LayoutGroup g, int axis, float required)
        {
            float surplus = rt.rect.size[axis] - (required + Padding(g, axis));
            return (axis == 0 ? g.padding.left : g.padding.top) + surplus * Alignment(g, axis);
        }

        private static void SetChild(RectTransform child, int axis, float pos, float? size)
        {
            child.SetInsetAndSizeFromParentEdge(axis == 0 ? RectTransform.Edge.Left : RectTransform.Edge.Top, pos, size ?? child.sizeDelta[axis]);
        }

        private static void Place(RectTransform rt, HorizontalOrVerticalLayoutGroup g, int axis, bool vertical)
        {
            float size = rt.rect.size[axis];
            bool control = axis == 0 ? g.childControlWidth : g.childControlHeight;
            bool across = vertical ^ (axis == 1);
            var children = Children(rt, true);
            if (across)
            {
                float inner = size - Padding(g, axis);
                foreach (var child in children)
                {
                    var s = Child(child, g, axis);
                    float required = Mathf.Clamp(inner, s.Min, s.Flexible > 0f ? size : s.Preferred);
                    float start = StartOffset(rt, g, axis, required);
                    if (control) SetChild(child, axis, start, required);
                    else SetChild(child, axis, start + (required - child.sizeDelta[axis]) * Alignment(g, axis), null);
                }
                return;
            }
            var totals = Totals(rt, g, axis, vertical);
            float pos = axis == 0 ? g.padding.left : g.padding.top;
            float flexibleMultiplier = 0f;
            float surplus = size - totals.Preferred;
            if (surplus > 0f)
            {
                if (totals.Flexible == 0f) pos = StartOffset(rt, g, axis, totals.Preferred - Padding(g, axis));
                else flexibleMultiplier = surplus / totals.Flexible;
            }
            float lerp = totals.Min != totals.Preferred ? Mathf.Clamp01((size - totals.Min) / (totals.Preferred - totals.Min)) : 0f;
            foreach (var child in children)
            {
                var s = Child(child, g, axis);
                float childSize = Mathf.Lerp(s.Min, s.Preferred, lerp) + s.Flexible * flexibleMultiplier;
                if (control) SetChild(child, axis, pos, childSize);
                else SetChild(child, axis, pos + (childSize - child.sizeDelta[axis]) * Alignment(g, axis), null);
                pos += childSize + g.spacing;
            }
        }

        private static (int x, int y) GridCounts(RectTransform rt, GridLayoutGroup g, int count)
        {
            Vector2 cell = g.cellSize, spacing = g.spacing;
            int n = Mathf.Max(1, g.constraintCount);
            if (g.constraint == GridLayoutGroup.Constraint.FixedColumnCount) return (n, Mathf.Max(1, (count + n - 1) / n));
            if (g.constraint == GridLayoutGroup.Constraint.FixedRowCount) return (Mathf.Max(1, (count + n - 1) / n), n);
            int x = cell.x + spacing.x <= 0f ? int.MaxValue
                : Mathf.Max(1, Mathf.FloorToInt((rt.rect.width - g.padding.horizontal + spacing.x + 0.001f) / (cell.x + spacing.x)));
            return (x, Mathf.Max(1, (count + x - 1) / Mathf.Max(1, Mathf.Min(x, count))));
        }

        private static Sizes GridTotals(RectTransform rt, GridLayoutGroup g, int axis)
        {
            int count = Children(rt, true).Count;
            int cells;
            if (axis == 0)
                cells = g.constraint == GridLayoutGroup.Constraint.Flexible ? Mathf.CeilToInt(Mathf.Sqrt(count)) : GridCounts(rt, g, count).x;
            else cells = GridCounts(rt, g, count).y;
            cells = Mathf.Max(cells, count > 0 ? 1 : 0);
            float size = Padding(g, axis) + (g.cellSize[axis] + g.spacing[axis]) * cells - (cells > 0 ? g.spacing[axis] : 0f);
            return new Sizes { Min = axis == 0 && g.constraint == GridLayoutGroup.Constraint.Flexible ? Padding(g, 0) + g.cellSize.x : size, Preferred = size, Flexible = 0f };
        }

        private static void PlaceGrid(RectTransform rt, GridLayoutGroup g)
        {
            var children = Children(rt, true);
            int count = children.Count;
            if (count == 0) return;
            int countX = GridCounts(rt, g, count).x;
            // Filled row by row from the upper left corner.
            int cellsX = Mathf.Max(1, Mathf.Min(countX, count));
            int cellsY = Mathf.Max(1, (count + cellsX - 1) / cellsX);
            Vector2 cell = g.cellSize, spacing = g.spacing;
            float startX = StartOffset(rt, g, 0, cellsX * cell.x + (cellsX - 1) * spacing.x);
            float startY = StartOffset(rt, g, 1, cellsY * cell.y + (cellsY - 1) * spacing.y);
            for (int i = 0; i < count; i++)
            {
                int x = i % cellsX, y = i / cellsX;
                SetChild(children[i], 0, startX + (cell.x + spacing.x) * x, cell.x);
                SetChild(children[i], 1, startY + (cell.y + spacing.y) * y, cell.y);
            }
        }

        private static void Aspect(RectTransform rt, AspectRatioFitter f, int axis)
        {
            float ratio = f.aspectRatio > 0f ? f.aspectRatio : 1f;
            switch (f.aspectMode)
            {
                case AspectRatioFitter.AspectMode.WidthControlsHeight:
                    if (axis == 1) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, rt.rect.width / ratio);
                    break;
                case AspectRatioFitter.AspectMode.HeightControlsWidth:
                    if (axis == 0) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, rt.rect.height * ratio);
                    break;
                case AspectRatioFitter.AspectMode.FitInParent:
                case AspectRatioFitter.AspectMode.EnvelopeParent:
                    if (axis != 0 || rt.parent is not RectTransform parent) break;
                    Vector2 p = parent.rect.size;
                    bool heightLimits = (p.y * ratio < p.x) == (f.aspectMode == AspectRatioFitter.AspectMode.FitInParent);
                    Vector2 size = heightLimits ? new Vector2(p.y * ratio, p.y) : new Vector2(p.x, p.x / ratio);
                    rt.anchorMin = Vector2.zero;
                    rt.anchorMax = Vector2.one;
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = size - p;
                    break;
            }
            Cache.Clear();
        }
    }
}
