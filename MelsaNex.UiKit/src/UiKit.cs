namespace MelsaNex.UiKit;

using System;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using Custom;
using Native;

/// <summary>
/// Public entry point. The game does not discover or initialize this library
/// on its own: the consuming plugin initializes it first (typically in Load()), creates
/// scopes, and owns disposal — disposing is what guarantees its UI is
/// removed before either mod unloads.
/// </summary>
public static class UiKit {
  /// <summary>
  /// This is null until Initialize succeeds and null again after Shutdown. Readers copy it into a
  /// local first, so one call works against a single runtime.
  /// </summary>
  private static UiKitRuntime? _runtime;

  /// <summary>Whether a consumer has initialized the runtime.</summary>
  public static bool IsInitialized => _runtime != null;

  /// <summary>
  /// Initialize the runtime. Idempotent: calling it twice keeps the first
  /// runtime and logs a warning. Returns null when initialization fails (the
  /// game is never affected).
  /// </summary>
  internal static UiKitRuntime? Initialize(BasePlugin? plugin, UiOptions? options = null) =>
    Initialize(plugin?.Log, options);

  /// <summary>Initialization with a log source directly.</summary>
  internal static UiKitRuntime? Initialize(ManualLogSource? log, UiOptions? options = null) {
    if (_runtime != null) {
      UiLog.Warn("UiKit.Initialize called twice; keeping the existing runtime");
      return _runtime;
    }
    // The logger is set and the once-keys are reset before construction. A constructor failure is
    // then logged, and errors suppressed under a previous runtime can be reported again.
    UiLog.SetLogger(log);
    UiLog.ResetOnce();
    try {
      _runtime = new UiKitRuntime(log, options);
      return _runtime;
    } catch (Exception ex) {
      _runtime = null;
      UiLog.Error("UiKit initialization failed: " + ex);
      return null;
    }
  }

  /// <summary>
  /// Create a scope with custom and native APIs. Each scope is independent:
  /// its widgets, its callbacks, and its disposal. Returns null when the
  /// runtime is not initialized or disposed (the game is never affected).
  /// </summary>
  public static UiScope? CreateScope(string? id = null) {
    var runtime = _runtime;
    if (runtime == null) {
      UiLog.OnceError("uikit:not-initialized",
        "UiKit.CreateScope called before the UiKit plugin initialized the runtime; returning null");
      return null;
    }
    // A throwing scope creation is reported by the guard, and the caller gets null rather than the
    // exception.
    return UiGuard.Func("scope.create", () => runtime.CreateScope(id), "runtime");
  }

  /// <summary>Show the built-in demonstration window (diagnostic aid).</summary>
  public static void ShowDemo() => RunDemo("demo.show", runtime => runtime.ShowDemo());

  /// <summary>Hide the built-in demonstration window.</summary>
  public static void HideDemo() => RunDemo("demo.hide", runtime => runtime.HideDemo());

  /// <summary>Toggle the built-in demonstration window.</summary>
  public static void ToggleDemo() => RunDemo("demo.toggle", runtime => runtime.ToggleDemo());

  /// <summary>Rebuild the demonstration window's content.</summary>
  public static void RebuildDemo() => RunDemo("demo.rebuild", runtime => runtime.RebuildDemo());

  /// <summary>Whether the demonstration window is currently shown.</summary>
  public static bool IsDemoVisible {
    get {
      var runtime = _runtime;
      return runtime != null
        && UiGuard.Value("demo.visible", () => runtime.IsDemoVisible, false, "runtime");
    }
  }

  internal static void Shutdown() {
    var runtime = _runtime;
    // The field is cleared before disposal, so during teardown IsInitialized is already false and
    // new calls find no runtime.
    _runtime = null;
    if (runtime != null) {
      UiGuard.Run("runtime.shutdown", runtime.Dispose, "runtime");
    }
  }

  /// <summary>
  /// This uses the same once-key as CreateScope, so the not-initialized error is logged at most
  /// once across both paths.
  /// </summary>
  private static void RunDemo(string operation, Action<UiKitRuntime> action) {
    var runtime = _runtime;
    if (runtime == null) {
      UiLog.OnceError("uikit:not-initialized",
        "the UiKit runtime is not available; demo command ignored");
      return;
    }
    UiGuard.Run(operation, () => action(runtime), "runtime");
  }
}
