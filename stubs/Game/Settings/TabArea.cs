// Stand-in for the game's settings screen types: the tab strip (TabArea) that shows one page at a time.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class TabArea : MonoBehaviour
    {
        public class TabDefinition
        {
            public TabAreaTabTitle title;
            public RectTransform content;
        }

        public Il2CppReferenceArray<TabDefinition> tabs;
        public Il2CppSystem.Collections.Generic.Dictionary<GameObject, int> titleIndex;
        public int selected;

        private void Awake()
        {
            if (tabs == null) return;
            titleIndex ??= new Il2CppSystem.Collections.Generic.Dictionary<GameObject, int>();
            for (var i = 0; i < tabs.Length; i++)
                if (tabs[i] != null && tabs[i].title != null) titleIndex[tabs[i].title.gameObject] = i;
        }

        private void OnEnable()
        {
            if (tabs != null && tabs.Length > 0) SelectTab(Mathf.Clamp(selected, 0, tabs.Length - 1));
        }

        public void SelectTab(int index)
        {
            if (tabs == null || index < 0 || index >= tabs.Length) return;
            selected = index;
            for (var i = 0; i < tabs.Length; i++)
            {
                var tab = tabs[i];
                if (tab == null) continue;
                if (tab.title != null) tab.title.Selected = i == index;
                if (tab.content != null) tab.content.gameObject.SetActive(i == index);
            }
        }

        internal void OnTitleClicked(TabAreaTabTitle title)
        {
            if (title == null) return;
            if (titleIndex != null && titleIndex.TryGetValue(title.gameObject, out var index))
            {
                SelectTab(index);
                return;
            }
            for (var i = 0; tabs != null && i < tabs.Length; i++)
                if (tabs[i] != null && tabs[i].title == title) SelectTab(i);
        }
    }
}
