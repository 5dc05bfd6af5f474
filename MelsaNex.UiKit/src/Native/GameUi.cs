/*
 * Finds the game's own interface objects, either by a fixed child path under a canvas or by a
 * scene-wide search. The searches pass true to FindObjectsOfType, so inactive objects are
 * included. Any object that Staging.IsOurs marks as this kit's own copy is skipped. FindActiveBar
 * uses FindBar on each root canvas.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal static class GameUi
{
    /// <summary>
    /// These are relative paths for Transform.Find, where each slash steps one child level deeper.
    /// </summary>
    public const string BarMatch = "Meta/Buttons";
    public const string BarMenu = "Top Right/Top Right Buttons";
    public const string RulesButton = "Rules";
    public const string SettingsCloseButton = "Settings/Close Button";

    public static Transform FindBar(Transform canvasRoot)
    {
        if (canvasRoot == null) return null;
        // The match bar wins over the menu bar when both exist.
        return canvasRoot.Find(BarMatch) ?? canvasRoot.Find(BarMenu);
    }

    /// <summary>
    /// Prefers an active instance that is not ours. Otherwise it returns the first inactive one, or
    /// null.
    /// </summary>
    public static SettingSetsInterface FindSettings()
    {
        SettingSetsInterface inactive = null;
        // The array's order decides which inactive instance counts as first.
        var all = UnityEngine.Object.FindObjectsOfType<SettingSetsInterface>(true);
        for (var i = 0; i < all.Count; i++)
        {
            var candidate = all[i];
            if (candidate == null || Staging.IsOurs(candidate.transform)) continue;
            if (candidate.gameObject.activeInHierarchy) return candidate;
            inactive ??= candidate;
        }
        return inactive;
    }

    public static Transform FindActiveBar()
    {
        // Only root canvases are searched, and the first active bar wins.
        var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>(true);
        for (var i = 0; i < canvases.Count; i++)
        {
            var canvas = canvases[i];
            // Nested canvases are skipped, so a bar inside one is found only if its path from the
            // root canvas matches.
            if (canvas == null || !canvas.isRootCanvas) continue;
            var bar = FindBar(canvas.transform);
            if (bar != null && bar.gameObject.activeInHierarchy) return bar;
        }

        return null;
    }

    /// <summary>
    /// Works like FindSettings: the first active Rules that is not ours is returned at once;
    /// otherwise the first inactive one seen, or null.
    /// </summary>
    public static Rules FindRules()
    {
        Rules inactive = null;
        var all = UnityEngine.Object.FindObjectsOfType<Rules>(true);
        for (var i = 0; i < all.Count; i++)
        {
            var candidate = all[i];
            if (candidate == null || Staging.IsOurs(candidate.transform)) continue;
            if (candidate.gameObject.activeInHierarchy) return candidate;
            inactive ??= candidate;
        }
        return inactive;
    }

    public static List<ScoreboardRow> FindScoreboardRows()
    {
        var rows = new List<ScoreboardRow>();
        // Inactive rows are included and staged copies of our own are skipped.
        var all = UnityEngine.Object.FindObjectsOfType<ScoreboardRow>(true);
        for (var i = 0; i < all.Count; i++)
        {
            var row = all[i];
            if (row == null || Staging.IsOurs(row.transform)) continue;
            rows.Add(row);
        }

        // When no rows exist, this is an empty list, not null.
        return rows;
    }
}
