/*
 * Tracks which host and game object belong to each scoreboard-row or settings-screen lifetime
 * object, so that when a lifetime object is detached, the host learns which row or screen went
 * away. Both registries use a ConditionalWeakTable, which does not keep the lifetime object alive.
 * NativeScene groups the game UI references found in the current scene.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DiceKingdoms.Interface;
using UnityEngine;
namespace MelsaNex.UiKit.Native;

internal static class ScoreboardRowLifetimeRegistry
{
    private sealed class Binding
    {
        public NativeUiHost Host;
        public ScoreboardRow Row;
    }

    private static readonly ConditionalWeakTable<ScoreboardRowLifetime, Binding> Table =
        new ConditionalWeakTable<ScoreboardRowLifetime, Binding>();

    public static void Bind(ScoreboardRowLifetime owner, NativeUiHost host, ScoreboardRow row)
    {
        if (owner == null) return;
        // A second Bind for the same owner overwrites the existing binding, since Add throws on a
        // duplicate key.
        if (Table.TryGetValue(owner, out Binding existing))
        {
            existing.Host = host;
            existing.Row = row;
        }
        else
        {
            Table.Add(owner, new Binding { Host = host, Row = row });
        }
    }

    public static void Detach(ScoreboardRowLifetime owner)
    {
        if (owner == null || !Table.TryGetValue(owner, out Binding binding)) return;
        // Removing the entry before the callback means the host hears about a binding at most
        // once, and a second Detach finds nothing.
        Table.Remove(owner);
        try { binding.Host?.OnScoreboardRowDestroyed(binding.Row); }
        catch (System.Exception ex) { UiLog.Once("scoreboard:lifetime", "scoreboard row lifetime cleanup failed: " + ex.Message); }
    }
}

internal static class SettingsScreenLifetimeRegistry
{
    private sealed class Binding
    {
        public NativeUiHost Host;
        public DiceKingdoms.Meta.SettingSetsInterface Settings;
    }

    private static readonly ConditionalWeakTable<SettingsScreenLifetime, Binding> Table =
        new ConditionalWeakTable<SettingsScreenLifetime, Binding>();

    public static void Bind(SettingsScreenLifetime owner, NativeUiHost host,
                            DiceKingdoms.Meta.SettingSetsInterface settings)
    {
        if (owner == null) return;
        if (Table.TryGetValue(owner, out Binding existing))
        {
            existing.Host = host;
            existing.Settings = settings;
        }
        else
        {
            Table.Add(owner, new Binding { Host = host, Settings = settings });
        }
    }

    public static void Detach(SettingsScreenLifetime owner)
    {
        if (owner == null || !Table.TryGetValue(owner, out Binding binding)) return;
        Table.Remove(owner);
        // As with rows, the entry is already gone, so a failing callback is logged once and not
        // retried.
        try { binding.Host?.OnSettingsScreenDestroyed(binding.Settings); }
        catch (System.Exception ex)
        { UiLog.Once("settings:lifetime", "settings screen lifetime cleanup failed: " + ex.Message); }
    }
}

internal sealed class NativeScene
{
    public Transform TopBar;
    public DiceKingdoms.Meta.SettingSetsInterface Settings;

    public DiceKingdoms.Meta.Rules RulesScreen;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ScoreboardRow> ScoreboardRows = System.Array.Empty<ScoreboardRow>();
}
