/*
 * Installs Harmony postfixes on game UI methods and forwards each call into the current
 * UiKitRuntime, mostly to its NativeUi. Install stores the runtime in a static field that every
 * hook reads, applies three required patches and then the optional ones through TryPatch.
 * Uninstall clears that field and removes the patches made under the same Harmony instance. Each
 * hook does nothing when no runtime is installed and catches its own exceptions, logging them
 * under a fixed key, so a failure stays out of the patched game method. Several patch classes
 * share one hook, so a hook can run more than once for the same screen.
 */
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using HarmonyLib;
using UnityEngine;
namespace MelsaNex.UiKit.Native;

// ------------------------------------------------------------------
// Lifecycle and refresh hooks.  They only dispatch into the runtime and
// never drive layout directly.
// ------------------------------------------------------------------
internal static class NativeHooks
{
    /// <summary>
    /// Set only after the required patches are applied. It doubles as the installed flag that makes
    /// Install a no-op.
    /// </summary>
    private static Harmony _harmony;
    /// <summary>
    /// The runtime that every hook dispatches to; while it is null the hooks do nothing.
    /// </summary>
    private static UiKitRuntime _runtime;

    public static void Install(UiKitRuntime runtime)
    {
        if (_harmony != null) return;
        _runtime = runtime;

        Harmony made = null;
        try
        {
            const string id = "MelsaNex.UiKit.native";
            made = new Harmony(id);
            // The three required patches use PatchAll directly, so a failure in any of them goes
            // to the catch below and aborts the whole install.
            made.PatchAll(typeof(ScoreboardRowStartPatch));
            made.PatchAll(typeof(RulesAwakePatch));
            made.PatchAll(typeof(RulesEnablePatch));

            // Set before the optional patches, so their failures leave the install in place.
            _harmony = made;

            TryPatch(made, typeof(SettingsGeneratePatch), "settings generate");
            TryPatch(made, typeof(SettingsScreenEnablePatch), "settings screen enable");
            TryPatch(made, typeof(SettingsScreenDisablePatch), "settings screen disable");
            TryPatch(made, typeof(MainMenuStartPatch), "main menu start");
            TryPatch(made, typeof(InterfaceStartPatch), "interface start");
            TryPatch(made, typeof(ScoreboardRowIslandPatch), "scoreboard island");
            TryPatch(made, typeof(ScoreboardStartPatch), "scoreboard start");
            TryPatch(made, typeof(ScoreboardPopulatePatch), "scoreboard populate");
            TryPatch(made, typeof(ScoreboardEnablePatch), "scoreboard enable");
            TryPatch(made, typeof(DialogOpenPatch), "dialog open");
            TryPatch(made, typeof(DialogClosePatch), "dialog close");

            UiLog.Info("native game hooks installed");
        }
        catch (System.Exception ex)
        {
            // When a required patch fails, _harmony was never set. The catch clears the runtime
            // and undoes the patches already applied, so a later Install call starts over.
            _runtime = null;
            if (made != null)
            {
                try { made.UnpatchSelf(); }
                catch (System.Exception undo)
                { UiLog.Warn("partial native hooks could not be removed: " + undo.Message); }
            }
            UiLog.Error("native game hooks could not be installed: " + ex);
        }
    }

    public static void Uninstall()
    {
        // The fields are cleared before unpatching so that hooks running meanwhile see no runtime.
        // Calling this when nothing is installed only clears them.
        Harmony h = _harmony;
        _harmony = null;
        _runtime = null;
        if (h == null) return;
        try { h.UnpatchSelf(); }
        catch (System.Exception ex) { UiLog.Warn("native game hooks could not be removed: " + ex.Message); }
    }

    // optional Harmony declarations may not exist in other game versions
    private static void TryPatch(Harmony harmony, System.Type type, string label)
    {
        // A failure here is logged as a warning, and the remaining patches are still attempted.
        try { harmony.PatchAll(type); }
        catch (System.Exception ex) { UiLog.Warn(label + " hooks could not be installed: " + ex.Message); }
    }

    /// <summary>
    /// Reached from both the main menu and the interface Start postfixes. Refresh, ready marking
    /// and the ready probe run at once, while the layer refresh is queued through LayoutOnce.
    /// </summary>
    internal static void GameUiStarted()
    {
        try
        {
            // The field is read once into a local, so the checks and the calls below all use the
            // same runtime.
            UiKitRuntime runtime = _runtime;
            if (runtime == null) return;

            runtime.NativeUi.Refresh();
            runtime.TryMarkUiReady();
            runtime.RequestReadyProbe();
            LayoutOnce.Request(() =>
            {
                // The queued callback re-reads _runtime instead of using the local copy, so it
                // skips the layer refresh if Uninstall ran before it fires.
                if (_runtime != null)
                    UiGuard.Run("layers.ui-start", _runtime.Layers.Refresh, "runtime");
            });
        }
        catch (System.Exception ex)
        {
            UiLog.OnceError("game:started", "game UI start hook failed: " + ex);
        }
    }

    /// <summary>
    /// Open and Close both land here. Opened is read after the game method has run, so the layer
    /// state follows the modal's resulting state.
    /// </summary>
    internal static void DialogChanged(DiceKingdoms.Interface.ConfirmModal modal)
    {
        try
        {
            UiKitRuntime runtime = _runtime;
            if (runtime == null || modal == null) return;
            runtime.Layers.SetDialogOpen(modal.Opened);
        }
        catch (System.Exception ex)
        {
            UiLog.OnceError("game:dialog", "dialog hook failed: " + ex.Message);
        }
    }

    internal static void RowStarted(ScoreboardRow row)
    {
        // The null-conditional makes this hook a no-op while uninstalled, and the hooks below
        // follow the same pattern.
        try { _runtime?.NativeUi.OnScoreboardRowReady(row); }
        catch (System.Exception ex) { UiLog.OnceError("scoreboard:row", "scoreboard row hook failed: " + ex); }
    }

    internal static void ScoreboardShown(Scoreboard scoreboard)
    {
        try { _runtime?.NativeUi.OnScoreboardShown(scoreboard); }
        catch (System.Exception ex) { UiLog.OnceError("scoreboard:shown", "scoreboard shown hook failed: " + ex); }
    }

    internal static void RulesOpened(DiceKingdoms.Meta.Rules rules)
    {
        try { _runtime?.NativeUi.OnRulesScreen(rules); }
        catch (System.Exception ex) { UiLog.OnceError("rules:screen", "Rules screen hook failed: " + ex); }
    }

    internal static void SettingsGenerated(SettingSetInterface set)
    {
        try { _runtime?.NativeUi.OnSettingsGenerated(set); }
        catch (System.Exception ex) { UiLog.OnceError("settings:generated", "Settings generate hook failed: " + ex); }
    }

    internal static void SettingsScreenOpened(SettingSetsInterface settings)
    {
        try { _runtime?.NativeUi.OnSettingsScreen(settings); }
        catch (System.Exception ex) { UiLog.OnceError("settings:screen-open", "Settings screen open hook failed: " + ex); }
    }

    internal static void SettingsScreenClosed(SettingSetsInterface settings)
    {
        try { _runtime?.NativeUi.OnSettingsScreenHidden(settings); }
        catch (System.Exception ex) { UiLog.OnceError("settings:screen-close", "Settings screen close hook failed: " + ex); }
    }

    internal static void RowIslandChanged(ScoreboardRow row)
    {
        try { _runtime?.NativeUi.OnScoreboardRowChanged(row); }
        catch (System.Exception ex) { UiLog.OnceError("scoreboard:island", "scoreboard island hook failed: " + ex); }
    }
}

// ------------------------------------------------------------------
// Patch declarations, kept separate so the hook install can fail soft.
// ------------------------------------------------------------------
[HarmonyPatch(typeof(ScoreboardRow), "Start")]
internal static class ScoreboardRowStartPatch
{
    /// <summary>
    /// A required patch, applied with PatchAll in Install, so if it fails the whole hook install is
    /// rolled back.
    /// </summary>
    [HarmonyPostfix]
    public static void Postfix(ScoreboardRow __instance) => NativeHooks.RowStarted(__instance);
}

/// <summary>
/// Start, Populate and OnEnable all call ScoreboardShown, so OnScoreboardShown can be reached
/// several times for one scoreboard.
/// </summary>
[HarmonyPatch(typeof(Scoreboard), "Start")]
internal static class ScoreboardStartPatch
{
    [HarmonyPostfix]
    public static void Postfix(Scoreboard __instance) => NativeHooks.ScoreboardShown(__instance);
}

[HarmonyPatch(typeof(Scoreboard), "Populate")]
internal static class ScoreboardPopulatePatch
{
    [HarmonyPostfix]
    public static void Postfix(Scoreboard __instance) => NativeHooks.ScoreboardShown(__instance);
}

[HarmonyPatch(typeof(Scoreboard), "OnEnable")]
internal static class ScoreboardEnablePatch
{
    [HarmonyPostfix]
    public static void Postfix(Scoreboard __instance) => NativeHooks.ScoreboardShown(__instance);
}

/// <summary>
/// Awake and OnEnable both report the rules screen, so RulesOpened can run twice when the screen
/// first appears.
/// </summary>
[HarmonyPatch(typeof(DiceKingdoms.Meta.Rules), "Awake")]
internal static class RulesAwakePatch
{
    [HarmonyPostfix]
    public static void Postfix(DiceKingdoms.Meta.Rules __instance) => NativeHooks.RulesOpened(__instance);
}

[HarmonyPatch(typeof(DiceKingdoms.Meta.Rules), "OnEnable")]
internal static class RulesEnablePatch
{
    [HarmonyPostfix]
    public static void Postfix(DiceKingdoms.Meta.Rules __instance) => NativeHooks.RulesOpened(__instance);
}

[HarmonyPatch(typeof(SettingSetInterface), "GenerateElements")]
internal static class SettingsGeneratePatch
{
    [HarmonyPostfix]
    public static void Postfix(SettingSetInterface __instance) => NativeHooks.SettingsGenerated(__instance);
}

[HarmonyPatch(typeof(SettingSetsInterface), "OnEnable")]
internal static class SettingsScreenEnablePatch
{
    [HarmonyPostfix]
    public static void Postfix(SettingSetsInterface __instance) => NativeHooks.SettingsScreenOpened(__instance);
}

[HarmonyPatch(typeof(SettingSetsInterface), "OnDisable")]
internal static class SettingsScreenDisablePatch
{
    [HarmonyPostfix]
    public static void Postfix(SettingSetsInterface __instance) => NativeHooks.SettingsScreenClosed(__instance);
}

/// <summary>
/// The main menu and in-game interface starts share one hook, and these postfixes take no instance.
/// </summary>
[HarmonyPatch(typeof(DiceKingdoms.Meta.MainMenu), "Start")]
internal static class MainMenuStartPatch
{
    [HarmonyPostfix]
    public static void Postfix() => NativeHooks.GameUiStarted();
}

[HarmonyPatch(typeof(DiceKingdoms.Interface.Interface), "Start")]
internal static class InterfaceStartPatch
{
    [HarmonyPostfix]
    public static void Postfix() => NativeHooks.GameUiStarted();
}

/// <summary>
/// Open and Close both route to DialogChanged, which reads the modal's state instead of assuming
/// which call it came from.
/// </summary>
[HarmonyPatch(typeof(DiceKingdoms.Interface.ConfirmModal), "Open")]
internal static class DialogOpenPatch
{
    [HarmonyPostfix]
    public static void Postfix(DiceKingdoms.Interface.ConfirmModal __instance) => NativeHooks.DialogChanged(__instance);
}

[HarmonyPatch(typeof(DiceKingdoms.Interface.ConfirmModal), "Close")]
internal static class DialogClosePatch
{
    [HarmonyPostfix]
    public static void Postfix(DiceKingdoms.Interface.ConfirmModal __instance) => NativeHooks.DialogChanged(__instance);
}

/// <summary>
/// Patches the Island property setter, so the row hook runs after each assignment.
/// </summary>
[HarmonyPatch(typeof(ScoreboardRow), "Island", MethodType.Setter)]
internal static class ScoreboardRowIslandPatch
{
    [HarmonyPostfix]
    public static void Postfix(ScoreboardRow __instance) => NativeHooks.RowIslandChanged(__instance);
}
