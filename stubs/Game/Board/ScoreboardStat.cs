// Stand-in for the game's ScoreboardStat (one number cell of a scoreboard row; the game itself is not available here).
using TMPro;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class ScoreboardStat : MonoBehaviour
    {
        public TMP_Text value;

        public void Show(string text)
        {
            if (value != null) value.text = text;
        }
    }
}
