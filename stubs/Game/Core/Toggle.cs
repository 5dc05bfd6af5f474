// Stand-in for the game's Toggle (an on/off switch clicked by the player) (the game is not available here).
using UnityEngine;
using UnityEngine.EventSystems;

namespace DiceKingdoms.Interface
{
    public class Toggle : MonoBehaviour, IPointerClickHandler
    {
        public GameObject checkmark;
        public Il2CppSystem.Action<bool> onChange;
        private bool _value;
        private bool _interactable = true;

        public bool Value
        {
            get => _value;
            set
            {
                var changed = _value != value;
                _value = value;
                ShowValue();
                if (changed) onChange?.Invoke(value);
            }
        }

        public bool Interactable
        {
            get => _interactable;
            set => _interactable = value;
        }

        private void OnEnable() => ShowValue();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (_interactable) Value = !_value;
        }

        private void ShowValue()
        {
            if (checkmark != null && checkmark.activeSelf != _value) checkmark.SetActive(_value);
        }
    }
}
