// Stand-in for the game's settings screen types: one row of a settings page (its label and the holder of its control).
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class SettingEntryInterface : MonoBehaviour
    {
        public Label label;
        public RectTransform contentHolder;
    }
}
