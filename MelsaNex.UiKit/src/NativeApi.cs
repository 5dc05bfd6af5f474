/*
 * Groups the game-UI integration surfaces for one scope. The constructor builds each surface with
 * that same scope, and each is exposed as a read-only property.
 */
namespace MelsaNex.UiKit;

using MelsaNex.UiKit.Native;

/// <summary>The <c>scope.Native.*</c> surface: supported integration points inside the game's own UI.</summary>
public sealed class NativeApi {
  internal NativeApi(UiScope scope) {
    TopBar = new TopBarApi(scope);
    Settings = new SettingsApi(scope);
    Scoreboard = new ScoreboardApi(scope);
    Rules = new RulesApi(scope);
    Dialogs = new DialogsApi(scope);
  }

  public TopBarApi TopBar { get; }
  public SettingsApi Settings { get; }
  public ScoreboardApi Scoreboard { get; }
  public RulesApi Rules { get; }
  public DialogsApi Dialogs { get; }
}
