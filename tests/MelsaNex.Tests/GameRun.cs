/*
 * Gives each test a fresh temp folder with a BepInEx/config directory and, optionally, UiKit cfg
 * text written before the host starts. Its helpers send commands to the host and read its printed
 * screen. The assembly attribute makes runs sequential, as the host works through static state
 * such as IL2CPPChainloader.Instance.
 */
using System;
using System.IO;
using GameHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelsaNex.Tests;

/// <summary>One GameHost run in its own working folder; the game and both mods start as GameHost starts them.</summary>
public sealed class GameRun : IDisposable
{
    public GameRun(string config = null, params string[] args)
    {
        Folder = Path.Combine(Path.GetTempPath(), "melsanex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(Folder, "BepInEx", "config"));
        // Written before Host.Start so that the UiKit plugin reads it while it loads.
        if (config != null) File.WriteAllText(ConfigPath("MelsaNex.UiKit"), config);
        Host = Host.Start(Folder, args);
    }

    public string Folder { get; }
    public Host Host { get; }
    public string Log => Host.Log;

    public string ConfigPath(string guid) => Path.Combine(Folder, "BepInEx", "config", guid + ".cfg");

    public string Run(params string[] commands)
    {
        var output = "";
        // The outputs of all commands, joined in order.
        foreach (var command in commands) output += Host.Run(command);
        return output;
    }

    public string Screen() => Host.Run("screen");

    public void Dispose()
    {
        // Quits before deleting; an IOException on delete leaves the folder in place rather than
        // failing the test.
        Host.Quit();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
