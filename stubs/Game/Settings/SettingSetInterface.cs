// Stand-in for the game's settings screen types: one settings page, which generates its rows into its holder.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms.Meta
{
    public class SettingSetInterface : MonoBehaviour
    {
        public RectTransform holder;
        public SettingEntryInterface settingEntryInterfacePrefab;
        public Label headerPrefab;
        public SettingInterfaceBool boolPrefab;
        public SettingInterfaceFloat floatPrefab;
        public SettingInterfaceDropdown dropdownPrefab;
        public SettingInterfaceInputPath inputPathPrefab;
        internal List<SettingDefinition> settings = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateElements()
        {
            if (holder == null) return;
            for (var i = holder.childCount - 1; i >= 0; i--)
                DestroyImmediate(holder.GetChild(i).gameObject);
            foreach (var setting in settings)
                Generate(setting);
            LayoutRebuilder.MarkLayoutForRebuild(holder);
        }

        private void Generate(SettingDefinition setting)
        {
            if (setting.kind == SettingKind.Header)
            {
                if (headerPrefab == null) return;
                var header = Clone(headerPrefab, holder);
                header.name = "Header " + setting.label;
                header.Text = new StructuredText(setting.label);
                return;
            }

            if (settingEntryInterfacePrefab == null) return;
            var entry = Clone(settingEntryInterfacePrefab, holder);
            entry.name = setting.label;
            if (entry.label != null) entry.label.Text = new StructuredText(setting.label);
            switch (setting.kind)
            {
                case SettingKind.Bool:
                    if (boolPrefab != null) Clone(boolPrefab, entry.contentHolder).Bind(setting);
                    break;
                case SettingKind.Float:
                    if (floatPrefab != null) Clone(floatPrefab, entry.contentHolder).Bind(setting);
                    break;
                case SettingKind.Dropdown:
                    if (dropdownPrefab != null) Clone(dropdownPrefab, entry.contentHolder).Bind(setting);
                    break;
                case SettingKind.InputPath:
                    if (inputPathPrefab != null) Clone(inputPathPrefab, entry.contentHolder).Bind(setting);
                    break;
            }
        }

        private static T Clone<T>(T prefab, Transform parent) where T : Component
        {
            var go = Instantiate(prefab.gameObject, parent, false);
            go.name = prefab.name;
            go.SetActive(true);
            return go.GetComponent<T>();
        }
    }
}
