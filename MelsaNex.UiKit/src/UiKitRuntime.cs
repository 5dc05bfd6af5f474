/*
 * Builds the runtime-wide services, tracks every scope created through it, and decides when the
 * game UI counts as ready. Readiness needs two successful probes in a row: TryMarkUiReady sets a
 * candidate flag and queues a confirming probe through LayoutOnce, and only the second success
 * calls MarkUiReady, which runs the queued WhenReady builders once. Before readiness, each scene
 * load or unload clears a half-confirmed candidate and drops cached assets. Dispose sets its flags
 * first, unsubscribes, then tears down hooks, scopes (newest first) and caches, each step through
 * UiGuard.
 */
namespace MelsaNex.UiKit;

using System;
using System.Collections.Generic;
using BepInEx.Logging;
using Custom;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Native;
using UnityEngine.SceneManagement;

/// <summary>
/// The long-lived core behind <see cref="UiKit"/>. Owns all runtime-wide
/// registries; consumers reach it only through scopes and never own it
/// directly. All Unity work happens on the game thread.
/// </summary>
internal sealed class UiKitRuntime {
  /// <summary>
  /// The converted delegates are kept so Dispose can unsubscribe the same instances from
  /// SceneManager. They stay null if subscription failed.
  /// </summary>
  private UnityEngine.Events.UnityAction<Scene, LoadSceneMode>? _sceneLoaded;
  private UnityEngine.Events.UnityAction<Scene>? _sceneUnloaded;
  private DemoController? _demo;
  private int _windowIndex;
  /// <summary>
  /// Pre-incremented in NormalizeScopeId, so the first generated id is "scope-1", then "scope-2".
  /// </summary>
  private int _scopeIndex;
  private bool _disposed;
  private bool _uiReady;
  /// <summary>
  /// Set after one successful probe while a confirming probe is pending. Cleared by a failed probe,
  /// by readiness, and by scene changes that happen before readiness.
  /// </summary>
  private bool _uiReadyCandidate;

  /// <summary>
  /// Pairs a scope with its builder so RemoveReady can drop every pending builder of one scope by
  /// reference.
  /// </summary>
  private sealed class ReadyRegistration {
    internal ReadyRegistration(UiScope scope, Action<UiScope> build) {
      Scope = scope;
      Build = build;
    }

    internal UiScope Scope { get; }
    internal Action<UiScope> Build { get; }
  }

  private readonly List<UiScope> _scopes = new();
  private readonly List<ReadyRegistration> _readyCallbacks = new();

  /// <summary>
  /// An exception from any step before the scene subscription escapes to UiKit.Initialize, which
  /// then returns null. A failed scene subscription only logs a warning and construction goes on.
  /// </summary>
  internal UiKitRuntime(ManualLogSource? log, UiOptions? options) {
    Options = options ?? new UiOptions();
    UiLog.SetLogger(log);
    Assets = new AssetCatalog();
    Templates = new TemplateCatalog();
    Theme = new UiTheme(Assets);
    Layers = new LayerCanvases(this);
    NativeUi = new NativeUiHost();
    RegisterComponents();
    LayoutOnce.Begin();
    LayoutEvents.Activate();
    LayoutEvents.CanvasChanged += OnCanvasChanged;
    NativeHooks.Install(this);
    NativeTooltip.Attach(this);
    EscapeKey.Ensure(this);
    try {
      _sceneLoaded = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<Scene, LoadSceneMode>>(
        new Action<Scene, LoadSceneMode>(OnSceneLoaded));
      _sceneUnloaded = DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<Scene>>(
        new Action<Scene>(OnSceneUnloaded));
      SceneManager.sceneLoaded += _sceneLoaded;
      SceneManager.sceneUnloaded += _sceneUnloaded;
    } catch (Exception ex) {
      UiLog.Warn("could not subscribe to scene changes: " + ex.Message);
    }
    if (Options.EnableDemo) {
      UiGuard.Run("demo.create", () => {
        _demo = new DemoController(this);
        _demo.Request();
        _demo.OnSceneLoaded();
      }, "runtime");
      // _demo is still null here only when the DemoController constructor itself failed inside the
      // guarded block.
      if (_demo == null) {
        UiLog.Error("the built-in demo could not be created");
      }
    }
    UiGuard.Run("startup.ready", TryMarkUiReady, "runtime");
    // Queues a probe for a later layout pass, so readiness is checked again after the immediate
    // attempt above.
    RequestReadyProbe();
    UiLog.Info("UI kit runtime created");
  }

  internal AssetCatalog Assets { get; }
  internal TemplateCatalog Templates { get; }
  internal UiTheme Theme { get; }
  internal LayerCanvases Layers { get; }
  internal NativeUiHost NativeUi { get; }
  internal UiOptions Options { get; }
  internal bool IsDisposed => _disposed;
  internal bool IsUiReady => _uiReady;
  internal IReadOnlyList<UiScope> Scopes => _scopes;
  internal bool IsDemoVisible => _demo != null && _demo.IsVisible;

  /// <summary>
  /// Show, Toggle and Rebuild create the demo on first use even when EnableDemo was false. Hide
  /// never creates it.
  /// </summary>
  internal void ShowDemo() {
    if (_disposed) {
      return;
    }
    UiGuard.Run("demo.show", () => {
      _demo ??= new DemoController(this);
      _demo.Show();
    }, "runtime");
  }

  internal void HideDemo() {
    if (_disposed) {
      return;
    }
    UiGuard.Run("demo.hide", () => _demo?.Hide(), "runtime");
  }

  internal void ToggleDemo() {
    if (_disposed) {
      return;
    }
    UiGuard.Run("demo.toggle", () => {
      _demo ??= new DemoController(this);
      _demo.Toggle();
    }, "runtime");
  }

  internal void RebuildDemo() {
    if (_disposed) {
      return;
    }
    UiGuard.Run("demo.rebuild", () => {
      _demo ??= new DemoController(this);
      _demo.Rebuild();
    }, "runtime");
  }

  internal UiScope? CreateScope(string? id) {
    if (_disposed) {
      UiLog.OnceError("runtime:disposed", "cannot create a UiKit scope after the runtime has been disposed");
      return null;
    }
    // Ids are not checked for uniqueness. Example: null, "" and "  " each get a fresh "scope-N",
    // while " ui " becomes "ui" and may repeat.
    var resolved = NormalizeScopeId(id);
    try {
      var scope = new UiScope(this, resolved);
      _scopes.Add(scope);
      return scope;
    } catch (Exception ex) {
      UiLog.Error($"could not create UiKit scope '{resolved}': {ex}");
      return null;
    }
  }

  private string NormalizeScopeId(string? id) =>
    string.IsNullOrWhiteSpace(id) ? "scope-" + ++_scopeIndex : id.Trim();

  /// <summary>
  /// Called from UiScope.Dispose. Removing a scope that is not in the list does nothing.
  /// </summary>
  internal void RemoveScope(UiScope scope) {
    if (scope != null) {
      _scopes.Remove(scope);
    }
  }

  /// <summary>
  /// Once the UI is ready, the builder runs at once, inside this call. Before that, builders queue
  /// in registration order and MarkUiReady runs them once.
  /// </summary>
  internal void RegisterWhenReady(UiScope scope, Action<UiScope> build) {
    if (_disposed || scope == null || build == null) {
      return;
    }
    if (_uiReady) {
      UiGuard.Run("scope.ready", () => build(scope), scope.Id);
      return;
    }
    _readyCallbacks.Add(new ReadyRegistration(scope, build));
  }

  internal void RemoveReady(UiScope scope) {
    if (scope == null) {
      return;
    }
    // Walks backwards so RemoveAt cannot skip entries, and removes every registration of the
    // scope, since one scope may register several builders.
    for (int i = _readyCallbacks.Count - 1; i >= 0; i--) {
      if (ReferenceEquals(_readyCallbacks[i].Scope, scope)) {
        _readyCallbacks.RemoveAt(i);
      }
    }
  }

  /// <summary>
  /// Example: probe A finds the UI, sets the candidate and queues probe B; B finds it again and
  /// calls MarkUiReady. If B fails, the candidate is cleared and this method queues no further
  /// probe.
  /// </summary>
  internal void TryMarkUiReady() {
    if (_disposed || _uiReady) {
      return;
    }
    // 必须看见有效栏位，再连续确认一次，才算游戏 UI 就绪。
    if (!HasUsableGameUi()) {
      _uiReadyCandidate = false;
      return;
    }
    if (!_uiReadyCandidate) {
      _uiReadyCandidate = true;
      // The confirming probe; a first success on a queued probe has no other probe after it.
      RequestReadyProbe();
      return;
    }
    MarkUiReady();
  }

  internal void RequestReadyProbe() {
    if (_disposed || _uiReady) {
      return;
    }
    LayoutOnce.Request(TryMarkUiReady);
  }

  /// <summary>
  /// A null bar, a null default-layer canvas, or a failing Layers.Refresh each count as not ready.
  /// The checks stop at the first failure.
  /// </summary>
  private bool HasUsableGameUi() {
    if (UiGuard.Func("ready.bar", GameUi.FindActiveBar, "runtime") == null) {
      return false;
    }
    if (UiGuard.Func("ready.layers", () => Layers.Get(Options.DefaultLayer), "runtime") == null) {
      return false;
    }
    return UiGuard.Value("ready.layer-refresh", () => {
      Layers.Refresh();
      return true;
    }, false, "runtime");
  }

  private void MarkUiReady() {
    _uiReady = true;
    _uiReadyCandidate = false;
    UiLog.Info("game UI is ready; opening the content registration point");
    UiGuard.Run("ready.native", NativeUi.Refresh, "runtime");
    // The callbacks are copied and the list is cleared before any builder runs. A builder that
    // calls WhenReady then runs at once, because _uiReady is already true, and the list is never
    // changed while it is being iterated.
    var callbacks = _readyCallbacks.ToArray();
    _readyCallbacks.Clear();
    var fired = 0;
    foreach (var registration in callbacks) {
      var scope = registration.Scope;
      // Registrations whose scope was disposed meanwhile are skipped and not counted in the log
      // message.
      if (scope == null || !scope.IsAlive) {
        continue;
      }
      UiGuard.Run("scope.ready", () => registration.Build(scope), scope.Id);
      fired++;
    }
    if (fired > 0) {
      UiLog.Info($"content registration point fired for {fired} callback(s)");
    }
  }

  /// <summary>
  /// Post-increment: the first call returns 0.
  /// </summary>
  internal int NextWindowIndex() => _windowIndex++;

  /// <summary>
  /// Each type is injected into Il2Cpp on its own. A failed registration is logged and the
  /// remaining types are still registered.
  /// </summary>
  private static void RegisterComponents() {
    Register<ClickRelay>();
    Register<SliderRelay>();
    Register<WindowDragHandler>();
    Register<PointerReceiver>();
    Register<AutoHeightText>();
    Register<WidthWatcher>();
    Register<SizeWatcher>();
    Register<ScrollPin>();
    Register<CanvasLayoutWatcher>();
    Register<DelegateLifetime>();
    Register<ScoreboardRowLifetime>();
    Register<SettingsScreenLifetime>();
    Register<TooltipDriver>();
  }

  private static void Register<T>() where T : class {
    try {
      ClassInjector.RegisterTypeInIl2Cpp<T>();
    } catch (Exception ex) {
      UiLog.Warn("could not register " + typeof(T).Name + ": " + ex.Message);
    }
  }

  /// <summary>
  /// On a canvas layout change, windows are fitted to the screen first, then native integrations
  /// are told about the change.
  /// </summary>
  private void OnCanvasChanged() {
    if (_disposed) {
      return;
    }
    UiGuard.Run("layout.windows", UiWindow.FitAllToScreen, "runtime");
    UiGuard.Run("layout.native", NativeUi.OnCanvasLayoutChanged, "runtime");
  }

  private void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
    if (_disposed) {
      return;
    }
    // A candidate from the old scene is dropped, so both probes must succeed in the new scene.
    if (!_uiReady) {
      _uiReadyCandidate = false;
    }
    // Caches are invalidated before the refreshes below, so those refreshes do not reuse objects
    // found in the previous scene.
    UiGuard.Run("scene.assets", () => {
      Assets.Invalidate();
      Templates.Invalidate();
    }, "runtime");
    UiGuard.Run("scene.delegates", Il2CppDelegates.Sweep, "runtime");
    UiGuard.Run("scene.dialog", () => Layers.SetDialogOpen(false), "runtime");
    UiGuard.Run("scene.layers", Layers.Refresh, "runtime");
    UiGuard.Run("scene.native", NativeUi.Refresh, "runtime");
    UiGuard.Run("scene.demo", () => _demo?.OnSceneLoaded(), "runtime");
    UiGuard.Run("scene.ready", TryMarkUiReady, "runtime");
    RequestReadyProbe();
  }

  /// <summary>
  /// Unlike a load, an unload detaches native UI and only requests a refresh. It runs no readiness
  /// probe.
  /// </summary>
  private void OnSceneUnloaded(Scene scene) {
    if (_disposed) {
      return;
    }
    if (!_uiReady) {
      _uiReadyCandidate = false;
    }
    UiGuard.Run("scene.assets", () => {
      Assets.Invalidate();
      Templates.Invalidate();
    }, "runtime");
    UiGuard.Run("scene.delegates", Il2CppDelegates.Sweep, "runtime");
    UiGuard.Run("scene.native", NativeUi.Detach, "runtime");
    UiGuard.Run("scene.native.refresh", NativeUi.RequestRefresh, "runtime");
  }

  internal void Dispose() {
    if (_disposed) {
      return;
    }
    // The flags are set first, so the scene and canvas handlers, the demo commands and CreateScope
    // return early for the rest of teardown and afterwards.
    _disposed = true;
    _uiReady = false;
    _uiReadyCandidate = false;
    UiGuard.Run("runtime.unsubscribe", () => {
      if (_sceneLoaded != null) {
        SceneManager.sceneLoaded -= _sceneLoaded;
      }
      if (_sceneUnloaded != null) {
        SceneManager.sceneUnloaded -= _sceneUnloaded;
      }
      LayoutEvents.CanvasChanged -= OnCanvasChanged;
      _sceneLoaded = null;
      _sceneUnloaded = null;
    }, "runtime");
    UiGuard.Run("runtime.layout", () => {
      LayoutOnce.Clear();
      LayoutEvents.Clear();
    }, "runtime");
    var demo = _demo;
    _demo = null;
    if (demo != null) {
      UiGuard.Run("demo.dispose", demo.Dispose, "runtime");
    }
    UiGuard.Run("native.hooks", NativeHooks.Uninstall, "runtime");
    UiGuard.Run("native.tooltips", NativeTooltip.Detach, "runtime");
    UiGuard.Run("runtime.escape", EscapeKey.Release, "runtime");
    UiGuard.Run("native.dispose", NativeUi.Dispose, "runtime");
    // Pending builders are cleared before scopes are disposed. The scope list is copied and
    // cleared because each UiScope.Dispose calls back into RemoveReady and RemoveScope.
    _readyCallbacks.Clear();
    var scopes = _scopes.ToArray();
    _scopes.Clear();
    // Reverse order disposes the newest scope first.
    for (int i = scopes.Length - 1; i >= 0; i--) {
      UiGuard.Run("scope.dispose", scopes[i].Dispose, scopes[i].Id);
    }
    UiGuard.Run("runtime.pointer", PointerTracker.Clear, "runtime");
    UiGuard.Run("runtime.templates", Templates.Invalidate, "runtime");
    UiGuard.Run("runtime.assets", Assets.Invalidate, "runtime");
    UiGuard.Run("runtime.delegates", Il2CppDelegates.Clear, "runtime");
    UiGuard.Run("runtime.staging", Staging.Reset, "runtime");
    // Layers are disposed last, after the scopes whose windows were created in them.
    UiGuard.Run("runtime.layers", Layers.Dispose, "runtime");
    UiLog.Info("UI kit runtime disposed");
  }
}
