// Stand-in for UnityEngine's Canvas, CanvasGroup, Camera and RectTransformUtility: screen-space rect math, no drawing.
using System;
using System.Linq;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();
        public static event WillRenderCanvases willRenderCanvases;

        private float _scaleFactor = 1f;

        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingLayerID { get; set; }
        public Camera worldCamera { get; set; }
        public float planeDistance { get; set; } = 100f;
        public bool isRootCanvas => rootCanvas == this;
        public float scaleFactor
        {
            get => isRootCanvas ? _scaleFactor : rootCanvas._scaleFactor;
            set { _scaleFactor = value; Drive(); }
        }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parentValue; t is not null; t = t.parentValue)
                {
                    var c = t.gameObject.GetComponent<Canvas>();
                    if (c is not null && c.enabled) root = c;
                }
                return root;
            }
        }

        internal void Drive()
        {
            if (destroyed || !isRootCanvas || renderMode == RenderMode.WorldSpace || transform is not RectTransform rt) return;
            var s = _scaleFactor > 0 ? _scaleFactor : 1f;
            rt.anchorMinValue = Vector2.zero;
            rt.anchorMaxValue = Vector2.zero;
            rt.pivotValue = new Vector2(0.5f, 0.5f);
            rt.sizeDeltaValue = new Vector2(Screen.width / s, Screen.height / s);
            rt.localScaleValue = new Vector3(s, s, s);
            rt.anchoredPositionValue = new Vector2(Screen.width / 2f, Screen.height / 2f);
        }

        private void OnEnable() => Drive();
        private void OnTransformParentChanged() => Drive();

        internal static void DriveRoots()
        {
            foreach (var c in Live.OfType<Canvas>().ToList()) c.Drive();
        }

        public static void ForceUpdateCanvases() => RaiseWillRender();

        internal static void RaiseWillRender()
        {
            var handlers = willRenderCanvases;
            if (handlers == null) return;
            foreach (WillRenderCanvases h in handlers.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void ResetStatics() => willRenderCanvases = EngineLoop.KeepEngineHandlers(willRenderCanvases);
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed class Camera : Behaviour
    {
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>
        /// Returns the point unchanged; Unity projects it through the camera's view and projection.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position) => position;
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Always reports success; Unity returns false when the screen ray does not hit the
        /// rectangle's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(cam is null ? screenPoint : (Vector2)cam.ScreenToWorldPoint(screenPoint));
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);

        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            var max = new Vector3(float.MinValue, float.MinValue, float.MinValue);
            var corners = new Vector3[4];
            foreach (var r in rects)
            {
                r.GetWorldCorners(corners);
                foreach (var w in corners)
                {
                    var p = root.InverseTransformPoint(w);
                    min = new Vector3(Math.Min(min.x, p.x), Math.Min(min.y, p.y), Math.Min(min.z, p.z));
                    max = new Vector3(Math.Max(max.x, p.x), Math.Max(max.y, p.y), Math.Max(max.z, p.z));
                }
            }
            return new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }
}
