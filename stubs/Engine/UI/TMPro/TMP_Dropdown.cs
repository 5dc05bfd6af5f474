// Stand-in for TextMeshPro's TMP_Dropdown (options, value with onValueChanged, caption; Show clones the template into a clickable list); Unity is not available here.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Dropdown : Selectable, IPointerClickHandler
    {
        [System.Serializable]
        public class OptionData
        {
            public OptionData(string text) { this.text = text; }
            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int> { }

        private List<OptionData> _options = new List<OptionData>();
        private DropdownEvent _onValueChanged = new DropdownEvent();
        private int _value;
        private GameObject _list;

        public RectTransform template { get; set; }
        public TMP_Text captionText { get; set; }
        public TMP_Text itemText { get; set; }
        public Graphic placeholder { get; set; }
        public List<OptionData> options { get => _options; set { _options = value ?? new List<OptionData>(); RefreshShownValue(); } }
        public DropdownEvent onValueChanged { get => _onValueChanged; set => _onValueChanged = value; }

        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);

        private void Set(int input, bool sendCallback)
        {
            if (input == _value || _options.Count == 0) return;
            _value = Mathf.Clamp(input, placeholder != null ? -1 : 0, _options.Count - 1);
            RefreshShownValue();
            if (sendCallback) _onValueChanged.Invoke(_value);
        }

        public void RefreshShownValue()
        {
            OptionData data = _value >= 0 && _value < _options.Count ? _options[_value] : null;
            if (captionText != null) captionText.text = data?.text ?? string.Empty;
            if (placeholder != null) placeholder.enabled = _options.Count == 0 || _value == -1;
        }

        public void AddOptions(List<string> options) { foreach (var o in options) _options.Add(new OptionData(o)); RefreshShownValue(); }

        public void ClearOptions()
        {
            _options.Clear();
            _value = placeholder != null ? -1 : 0;
            RefreshShownValue();
        }

        // Clones the template next to it as "Dropdown List" with one toggle item per option.
        public void Show()
        {
            // No blocker is created here, unlike TextMeshPro's Show, so a click outside the open
            // list does not close it.
            if (!IsActive() || !IsInteractable() || _list != null || template == null) return;
            var itemToggle = template.GetComponentInChildren<Toggle>(true);
            if (itemToggle == null) return;
            _list = Instantiate(template.gameObject, transform, false);
            _list.name = "Dropdown List";
            _list.SetActive(true);
            var prototype = _list.GetComponentInChildren<Toggle>(true);
            var itemParent = prototype.transform.parent;
            for (int i = 0; i < _options.Count; i++)
            {
                var item = Instantiate(prototype.gameObject, itemParent, false);
                item.name = "Item " + i + ": " + (_options[i].text ?? string.Empty);
                item.SetActive(true);
                var label = item.GetComponentInChildren<TMP_Text>(true);
                if (label != null) label.text = _options[i].text ?? string.Empty;
                var toggle = item.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(i == _value);
                int index = i;
                toggle.onValueChanged.AddListener(_ => { value = index; Hide(); });
            }
            DestroyImmediate(prototype.gameObject);
        }

        public void Hide()
        {
            if (_list == null) return;
            // The list is destroyed at once here, without the fade-out delay or the re-selection
            // of the dropdown that TextMeshPro's Hide performs.
            Destroy(_list);
            _list = null;
        }

        public virtual void OnPointerClick(PointerEventData eventData) => Show();
    }
}
