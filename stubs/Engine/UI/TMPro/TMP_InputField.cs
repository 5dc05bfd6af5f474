// Stand-in for TextMeshPro's TMP_InputField (text, focus, onEndEdit when focus leaves); Unity is not available here.
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Only the text setter changes the text in this stub; unlike TextMeshPro, focus brings no
    /// caret, no keyboard input and no onValueChanged or onSubmit events.
    /// </summary>
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = string.Empty;
        private SubmitEvent _onEndEdit = new SubmitEvent();

        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get => _onEndEdit; set => _onEndEdit = value; }

        public string text { get => _text; set => _text = value ?? string.Empty; }

        // Focused while selected; typing goes here until focus leaves.
        public void ActivateInputField()
        {
            if (!IsActive() || !IsInteractable() || isFocused) return;
            isFocused = true;
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != gameObject)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!isFocused) return;
            isFocused = false;
            _onEndEdit.Invoke(_text);
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) => ActivateInputField();
    }
}
