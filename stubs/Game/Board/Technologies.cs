// Stand-in for the game's Technologies asset (tech tree of each civilization; the game itself is not available here).
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using UnityEngine;

namespace DiceKingdoms.Game
{
    public class Technologies : ScriptableObject
    {
        // Indexed by Civilization; None holds the common tree every civilization starts from.
        public TechTree[] trees;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TechTree TechTree(Civilization civilization) => trees[(int)civilization];
    }
}
