// Stand-in for the game's settings screen types: one clickable tab title of a TabArea.
using UnityEngine;
using UnityEngine.EventSystems;

namespace DiceKingdoms.Interface
{
    public class TabAreaTabTitle : MonoBehaviour, IPointerClickHandler
    {
        public GameObject selectedMark;
        private bool _selected;

        public bool Selected
        {
            get => _selected;
            set
            {
                _selected = value;
                if (selectedMark != null) selectedMark.SetActive(value);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            var area = GetComponentInParent<TabArea>();
            if (area != null) area.OnTitleClicked(this);
        }
    }
}
