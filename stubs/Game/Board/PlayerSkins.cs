// Stand-in for the game's PlayerSkins (a player's look, chosen by civilization; the game itself is not available here).
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public class PlayerSkins : MonoBehaviour
    {
        private static readonly string[] Skins = { "Plain", "Straw hats", "Sailcloth", "Iron helmets", "Silk robes" };

        public Civilization civilization;
        public string skin;
        public TMP_Text label;

        public Civilization Civilization
        {
            get => civilization;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                // Only the game's own civilizations have skins; any other value fails here.
                skin = Skins[(int)value];
                civilization = value;
                if (label != null) label.text = "Skins: " + skin;
            }
        }
    }
}
