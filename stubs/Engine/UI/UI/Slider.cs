// Stand-in for UnityEngine.UI.Slider (clamped value with onValueChanged; drag moves it, fill/handle anchors follow); Unity is not available here.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        private float _min, _max = 1f, _value;
        private bool _whole;
        private RectTransform _fillRect, _handleRect;
        private SliderEvent _onValueChanged = new SliderEvent();

        public RectTransform fillRect { get => _fillRect; set { _fillRect = value; UpdateVisuals(); } }
        public RectTransform handleRect { get => _handleRect; set { _handleRect = value; UpdateVisuals(); } }
        public Direction direction { get; set; }
        public SliderEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }

        public float minValue { get => _min; set { if (_min == value) return; _min = value; Set(_value); UpdateVisuals(); } }
        public float maxValue { get => _max; set { if (_max == value) return; _max = value; Set(_value); UpdateVisuals(); } }
        public bool wholeNumbers { get => _whole; set { if (_whole == value) return; _whole = value; Set(_value); UpdateVisuals(); } }

        public virtual float value { get => _whole ? Mathf.Round(_value) : _value; set => Set(value); }

        public float normalizedValue
        {
            get => Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, value);
            set => this.value = Mathf.Lerp(_min, _max, value);
        }

        public virtual void SetValueWithoutNotify(float input) => Set(input, false);

        private float ClampValue(float input)
        {
            float v = Mathf.Clamp(input, _min, _max);
            return _whole ? Mathf.Round(v) : v;
        }

        protected virtual void Set(float input, bool sendCallback = true)
        {
            float v = ClampValue(input);
            if (_value == v) return;
            _value = v;
            UpdateVisuals();
            if (sendCallback) _onValueChanged.Invoke(v);
        }

        private bool Vertical => direction == Direction.BottomToTop || direction == Direction.TopToBottom;
        private bool Reversed => direction == Direction.RightToLeft || direction == Direction.TopToBottom;

        private void UpdateVisuals()
        {
            float n = normalizedValue;
            if (_fillRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                if (Vertical) { if (Reversed) min.y = 1f - n; else max.y = n; }
                else { if (Reversed) min.x = 1f - n; else max.x = n; }
                _fillRect.anchorMin = min;
                _fillRect.anchorMax = max;
            }
            if (_handleRect != null)
            {
                Vector2 min = Vector2.zero, max = Vector2.one;
                float p = Reversed ? 1f - n : n;
                if (Vertical) { min.y = p; max.y = p; } else { min.x = p; max.x = p; }
                _handleRect.anchorMin = min;
                _handleRect.anchorMax = max;
            }
        }

        private bool MayDrag(PointerEventData eventData) =>
            IsActive() && IsInteractable() && eventData.button == PointerEventData.InputButton.Left;

        // A drag moves the value by the pointer's travel over the handle's (or fill's) area.
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!MayDrag(eventData)) return;
            var area = (_handleRect != null ? _handleRect.parent : _fillRect != null ? _fillRect.parent : transform) as RectTransform;
            if (area == null) return;
            float length = Vertical ? area.rect.height : area.rect.width;
            if (length <= 0f) return;
            // The value moves by the pointer's movement since the last drag event here. Unity
            // instead sets it from the pointer's position along the area, and on pointer down
            // jumps there unless the handle was hit.
            float travel = (Vertical ? eventData.delta.y : eventData.delta.x) / length;
            normalizedValue = normalizedValue + (Reversed ? -travel : travel);
        }
    }
}
