/*
 * Init-only option objects that describe native UI to add: top bar buttons, settings blocks and
 * tabs, scoreboard columns and rule book civilizations.
 */
using System;
using UnityEngine;

namespace MelsaNex.UiKit.Native {
  public sealed class TopBarButtonSpec {
    public string Id                  { get; init; }
    public string IconName            { get; init; }
    public Sprite Icon                { get; init; }
    public string Tooltip             { get; init; }
    public Action OnClick             { get; init; }
    /// <summary>
    /// Both this flag and InitiallyInteractable are true unless the caller sets them.
    /// </summary>
    public bool   InitiallyVisible    { get; init; } = true;
    public bool   InitiallyInteractable { get; init; } = true;
    public int    Order               { get; init; }
  }

  public sealed class SettingsBlockSpec {
    public string   Id    { get; init; }
    public string   Title { get; init; }
    /// <summary>
    /// Blocks go on the Game page unless another page is given.
    /// </summary>
    public SettingsPage Page { get; init; } = SettingsPage.Game;
    public int      Order { get; init; }
    /// <summary>
    /// Callback that receives the block's handle to fill in its content.
    /// </summary>
    public Action<SettingsBlockHandle> Build { get; init; }
  }

  public sealed class SettingsTabSpec {
    public string   Id    { get; init; }
    public string   Title { get; init; }
    public Action<SettingsTabHandle> Build { get; init; }
  }

  public sealed class ScoreboardColumnSpec {
    public string  Id      { get; init; }
    public string  Tooltip { get; init; }
    public Sprite  Icon    { get; init; }
  }

  public sealed class RulesCivilizationSpec {
    public string Key        { get; init; }
    public string Name       { get; init; }
    /// <summary>
    /// A factory delegate rather than a tree, so the tree is built only when the delegate is
    /// invoked.
    /// </summary>
    public Func<DiceKingdoms.Game.TechTree> TechTree { get; init; }
    public int    SkinsLike  { get; init; }
  }
}
