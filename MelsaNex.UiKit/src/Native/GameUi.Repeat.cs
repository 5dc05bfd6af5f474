using System.Collections.Generic;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.UiKit.Native {
  /// <summary>Shared anchors for native UI that needs the live game.</summary>
  internal static class GameUi {
    /// <summary>The root's top bar (in game).</summary>
    public const string BarMatch = "Meta/Buttons";
    /// <summary>The root's top bar (in menu).</summary>
    public const string BarMenu = "Top Right/Top Right Buttons";
    /// <summary>Rule book button on the top bar.</summary>
    public const string RulesButton = "Rules";
    /// <summary>Settings close button.</summary>
    public const string SettingsCloseButton = "Settings/Close Button";

    /// <summary>
    /// The in-game bar path is tried first. The menu bar is used only when the root has no in-game
    /// bar.
    /// </summary>
    public static Transform FindBar(Transform canvasRoot) {
      if (canvasRoot == null) return null;
      return canvasRoot.Find(BarMatch) ?? canvasRoot.Find(BarMenu);
    }

    /// <summary>
    /// Copies under our staging area are skipped. An active settings interface wins; otherwise the
    /// first inactive one is returned, or null if none exists.
    /// </summary>
    public static SettingSetsInterface FindSettings() {
      SettingSetsInterface inactive = null;
      foreach (var s in UnityEngine.Object.FindObjectsOfType<SettingSetsInterface>(true)) {
        if (s == null || Staging.IsOurs(s.transform)) continue;
        if (s.gameObject.activeInHierarchy) return s;
        inactive ??= s;
      }
      return inactive;
    }

    /// <summary>
    /// Only root canvases are checked, and only a bar that is active in the hierarchy is returned.
    /// Inactive bars give null.
    /// </summary>
    public static Transform FindActiveBar() {
      foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>(true)) {
        if (c == null || !c.isRootCanvas) continue;
        var t = FindBar(c.transform);
        if (t != null && t.gameObject.activeInHierarchy) return t;
      }
      return null;
    }

    /// <summary>The live rule book (<see cref="Rules"/>), preferring an active one.</summary>
    public static Rules FindRules() {
      // Same preference as FindSettings: the first active rule book wins, then the first inactive
      // one.
      Rules inactive = null;
      foreach (var r in UnityEngine.Object.FindObjectsOfType<Rules>(true)) {
        if (r == null || Staging.IsOurs(r.transform)) continue;
        if (r.gameObject.activeInHierarchy) return r;
        inactive ??= r;
      }
      return inactive;
    }

    /// <summary>All live score rows. Our staging area is excluded so a mod's own
    /// rebuilt row is never re-decorated.</summary>
    public static List<ScoreboardRow> FindScoreboardRows() {
      var result = new List<ScoreboardRow>();
      // The search includes inactive rows, so hidden scoreboards are decorated too.
      foreach (var r in UnityEngine.Object.FindObjectsOfType<ScoreboardRow>(true)) {
        if (r == null || Staging.IsOurs(r.transform)) continue;
        result.Add(r);
      }
      return result;
    }
  }
}
