// Stand-in for the game's Island (one player's island in a match; the game itself is not available here).
using UnityEngine;

namespace DiceKingdoms.Game
{
    public class Island : MonoBehaviour
    {
        public string playerName;
        public int score;
        public int dice;
        public int buildings;
        public int lastGain;
    }
}
