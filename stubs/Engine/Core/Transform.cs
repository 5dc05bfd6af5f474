// Stand-in for UnityEngine.Transform and RectTransform: the parent/child tree, paths, local/world position, plain rect math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new();
        internal Vector3 localPositionValue;
        internal Vector3 localScaleValue = Vector3.one;

        protected Transform() { }

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue is not null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public virtual Vector3 localPosition { get => localPositionValue; set => localPositionValue = value; }
        public Vector3 localScale { get => localScaleValue; set => localScaleValue = value; }
        public Vector3 lossyScale => parentValue is null ? localScaleValue : Vector3.Scale(parentValue.lossyScale, localScaleValue);
        public Vector3 position
        {
            get => parentValue is null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue is null ? value : parentValue.InverseTransformPoint(value);
        }

        /// <summary>
        /// Only the position and lossy scale are applied, with no rotation, whereas Unity's
        /// TransformPoint also rotates the point. A rotated parent therefore gives other world
        /// points here, and the same holds for position and GetWorldCorners.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale;
            var d = p - position;
            return new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
        }

        public bool IsChildOf(Transform other)
        {
            for (var t = this; t is not null; t = t.parentValue) if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            if (path == null) return null;
            var current = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                current = current.children.FirstOrDefault(c => c.gameObject.name == part);
                if (current is null) return null;
            }
            return current;
        }

        public int GetSiblingIndex() => parentValue is null ? SceneManager.RootIndex(gameObject) : parentValue.children.IndexOf(this);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetSiblingIndex(int index)
        {
            var list = parentValue is null ? null : parentValue.children;
            if (list is null) { SceneManager.SetRootIndex(gameObject, index); return; }
            list.Remove(this);
            list.Insert(Math.Clamp(index, 0, list.Count), this);
            parentValue.ChildrenChanged();
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (destroyed || ReferenceEquals(newParent, parentValue)) return;
            if (newParent is not null && (newParent.destroyed || newParent.IsChildOf(this))) return;
            var nodes = SelfAndDescendants().Select(t => (t, t.gameObject.activeInHierarchy)).ToList();
            var worldPos = position;
            var worldScale = lossyScale;
            var old = parentValue;
            AttachRaw(newParent);
            if (worldPositionStays)
            {
                var ps = newParent is null ? Vector3.one : newParent.lossyScale;
                localScaleValue = new Vector3(ps.x != 0 ? worldScale.x / ps.x : 0, ps.y != 0 ? worldScale.y / ps.y : 0, ps.z != 0 ? worldScale.z / ps.z : 0);
                position = worldPos;
            }
            old?.ChildrenChanged();
            newParent?.ChildrenChanged();
            foreach (var (t, _) in nodes)
                foreach (var c in t.gameObject.components.ToArray())
                    if (c.awoken) Messages.Send(c, "OnTransformParentChanged");
            foreach (var (t, was) in nodes) Messages.ActiveChanged(t.gameObject, was);
        }

        internal void AttachRaw(Transform newParent)
        {
            if (parentValue is not null) parentValue.children.Remove(this);
            else SceneManager.RemoveRoot(gameObject);
            parentValue = newParent;
            if (newParent is not null)
            {
                newParent.children.Add(this);
                if (newParent.gameObject.sceneValue != gameObject.sceneValue)
                    foreach (var t in SelfAndDescendants()) t.gameObject.sceneValue = newParent.gameObject.sceneValue;
            }
            else SceneManager.AddRoot(gameObject);
        }

        internal void RemoveChild(Transform child) => children.Remove(child);

        internal void ChildrenChanged()
        {
            if (destroyed) return;
            foreach (var c in gameObject.components.ToArray())
                if (c.awoken) Messages.Send(c, "OnTransformChildrenChanged");
        }

        internal IEnumerable<Transform> SelfAndDescendants(bool includeInactive = true)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var child in children.ToList())
                foreach (var t in child.SelfAndDescendants(includeInactive))
                    yield return t;
        }

        internal static void UpgradeToRect(GameObject go)
        {
            var old = go.transform;
            var rect = (RectTransform)Create(typeof(RectTransform), go);
            rect.parentValue = old.parentValue;
            rect.children.AddRange(old.children);
            foreach (var c in old.children) c.parentValue = rect;
            rect.localScaleValue = old.localScaleValue;
            rect.localPositionValue = old.localPositionValue;
            if (old.parentValue is not null) old.parentValue.children[old.parentValue.children.IndexOf(old)] = rect;
            go.ReplaceTransform(rect);
            old.MarkDestroyed();
            rect.awoken = true;
        }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }

        internal Vector2 anchorMinValue = new(0.5f, 0.5f);
        internal Vector2 anchorMaxValue = new(0.5f, 0.5f);
        internal Vector2 pivotValue = new(0.5f, 0.5f);
        internal Vector2 sizeDeltaValue = new(100, 100);
        internal Vector2 anchoredPositionValue;
        internal Vector2? lastSize;

        private RectTransform() { }

        public Vector2 anchorMin { get => anchorMinValue; set => anchorMinValue = value; }
        public Vector2 anchorMax { get => anchorMaxValue; set => anchorMaxValue = value; }
        public Vector2 pivot { get => pivotValue; set => pivotValue = value; }
        public Vector2 sizeDelta { get => sizeDeltaValue; set => sizeDeltaValue = value; }
        public Vector2 anchoredPosition { get => anchoredPositionValue; set => anchoredPositionValue = value; }

        public Vector2 offsetMin
        {
            get => anchoredPositionValue - Vector2.Scale(sizeDeltaValue, pivotValue);
            set
            {
                var d = value - offsetMin;
                sizeDeltaValue -= d;
                anchoredPositionValue += Vector2.Scale(d, Vector2.one - pivotValue);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPositionValue + Vector2.Scale(sizeDeltaValue, Vector2.one - pivotValue);
            set
            {
                var d = value - offsetMax;
                sizeDeltaValue += d;
                anchoredPositionValue += Vector2.Scale(d, pivotValue);
            }
        }

        private Rect ParentRect => parentValue is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        public Rect rect
        {
            get
            {
                var size = Vector2.Scale(ParentRect.size, anchorMaxValue - anchorMinValue) + sizeDeltaValue;
                return new Rect(-Vector2.Scale(pivotValue, size), size);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                var p = ParentRect;
                var anchorRef = p.position + Vector2.Scale(p.size, anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue));
                var v = anchorRef + anchoredPositionValue;
                return new Vector3(v.x, v.y, localPositionValue.z);
            }
            set
            {
                var p = ParentRect;
                var anchorRef = p.position + Vector2.Scale(p.size, anchorMinValue + Vector2.Scale(anchorMaxValue - anchorMinValue, pivotValue));
                anchoredPositionValue = (Vector2)value - anchorRef;
                localPositionValue.z = value.z;
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var i = (int)axis;
            var d = sizeDeltaValue;
            d[i] = size - ParentRect.size[i] * (anchorMaxValue[i] - anchorMinValue[i]);
            sizeDeltaValue = d;
        }

        public void SetInsetAndSizeFromParentEdge(Edge edge, float inset, float size)
        {
            var i = edge == Edge.Top || edge == Edge.Bottom ? 1 : 0;
            var end = edge == Edge.Top || edge == Edge.Right;
            float anchor = end ? 1 : 0;
            var min = anchorMinValue; min[i] = anchor; anchorMinValue = min;
            var max = anchorMaxValue; max[i] = anchor; anchorMaxValue = max;
            var s = sizeDeltaValue; s[i] = size; sizeDeltaValue = s;
            var a = anchoredPositionValue;
            a[i] = end ? -inset - size * (1 - pivotValue[i]) : inset + size * pivotValue[i];
            anchoredPositionValue = a;
        }

        public void GetLocalCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = new Vector3(r.xMin, r.yMin, 0);
            corners[1] = new Vector3(r.xMin, r.yMax, 0);
            corners[2] = new Vector3(r.xMax, r.yMax, 0);
            corners[3] = new Vector3(r.xMax, r.yMin, 0);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            GetLocalCorners(corners);
            for (var i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
        }

        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var values = new Vector3[4];
            GetWorldCorners(values);
            for (var i = 0; i < 4; i++) corners[i] = values[i];
        }
    }
}
