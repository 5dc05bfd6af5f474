// Stand-in for the game's Label and ButtonLabel components (text shown through a TMP text) (the game is not available here).
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class Label : MonoBehaviour
    {
        public TMP_Text visual;
        // Private and not serialized, so (as in Unity) Instantiate does not copy it to a clone.
        [System.NonSerialized] private StructuredText _text;

        public StructuredText Text
        {
            get => _text ?? StructuredText.EMPTY;
            set
            {
                _text = value;
                Apply();
            }
        }

        private void Awake()
        {
            if (visual == null) visual = GetComponent<TMP_Text>();
        }

        // The game writes its text again whenever the label is shown.
        private void OnEnable() => Apply();

        private void Apply()
        {
            if (_text != null && visual != null) visual.text = _text.ToString();
        }
    }

    public class ButtonLabel : MonoBehaviour
    {
        public Label label;
    }
}
