// Stand-in for the game's ScoreboardRow (one player's row on the scoreboard; the game itself is not available here).
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class ScoreboardRow : MonoBehaviour
    {
        public Island island;
        public TMP_Text playerName;
        public ScoreboardStat firstStat;
        // Score, Dice, Buildings, Trail (the last round's gain).
        public Il2CppReferenceArray<ScoreboardStat> stats;

        public Island Island
        {
            get => island;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                island = value;
                Show();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start() => Show();

        private void Show()
        {
            if (island == null) return;
            if (playerName != null) playerName.text = island.playerName;
            if (stats == null) return;
            var values = new[] { island.score.ToString(), island.dice.ToString(), island.buildings.ToString(), "+" + island.lastGain };
            for (int i = 0; i < stats.Length && i < values.Length; i++)
                if (stats[i] != null) stats[i].Show(values[i]);
        }
    }
}
