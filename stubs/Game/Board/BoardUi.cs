// Stand-in helper: builds the plain UI objects of the game's scoreboard and rules screens (the game itself is not available here).
using TMPro;
using UnityEngine;

namespace DiceKingdoms
{
    internal static class BoardUi
    {
        public static GameObject Node(string name, Transform parent, float width = 0f, float height = 0f)
        {
            var rect = DiceKingdoms.Interface.GameControls.Rect(name, parent);
            if (width > 0f || height > 0f) rect.sizeDelta = new Vector2(width, height);
            return rect.gameObject;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, string text, float width = 160f, float height = 40f)
        {
            var label = Node(name, parent, width, height).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 24f;
            return label;
        }

        public static GameObject CloseButton(GameObject screen) =>
            DiceKingdoms.Interface.GameControls.LabelButton(screen.transform, "Close Button", "Close", () => screen.SetActive(false));
    }
}
