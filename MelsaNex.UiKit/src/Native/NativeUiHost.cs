/*
 * Keeps a list of native UI handles (top-bar buttons, settings tabs and blocks, scoreboard columns
 * and Rules-screen civilizations) and drives each one against the game screens it targets. Game
 * screen events and canvas layout changes arrive through the On* methods. These cache the current
 * settings, rules and scoreboard objects, then refresh the matching handles against a freshly
 * captured NativeScene. Refresh, settings-sync, scoreboard-sync and refit requests are each merged
 * through a queued flag and a LayoutOnce callback. Detach drops scene references but keeps the
 * handles for reattachment. Dispose sets a flag that makes most later entry points return early,
 * then disposes every handle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal sealed class NativeUiHost
{
    /// <summary>
    /// Holds every registered handle in registration order. Most loops walk a ToArray snapshot
    /// because handle callbacks may register or unregister while the loop runs, which would
    /// otherwise throw on a changed List.
    /// </summary>
    private readonly List<NativeHandle> _bindings = new();
    /// <summary>
    /// Cached scoreboard rows. A destroyed Unity row compares equal to null and is pruned before
    /// each scene capture.
    /// </summary>
    private readonly List<ScoreboardRow> _scoreboardRows = new();
    private SettingSetsInterface? _settingsScreen;
    private Rules? _rulesScreen;
    private Scoreboard? _scoreboardScreen;
    /// <summary>
    /// Each queued flag is set when its LayoutOnce callback is scheduled and cleared at the start
    /// of that callback, so repeated requests before the callback runs schedule it only once.
    /// </summary>
    private bool _settingsSyncQueued;
    private bool _scoreboardSyncQueued;
    private bool _scoreboardRefitQueued;
    private bool _refreshQueued;
    private bool _disposed;
    private int _topBarSequence;
    private int _settingsBlockSequence;

    internal bool HasRegistrations => _bindings.Count > 0;

    /// <summary>
    /// The pre-increment makes the first value 1, then 2, 3 and so on. Later calls always get
    /// larger numbers, so these can order items that share an Order value.
    /// </summary>
    internal int NextTopBarSequence() => ++_topBarSequence;

    internal int NextSettingsBlockSequence() => ++_settingsBlockSequence;

    /// <summary>
    /// Collects only live buttons that sit in the given bar, sorts them by Order and then Sequence,
    /// and moves each one to its rank. Example: buttons (Order 5, Seq 1), (0, 3) and (0, 2) end at
    /// indexes 2, 1 and 0.
    /// </summary>
    internal void ReorderTopBar(Transform? bar)
    {
        if (bar == null) return;
        var handles = new List<TopBarButtonHandle>();
        foreach (var handle in _bindings.ToArray())
        {
            if (handle is TopBarButtonHandle button && !button.IsDisposed && button.IsInBar(bar))
            {
                handles.Add(button);
            }
        }

        handles.Sort((left, right) =>
        {
            var byOrder = left.Order.CompareTo(right.Order);
            return byOrder == 0 ? left.Sequence.CompareTo(right.Sequence) : byOrder;
        });
        for (var i = 0; i < handles.Count; i++)
        {
            var handle = handles[i];
            UiGuard.Run("topbar.order", () => handle.MoveToIndex(i), handle.OwnerId);
        }
    }

    /// <summary>
    /// True while at least one live scoreboard column is not Unsupported. A canvas layout change
    /// requests a refit only when this holds.
    /// </summary>
    internal bool HasScoreboardColumns
    {
        get
        {
            for (var i = 0; i < _bindings.Count; i++)
            {
                if (_bindings[i] is ScoreboardColumnHandle { IsDisposed: false, State: not NativeState.Unsupported })
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// True while at least one live settings block is not Unsupported. A canvas layout change
    /// requests a chrome refresh only when this holds.
    /// </summary>
    internal bool HasSettingsBlocks
    {
        get
        {
            for (var i = 0; i < _bindings.Count; i++)
            {
                if (_bindings[i] is SettingsBlockHandle { IsDisposed: false, State: not NativeState.Unsupported })
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Lets a block that is being disposed pass itself as except. OnSettingsBlockDisposed can then
    /// ask whether any other live block on the same page still has rows attached.
    /// </summary>
    internal bool HasAttachedSettingsRows(SettingsPage page, SettingsBlockHandle? except = null)
    {
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            if (!ReferenceEquals(handles[i], except) && handles[i] is SettingsBlockHandle
                {
                    IsDisposed: false,
                    State: not NativeState.Unsupported
                } block && block.Page == page && block.HasAttachedRows)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A handle already in the list is not added twice, but it is still refreshed against a new
    /// scene. After Dispose, the handle is only marked Unsupported and is never tracked. If adding
    /// it to its scope's Owned list fails, the error is logged once and the handle stays
    /// registered.
    /// </summary>
    internal T Register<T>(T handle) where T : NativeHandle
    {
        if (handle == null) throw new ArgumentNullException(nameof(handle));
        if (_disposed)
        {
            handle.MarkUnsupported("UiKit is shutting down");
            return handle;
        }

        if (!_bindings.Contains(handle))
        {
            _bindings.Add(handle);
            try
            {
                handle.Scope.Owned.Add(handle);
            }
            catch (Exception exception)
            {
                UiLog.OnceError("native:register", "could not track a native registration: " + exception);
            }
        }

        UiGuard.Run("native.register", () => RefreshOne(handle, CaptureScene()), handle.OwnerId);
        return handle;
    }

    /// <summary>
    /// Removing a handle that is not in the list, for example after Dispose has cleared it, does
    /// nothing.
    /// </summary>
    internal void Unregister(NativeHandle? handle)
    {
        if (handle != null) _bindings.Remove(handle);
    }

    /// <summary>
    /// Rebuilds every cached scene target from scratch, unlike CaptureScene, which only fills gaps.
    /// The scoreboard layout is reset, the screens and rows are looked up again, their roots are
    /// watched, and then every live handle is refreshed against one captured scene.
    /// </summary>
    internal void Refresh()
    {
        if (_disposed) return;
        UiGuard.Run("scoreboard.reset", ScoreboardLayout.Reset);
        _settingsScreen = UiGuard.Func("native.find-settings", GameUi.FindSettings);
        _rulesScreen = UiGuard.Func("native.find-rules", GameUi.FindRules);
        _scoreboardRows.Clear();
        var scoreboard = UiGuard.Func("native.find-scoreboard", GameUi.FindScoreboardRows);
        if (scoreboard != null) _scoreboardRows.AddRange(scoreboard);
        TrackSceneTargets();
        RefreshAll();
    }

    /// <summary>
    /// Handles stay in the list after being detached with SceneChanged. Their Detached state is
    /// among the states RetryWaiting retries, so a later layout change or Refresh can attach them
    /// again.
    /// </summary>
    internal void Detach()
    {
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            var handle = handles[i];
            if (handle != null)
            {
                UiGuard.Run("native.detach", () => handle.Detach(NativeDetachReason.SceneChanged),
                    handle.OwnerId);
            }
        }

        _scoreboardRows.Clear();
        _settingsScreen = null;
        _rulesScreen = null;
        _scoreboardScreen = null;
        UiGuard.Run("scoreboard.reset", ScoreboardLayout.Reset);
        UiGuard.Run("settings.chrome.reset", SettingsPageChrome.Reset);
    }

    /// <summary>
    /// Retries handles still waiting for a target. It then queues a scoreboard refit and a settings
    /// chrome refresh, but only when live handles of those kinds exist.
    /// </summary>
    internal void OnCanvasLayoutChanged()
    {
        if (_disposed) return;
        RetryWaiting();
        if (HasScoreboardColumns) RequestScoreboardRefit();
        if (HasSettingsBlocks) SettingsPageChrome.RequestRefresh();
    }

    internal void OnSettingsScreen(SettingSetsInterface settings)
    {
        if (_disposed || settings == null) return;
        _settingsScreen = settings;
        RequestSettingsSync();
    }

    private void RequestSettingsSync()
    {
        if (_disposed || _settingsSyncQueued) return;
        _settingsSyncQueued = true;
        LayoutOnce.Request(SyncSettingsScreen);
    }

    /// <summary>
    /// The flag is cleared first, so a request made during this sync schedules another pass. The
    /// screen is read from the cache when the callback runs, so the latest OnSettingsScreen call
    /// wins.
    /// </summary>
    private void SyncSettingsScreen()
    {
        _settingsSyncQueued = false;
        if (_disposed) return;
        var settings = _settingsScreen;
        if (settings == null) return;
        EnsureSettingsLifetime(settings);
        WatchRoot(settings.transform);
        RefreshMatching(handle => handle is SettingsTabHandle or SettingsBlockHandle);
        SettingsPageChrome.RequestRefresh();
    }

    /// <summary>
    /// Forgets the cached settings screen only when the hidden screen is the cached one. A null
    /// argument, no cached screen, equal Pointer values, or a Pointer comparison that throws all
    /// count as a match. Any other screen leaves the cache alone.
    /// </summary>
    internal void OnSettingsScreenHidden(SettingSetsInterface? settings)
    {
        if (_disposed) return;
        var matches = settings == null;
        if (!matches)
        {
            var current = _settingsScreen;
            if (current == null) matches = true;
            else
            {
                try
                {
                    matches = current.Pointer == settings!.Pointer;
                }
                catch
                {
                    matches = true;
                }
            }
        }

        if (!matches) return;
        _settingsScreen = null;
        SettingsPageChrome.OnScreenHidden();
    }

    internal void OnSettingsScreenDestroyed(SettingSetsInterface? settings)
    {
        if (_disposed) return;
        OnSettingsScreenHidden(settings);
    }

    /// <summary>
    /// Finds which page the generated set belongs to and lets every live, supported block for that
    /// page react, in Order then Sequence order. Page chrome is then applied according to whether
    /// any block on that page has rows attached.
    /// </summary>
    internal void OnSettingsGenerated(SettingSetInterface set)
    {
        if (_disposed || set == null) return;
        SettingsPage? page;
        try
        {
            page = SettingsPages.PageOf(set);
        }
        catch (Exception exception)
        {
            UiLog.OnceError("settings:page-of", "could not identify a settings page: " + exception.Message);
            return;
        }

        // A set that belongs to no known page is ignored.
        if (page == null) return;
        WatchRoot(set.transform);
        var blocks = new List<SettingsBlockHandle>();
        foreach (var handle in _bindings.ToArray())
        {
            if (handle is SettingsBlockHandle block && !block.IsDisposed && block.State != NativeState.Unsupported &&
                block.Page == page.Value)
            {
                blocks.Add(block);
            }
        }

        blocks.Sort((left, right) =>
        {
            var byOrder = left.Order.CompareTo(right.Order);
            return byOrder == 0 ? left.Sequence.CompareTo(right.Sequence) : byOrder;
        });
        foreach (var block in blocks)
        {
            UiGuard.Run("settings.block.generated", () => block.OnPageGenerated(set), block.OwnerId);
        }

        // This is computed after all blocks have run, so rows they attached just now are counted.
        var hasRows = HasAttachedSettingsRows(page.Value);
        UiGuard.Run("settings.chrome", () => SettingsPageChrome.Apply(set, hasRows));
        SettingsPageChrome.RequestRefresh();
    }

    /// <summary>
    /// Moves each row view to the last sibling, block by block in sorted order, which leaves the
    /// rows at the end of their parent in that order. Example: block A (Order 0) with rows a1, a2
    /// and block B (Order 0, higher Sequence) with row b1 end as …, a1, a2, b1.
    /// </summary>
    internal void ReorderSettingsBlocks(SettingSetInterface set)
    {
        if (set == null || _disposed) return;
        var blocks = new List<SettingsBlockHandle>();
        foreach (var handle in _bindings.ToArray())
        {
            if (handle is SettingsBlockHandle block && !block.IsDisposed && block.IsPageAlive && block.IsOnPage(set))
                {
                    blocks.Add(block);
                }
        }

        if (blocks.Count == 0) return;
        blocks.Sort((left, right) =>
        {
            var byOrder = left.Order.CompareTo(right.Order);
            return byOrder == 0 ? left.Sequence.CompareTo(right.Sequence) : byOrder;
        });
        for (var i = 0; i < blocks.Count; i++)
        {
            var rows = blocks[i].Rows;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                // Rows with no view or GameObject are skipped and keep their place.
                var go = rows[rowIndex].View?.Go;
                if (go != null) go.transform.SetAsLastSibling();
            }
        }
    }

    /// <summary>
    /// Keeps the page chrome while another block on the page still has rows, and restores it
    /// otherwise. The disposing block is passed as except so its own rows are not counted. Nothing
    /// happens if the page's set can't be found.
    /// </summary>
    internal void OnSettingsBlockDisposed(SettingsBlockHandle? block)
    {
        if (_disposed || block == null) return;
        var set = SettingsPages.Find(block.Page);
        if (set == null) return;
        if (HasAttachedSettingsRows(block.Page, block))
        {
            UiGuard.Run("settings.chrome.keep", () => SettingsPageChrome.Apply(set, true));
            return;
        }

        UiGuard.Run("settings.chrome.restore", () => SettingsPageChrome.Restore(set));
    }

    internal void OnScoreboardShown(Scoreboard scoreboard)
    {
        if (_disposed || scoreboard == null) return;
        _scoreboardScreen = scoreboard;
        RequestScoreboardSync();
    }

    /// <summary>
    /// Adds the row only once, ties its lifetime and canvas root to this host, refreshes the column
    /// handles and queues a refit.
    /// </summary>
    internal void OnScoreboardRowReady(ScoreboardRow row)
    {
        if (_disposed || row == null) return;
        if (!_scoreboardRows.Contains(row)) _scoreboardRows.Add(row);
        EnsureScoreboardLifetime(row);
        WatchRoot(row.transform);
        RefreshMatching(handle => handle is ScoreboardColumnHandle);
        RequestScoreboardRefit();
    }

    internal void OnScoreboardRowDestroyed(ScoreboardRow? row)
    {
        if (row == null || _disposed) return;
        _scoreboardRows.Remove(row);
        RefreshMatching(handle => handle is ScoreboardColumnHandle);
        RequestScoreboardRefit();
    }

    /// <summary>
    /// Reapplies each live column to the changed row only, not the whole board, then queues a
    /// refit.
    /// </summary>
    internal void OnScoreboardRowChanged(ScoreboardRow row)
    {
        if (row == null || _disposed) return;
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            if (handles[i] is ScoreboardColumnHandle column && !column.IsDisposed)
            {
                UiGuard.Run("scoreboard.reapply", () => column.ReapplyRow(row), column.OwnerId);
            }
        }

        RequestScoreboardRefit();
    }

    internal void OnRulesScreen(Rules rules)
    {
        if (_disposed || rules == null) return;
        _rulesScreen = rules;
        RefreshMatching(handle => handle is RulesCivilizationHandle);
    }

    internal RulesCivilizationHandle? FindCivilizationByKey(string key)
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            if (_bindings[i] is RulesCivilizationHandle civilization && !civilization.IsDisposed &&
                string.Equals(civilization.Key, key, StringComparison.Ordinal))
            {
                return civilization;
            }
        }

        return null;
    }

    /// <summary>
    /// Derives a stable id from the key with 32-bit FNV-1a over its UTF-16 chars, maps it into
    /// 1000..1000000999, and probes upward past ids held by other keys. Example: "a" hashes to
    /// 3826002220; 3826002220 % 1000000000 = 826002220, so the id is 826003220. If a different live
    /// key already holds that id, the next candidate is 826003221.
    /// </summary>
    internal int AllocateCivilizationId(string key)
    {
        // Unchecked lets the multiply wrap modulo 2^32, as FNV requires.
        unchecked
        {
            const uint offsetBasis = 2166136261;
            const uint prime = 16777619;
            var hash = offsetBasis;
            for (var i = 0; i < key.Length; i++)
            {
                hash = (hash ^ key[i]) * prime;
            }

            var id = 1000 + (int)(hash % 1000000000u);
            while (true)
            {
                var current = FindCivilizationById(id);
                // An id held by the same key is returned, so asking again for a live key gives
                // back its current id.
                if (current == null || string.Equals(current.Key, key, StringComparison.Ordinal)) return id;
                id++;
            }

        }
    }

    /// <summary>
    /// Returns the first live civilization with this id whose TryGetTree succeeds with a non-null
    /// tree. A match that fails is skipped rather than ending the search.
    /// </summary>
    internal bool TryGetRulesTree(int id, out global::DiceKingdoms.Game.TechTree? tree)
    {
        tree = null;
        for (var i = 0; i < _bindings.Count; i++)
        {
            if (_bindings[i] is not RulesCivilizationHandle civilization || civilization.IsDisposed ||
                civilization.CivilizationId != id || !civilization.TryGetTree(out var candidate) ||
                candidate == null) continue;
            tree = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Uses the first live civilization with the id. When none exists, the out value is 0.
    /// </summary>
    internal bool TryGetSkinsLike(int id, out int skinsLike)
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            if (_bindings[i] is RulesCivilizationHandle civilization && !civilization.IsDisposed &&
                civilization.CivilizationId == id)
            {
                skinsLike = civilization.SkinsLike;
                return true;
            }
        }

        skinsLike = 0;
        return false;
    }

    private RulesCivilizationHandle? FindCivilizationById(int id)
    {
        for (var i = 0; i < _bindings.Count; i++)
        {
            if (_bindings[i] is RulesCivilizationHandle civilization && !civilization.IsDisposed &&
                civilization.CivilizationId == id)
            {
                return civilization;
            }
        }

        return null;
    }

    internal void OnScoreboardColumnDisposed()
    {
        if (_disposed) return;
        RequestScoreboardRefit();
    }

    internal void RequestRefresh()
    {
        if (_disposed || _refreshQueued) return;
        _refreshQueued = true;
        LayoutOnce.Request(FlushRefresh);
    }

    private void FlushRefresh()
    {
        _refreshQueued = false;
        Refresh();
    }

    private void RequestScoreboardSync()
    {
        if (_disposed || _scoreboardSyncQueued) return;
        _scoreboardSyncQueued = true;
        LayoutOnce.Request(SyncScoreboard);
    }

    /// <summary>
    /// Replaces the cached rows only when the lookup returns a list. A null result keeps the old
    /// rows.
    /// </summary>
    private void SyncScoreboard()
    {
        _scoreboardSyncQueued = false;
        if (_disposed) return;
        var rows = UiGuard.Func("native.find-scoreboard", GameUi.FindScoreboardRows);
        if (rows != null)
        {
            _scoreboardRows.Clear();
            _scoreboardRows.AddRange(rows);
        }

        var scoreboard = _scoreboardScreen;
        if (scoreboard != null) WatchRoot(scoreboard.transform);
        RefreshMatching(handle => handle is ScoreboardColumnHandle);
        RequestScoreboardRefit();
    }

    private void RequestScoreboardRefit()
    {
        if (_disposed || _scoreboardRefitQueued) return;
        _scoreboardRefitQueued = true;
        LayoutOnce.Request(FlushScoreboardRefit);
    }

    private void FlushScoreboardRefit()
    {
        _scoreboardRefitQueued = false;
        RefitScoreboard();
    }

    /// <summary>
    /// The first pass only checks whether any handle is in a retryable state, so the lookups in
    /// CaptureScene run only when needed. Unsupported handles and any other states are never
    /// retried here.
    /// </summary>
    private void RetryWaiting()
    {
        var retry = false;
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            var state = handles[i].State;
            if (state is NativeState.Created or NativeState.Pending or NativeState.WaitingForTarget or NativeState.Attached or NativeState.Detached)
            {
                retry = true;
                break;
            }
        }

        if (!retry) return;
        var scene = UiGuard.Func("native.capture", CaptureScene);
        if (scene == null) return;
        for (var i = 0; i < handles.Length; i++)
        {
            var handle = handles[i];
            var state = handle.State;
            if (state is NativeState.Created or NativeState.Pending or NativeState.WaitingForTarget or NativeState.Attached or NativeState.Detached)
            {
                RefreshOne(handle, scene);
            }
        }
    }

    /// <summary>
    /// Adds up the cell counts from every live, supported column's PrepareLayout, counting 0 where
    /// that call fails, and takes the first non-null FirstCell as a size sample. Example: columns
    /// reporting 2 and 3 cells fit the board for 5. With no columns it fits for 0.
    /// </summary>
    private void RefitScoreboard()
    {
        if (_disposed) return;
        var cells = 0;
        var hasColumns = false;
        Transform? sample = null;
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            if (handles[i] is ScoreboardColumnHandle column && !column.IsDisposed &&
                column.State != NativeState.Unsupported)
            {
                hasColumns = true;
                cells += UiGuard.Value("scoreboard.layout", column.PrepareLayout, 0, column.OwnerId);
                // Once a sample is found, later columns are not asked for one. A null result moves
                // on to the next column.
                sample ??= UiGuard.Func("scoreboard.sample", () => column.FirstCell, column.OwnerId);
            }
        }

        UiGuard.Run("scoreboard.fit", () => ScoreboardLayout.FitBoard(hasColumns ? cells : 0, sample));
    }

    /// <summary>
    /// CaptureScene passes in the bar it has just found, which avoids a second FindActiveBar
    /// lookup.
    /// </summary>
    private void TrackSceneTargets(Transform? topBar = null)
    {
        topBar ??= UiGuard.Func("native.find-bar", GameUi.FindActiveBar);
        WatchRoot(topBar);
        if (_settingsScreen != null) EnsureSettingsLifetime(_settingsScreen);
        WatchRoot(_settingsScreen?.transform);
        WatchRoot(_rulesScreen?.transform);
        for (var i = 0; i < _scoreboardRows.Count; i++)
        {
            var row = _scoreboardRows[i];
            if (row == null) continue;
            EnsureScoreboardLifetime(row);
            WatchRoot(row.transform);
        }
    }

    /// <summary>
    /// Watches the hierarchy root, so targets under the same canvas lead to the same watched
    /// transform. A failure is logged once and does not stop the caller.
    /// </summary>
    private static void WatchRoot(Transform? transform)
    {
        if (transform == null) return;
        try
        {
            LayoutEvents.Watch(transform.root);
        }
        catch (Exception exception)
        {
            UiLog.Once("layout:scene-watch", "could not watch a scene canvas: " + exception.Message);
        }
    }

    /// <summary>
    /// Reuses an existing lifetime component so repeated calls don't stack a second one. Bind ties
    /// that component to this host and this row.
    /// </summary>
    private void EnsureScoreboardLifetime(ScoreboardRow row)
    {
        if (row == null) return;
        try
        {
            var go = row.gameObject;
            if (go == null) return;
            var lifetime = go.GetComponent<ScoreboardRowLifetime>();
            if (lifetime == null) lifetime = go.AddComponent<ScoreboardRowLifetime>();
            ScoreboardRowLifetimeRegistry.Bind(lifetime, this, row);
        }
        catch (Exception exception)
        {
            UiLog.Once("scoreboard:lifetime-add", "could not watch a scoreboard row: " + exception.Message);
        }
    }

    private void EnsureSettingsLifetime(SettingSetsInterface settings)
    {
        if (settings == null) return;
        try
        {
            var go = settings.gameObject;
            if (go == null) return;
            var lifetime = go.GetComponent<SettingsScreenLifetime>();
            if (lifetime == null) lifetime = go.AddComponent<SettingsScreenLifetime>();
            SettingsScreenLifetimeRegistry.Bind(lifetime, this, settings);
        }
        catch (Exception exception)
        {
            UiLog.Once("settings:lifetime-add", "could not watch the Settings screen: " + exception.Message);
        }
    }

    private void RefreshAll()
    {
        if (_disposed) return;
        var scene = UiGuard.Func("native.capture", CaptureScene);
        if (scene == null) return;
        RefreshMatching(_ => true, scene);
    }

    private void RefreshMatching(Func<NativeHandle, bool> predicate)
    {
        var scene = UiGuard.Func("native.capture", CaptureScene);
        if (scene == null) return;
        RefreshMatching(predicate, scene);
    }

    /// <summary>
    /// The predicate runs through UiGuard.Value with false as its fallback, so a failing predicate
    /// means the handle is not refreshed.
    /// </summary>
    private void RefreshMatching(Func<NativeHandle, bool> predicate, NativeScene scene)
    {
        var handles = _bindings.ToArray();
        for (var i = 0; i < handles.Length; i++)
        {
            var handle = handles[i];
            if (handle != null && !handle.IsDisposed &&
                UiGuard.Value("native.match", () => predicate(handle), false, handle.OwnerId))
            {
                RefreshOne(handle, scene);
            }
        }
    }

    /// <summary>
    /// Every refreshed live column queues a refit. The queued flag collapses these into one refit
    /// per callback.
    /// </summary>
    private void RefreshOne(NativeHandle handle, NativeScene scene)
    {
        UiGuard.Run("native.refresh", () => handle.Refresh(scene), handle.OwnerId);
        if (handle is ScoreboardColumnHandle && !handle.IsDisposed) RequestScoreboardRefit();
    }

    /// <summary>
    /// Fills gaps in the cache rather than replacing it. Rows are looked up only when none remain
    /// after pruning, and the rules and settings screens only when unset. The top bar is looked up
    /// on every call. Rows are copied to an array so the scene stays fixed if the cache list
    /// changes later.
    /// </summary>
    private NativeScene CaptureScene()
    {
        PruneTargets();
        if (_scoreboardRows.Count == 0)
        {
            var rows = UiGuard.Func("native.find-scoreboard", GameUi.FindScoreboardRows);
            if (rows != null) _scoreboardRows.AddRange(rows);
        }

        if (_rulesScreen == null) _rulesScreen = UiGuard.Func("native.find-rules", GameUi.FindRules);
        if (_settingsScreen == null) _settingsScreen = UiGuard.Func("native.find-settings", GameUi.FindSettings);
        var topBar = UiGuard.Func("native.find-bar", GameUi.FindActiveBar);
        TrackSceneTargets(topBar);
        return new NativeScene
        {
            TopBar = topBar,
            Settings = _settingsScreen,
            ScoreboardRows = _scoreboardRows.ToArray(),
            RulesScreen = _rulesScreen,
        };
    }

    /// <summary>
    /// Walks backwards so removing an entry doesn't shift the indexes still to be checked.
    /// </summary>
    private void PruneTargets()
    {
        for (var i = _scoreboardRows.Count - 1; i >= 0; i--)
        {
            if (_scoreboardRows[i] == null) _scoreboardRows.RemoveAt(i);
        }
    }

    /// <summary>
    /// The flag is set and the list cleared before any handle is disposed. Notifications raised
    /// during handle disposal (column or block disposed, Unregister) therefore return early or find
    /// nothing to remove. Handles are disposed newest first.
    /// </summary>
    internal void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        var handles = _bindings.ToArray();
        _bindings.Clear();
        for (var i = handles.Length - 1; i >= 0; i--)
        {
            var handle = handles[i];
            if (handle != null)
            {
                UiGuard.Run("native.dispose", handle.Dispose, handle.OwnerId);
            }
        }

        _scoreboardRows.Clear();
        _settingsScreen = null;
        _rulesScreen = null;
        _scoreboardScreen = null;
        _scoreboardSyncQueued = false;
        _scoreboardRefitQueued = false;
        _refreshQueued = false;
        UiGuard.Run("scoreboard.reset", ScoreboardLayout.Reset);
        UiGuard.Run("settings.chrome.reset", SettingsPageChrome.Reset);
    }
}
