/*
 * Uses Harmony to patch the game's UI methods so that lifecycle events reach the active
 * UiKitRuntime, and so that tech-tree lookups and player-skin civilization assignments can be
 * redirected. Those events cover menu and interface start, scoreboard rows and screens, the rules
 * and settings screens, and confirm dialogs. Each patch class is a thin prefix or postfix that
 * calls one static forwarder in NativeHooks. The forwarders read the shared _runtime field, return
 * when it is null, and log exceptions instead of letting them reach the game method. Install must
 * run before any forwarder does work, and Uninstall clears the runtime and removes the patches.
 * Two registries tie lifetime objects to a host so the host hears when a row or settings screen
 * goes away, and NativeScene only holds scene references.
 */
using System;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DKInterface = DiceKingdoms.Interface;
using DKMeta = DiceKingdoms.Meta;

namespace MelsaNex.UiKit.Native
{
    internal static class NativeHooks
    {
        /// <summary>
        /// Non-null means installed. It is assigned only after the five required patches succeed,
        /// so a failed install leaves it null and a later Install call can try again.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Forwarders either copy this into a local or use ?. so that each call does a single null
        /// check. It is set before patching, so a hook that fires during install can already
        /// forward.
        /// </summary>
        private static UiKitRuntime _runtime;
        /// <summary>
        /// True only while SkinsPrefix runs its nested setter call; every other entry into the
        /// setter sees false.
        /// </summary>
        private static bool _busySkins;

        /// <summary>
        /// Installs once; a second call while installed does nothing.
        /// </summary>
        public static void Install(UiKitRuntime runtime)
        {
            // The check is on _harmony, so a second call also keeps the first runtime and ignores
            // the new one.
            if (_harmony != null) return;
            _runtime = runtime;
            // Declared outside the try so the catch can remove whatever patches were applied
            // before the failure.
            Harmony harmony = null;
            try
            {
                harmony = new Harmony("MelsaNex.UiKit.native");
                // These five patches are required: if any fails, the catch removes every patch
                // already applied and no hooks stay active.
                harmony.PatchAll(typeof(ScoreboardRowStartPatch));
                harmony.PatchAll(typeof(RulesAwakePatch));
                harmony.PatchAll(typeof(RulesEnablePatch));
                harmony.PatchAll(typeof(TechTreeLookupPatch));
                harmony.PatchAll(typeof(PlayerSkinsCivilizationPatch));
                // From here on patches are optional; each failure is only logged and the rest
                // still install.
                _harmony = harmony;
                TryPatch(harmony, typeof(SettingsGeneratePatch), "settings generate");
                TryPatch(harmony, typeof(SettingsScreenEnablePatch), "settings screen enable");
                TryPatch(harmony, typeof(SettingsScreenDisablePatch), "settings screen disable");
                TryPatch(harmony, typeof(MainMenuStartPatch), "main menu start");
                TryPatch(harmony, typeof(InterfaceStartPatch), "interface start");
                TryPatch(harmony, typeof(ScoreboardRowIslandPatch), "scoreboard island");
                TryPatch(harmony, typeof(ScoreboardStartPatch), "scoreboard start");
                TryPatch(harmony, typeof(ScoreboardPopulatePatch), "scoreboard populate");
                TryPatch(harmony, typeof(ScoreboardEnablePatch), "scoreboard enable");
                TryPatch(harmony, typeof(DialogOpenPatch), "dialog open");
                TryPatch(harmony, typeof(DialogClosePatch), "dialog close");
                UiLog.Info("native game hooks installed");
            }
            catch (Exception ex)
            {
                // Cleared first so that patches already applied see no runtime and do nothing
                // while they are being removed.
                _runtime = null;
                if (harmony != null)
                {
                    try { harmony.UnpatchSelf(); }
                    catch (Exception unpatch) { UiLog.Warn("partial native hooks could not be removed: " + unpatch.Message); }
                }
                UiLog.Error("native game hooks could not be installed: " + ex);
            }
        }

        public static void Uninstall()
        {
            // The field is taken and cleared before unpatching, so Install can run again even if
            // UnpatchSelf throws.
            Harmony harmony = _harmony;
            _harmony = null;
            _runtime = null;
            // Cleared so a setter left mid-redirect cannot block later skin redirects after
            // reinstall.
            _busySkins = false;
            if (harmony == null) return;
            try { harmony.UnpatchSelf(); }
            catch (Exception ex) { UiLog.Warn("native game hooks could not be removed: " + ex.Message); }
        }

        /// <summary>
        /// PatchAll(type) applies only the HarmonyPatch attributes on that one class, so one
        /// optional hook can fail without affecting the others.
        /// </summary>
        private static void TryPatch(Harmony harmony, Type type, string label)
        {
            try { harmony.PatchAll(type); }
            catch (Exception ex) { UiLog.Warn(label + " hooks could not be installed: " + ex.Message); }
        }

        /// <summary>
        /// Both the main menu and interface start postfixes call this, so it can run more than once
        /// per session. The steps run in a fixed order: refresh the native UI, try to mark the UI
        /// ready, then request a probe.
        /// </summary>
        internal static void GameUiStarted()
        {
            try
            {
                UiKitRuntime runtime = _runtime;
                if (runtime == null) return;
                runtime.NativeUi.Refresh();
                runtime.TryMarkUiReady();
                runtime.RequestReadyProbe();
            }
            catch (Exception ex) { UiLog.OnceError("game:started", "game UI start hook failed: " + ex); }
        }

        /// <summary>
        /// Shared by Open and Close. The state comes from modal.Opened, not from which patch fired.
        /// </summary>
        internal static void DialogChanged(DKInterface.ConfirmModal modal)
        {
            try
            {
                UiKitRuntime runtime = _runtime;
                if (runtime == null || modal == null) return;
                // The open flag is read after the game method ran. For example, a Close postfix
                // where Opened is now false reports the dialog as closed.
                runtime.Layers.SetDialogOpen(modal.Opened);
            }
            catch (Exception ex) { UiLog.OnceError("game:dialog", "dialog hook failed: " + ex.Message); }
        }

        internal static void RowStarted(DKInterface.ScoreboardRow row)
        {
            // A null runtime skips the call, so rows started before Install or after Uninstall are
            // never reported.
            try { _runtime?.NativeUi.OnScoreboardRowReady(row); }
            catch (Exception ex) { UiLog.OnceError("scoreboard:row", "scoreboard row hook failed: " + ex); }
        }

        internal static void ScoreboardShown(DKInterface.Scoreboard scoreboard)
        {
            try { _runtime?.NativeUi.OnScoreboardShown(scoreboard); }
            catch (Exception ex) { UiLog.OnceError("scoreboard:shown", "scoreboard shown hook failed: " + ex); }
        }

        internal static void RulesOpened(DKMeta.Rules rules)
        {
            try { _runtime?.NativeUi.OnRulesScreen(rules); }
            catch (Exception ex) { UiLog.OnceError("rules:screen", "Rules screen hook failed: " + ex); }
        }

        internal static void SettingsGenerated(DKMeta.SettingSetInterface set)
        {
            // Runs after the game has built the elements of one setting set, so the host sees them
            // already populated.
            try { _runtime?.NativeUi.OnSettingsGenerated(set); }
            catch (Exception ex) { UiLog.OnceError("settings:generated", "Settings generate hook failed: " + ex); }
        }

        internal static void SettingsScreenOpened(DKMeta.SettingSetsInterface settings)
        {
            try { _runtime?.NativeUi.OnSettingsScreen(settings); }
            catch (Exception ex) { UiLog.OnceError("settings:screen-open", "Settings screen open hook failed: " + ex); }
        }

        internal static void SettingsScreenClosed(DKMeta.SettingSetsInterface settings)
        {
            // Runs on OnDisable, which also fires when the screen is only hidden rather than
            // destroyed.
            try { _runtime?.NativeUi.OnSettingsScreenHidden(settings); }
            catch (Exception ex) { UiLog.OnceError("settings:screen-close", "Settings screen close hook failed: " + ex); }
        }

        internal static void RowIslandChanged(DKInterface.ScoreboardRow row)
        {
            try { _runtime?.NativeUi.OnScoreboardRowChanged(row); }
            catch (Exception ex) { UiLog.OnceError("scoreboard:island", "scoreboard island hook failed: " + ex); }
        }

        /// <summary>
        /// Returning false skips the game's lookup and returns the rules screen's tree; any failure
        /// or missing tree falls back to the game's own method.
        /// </summary>
        internal static bool TechTreePrefix(Civilization civilization, ref TechTree result)
        {
            try
            {
                UiKitRuntime runtime = _runtime;
                TechTree tree;
                // The enum is cast to int to key the lookup. A tree must be found and be non-null;
                // otherwise the code drops through and returns true.
                if (runtime != null && runtime.NativeUi.TryGetRulesTree((int)civilization, out tree)
                    && tree != null)
                {
                    // This result only matters because the method then returns false; on the true
                    // path the original method overwrites it.
                    result = tree;
                    return false;
                }
            }
            catch (Exception ex) { UiLog.OnceError("rules:tree", "tech tree hook failed: " + ex); }
            return true;
        }

        /// <summary>
        /// Civilization values 0..4 always go to the game unchanged; only higher values can be
        /// redirected to the skins of another civilization.
        /// </summary>
        internal static bool SkinsPrefix(PlayerSkins instance, Civilization value)
        {
            // The setter is re-entered by the assignment below; the flag lets that inner call run
            // the game's own setter.
            if (_busySkins) return true;
            // Example: a value of 2 returns true on the next line and the game handles it. A value
            // of 7 for which TryGetSkinsLike gives 3 is redirected instead.
            int requested = (int)value;
            if (requested >= 0 && requested <= 4) return true;
            try
            {
                UiKitRuntime runtime = _runtime;
                int source;
                // With no runtime, or no mapping for the requested value, the game's setter runs
                // with that value unchanged.
                if (runtime == null || !runtime.NativeUi.TryGetSkinsLike(requested, out source)) return true;
                // Set before the nested assignment so that the re-entered prefix returns true at
                // once instead of looking the value up again.
                _busySkins = true;
                try
                {
                    // The property setter applies the source civilization's skins, then the field
                    // is set back to the requested value so the player keeps the added
                    // civilization.
                    instance.Civilization = (Civilization)source;
                    // Writes the backing field directly, so the setter does not run a second time.
                    // In the example above, the skins come from 3 while the stored civilization
                    // reads 7.
                    instance.civilization = value;
                }
                finally { _busySkins = false; }
                // Returning false skips the original setter, which already ran through the nested
                // call.
                return false;
            }
            catch (Exception ex)
            {
                // Reset again in case the exception came before the inner finally ran.
                _busySkins = false;
                UiLog.OnceError("rules:skins", "civilization skin hook failed: " + ex);
            }
            // After a failure the original setter runs with the requested value, as if no redirect
            // existed.
            return true;
        }
    }

    /// <summary>
    /// Postfix on the row's Start; it runs once the game has initialised the row.
    /// </summary>
    [HarmonyPatch(typeof(ScoreboardRow), "Start")]
    internal static class ScoreboardRowStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ScoreboardRow __instance)
        {
            NativeHooks.RowStarted(__instance);
        }
    }

    /// <summary>
    /// Start, Populate and OnEnable all route to the same handler, so OnScoreboardShown may run
    /// several times for one scoreboard.
    /// </summary>
    [HarmonyPatch(typeof(Scoreboard), "Start")]
    internal static class ScoreboardStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Scoreboard __instance)
        {
            NativeHooks.ScoreboardShown(__instance);
        }
    }

    [HarmonyPatch(typeof(Scoreboard), "Populate")]
    internal static class ScoreboardPopulatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Scoreboard __instance)
        {
            NativeHooks.ScoreboardShown(__instance);
        }
    }

    [HarmonyPatch(typeof(Scoreboard), "OnEnable")]
    internal static class ScoreboardEnablePatch
    {
        [HarmonyPostfix]
        public static void Postfix(Scoreboard __instance)
        {
            NativeHooks.ScoreboardShown(__instance);
        }
    }

    /// <summary>
    /// Awake and OnEnable both report the rules screen, so the handler can be called twice on first
    /// open.
    /// </summary>
    [HarmonyPatch(typeof(DKMeta.Rules), "Awake")]
    internal static class RulesAwakePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKMeta.Rules __instance)
        {
            NativeHooks.RulesOpened(__instance);
        }
    }

    [HarmonyPatch(typeof(DKMeta.Rules), "OnEnable")]
    internal static class RulesEnablePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKMeta.Rules __instance)
        {
            NativeHooks.RulesOpened(__instance);
        }
    }

    /// <summary>
    /// Harmony binds the prefix argument by name, so civilization must match the patched method's
    /// parameter name. __result is the method's return value.
    /// </summary>
    [HarmonyPatch(typeof(Technologies), "TechTree")]
    internal static class TechTreeLookupPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(Civilization civilization, ref TechTree __result)
        {
            return NativeHooks.TechTreePrefix(civilization, ref __result);
        }
    }

    /// <summary>
    /// Targets the property setter rather than a method; a prefix that returns false stops the
    /// setter body from running.
    /// </summary>
    [HarmonyPatch(typeof(PlayerSkins), "Civilization", MethodType.Setter)]
    internal static class PlayerSkinsCivilizationPatch
    {
        [HarmonyPrefix]
        public static bool Prefix(PlayerSkins __instance, Civilization value)
        {
            return NativeHooks.SkinsPrefix(__instance, value);
        }
    }

    [HarmonyPatch(typeof(DKMeta.SettingSetInterface), "GenerateElements")]
    internal static class SettingsGeneratePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKMeta.SettingSetInterface __instance)
        {
            NativeHooks.SettingsGenerated(__instance);
        }
    }

    [HarmonyPatch(typeof(DKMeta.SettingSetsInterface), "OnEnable")]
    internal static class SettingsScreenEnablePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKMeta.SettingSetsInterface __instance)
        {
            NativeHooks.SettingsScreenOpened(__instance);
        }
    }

    [HarmonyPatch(typeof(DKMeta.SettingSetsInterface), "OnDisable")]
    internal static class SettingsScreenDisablePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKMeta.SettingSetsInterface __instance)
        {
            NativeHooks.SettingsScreenClosed(__instance);
        }
    }

    /// <summary>
    /// This patch and the interface start patch both feed GameUiStarted, whichever screen starts
    /// first.
    /// </summary>
    [HarmonyPatch(typeof(DKMeta.MainMenu), "Start")]
    internal static class MainMenuStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix() { NativeHooks.GameUiStarted(); }
    }

    [HarmonyPatch(typeof(DKInterface.Interface), "Start")]
    internal static class InterfaceStartPatch
    {
        [HarmonyPostfix]
        public static void Postfix() { NativeHooks.GameUiStarted(); }
    }

    /// <summary>
    /// Postfix, so Opened already holds the state that Open produced when DialogChanged reads it.
    /// </summary>
    [HarmonyPatch(typeof(DKInterface.ConfirmModal), "Open")]
    internal static class DialogOpenPatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKInterface.ConfirmModal __instance) { NativeHooks.DialogChanged(__instance); }
    }

    [HarmonyPatch(typeof(DKInterface.ConfirmModal), "Close")]
    internal static class DialogClosePatch
    {
        [HarmonyPostfix]
        public static void Postfix(DKInterface.ConfirmModal __instance) { NativeHooks.DialogChanged(__instance); }
    }

    /// <summary>
    /// Fires after every assignment to the row's Island property, including assignments of the same
    /// value.
    /// </summary>
    [HarmonyPatch(typeof(ScoreboardRow), "Island", MethodType.Setter)]
    internal static class ScoreboardRowIslandPatch
    {
        [HarmonyPostfix]
        public static void Postfix(ScoreboardRow __instance)
        {
            NativeHooks.RowIslandChanged(__instance);
        }
    }

    /// <summary>
    /// Weak keys let a row's entry vanish with its lifetime object; Detach notifies the host at
    /// most once because the entry is removed before the callback.
    /// </summary>
    internal static class ScoreboardRowLifetimeRegistry
    {
        /// <summary>
        /// A class rather than a struct, so Bind can update an existing entry in place through the
        /// reference it gets from TryGetValue.
        /// </summary>
        private sealed class Binding { public NativeUiHost Host; public DKInterface.ScoreboardRow Row; }
        /// <summary>
        /// The table holds no strong reference to its key, so a lifetime object that is never
        /// detached can still be collected, and its entry goes with it.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ScoreboardRowLifetime, Binding> Table =
            new System.Runtime.CompilerServices.ConditionalWeakTable<ScoreboardRowLifetime, Binding>();
        public static void Bind(ScoreboardRowLifetime owner, NativeUiHost host, DKInterface.ScoreboardRow row)
        {
            // A null owner is ignored, because ConditionalWeakTable rejects null keys.
            if (owner == null) return;
            Binding binding;
            // Binding the same owner again replaces host and row instead of adding, since
            // ConditionalWeakTable.Add throws on a duplicate key.
            if (Table.TryGetValue(owner, out binding)) { binding.Host = host; binding.Row = row; return; }
            Table.Add(owner, new Binding { Host = host, Row = row });
        }
        public static void Detach(ScoreboardRowLifetime owner)
        {
            Binding binding;
            if (owner == null || !Table.TryGetValue(owner, out binding)) return;
            // The entry is removed even when its Host is null, so a later Detach on the same owner
            // returns early.
            Table.Remove(owner);
            // Failures are logged once under a fixed key, so repeated teardown errors do not flood
            // the log.
            try { binding.Host?.OnScoreboardRowDestroyed(binding.Row); }
            catch (Exception ex) { UiLog.Once("scoreboard:lifetime", "scoreboard row lifetime cleanup failed: " + ex.Message); }
        }
    }
    /// <summary>
    /// Same scheme as the scoreboard registry, keyed by the settings screen's lifetime object.
    /// </summary>
    internal static class SettingsScreenLifetimeRegistry
    {
        private sealed class Binding { public NativeUiHost Host; public DKMeta.SettingSetsInterface Settings; }
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SettingsScreenLifetime, Binding> Table =
            new System.Runtime.CompilerServices.ConditionalWeakTable<SettingsScreenLifetime, Binding>();
        public static void Bind(SettingsScreenLifetime owner, NativeUiHost host, DKMeta.SettingSetsInterface settings)
        {
            if (owner == null) return;
            Binding binding;
            // As with rows, binding the same owner again replaces the host and screen in place
            // instead of calling Add on an existing key.
            if (Table.TryGetValue(owner, out binding)) { binding.Host = host; binding.Settings = settings; return; }
            Table.Add(owner, new Binding { Host = host, Settings = settings });
        }
        public static void Detach(SettingsScreenLifetime owner)
        {
            Binding binding;
            if (owner == null || !Table.TryGetValue(owner, out binding)) return;
            // Removal comes before the callback, which keeps a nested Detach from notifying the
            // host a second time.
            Table.Remove(owner);
            try { binding.Host?.OnSettingsScreenDestroyed(binding.Settings); }
            catch (Exception ex) { UiLog.Once("settings:lifetime", "settings screen lifetime cleanup failed: " + ex.Message); }
        }
    }
    /// <summary>
    /// Plain data holder whose fields carry no logic of their own.
    /// </summary>
    internal sealed class NativeScene
    {
        public Transform TopBar;
        /// <summary>
        /// Starts as an empty array rather than null, so code that never assigns rows can still
        /// enumerate it.
        /// </summary>
        public System.Collections.Generic.IReadOnlyList<DKInterface.ScoreboardRow> ScoreboardRows =
            Array.Empty<DKInterface.ScoreboardRow>();
        public DKMeta.SettingSetsInterface Settings;
        public DKMeta.Rules RulesScreen;
    }
}
