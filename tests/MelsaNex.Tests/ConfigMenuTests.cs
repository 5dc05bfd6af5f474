using System;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using Xunit;
using Xunit.Abstractions;

namespace MelsaNex.Tests;

public class ConfigMenuTests
{
    private readonly ITestOutputHelper _out;
    public ConfigMenuTests(ITestOutputHelper output) => _out = output;

    [Flags] public enum Parts { None = 0, A = 1, B = 2 }
    public enum Quality { Low, Medium, High }

    [Fact]
    public void Explore()
    {
        using var run = new GameRun();
        var config = ((BasePlugin)IL2CPPChainloader.Instance.Plugins["MelsaNex.UiKit"].Instance).Config;
        config.Bind("Extra", "Mode", Quality.Medium, "enum");
        config.Bind("Extra", "Parts", Parts.A, "flags");
        config.Bind("Extra", "Color", "Red", new ConfigDescription("list", new AcceptableValueList<string>("Red", "Green")));
        config.Bind("Extra", "Volume", 0.5f, new ConfigDescription("vol", new AcceptableValueRange<float>(0f, 1f)));
        config.Bind("Extra", "Count", 3, new ConfigDescription("count", new AcceptableValueRange<int>(0, 10)));
        config.Bind("Extra", "Big", 3L, new ConfigDescription("big", new AcceptableValueRange<long>(0, 10)));
        config.Bind("Extra", "Speed", 250f, "speed");
        _out.WriteLine(run.Run("click DM TopBar MelsaNex.ConfigMenu topbar-1", "click UiKit (2)", "click Refresh", "screen"));
        _out.WriteLine(run.Run("set Mode High", "set Color Green", "set Volume 0.25", "set Count 7", "screen"));
        _out.WriteLine(System.IO.File.ReadAllText(run.ConfigPath("MelsaNex.UiKit")));
    }
}
