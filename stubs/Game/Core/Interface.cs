// Stand-in for the game's match interface controller (the HUD of a match) (the game is not available here).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class Interface : MonoBehaviour
    {
        public BaseButton scoreboardButton;
        public BaseButton rulesButton;
        public BaseButton settingsButton;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (scoreboardButton != null) scoreboardButton.onClick = new Il2CppSystem.Action(OpenScoreboard);
            if (rulesButton != null) rulesButton.onClick = new Il2CppSystem.Action(OpenRules);
            if (settingsButton != null) settingsButton.onClick = new Il2CppSystem.Action(OpenSettings);
        }

        private static void OpenScoreboard() => ScoreboardStandIn.Open();

        private static void OpenRules() => RulesStandIn.Open();

        private static void OpenSettings() => SettingsStandIn.Open();
    }
}
