// Stand-in for the game's Rules screen (civilizations, their skins and tech trees; the game itself is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class Rules : MonoBehaviour
    {
        private static readonly Civilization[] Playable = { Civilization.Farmers, Civilization.Fishers, Civilization.Miners, Civilization.Traders };

        public DiceKingdoms.Interface.Dropdown civilizationDropdown;
        public Technologies technologies;
        public PlayerSkins preview;
        public TMP_Text techTreeText;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            civilizationDropdown.onChange = new Il2CppSystem.Action<Il2CppSystem.Object>(Select);
        }

        // The lists are rebuilt each time the screen opens.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            var tmp = civilizationDropdown.dropdown;
            var names = new List<string>();
            var values = new Il2CppReferenceArray<Il2CppSystem.Object>(Playable.Length);
            for (int i = 0; i < Playable.Length; i++)
            {
                names.Add(Playable[i].ToString());
                values[i] = Il2CppSystem.Enum.ToObject(Il2CppType.Of<Civilization>(), (int)Playable[i]);
            }
            tmp.ClearOptions();
            tmp.AddOptions(names);
            civilizationDropdown.values = values;
            tmp.SetValueWithoutNotify(0);
            tmp.RefreshShownValue();
            Select(values[0]);
        }

        private void Select(Il2CppSystem.Object value)
        {
            if (value == null) return;
            var civilization = value.Unbox<Civilization>();
            preview.Civilization = civilization;
            var tree = technologies.TechTree(civilization);
            techTreeText.text = tree.title + ": " + string.Join(", ", tree.technologies);
        }
    }
}
