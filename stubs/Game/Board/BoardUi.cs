// Stand-in helper: builds the plain UI objects of the game's scoreboard and rules screens (the game itself is not available here).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms
{
    internal static class BoardUi
    {
        public static GameObject Node(string name, Transform parent, float width = 0f, float height = 0f)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            if (width > 0f || height > 0f) ((RectTransform)go.transform).sizeDelta = new Vector2(width, height);
            return go;
        }

        public static TextMeshProUGUI Text(string name, Transform parent, string text, float width = 160f, float height = 40f)
        {
            var label = Node(name, parent, width, height).AddComponent<TextMeshProUGUI>();
            label.text = text;
            label.fontSize = 24f;
            return label;
        }

        public static T Layout<T>(GameObject go, float spacing) where T : HorizontalOrVerticalLayoutGroup
        {
            var group = go.AddComponent<T>();
            group.spacing = spacing;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            return group;
        }

        public static GameObject CloseButton(GameObject screen) =>
            DiceKingdoms.Interface.GameControls.LabelButton(screen.transform, "Close Button", "Close", () => screen.SetActive(false));
    }
}
