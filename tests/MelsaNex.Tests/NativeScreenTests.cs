using System;
using System.Linq;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using MelsaNex.UiKit.Native;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MelsaNex.Tests;

public class NativeScreenTests
{
    private readonly ITestOutputHelper _out;
    public NativeScreenTests(ITestOutputHelper output) => _out = output;

    private static RectTransform Rect(string path) =>
        (RectTransform)EngineLoop.AllRoots().Select(r => r.name == path.Split('/')[0] ? r.transform.Find(path.Substring(path.IndexOf('/') + 1)) : null).First(t => t != null);

    [Fact]
    public void Explore()
    {
        using var run = new GameRun();
        run.Run("scene match");
        var scope = UiKit.UiKit.CreateScope("test.board");
        var column = scope.Native.Scoreboard.AddColumn("t.col", "Test column");
        run.Run("open scoreboard");
        foreach (var island in UnityEngine.Object.FindObjectsOfType<Island>()) column.SetValue(island, "v" + island.playerName);
        run.Run("frames 3");
        foreach (var p in new[] { "Header", "Rows/Row 1" })
            foreach (var c in new[] { "Score", "Buildings", "DM Scoreboard t.col", "Trail" })
            {
                var r = Rect("Interface/Scoreboard/Scores/" + p + "/Stats/" + c);
                _out.WriteLine($"{p} {c} rect={r.rect} pos={r.anchoredPosition} world={r.position}");
            }
        _out.WriteLine(run.Screen());
        _out.WriteLine(run.Log);
    }
}
