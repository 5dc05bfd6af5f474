// Stand-in for the game's settings screen types: the settings screen itself (its pages and its Close button).
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms.Meta
{
    public class SettingSetsInterface : MonoBehaviour
    {
        public SettingSetInterface game;
        public SettingSetInterface video;
        public SettingSetInterface audio;
        public SettingSetInterface input;
        public Button closeButton;

        // Each page is generated afresh when the screen opens, so it shows the current values.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable()
        {
            foreach (var set in new[] { game, video, audio, input })
                if (set != null) set.GenerateElements();
        }

        // The screen has nothing to undo when it hides.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDisable()
        {
        }

        public void Close() => gameObject.SetActive(false);
    }
}
