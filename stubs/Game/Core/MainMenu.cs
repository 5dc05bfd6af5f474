// Stand-in for the game's main menu controller (the game is not available here).
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class MainMenu : MonoBehaviour
    {
        public BaseButton rulesButton;
        public BaseButton settingsButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (rulesButton != null) rulesButton.onClick = new Il2CppSystem.Action(OpenRules);
            if (settingsButton != null) settingsButton.onClick = new Il2CppSystem.Action(OpenSettings);
        }

        private static void OpenRules() => RulesStandIn.Open();

        private static void OpenSettings() => SettingsStandIn.Open();
    }
}
