using Xunit;

namespace MelsaNex.Tests;

public class StartTests
{
    [Fact]
    public void PluginsLoadInOrderFireReadyCallbacksAndUnloadInReverse()
    {
        string log;
        using (var run = new GameRun())
        {
            Assert.True(run.Log.IndexOf("Loading [UiKit") < run.Log.IndexOf("Loading [ConfigMenu"));
            Assert.Contains("game UI is ready", run.Log);
            Assert.Contains("content registration point fired for 1 callback(s)", run.Log);
            Assert.Contains("DM TopBar", run.Screen());
            run.Host.Quit();
            log = run.Log;
        }
        Assert.True(log.IndexOf("Unloading [ConfigMenu") < log.IndexOf("Unloading [UiKit"));
        Assert.Contains("UI kit runtime disposed", log);
    }
}
