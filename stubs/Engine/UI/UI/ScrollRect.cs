// Stand-in for UnityEngine.UI.ScrollRect (content moved inside the viewport by normalized position, wheel and drag; scrollbars follow); Unity is not available here.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        private Scrollbar _vBar;
        private ScrollRectEvent _onValueChanged = new ScrollRectEvent();
        private Vector2 _prevPosition, _prevContentSize, _prevViewSize;
        private Vector2 _dragStartPointer, _dragStartContent;
        private bool _dragging;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        /// <summary>
        /// Elastic acts like Clamped in this stub: wheel and drag moves are clamped at once and
        /// nothing overshoots or springs back, unlike Unity, where Elastic content may be pulled
        /// past its edge and eases back.
        /// </summary>
        public MovementType movementType { get; set; } = MovementType.Elastic;
        /// <summary>
        /// Stored only: the content stops as soon as a drag ends, where Unity keeps it moving with
        /// decaying velocity when inertia is on.
        /// </summary>
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        /// <summary>
        /// Stored only, like verticalScrollbarSpacing: the scrollbar is never hidden and the
        /// viewport never expanded, unlike Unity's AutoHide modes.
        /// </summary>
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public float verticalScrollbarSpacing { get; set; }
        public ScrollRectEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }

        public Scrollbar verticalScrollbar
        {
            get => _vBar;
            set { Unhook(); _vBar = value; Hook(); UpdateScrollbars(); }
        }

        protected RectTransform viewRect => viewport != null ? viewport : transform as RectTransform;

        private void Hook()
        {
            if (_vBar != null) _vBar.onValueChanged.AddListener(SetVerticalNormalizedPosition);
        }

        private void Unhook()
        {
            if (_vBar != null) _vBar.onValueChanged.RemoveListener(SetVerticalNormalizedPosition);
        }

        protected override void OnEnable() { Unhook(); Hook(); }
        protected override void OnDisable() => Unhook();

        // Content and view bounds in the view's local space.
        private bool Bounds(out Vector2 contentMin, out Vector2 contentMax, out Vector2 viewMin, out Vector2 viewMax)
        {
            contentMin = contentMax = viewMin = viewMax = Vector2.zero;
            var view = viewRect;
            if (content == null || view == null) return false;
            Rect r = content.rect;
            Vector3 a = view.InverseTransformPoint(content.TransformPoint(new Vector3(r.xMin, r.yMin, 0f)));
            Vector3 b = view.InverseTransformPoint(content.TransformPoint(new Vector3(r.xMax, r.yMax, 0f)));
            contentMin = new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
            contentMax = new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
            viewMin = view.rect.min;
            viewMax = view.rect.max;
            return true;
        }

        private float GetNormalized(int axis)
        {
            if (!Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return 0f;
            float contentSize = axis == 0 ? cMax.x - cMin.x : cMax.y - cMin.y;
            float viewSize = axis == 0 ? vMax.x - vMin.x : vMax.y - vMin.y;
            float viewLow = axis == 0 ? vMin.x : vMin.y, contentLow = axis == 0 ? cMin.x : cMin.y;
            if (contentSize <= viewSize + 0.01f) return viewLow > contentLow + 0.01f ? 1f : 0f;
            return (viewLow - contentLow) / (contentSize - viewSize);
        }

        private void SetNormalized(float value, int axis)
        {
            if (!Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return;
            float hidden = axis == 0 ? (cMax.x - cMin.x) - (vMax.x - vMin.x) : (cMax.y - cMin.y) - (vMax.y - vMin.y);
            if (hidden <= 0f) return;
            float contentLow = (axis == 0 ? vMin.x : vMin.y) - value * hidden;
            float offset = contentLow - (axis == 0 ? cMin.x : cMin.y);
            if (Mathf.Abs(offset) <= 0.01f) return;
            Vector2 p = content.anchoredPosition;
            if (axis == 0) p.x += offset; else p.y += offset;
            content.anchoredPosition = p;
            Changed();
        }

        public float horizontalNormalizedPosition { get => GetNormalized(0); set => SetNormalized(value, 0); }
        public float verticalNormalizedPosition { get => GetNormalized(1); set => SetNormalized(value, 1); }

        public Vector2 normalizedPosition
        {
            get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { SetNormalized(value.x, 0); SetNormalized(value.y, 1); }
        }

        private void SetVerticalNormalizedPosition(float value) => SetNormalized(value, 1);

        // Keeps a Clamped content inside the view (content smaller than the view sticks to its top/left).
        private Vector2 ClampOffset()
        {
            if (movementType == MovementType.Unrestricted || !Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return Vector2.zero;
            Vector2 offset = Vector2.zero;
            if (horizontal)
            {
                if (cMax.x - cMin.x <= vMax.x - vMin.x) offset.x = vMin.x - cMin.x;
                else if (cMin.x > vMin.x) offset.x = vMin.x - cMin.x;
                else if (cMax.x < vMax.x) offset.x = vMax.x - cMax.x;
            }
            if (vertical)
            {
                if (cMax.y - cMin.y <= vMax.y - vMin.y) offset.y = vMax.y - cMax.y;
                else if (cMin.y > vMin.y) offset.y = vMin.y - cMin.y;
                else if (cMax.y < vMax.y) offset.y = vMax.y - cMax.y;
            }
            return offset;
        }

        private void MoveContent(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position != content.anchoredPosition) content.anchoredPosition = position;
            if (movementType != MovementType.Unrestricted)
            {
                Vector2 offset = ClampOffset();
                if (offset != Vector2.zero) content.anchoredPosition += offset;
            }
            Changed();
        }

        private void UpdateScrollbars()
        {
            if (!Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return;
            if (_vBar != null)
            {
                float cs = cMax.y - cMin.y;
                _vBar.size = cs > 0f ? Mathf.Clamp01((vMax.y - vMin.y) / cs) : 1f;
                _vBar.SetValueWithoutNotify(verticalNormalizedPosition);
            }
        }

        // Raises onValueChanged once when the content position or either size changed since the last report.
        private void Changed()
        {
            if (content == null || !Bounds(out var cMin, out var cMax, out var vMin, out var vMax)) return;
            Vector2 position = content.anchoredPosition, contentSize = cMax - cMin, viewSize = vMax - vMin;
            if (position == _prevPosition && contentSize == _prevContentSize && viewSize == _prevViewSize) return;
            _prevPosition = position;
            _prevContentSize = contentSize;
            _prevViewSize = viewSize;
            UpdateScrollbars();
            _onValueChanged.Invoke(normalizedPosition);
        }

        protected virtual void LateUpdate()
        {
            if (content == null) return;
            if (!_dragging && movementType != MovementType.Unrestricted)
            {
                Vector2 offset = ClampOffset();
                if (offset != Vector2.zero) content.anchoredPosition += offset;
            }
            Changed();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1f;
            if (vertical && !horizontal)
            {
                if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x;
                delta.x = 0f;
            }
            if (horizontal && !vertical)
            {
                if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y;
                delta.y = 0f;
            }
            MoveContent(content.anchoredPosition + delta * scrollSensitivity);
        }


        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            _dragging = true;
            _dragStartPointer = eventData.position;
            _dragStartContent = content.anchoredPosition;
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!_dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive() || content == null) return;
            // The raw screen-space pointer delta is added to anchoredPosition, so on a scaled
            // canvas the content moves more or less than the pointer, where Unity converts the
            // pointer into the view's local space first.
            MoveContent(_dragStartContent + (eventData.position - _dragStartPointer));
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _dragging = false;
        }
    }
}
