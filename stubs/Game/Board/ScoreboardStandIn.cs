// Stand-in for the game's match scoreboard prefab and its islands (the game itself is not available here).
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace DiceKingdoms
{
    public static class ScoreboardStandIn
    {
        private static readonly string[] Stats = { "Score", "Dice", "Buildings", "Trail" };
        private static readonly string[] StatTips = { "Total score", "Dice in hand", "Buildings on the island", "Gained last round" };
        private static readonly (string Player, int Score, int Dice, int Buildings, int Gain)[] Players =
        {
            ("Ada", 42, 5, 7, 6), ("Bram", 35, 4, 6, 3), ("Cleo", 28, 6, 4, 8), ("Dag", 19, 3, 3, 2),
        };

        // Scores/Header (ScoreboardRow, no island)/Stats/<stat>, Scores/Rows/Row N (ScoreboardRow)/Stats/<stat> (ScoreboardStat), Close Button.
        public static GameObject Build(Transform parent)
        {
            if (Object.FindObjectsOfType<Island>(true).Length == 0) BuildIslands();

            var screen = BoardUi.Node("Scoreboard", parent, 1200f, 700f);
            screen.SetActive(false);
            screen.AddComponent<Image>();
            GameControls.Layout<VerticalLayoutGroup>(screen, 12f, controlSize: true);
            BoardUi.Text("Title", screen.transform, "Scoreboard", 400f, 48f);

            var scores = BoardUi.Node("Scores", screen.transform, 1100f, 560f);
            GameControls.Layout<VerticalLayoutGroup>(scores, 6f, controlSize: true);
            // The header is a row of the same prefab with no island: its cells name the columns.
            var header = BuildRow(scores.transform);
            header.name = "Header";
            header.playerName.text = "Player";
            for (int i = 0; i < Stats.Length; i++) header.stats[i].Show(Stats[i]);
            var rows = BoardUi.Node("Rows", scores.transform, 1100f, 480f);
            GameControls.Layout<VerticalLayoutGroup>(rows, 4f, controlSize: true);

            var scoreboard = screen.AddComponent<Scoreboard>();
            scoreboard.rowsParent = rows.transform;
            BoardUi.CloseButton(screen);
            return screen;
        }

        // Shows the scoreboard of the current scene; when it is already shown the game repopulates it.
        public static bool Open()
        {
            var boards = Object.FindObjectsOfType<Scoreboard>(true);
            if (boards.Length == 0) return false;
            var board = boards[0];
            if (board.gameObject.activeInHierarchy) board.Populate();
            else board.gameObject.SetActive(true);
            return true;
        }

        // What the game instantiates from its row prefab.
        internal static ScoreboardRow BuildRow(Transform parent)
        {
            var go = BoardUi.Node("Row", parent, 1100f, 48f);
            go.AddComponent<Image>();
            GameControls.Layout<HorizontalLayoutGroup>(go, 8f, controlSize: true);
            var name = BoardUi.Text("Player", go.transform, string.Empty, 240f);
            // A fixed name width keeps the stat columns of every row (and the header) in line.
            var nameLayout = name.gameObject.AddComponent<LayoutElement>();
            nameLayout.preferredWidth = nameLayout.minWidth = 240f;
            var statsParent = BoardUi.Node("Stats", go.transform);
            GameControls.Layout<HorizontalLayoutGroup>(statsParent, 8f, controlSize: true);
            var stats = new Il2CppReferenceArray<ScoreboardStat>(Stats.Length);
            for (int i = 0; i < Stats.Length; i++)
            {
                var cell = Cell(Stats[i], statsParent.transform, StatTips[i]);
                cell.AddComponent<Image>();
                cell.AddComponent<Button>();
                cell.AddComponent<BaseButton>();
                var holder = BoardUi.Node("Number Holder", cell.transform, 80f, 40f);
                var stat = cell.AddComponent<ScoreboardStat>();
                stat.value = BoardUi.Text("Value", holder.transform, string.Empty, 80f);
                stats[i] = stat;
            }
            var row = go.AddComponent<ScoreboardRow>();
            row.playerName = name;
            row.stats = stats;
            row.firstStat = stats[0];
            return row;
        }

        private static GameObject Cell(string name, Transform parent, string tooltip)
        {
            var cell = BoardUi.Node(name, parent, 80f, 40f);
            var layout = cell.AddComponent<LayoutElement>();
            layout.preferredWidth = 80f;
            layout.minWidth = 80f;
            BoardUi.Node("Icon", cell.transform, 24f, 24f).AddComponent<Image>();
            cell.AddComponent<HasToolTip>().initialText = tooltip;
            return cell;
        }

        private static void BuildIslands()
        {
            var root = new GameObject("Islands");
            foreach (var player in Players)
            {
                var go = new GameObject("Island " + player.Player);
                go.transform.SetParent(root.transform, false);
                var island = go.AddComponent<Island>();
                island.playerName = player.Player;
                island.score = player.Score;
                island.dice = player.Dice;
                island.buildings = player.Buildings;
                island.lastGain = player.Gain;
            }
        }
    }
}
