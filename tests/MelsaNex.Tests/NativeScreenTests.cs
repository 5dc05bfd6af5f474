/*
 * Exercises a UiKit scope's Native API against the game's own screens: scoreboard columns, rules
 * civilizations and modal dialogs. Each test creates scopes directly and opens screens through
 * host commands. It then checks both the API's state and objects found in the loaded scenes.
 * Disposing a scope or an item must remove what it added, sometimes only after a frame or two.
 * Find, CellText and IslandOf read the scene itself rather than the printed screen.
 */
using System.Linq;
using DiceKingdoms.Game;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;
using Xunit;

namespace MelsaNex.Tests;

public class NativeScreenTests
{
    /// <summary>
    /// Path below the Interface root to the scoreboard's Header and Rows objects.
    /// </summary>
    private const string Board = "Interface/Scoreboard/Scores/";

    // An object of the loaded scenes by its full path (first part = root name); null when there is none.
    private static Transform Find(string path)
    {
        // The path must contain a slash: the part before it names the root, and the rest is looked
        // up below that root with Transform.Find.
        var slash = path.IndexOf('/');
        var root = EngineLoop.AllRoots().FirstOrDefault(r => r != null && r.name == path.Substring(0, slash));
        return root != null ? root.transform.Find(path.Substring(slash + 1)) : null;
    }

    private static string CellText(string row) =>
        Find(Board + row + "/Stats/DM Scoreboard t.col").GetComponentInChildren<TMP_Text>().text;

    /// <summary>
    /// The first island with that player name; First throws if there is none.
    /// </summary>
    private static Island IslandOf(string player) =>
        Object.FindObjectsOfType<Island>().First(island => island.playerName == player);

    /// <summary>
    /// The Above layer root's Canvas state; the dialog tests expect it off while a modal is open.
    /// </summary>
    private static bool AboveLayerShown() =>
        EngineLoop.AllRoots().First(r => r.name == "MelsaNex UiKit [Above]").GetComponent<Canvas>().enabled;

    [Fact]
    public void ScoreboardColumnHasHeaderAndCellPerRowFollowsIslandsAndGoesWithScope()
    {
        using var run = new GameRun();
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.board");
        // Values are set before the scoreboard opens, and the cells show them once the rows are
        // built.
        var column = scope.Native.Scoreboard.AddColumn("t.col", "Test column");
        foreach (var island in Object.FindObjectsOfType<Island>()) column.SetValue(island, "v" + island.playerName);
        run.Run("open scoreboard");

        // Five cells: the header's, which stays empty, plus one per row, with Ada in Row 1 and Dag
        // in Row 4.
        Assert.Equal(5, column.AttachedCells);
        Assert.Equal("", CellText("Header"));
        Assert.Equal("vAda", CellText("Rows/Row 1"));
        Assert.Equal("vDag", CellText("Rows/Row 4"));
        // One island's value shows at once in its cell.
        column.SetValue(IslandOf("Ada"), "new");
        Assert.Equal("new", CellText("Rows/Row 1"));
        // Restored so that the reorder check below can expect vAda.
        column.SetValue(IslandOf("Ada"), "vAda");
        // Beside the game's columns: after Buildings, in the place of the collapsed trail, in line with the header.
        var buildings = (RectTransform)Find(Board + "Rows/Row 1/Stats/Buildings");
        var cell = (RectTransform)Find(Board + "Rows/Row 1/Stats/DM Scoreboard t.col");
        var trail = (RectTransform)Find(Board + "Rows/Row 1/Stats/Trail");
        // The cell sits 88 units right of Buildings, and the trail is collapsed to width 0.
        Assert.Equal(buildings.position.x + 88f, cell.position.x, 1);
        Assert.Equal(0f, trail.rect.width);
        Assert.Equal(cell.position.x, Find(Board + "Header/Stats/DM Scoreboard t.col").position.x, 1);
        // The header cell shows the column title in the game's tooltip.
        Assert.Contains("hovering", run.Run("hover Header/Stats/DM Scoreboard t.col"));
        Assert.Contains("Tooltip  sprite=Background-4\n      Text  \"Test column\"", run.Screen());
        // Hover is cleared so the tooltip does not print in later screens.
        run.Run("hover none");

        // Dag takes the lead: the game repopulates and rebinds the rows; each value follows its island.
        IslandOf("Dag").score = 99;
        run.Run("open scoreboard");
        Assert.Equal("vDag", CellText("Rows/Row 1"));
        Assert.Equal("vAda", CellText("Rows/Row 2"));
        // Still five cells after the rebind, so reopening does not add cells.
        Assert.Equal(5, column.AttachedCells);
        Assert.Equal(5, run.Screen().Split("DM Scoreboard t.col").Length - 1);

        scope.Dispose();
        // Disposing the scope removes the cells within two frames, and the trail gets its 80 width
        // back.
        run.Run("frames 2");
        Assert.DoesNotContain("DM Scoreboard", run.Screen());
        Assert.Equal(80f, trail.rect.width);
    }

    [Fact]
    public void RulesCivilizationIsAddedWithItsTreeAndRemovedWithScope()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.rules");
        // The factory's tree prints as its name followed by its entries.
        scope.Native.Rules.AddCivilization("t.civ", "Test civilization", () => new TechTree("Test tree", "Alpha", "Beta"), 2);
        run.Run("open rules");
        // Five options: the game's four plus the added civilization, as the count of 4 after
        // disposal shows.
        Assert.Contains("dropdown=0 \"Farmers\" of 5", run.Screen());

        // The set command's own output already names the selection.
        Assert.Contains("\"Test civilization\"", run.Run("set Rules/Civilization Test civilization"));
        var screen = run.Screen();
        Assert.Contains("Tech Tree  \"Test tree: Alpha, Beta\"", screen);
        Assert.Contains("Skins  \"Skins: Sailcloth\"", screen);

        // The game rebuilds its lists each time the screen opens; the civilization comes back once.
        run.Run("click Rules/Close Button", "open rules");
        // Still five, not six: reopening adds the civilization only once.
        Assert.Contains("dropdown=0 \"Farmers\" of 5", run.Screen());

        run.Run("set Rules/Civilization Test civilization");
        scope.Dispose();
        run.Run("frames 1");
        // Disposing while it is selected removes it; a frame later the dropdown holds 4 options
        // with Farmers selected.
        Assert.Contains("dropdown=0 \"Farmers\" of 4", run.Screen());
    }

    [Fact]
    public void DialogsOpenTheGameModalAnswerOnceAndHideTheOverlayLayerMeanwhile()
    {
        using var run = new GameRun();
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.dialogs");
        int yes = 0, no = 0, closed = 0;

        // Confirm returns true when the modal opens; WarningIcon prints as the uikit-warning
        // sprite.
        Assert.True(scope.Native.Dialogs.Confirm("Proceed?", () => yes++, () => no++, DialogsApi.WarningIcon));
        var screen = run.Screen();
        Assert.Contains("Text  \"Proceed?\"", screen);
        Assert.Contains("DM Dialog Icon  sprite=uikit-warning", screen);
        Assert.True(scope.Native.Dialogs.IsOpen);
        Assert.False(AboveLayerShown());
        // The second Yes click changes nothing, so yes stays 1; two frames later the Above layer
        // is back and the modal is gone.
        run.Run("click Yes", "click Yes", "frames 2");
        Assert.Equal((1, 0), (yes, no));
        Assert.True(AboveLayerShown());
        Assert.DoesNotContain("Confirm Modal", run.Screen());

        // A text icon prints in the game's Icon object instead of the DM sprite, and the modal has
        // no Yes button.
        Assert.True(scope.Native.Dialogs.Info("Noted.", () => closed++, "!"));
        screen = run.Screen();
        Assert.Contains("Icon  \"!\"", screen);
        Assert.DoesNotContain("DM Dialog Icon", screen);
        Assert.DoesNotContain("Yes  button", screen);
        run.Run("click OK", "frames 2");
        Assert.Equal(1, closed);

        // Without an icon argument; No runs only the no callback.
        scope.Native.Dialogs.Confirm("Again?", () => yes++, () => no++);
        run.Run("click No", "frames 2");
        Assert.Equal((1, 1), (yes, no));
        Assert.True(AboveLayerShown());
    }

    /// <summary>
    /// Counts the occurrences of DM Scoreboard in the printed screen, one per printed cell.
    /// </summary>
    private static int Cells(GameRun run) => run.Screen().Split("DM Scoreboard").Length - 1;

    [Fact]
    public void ScoreboardCellsFollowRowsRemovedAndAddedAndASceneChange()
    {
        using var run = new GameRun();
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.board");
        var column = scope.Native.Scoreboard.AddColumn("t.col", "Test column");
        // The same id after trimming returns the existing column.
        Assert.Same(column, scope.Native.Scoreboard.AddColumn(" t.col ", "Other"));
        run.Run("open scoreboard");

        // DestroyImmediate removes Dag's island at once, so the reopened board has the header plus
        // three rows, 4 cells.
        Object.DestroyImmediate(IslandOf("Dag").gameObject);
        run.Run("open scoreboard");
        Assert.Equal((4, 4), (column.AttachedCells, Cells(run)));

        // An island created at runtime gets a row and its value on the next open, landing in Row
        // 4.
        var eve = new GameObject("Island Eve").AddComponent<Island>();
        eve.playerName = "Eve";
        column.SetValue(eve, "vEve");
        run.Run("open scoreboard");
        Assert.Equal((5, 5), (column.AttachedCells, Cells(run)));
        Assert.Equal("vEve", CellText("Rows/Row 4"));

        // Leaving and re-entering the match scene reattaches the cells, so the count is still 5.
        run.Run("scene menu", "scene match", "open scoreboard");
        Assert.Equal((5, 5), (column.AttachedCells, Cells(run)));

        // A disposed column frees its id for a new one.
        column.Dispose();
        // The id can be used again once disposed. The old cells are gone after two frames, so the
        // count stays 5 instead of doubling.
        var next = scope.Native.Scoreboard.AddColumn("t.col", "Next");
        run.Run("frames 2");
        Assert.NotSame(column, next);
        Assert.Equal((5, 5), (next.AttachedCells, Cells(run)));
    }

    [Fact]
    public void ManagedOnlyTemplatesLeaveScoreboardAndRulesAlone()
    {
        // ManagedOnly is in the cfg before start.
        using var run = new GameRun("[Widgets]\nTemplates = ManagedOnly\n");
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.managed");
        var column = scope.Native.Scoreboard.AddColumn("t.col", "Test column");
        var civilization = scope.Native.Rules.AddCivilization("t.civ", "Test civilization");
        run.Run("open scoreboard", "open rules");
        // Both items report Unsupported and add nothing: there are no cells, and the rules list
        // keeps the game's four.
        Assert.Equal((NativeState.Unsupported, NativeState.Unsupported), (column.State, civilization.State));
        Assert.Equal(0, Cells(run));
        Assert.Contains("dropdown=0 \"Farmers\" of 4", run.Screen());
    }

    [Fact]
    public void RulesKeyBelongsToOneScopeUntilItIsDisposed()
    {
        using var run = new GameRun();
        var first = UiKit.UiKit.CreateScope("test.first");
        var second = UiKit.UiKit.CreateScope("test.second");
        var civilization = first.Native.Rules.AddCivilization("t.civ", "Test civilization");
        Assert.Same(civilization, first.Native.Rules.AddCivilization(" t.civ ", "Again"));
        // While the first scope holds the key, a second scope gets null.
        Assert.Null(second.Native.Rules.AddCivilization("t.civ", "Taken"));

        first.Dispose();
        var taken = second.Native.Rules.AddCivilization("t.civ", "Taken", () => new TechTree("Taken tree"));
        // Once first is disposed, the key passes to second with the same CivilizationId.
        Assert.Equal(civilization.CivilizationId, taken.CivilizationId);
        run.Run("open rules");
        run.Run("set Rules/Civilization Taken");
        // A tree with no entries prints nothing after the colon.
        Assert.Contains("Tech Tree  \"Taken tree: \"", run.Screen());
    }

    [Fact]
    public void DialogAnsweredAfterItsScopeIsDisposedRunsNoCallbackAndRestoresTheLayer()
    {
        using var run = new GameRun();
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.dialogs");
        int answers = 0;
        scope.Native.Dialogs.Confirm("Proceed?", () => answers++, () => answers++, DialogsApi.WarningIcon);
        // The scope is disposed while its dialog is open; the disposed scope's Info then returns
        // false.
        scope.Dispose();
        Assert.False(scope.Native.Dialogs.Info("Closed scope"));

        run.Run("click Yes", "frames 2");
        // Answering afterwards runs neither callback, yet the Above layer still returns.
        Assert.Equal(0, answers);
        Assert.True(AboveLayerShown());
        Assert.DoesNotContain("DM Dialog Icon", run.Screen());
    }
}
