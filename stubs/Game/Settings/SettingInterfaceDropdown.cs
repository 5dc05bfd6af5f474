// Stand-in for the game's settings screen types: the dropdown of a choice setting row.
using DiceKingdoms.Interface;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class SettingInterfaceDropdown : MonoBehaviour
    {
        public Dropdown dropdown;

        internal void Bind(SettingDefinition setting)
        {
            var list = dropdown != null ? dropdown.GetComponent<TMP_Dropdown>() : null;
            if (list == null) return;
            list.options.Clear();
            foreach (var option in setting.options)
                list.options.Add(new TMP_Dropdown.OptionData(option));
            list.SetValueWithoutNotify(Mathf.Clamp(SettingValues.Get<int>(setting), 0, setting.options.Length - 1));
            list.RefreshShownValue();
            list.onValueChanged.AddListener(index => SettingValues.Set(setting, index));
        }
    }
}
