using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MelsaNex.Tests;

public class StartTests
{
    [Fact]
    public void PluginsLoadInOrderFireReadyCallbacksAndUnloadInReverse()
    {
        string log;
        using (var run = new GameRun(null, "--uikit-demo"))
        {
            Assert.True(run.Log.IndexOf("Loading [UiKit") < run.Log.IndexOf("Loading [ConfigMenu"));
            Assert.Contains("game UI is ready", run.Log);
            // The demo's and ConfigMenu's WhenReady callbacks.
            Assert.Contains("content registration point fired for 2 callback(s)", run.Log);
            run.Run("scene match", "open settings", "open scoreboard");
            var added = ModObjects();
            Assert.Contains(added, n => n.StartsWith("DM TopBar MelsaNex.ConfigMenu"));
            Assert.Contains(added, n => n.StartsWith("DM Settings Row"));
            Assert.Contains(added, n => n.StartsWith("DM Scoreboard"));
            Assert.Contains(added, n => n.StartsWith("MelsaNex UiKit ["));

            // What the host's quit does before the engine reset: Unload in reverse load order, then the frame ends.
            Unload("MelsaNex.ConfigMenu", "MelsaNex.UiKit");
            run.Run("frames 1");
            Assert.Empty(ModObjects());
            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("MelsaNex.UiKit.native"));

            run.Host.Quit();
            log = run.Log;
        }
        Assert.True(log.IndexOf("Unloading [ConfigMenu") < log.IndexOf("Unloading [UiKit"));
        Assert.Contains("UI kit runtime disposed", log);
    }

    [Fact]
    public void UnknownTemplatesValueWarnsAndFallsBackToPreferNative()
    {
        using var run = new GameRun("[Widgets]\nTemplates = Fancy\n");
        Assert.Contains("unknown Widgets/Templates value 'Fancy'; using PreferNative", run.Log);
        // Native top-bar buttons exist only when the policy allows native widgets.
        Assert.Contains("DM TopBar MelsaNex.ConfigMenu", run.Screen());
    }

    [Fact]
    public void SceneChangeBeforeReadyRestartsTheTwoProbeCount()
    {
        using var run = new GameRun();
        Unload("MelsaNex.ConfigMenu", "MelsaNex.UiKit");
        run.Run("frames 1");
        // A fresh runtime in the menu, loaded while the top bar is hidden: the queued probe is the
        // first to see it, and one more probe confirms it.
        var bar = GameObject.Find("Main Menu/Top Right/Top Right Buttons");
        bar.SetActive(false);
        var uikit = new MelsaNex.UiKit.Plugin();
        uikit.Load();
        var configMenu = new ConfigMenu.Plugin();
        configMenu.Load();
        bar.SetActive(true);
        var ready = Count(run.Log, "game UI is ready");
        run.Run("frames 2");
        Assert.Equal(ready + 1, Count(run.Log, "game UI is ready"));

        // Unloaded and loaded again in the menu, a scene change before the second probe starts the count again.
        configMenu.Unload();
        uikit.Unload();
        uikit = new MelsaNex.UiKit.Plugin();
        uikit.Load();
        configMenu = new ConfigMenu.Plugin();
        configMenu.Load();
        ready = Count(run.Log, "game UI is ready");

        SceneManager.LoadScene("match");
        Assert.Equal(ready, Count(run.Log, "game UI is ready"));
        run.Run("frames 1");
        Assert.Equal(ready + 1, Count(run.Log, "game UI is ready"));
        Assert.NotNull(GameObject.Find("Interface/Meta/Buttons/DM TopBar MelsaNex.ConfigMenu topbar-1"));

        configMenu.Unload();
        uikit.Unload();
    }

    private static void Unload(params string[] guids)
    {
        foreach (var guid in guids) ((BasePlugin)IL2CPPChainloader.Instance.Plugins[guid].Instance).Unload();
    }

    private static int Count(string text, string part) => text.Split(part).Length - 1;

    // Names of the objects the mods add anywhere in the loaded scenes, inactive ones included.
    private static List<string> ModObjects()
    {
        var names = new List<string>();
        foreach (var root in EngineLoop.AllRoots()) Collect(root.transform, names);
        return names.Where(n => n.StartsWith("DM ") || n.StartsWith("MelsaNex")).ToList();
    }

    private static void Collect(Transform t, List<string> names)
    {
        names.Add(t.gameObject.name);
        for (var i = 0; i < t.childCount; i++) Collect(t.GetChild(i), names);
    }
}
