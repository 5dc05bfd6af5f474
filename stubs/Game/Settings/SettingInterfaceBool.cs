// Stand-in for the game's settings screen types: the on/off control of a bool setting row.
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class SettingInterfaceBool : MonoBehaviour
    {
        public Toggle toggle;

        internal void Bind(SettingDefinition setting)
        {
            if (toggle == null) return;
            toggle.onChange = null;
            toggle.Value = SettingValues.Get<bool>(setting);
            toggle.onChange = new Il2CppSystem.Action<bool>(value => SettingValues.Set(setting, value));
        }
    }
}
