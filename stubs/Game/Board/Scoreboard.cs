// Stand-in for the game's Scoreboard screen (a row per island, best score first; the game itself is not available here).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Game;
using UnityEngine;

namespace DiceKingdoms.Interface
{
    public class Scoreboard : MonoBehaviour
    {
        public Transform rowsParent;
        public List<ScoreboardRow> rows = new List<ScoreboardRow>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            if (rows.Count == 0) Populate();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnEnable() => Populate();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Populate()
        {
            var islands = new List<Island>(Object.FindObjectsOfType<Island>());
            islands.Sort((a, b) => a.score != b.score ? b.score.CompareTo(a.score) : string.CompareOrdinal(a.playerName, b.playerName));
            rows.RemoveAll(row => row == null);
            // Rows are reused in order and rebound to their island; missing ones are made, extra ones go.
            for (int i = 0; i < islands.Count; i++)
            {
                if (i == rows.Count) rows.Add(ScoreboardStandIn.BuildRow(rowsParent));
                var row = rows[i];
                row.name = "Row " + (i + 1);
                row.transform.SetSiblingIndex(i);
                row.Island = islands[i];
            }
            for (int i = rows.Count - 1; i >= islands.Count; i--)
            {
                Object.Destroy(rows[i].gameObject);
                rows.RemoveAt(i);
            }
        }
    }
}
