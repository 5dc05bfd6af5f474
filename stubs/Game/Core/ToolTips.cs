// Stand-in for the game's tooltips: HasToolTip (hover source), ToolTips (the holder) and ToolTip (the shown box) (the game is not available here).
using TMPro;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Localization;

namespace DiceKingdoms.Interface
{
    public class HasToolTip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public LocalizedString localizedInitialText;
        public string initialText = string.Empty;
        private bool _showing;

        public void UpdateInitialText(string text)
        {
            initialText = text ?? string.Empty;
            if (_showing) Show();
        }

        public void OnPointerEnter(PointerEventData eventData) => Show();

        public void OnPointerExit(PointerEventData eventData) => Hide();

        private void OnDisable() => Hide();

        private void Show()
        {
            var tips = ToolTips.instance;
            _showing = tips != null && tips.Show(CurrentText(), transform);
        }

        private void Hide()
        {
            if (!_showing) return;
            _showing = false;
            if (ToolTips.instance != null) ToolTips.instance.Hide();
        }

        private string CurrentText()
        {
            if (localizedInitialText != null && !localizedInitialText.IsEmpty) return localizedInitialText.GetLocalizedString();
            return initialText ?? string.Empty;
        }
    }

    public class ToolTips : MonoBehaviour
    {
        public static ToolTips instance;
        public ToolTip toolTip;

        private void Awake() => instance = this;

        private void OnDestroy()
        {
            if (instance == this) instance = null;
        }

        public bool Show(string text, Transform target)
        {
            if (toolTip == null || string.IsNullOrWhiteSpace(text)) return false;
            toolTip.Text = new StructuredText(text);
            toolTip.gameObject.SetActive(true);
            if (target != null) toolTip.SetScreenPosition(new float2(target.position.x, target.position.y));
            return true;
        }

        public void Hide()
        {
            if (toolTip != null) toolTip.gameObject.SetActive(false);
        }
    }

    public class ToolTip : MonoBehaviour
    {
        public TMP_Text label;
        private StructuredText _text = StructuredText.EMPTY;

        public StructuredText Text
        {
            get => _text;
            set
            {
                _text = value ?? StructuredText.EMPTY;
                if (label != null) label.text = _text.ToString();
            }
        }

        public void SetScreenPosition(float2 position)
        {
            transform.position = new Vector3(position.x, position.y, 0f);
        }
    }
}
