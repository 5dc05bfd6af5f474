// Stand-in for the game's settings screen types: the key box of an input binding row.
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class SettingInterfaceInputPath : MonoBehaviour
    {
        public RectTransform key;
        public Label keyLabel;

        internal void Bind(SettingDefinition setting)
        {
            if (keyLabel == null) return;
            // "<Keyboard>/w" shows as "W".
            var path = SettingValues.Get<string>(setting) ?? string.Empty;
            var name = path.Substring(path.LastIndexOf('/') + 1);
            keyLabel.Text = new StructuredText(name.Length == 0 ? "-" : char.ToUpperInvariant(name[0]) + name.Substring(1));
        }
    }
}
