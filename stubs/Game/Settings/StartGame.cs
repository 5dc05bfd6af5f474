// Stand-in for the game's settings screen types: the match-start lobby, owner of the lobby settings page.
using UnityEngine;

namespace DiceKingdoms.Meta
{
    public class StartGame : MonoBehaviour
    {
        public SettingSetInterface lobbySettingsInterface;

        private void OnEnable()
        {
            if (lobbySettingsInterface != null) lobbySettingsInterface.GenerateElements();
        }
    }
}
