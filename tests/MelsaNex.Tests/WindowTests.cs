using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MelsaNex.Tests;

public class WindowTests
{
    private readonly ITestOutputHelper _out;
    public WindowTests(ITestOutputHelper output) => _out = output;

    private static string Dump()
    {
        var s = "";
        foreach (var root in EngineLoop.AllRoots().Where(r => r.name.StartsWith("MelsaNex UiKit")))
        {
            var c = root.GetComponent<Canvas>();
            var rrt = (RectTransform)root.transform;
            s += $"{root.name} order={c.sortingOrder} enabled={c.enabled} rect={rrt.rect} scale={c.scaleFactor}\n";
            for (int i = 0; i < root.transform.childCount; i++)
            {
                var w = (RectTransform)root.transform.GetChild(i);
                var t = w.Find("DM Title Bar/DM Title");
                s += $"  [{i}] {w.name} '{t?.GetComponent<TMPro.TMP_Text>()?.text}' active={w.gameObject.activeSelf} pos={w.anchoredPosition} size={w.sizeDelta} amin={w.anchorMin} amax={w.anchorMax} rect={w.rect}\n";
            }
        }
        return s;
    }

    [Fact]
    public void Explore()
    {
        using var run = new GameRun(null, "--uikit-demo");
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("drag \"UiKit demo\" 100 -50"));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("drag \"UiKit demo\" -5000 5000"));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("drag \"UiKit demo\" 5000 -5000"));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("click \"Full screen\""));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("click \"Window\""));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("click \"Layer.Game\""));
        _out.WriteLine(run.Run("click \"Layer.BehindGame\""));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Run("key escape"));
        _out.WriteLine(Dump());
        EngineLoop.SetScreenSize(800, 600);
        _out.WriteLine(run.Run("frames 3"));
        _out.WriteLine(Dump());
        _out.WriteLine(run.Log);
    }
}
