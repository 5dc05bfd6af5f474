// Stand-in for UnityEngine.UI.Toggle and ToggleGroup (isOn with onValueChanged; one toggle on per group); Unity is not available here.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Only a left click toggles here, while Unity also toggles on a submit event.
    /// </summary>
    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool _isOn;
        private ToggleGroup _group;
        private ToggleEvent _onValueChanged = new ToggleEvent();

        public ToggleEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }

        public ToggleGroup group
        {
            get => _group;
            set
            {
                _group = value;
                if (_group != null && _isOn && IsActive()) _group.NotifyToggleOn(this);
            }
        }

        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (_group != null && _group.isActiveAndEnabled && IsActive())
            {
                if (_isOn || (!_group.AnyTogglesOn() && !_group.allowSwitchOff))
                {
                    _isOn = true;
                    _group.NotifyToggleOn(this, sendCallback);
                }
            }
            // No graphic such as a checkmark is shown or faded here. Unity plays that transition
            // before invoking the callback.
            if (sendCallback) _onValueChanged.Invoke(_isOn);
        }

        private void InternalToggle()
        {
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            InternalToggle();
        }
    }

    public class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff { get; set; }

        // The enabled toggles that name this group (Unity registers them on enable).
        private IEnumerable<Toggle> Toggles() => FindObjectsOfType<Toggle>().Where(t => t.group == this && t.IsActive());

        public void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var other in Toggles().ToList())
            {
                if (other == toggle) continue;
                if (sendCallback) other.isOn = false;
                else other.SetIsOnWithoutNotify(false);
            }
        }

        public bool AnyTogglesOn() => Toggles().Any(t => t.isOn);
    }
}
