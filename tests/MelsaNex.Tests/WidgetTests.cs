using System;
using System.Linq;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace MelsaNex.Tests;

public class WidgetTests
{
    private readonly ITestOutputHelper _out;
    public WidgetTests(ITestOutputHelper output) => _out = output;

    private static string R(UiElement e) { var r = e.Root; return $"{r.name} rect={r.rect} pos={r.anchoredPosition} world={r.position}"; }

    [Fact]
    public void Explore()
    {
        using var run = new GameRun();
        var scope = UiKit.UiKit.CreateScope("test.widgets");
        UiText para = null, label = null; UiContainer row = null, fixedCol = null, w1 = null, w2 = null, grid = null, col = null;
        UiScroll scroll = null; UiElement spacer = null;
        var win = scope.Custom.Window(w =>
        {
            w.Title("Widgets").Size(400, 500);
            scroll = w.Body.Scroll(b =>
            {
                para = b.Paragraph(string.Join(" ", Enumerable.Repeat("lorem ipsum", 40)));
                label = b.Text("Label");
                row = b.Row(r =>
                {
                    fixedCol = r.Column(c => c.Text("fixed"))?.FixedW(120);
                    w1 = r.Column(c => c.Text("w1"))?.WeightW();
                    w2 = r.Column(c => c.Text("w2"))?.WeightW(2);
                })?.FixedH(48);
                grid = b.Grid(3, g => { for (int i = 0; i < 5; i++) g.Button("g" + i); })?.CellSize(50, 20).Spacing(4, 2).Padding(3);
                col = b.Column(c => { c.Text("a"); c.Spacer(30); c.Separator(2); c.Text("b"); })?.Padding(5, 7).Spacing(11);
                for (int i = 0; i < 30; i++) b.Text("row " + i);
            })?.FillHeight();
        });
        run.Run("frames 3");
        foreach (var e in new UiElement[] { win, scroll, para, label, row, fixedCol, w1, w2, grid, col })
            _out.WriteLine(e == null ? "null" : R(e));
        for (int i = 0; i < grid.Root.childCount; i++) { var c = (RectTransform)grid.Root.GetChild(i); _out.WriteLine($"  grid {i} {c.rect} {c.anchoredPosition}"); }
        for (int i = 0; i < col.Root.childCount; i++) { var c = (RectTransform)col.Root.GetChild(i); _out.WriteLine($"  col {i} {c.name} {c.rect} {c.anchoredPosition}"); }
        _out.WriteLine("content " + scroll.Content.Root.rect + " pos=" + scroll.Position);
        para.Value = "short";
        run.Run("frames 3");
        _out.WriteLine("para after " + R(para));
        _out.WriteLine("content " + scroll.Content.Root.rect + " pos=" + scroll.Position);
        _out.WriteLine(run.Log);
    }
}
