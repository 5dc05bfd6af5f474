namespace MelsaNex.UiKit;

using System;
using MelsaNex.UiKit.Custom;

/// <summary>The <c>scope.Custom.*</c> surface: framed UI originated by this kit.</summary>
public sealed class CustomApi {
  private readonly UiScope _scope;

  internal CustomApi(UiScope scope) {
    _scope = scope;
  }

  /// <summary>The kit theme; shared by every custom widget.</summary>
  public UiTheme Theme => _scope.Runtime.Theme;

  /// <summary>
  /// Create a custom window in this scope's layer, initially hidden. Add
  /// content in the builder, then call <see cref="UiWindow.Show"/>. A throwing
  /// builder is disposed and null is returned; the runtime and scope survive.
  /// </summary>
  public UiWindow Window(Action<UiWindow> build = null) {
    if (!_scope.IsAlive) {
      UiLog.OnceError("custom:disposed-scope", "cannot create a window in a disposed scope");
      return null;
    }
    var window = UiGuard.Func(
      "window.create", () => new UiWindow(_scope), _scope.Id);
    if (window == null) {
      return null;
    }
    // The window joins the scope's owned list before the builder runs. If the cleanup below also
    // fails, the window is still in that list and is disposed again when the scope is disposed.
    _scope.Owned.Add(window);
    try {
      build?.Invoke(window);
      window.FinalizeBuild();
      // The builder or the finalize step may already have disposed the window. Only a window that
      // is still alive is returned.
      if (!window.IsAlive) {
        UiGuard.Run("window.cleanup", window.Dispose, _scope.Id);
        return null;
      }
      return window;
    } catch (Exception ex) {
      UiGuard.Report("window.build", ex, _scope.Id);
      UiGuard.Run("window.cleanup", window.Dispose, _scope.Id);
      return null;
    }
  }
}
