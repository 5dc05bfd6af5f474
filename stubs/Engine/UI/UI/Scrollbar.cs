// Stand-in for UnityEngine.UI.Scrollbar (value, size with onValueChanged; drag moves the handle); Unity is not available here.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Scrollbar : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }

        private float _value, _size = 0.2f;
        private RectTransform _handleRect;
        private ScrollEvent _onValueChanged = new ScrollEvent();

        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public Direction direction { get; set; }
        public ScrollEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }
        public float size { get => _size; set { _size = Mathf.Clamp01(value); UpdateVisuals(); } }

        public float value { get => _value; set => Set(value); }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback = true)
        {
            float before = value;
            _value = Mathf.Clamp01(input);
            if (before == value) return;
            UpdateVisuals();
            if (sendCallback) _onValueChanged.Invoke(value);
        }

        private bool Vertical => direction == Direction.BottomToTop || direction == Direction.TopToBottom;
        private bool Reversed => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        private void UpdateVisuals()
        {
            if (_handleRect == null) return;
            float movement = value * (1f - _size);
            float lo = Reversed ? 1f - movement - _size : movement;
            Vector2 min = Vector2.zero, max = Vector2.one;
            if (Vertical) { min.y = lo; max.y = lo + _size; } else { min.x = lo; max.x = lo + _size; }
            _handleRect.anchorMin = min;
            _handleRect.anchorMax = max;
        }

        private bool MayDrag(PointerEventData eventData) =>
            IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        // A drag moves the handle by the pointer's travel over the free part of the track.
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData) || _handleRect == null) return;
            var area = _handleRect.parent as RectTransform;
            if (area == null) return;
            float travel = (Vertical ? area.rect.height : area.rect.width) * (1f - _size);
            if (travel <= 0f) return;
            // Only the pointer's movement since the last drag event moves the handle here. Unity
            // instead places the handle from the pointer's position in the track and the offset
            // where the handle was grabbed.
            float d = (Vertical ? eventData.delta.y : eventData.delta.x) / travel;
            value = _value + (Reversed ? -d : d);
        }
    }
}
