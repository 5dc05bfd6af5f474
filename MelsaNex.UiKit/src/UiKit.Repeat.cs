using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit.Native;
using Il2CppInterop.Runtime;
using TMPro;
using Logger = BepInEx.Logging.ManualLogSource;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace MelsaNex.UiKit;

/// <summary>
/// Plugin-owned construction surface. A scope is used through its typed API
/// families and is disposed as one recoverable unit. This exposes the
/// runtime-owned presentation layers and the guarded window lifecycle.
/// </summary>
public sealed class CustomApi
{
    private readonly UiScope _scope;

    internal CustomApi(UiScope scope) => _scope = scope;

    /// <summary>Runtime-owned theme and prefab feature family.</summary>
    public UiTheme Theme => _scope.Runtime.Theme;

    /// <summary>
    /// Creates a plugin-owned composition window. Construction and disposal
    /// are guarded: a build failure is logged, the window is destroyed, and
    /// the scope and runtime keep running.
    /// </summary>
    public UiWindow? Window(Action<UiWindow>? build = null)
    {
        if (!_scope.IsAlive) { UiLog.OnceError("custom:disposed-scope", "cannot create a window in a disposed scope"); return null; }
        var window = UiGuard.Func("window.create", () => new UiWindow(_scope), _scope.Id);
        if (window is null) return null;
        // The window is added to the scope before the build callback runs, so a build that throws
        // still leaves it owned and disposed by the cleanup below or by scope disposal.
        _scope.Owned.Add(window);
        try
        {
            build?.Invoke(window);
            window.FinalizeBuild();
            // FinalizeBuild can leave the window dead without throwing; that case is cleaned up
            // and reported to the caller as null, the same as a fault.
            if (window.IsAlive) return window;
            UiGuard.Run("window.cleanup", window.Dispose, _scope.Id);
            return null;
        }
        catch (Exception ex)
        {
            UiGuard.Report("window.build", ex, _scope.Id);
            UiGuard.Run("window.cleanup", window.Dispose, _scope.Id);
            return null;
        }
    }
}

/// <summary>Native tab, scoreboard-row, and settings feature family.</summary>
public sealed class NativeApi
{
    internal NativeApi(UiScope scope)
    {
        TopBar = new TopBarApi(scope);
        Settings = new SettingsApi(scope);
        Scoreboard = new ScoreboardApi(scope);
        Rules = new RulesApi(scope);
    }

    public TopBarApi TopBar { get; }
    public SettingsApi Settings { get; }
    public ScoreboardApi Scoreboard { get; }
    public RulesApi Rules { get; }
}

/// <summary>The UiKit root. Initialized once by the UiKit plugin itself.</summary>
public static class UiKit
{
    private static UiKitRuntime? _runtime;

    /// <summary>True once the runtime is initialized and disposal has not completed.</summary>
    public static bool IsInitialized => _runtime is not null;

    /// <summary>
    /// Runtime startup hook, called once by the UiKit plugin BasePlugin.
    /// Dependent plugins receive a scope instead and never initialize the
    /// root themselves. Faults are logged and swallowed.
    /// </summary>
    internal static UiKitRuntime? Initialize(BasePlugin plugin, UiOptions? options = null)
        => Initialize(plugin?.Log, options);

    internal static UiKitRuntime? Initialize(Logger log, UiOptions? options = null)
    {
        // A second initialize keeps the first runtime and its logger; the new logger and options
        // are ignored.
        if (_runtime is not null)
        {
            UiLog.Warn("UiKit.Initialize called twice; keeping the existing runtime");
            return _runtime;
        }
        UiLog.SetLogger(log);
        // Once-only errors are reset so messages from a previous runtime in the same process can
        // be logged again.
        UiLog.ResetOnce();
        try
        {
            _runtime = new UiKitRuntime(log, options);
            return _runtime;
        }
        catch (Exception ex)
        {
            _runtime = null;
            UiLog.Error("UiKit initialization failed: " + ex);
            return null;
        }
    }

    /// <summary>
    /// Runtime teardown hook, called by the UiKit plugin on unload. Being
    /// internal keeps dependents from tearing down the root.
    /// </summary>
    internal static void Shutdown()
    {
        // The root is cleared before disposal so IsInitialized is false and CreateScope refuses
        // new scopes while teardown runs.
        var runtime = _runtime;
        _runtime = null;
        if (runtime is not null) UiGuard.Run("runtime.shutdown", runtime.Dispose, "runtime");
    }

    /// <summary>
    /// Creates the lifecycle domain a dependent plugin disposes as a unit.
    /// Returns null if the runtime is not initialized; faults are logged
    /// and the caller receives null instead of an exception.
    /// </summary>
    public static UiScope? CreateScope(string? id = null)
    {
        var runtime = _runtime;
        if (runtime is null)
        {
            UiLog.OnceError("uikit:not-initialized", "UiKit.CreateScope called before the UiKit plugin initialized the runtime; returning null");
            return null;
        }
        return UiGuard.Func("scope.create", () => runtime.CreateScope(id), "runtime");
    }

    /// <summary>Shows the compact smoke-test demo button.</summary>
    public static void ShowDemo() => RunDemo("demo.show", runtime => runtime.ShowDemo());

    /// <summary>Hides the demo button.</summary>
    public static void HideDemo() => RunDemo("demo.hide", runtime => runtime.HideDemo());

    /// <summary>Toggles the demo button.</summary>
    public static void ToggleDemo() => RunDemo("demo.toggle", runtime => runtime.ToggleDemo());

    /// <summary>
    /// Rebuilds the demo button against the current canvases and assets.
    /// </summary>
    public static void RebuildDemo() => RunDemo("demo.rebuild", runtime => runtime.RebuildDemo());

    /// <summary>True while the demo button is alive.</summary>
    public static bool IsDemoVisible
    {
        get
        {
            var runtime = _runtime;
            return runtime is not null
                && UiGuard.Value("demo.visible", () => runtime.IsDemoVisible, false, "runtime");
        }
    }

    /// <summary>Guards one demo command against an absent runtime and faults.</summary>
    private static void RunDemo(string operation, Action<UiKitRuntime> action)
    {
        var runtime = _runtime;
        if (runtime is null)
        {
            UiLog.OnceError("uikit:not-initialized", "the UiKit runtime is not available; demo command ignored");
            return;
        }
        UiGuard.Run(operation, () => action(runtime), "runtime");
    }
}

/// <summary>
/// Runtime-owned presentation infrastructure: theme and prefab features, the
/// layer canvases, the template catalog, and the scoped lifecycle. Created
/// once per module load from UiKit initialization, owned for the life of the
/// module.
/// </summary>
internal sealed class UiKitRuntime
{
    private readonly List<UiScope> _scopes = new();
    private readonly List<ReadyRegistration> _readyCallbacks = new();
    private UnityAction<Scene, LoadSceneMode>? _sceneLoaded;
    private UnityAction<Scene>? _sceneUnloaded;
    private DemoController? _demo;
    private int _windowIndex;
    private int _scopeIndex;
    private bool _disposed;
    private bool _uiReady;
    private bool _uiReadyCandidate;

    internal UiKitRuntime(Logger log, UiOptions? options)
    {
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
        try
        {
            // The handlers are held in fields as converted Il2Cpp delegates so Dispose can
            // unsubscribe the very same instances; converting again there would produce delegates
            // that never match.
            Action<Scene, LoadSceneMode> loaded = OnSceneLoaded;
            Action<Scene> unloaded = OnSceneUnloaded;
            _sceneLoaded = DelegateSupport.ConvertDelegate<UnityAction<Scene, LoadSceneMode>>(loaded);
            _sceneUnloaded = DelegateSupport.ConvertDelegate<UnityAction<Scene>>(unloaded);
            SceneManager.sceneLoaded += _sceneLoaded;
            SceneManager.sceneUnloaded += _sceneUnloaded;
        }
        catch (Exception ex)
        {
            UiLog.Warn("could not subscribe to scene changes: " + ex.Message);
        }
        if (Options.EnableDemo)
        {
            UiGuard.Run("demo.create", () =>
            {
                _demo = new DemoController(this);
                _demo.Request();
                _demo.OnSceneLoaded();
            }, "runtime");
            // UiGuard swallows the fault, so a null _demo afterwards is the only sign that
            // construction failed.
            if (_demo is null) UiLog.Error("the built-in demo could not be created");
        }
        // The startup probe can at most arm the candidate, so a layout probe is also requested to
        // give it the second confirmation.
        UiGuard.Run("startup.ready", TryMarkUiReady, "runtime");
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
    internal bool IsDemoVisible => _demo?.IsVisible == true;

    internal void ShowDemo()
    {
        if (_disposed) return;
        UiGuard.Run("demo.show", () =>
        {
            _demo ??= new DemoController(this);
            _demo.Show();
        }, "runtime");
    }

    internal void HideDemo()
    {
        if (_disposed) return;
        UiGuard.Run("demo.hide", () => _demo?.Hide(), "runtime");
    }

    internal void ToggleDemo()
    {
        if (_disposed) return;
        UiGuard.Run("demo.toggle", () =>
        {
            _demo ??= new DemoController(this);
            _demo.Toggle();
        }, "runtime");
    }

    internal void RebuildDemo()
    {
        if (_disposed) return;
        UiGuard.Run("demo.rebuild", () =>
        {
            _demo ??= new DemoController(this);
            _demo.Rebuild();
        }, "runtime");
    }

    internal UiScope? CreateScope(string? id)
    {
        if (_disposed)
        { UiLog.OnceError("runtime:disposed", "cannot create a UiKit scope after the runtime has been disposed"); return null; }
        var scopeId = NormalizeScopeId(id);
        try
        {
            var scope = new UiScope(this, scopeId);
            _scopes.Add(scope);
            return scope;
        }
        catch (Exception ex)
        {
            UiLog.Error($"could not create UiKit scope '{scopeId}': {ex}");
            return null;
        }
    }

    private string NormalizeScopeId(string? id)
        => string.IsNullOrWhiteSpace(id) ? "scope-" + ++_scopeIndex : id.Trim();

    internal void RemoveScope(UiScope scope)
    {
        if (scope is not null) _scopes.Remove(scope);
    }

    internal void RegisterWhenReady(UiScope scope, Action<UiScope> build)
    {
        if (_disposed || scope is null || build is null) return;
        // After readiness the build runs synchronously on the caller's stack; before it, the
        // registration waits in _readyCallbacks until MarkUiReady or until the scope removes it.
        if (_uiReady)
        {
            UiGuard.Run("scope.ready", () => build(scope), scope.Id);
            return;
        }
        _readyCallbacks.Add(new ReadyRegistration(scope, build));
    }

    internal void RemoveReady(UiScope scope)
    {
        if (scope is null) return;
        // Iterates backwards so RemoveAt does not skip entries; every registration of this scope
        // is removed, not just the first.
        for (var i = _readyCallbacks.Count - 1; i >= 0; i--)
            if (ReferenceEquals(_readyCallbacks[i].Scope, scope)) _readyCallbacks.RemoveAt(i);
    }

    internal void TryMarkUiReady()
    {
        if (_disposed || _uiReady) return;
        if (!HasUsableGameUi())
        {
            // Any failed probe disarms the candidate, so the two successes must be back to back
            // with no failure between them.
            _uiReadyCandidate = false;
            return;
        }
        if (!_uiReadyCandidate)
        {
            // The first probe that sees a usable game UI only arms the candidate flag; readiness
            // needs a second consecutive successful probe, so a UI seen for one frame during a
            // scene swap does not fire the ready callbacks. The second probe is asked for here.
            _uiReadyCandidate = true;
            RequestReadyProbe();
            return;
        }
        MarkUiReady();
    }

    internal void RequestReadyProbe()
    {
        // Probes stop once ready or disposed; each scene event and startup requests a fresh one,
        // since a single probe can only arm the candidate.
        if (!_disposed && !_uiReady) LayoutOnce.Request(TryMarkUiReady);
    }

    private bool HasUsableGameUi()
    {
        var bar = UiGuard.Func("ready.bar", GameUi.FindActiveBar, "runtime");
        if (bar == null) return false;
        var canvas = UiGuard.Func("ready.layers", () => Layers.Get(Options.DefaultLayer), "runtime");
        if (canvas == null) return false;
        return UiGuard.Value("ready.layer-refresh", () =>
        {
            Layers.Refresh();
            return true;
        }, false, "runtime");
    }

    private void MarkUiReady()
    {
        // The flag is set before callbacks run so RegisterWhenReady inside a callback takes the
        // immediate path instead of queueing into a list that is never drained again.
        _uiReady = true;
        _uiReadyCandidate = false;
        UiLog.Info("game UI is ready; opening the content registration point");
        UiGuard.Run("ready.native", NativeUi.Refresh, "runtime");
        // The queue is copied and cleared before any callback runs, so a callback that registers
        // again or disposes a scope cannot change the list being iterated; late registrations run
        // at once because _uiReady is already true.
        var callbacks = _readyCallbacks.ToArray();
        _readyCallbacks.Clear();
        var opened = 0;
        foreach (var registration in callbacks)
        {
            var scope = registration.Scope;
            // Scopes disposed after registering are skipped; opened counts only callbacks that
            // were attempted, whether or not they faulted.
            if (scope is null || !scope.IsAlive) continue;
            UiGuard.Run("scope.ready", () => registration.Build(scope), scope.Id);
            opened++;
        }
        if (opened > 0) UiLog.Info($"content registration point fired for {opened} callback(s)");
    }

    /// <summary>
    /// Post-increment: the first window gets index 0.
    /// </summary>
    internal int NextWindowIndex() => _windowIndex++;

    private static void RegisterComponents()
    {
        Register<ClickRelay>();
        Register<SliderRelay>();
        Register<WindowDragHandler>();
        Register<PointerReceiver>();
        Register<AutoHeightText>();
        Register<WidthWatcher>();
        Register<ScrollPin>();
        Register<CanvasLayoutWatcher>();
        Register<DelegateLifetime>();
        Register<ScoreboardRowLifetime>();
        Register<SettingsScreenLifetime>();
    }

    private static void Register<T>() where T : class
    {
        // Registration failures only warn; components that failed to register will fault later
        // when added, and those faults are guarded where they occur.
        try { Il2CppInterop.Runtime.Injection.ClassInjector.RegisterTypeInIl2Cpp<T>(); }
        catch (Exception ex) { UiLog.Warn("could not register " + typeof(T).Name + ": " + ex.Message); }
    }

    /// <summary>The screen canvas changed: refit windows and native content.</summary>
    private void OnCanvasChanged()
    {
        if (_disposed) return;
        UiGuard.Run("layout.windows", UiWindow.FitAllToScreen, "runtime");
        UiGuard.Run("layout.native", NativeUi.OnCanvasLayoutChanged, "runtime");
    }

    // Replacing a scene destroys the whole UI hierarchy without running
    // Destroy(GameObject) on every element inside it, so owners' automatic
    // destruction cleanups are skipped and their pinned Il2Cpp delegates
    // linger. Replacement scene loads are the one moment no retained UI
    // delegate can be live, so sweep the queue here, after Unity has torn
    // the old scene down.
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (_disposed) return;
        // A scene change before readiness restarts the two-probe confirmation, since a candidate
        // seen in the old scene says nothing about the new one.
        if (!_uiReady) _uiReadyCandidate = false;
        UiGuard.Run("scene.assets", () => { Assets.Invalidate(); Templates.Invalidate(); }, "runtime");
        UiGuard.Run("scene.delegates", Il2CppDelegates.Sweep, "runtime");
        UiGuard.Run("scene.layers", Layers.Refresh, "runtime");
        UiGuard.Run("scene.native", NativeUi.Refresh, "runtime");
        UiGuard.Run("scene.demo", () => _demo?.OnSceneLoaded(), "runtime");
        UiGuard.Run("scene.ready", TryMarkUiReady, "runtime");
        RequestReadyProbe();
    }

    private void OnSceneUnloaded(Scene scene)
    {
        if (_disposed) return;
        if (!_uiReady) _uiReadyCandidate = false;
        UiGuard.Run("scene.assets", () => { Assets.Invalidate(); Templates.Invalidate(); }, "runtime");
        UiGuard.Run("scene.delegates", Il2CppDelegates.Sweep, "runtime");
        UiGuard.Run("scene.native", NativeUi.Detach, "runtime");
        UiGuard.Run("scene.native.refresh", NativeUi.RequestRefresh, "runtime");
    }

    internal void Dispose()
    {
        if (_disposed) return;
        // The flag is set first so scene, canvas and ready handlers that fire during teardown
        // return early instead of touching half-disposed state.
        _disposed = true;
        _uiReady = false;
        _uiReadyCandidate = false;
        UiGuard.Run("runtime.unsubscribe", () =>
        {
            if (_sceneLoaded != null) SceneManager.sceneLoaded -= _sceneLoaded;
            if (_sceneUnloaded != null) SceneManager.sceneUnloaded -= _sceneUnloaded;
            LayoutEvents.CanvasChanged -= OnCanvasChanged;
            _sceneLoaded = null;
            _sceneUnloaded = null;
        }, "runtime");
        UiGuard.Run("runtime.layout", () => { LayoutOnce.Clear(); LayoutEvents.Clear(); }, "runtime");
        var demo = _demo;
        _demo = null;
        if (demo is not null) UiGuard.Run("demo.dispose", demo.Dispose, "runtime");
        UiGuard.Run("native.hooks", NativeHooks.Uninstall, "runtime");
        UiGuard.Run("native.dispose", NativeUi.Dispose, "runtime");
        // Queued ready callbacks are dropped before scopes are disposed so none can fire for a
        // scope being torn down.
        _readyCallbacks.Clear();
        // Scopes are copied and the list cleared before disposing, because each UiScope.Dispose
        // calls RemoveScope, which would otherwise mutate the list mid-loop. Newest scopes are
        // disposed first.
        var scopes = _scopes.ToArray();
        _scopes.Clear();
        for (var i = scopes.Length - 1; i >= 0; i--)
            UiGuard.Run("scope.dispose", scopes[i].Dispose, scopes[i].Id);
        UiGuard.Run("runtime.pointer", PointerTracker.Clear, "runtime");
        UiGuard.Run("runtime.templates", Templates.Invalidate, "runtime");
        UiGuard.Run("runtime.assets", Assets.Invalidate, "runtime");
        // Scopes are gone and scene content was already swept; clear whatever
        // other plugins (or orphaned UI) still retained their callbacks.
        UiGuard.Run("runtime.delegates", Il2CppDelegates.Clear, "runtime");
        UiGuard.Run("runtime.staging", Staging.Reset, "runtime");
        // Layers go last, after scopes and windows that may still sit on those canvases are
        // destroyed.
        UiGuard.Run("runtime.layers", Layers.Dispose, "runtime");
        UiLog.Info("UI kit runtime disposed");
    }

    private sealed class ReadyRegistration
    {
        internal ReadyRegistration(UiScope scope, Action<UiScope> build)
        { Scope = scope; Build = build; }

        internal UiScope Scope { get; }
        internal Action<UiScope> Build { get; }
    }
}

/// <summary>
/// Optional startup configuration consumed by the runtime.
/// </summary>
internal sealed class UiOptions
{
    /// <summary>Lifecycle rules for the snapshot catalog.</summary>
    public TemplatePolicy? Templates { get; init; }
    /// <summary>Layer new custom windows are placed on unless overridden.</summary>
    public Layer DefaultLayer { get; init; } = Layer.AboveGame;
    /// <summary>
    /// Spawns the built-in smoke-test demo at startup. Default false.
    /// </summary>
    public bool EnableDemo { get; init; }
}

/// <summary>
/// Scoped UiKit entry point with typed families. A scope is the lifecycle
/// domain a dependent plugin disposes as a unit: disposing it removes every
/// window, panel, and handle created through it without touching other
/// scopes or the runtime.
/// </summary>
public sealed class UiScope : IDisposable
{
    private readonly List<IDisposable> _owned = new();

    internal UiScope(UiKitRuntime runtime, string id)
    {
        Runtime = runtime;
        Id = id;
        Custom = new CustomApi(this);
        Native = new NativeApi(this);
    }

    internal UiKitRuntime Runtime { get; }
    public string Id { get; }

    /// <summary>Native and built-in custom UI feature families.</summary>
    public CustomApi Custom { get; }
    public NativeApi Native { get; }

    /// <summary>True once the scope has been disposed.</summary>
    public bool IsDisposed { get; private set; }
    internal bool IsAlive => !IsDisposed && !Runtime.IsDisposed;
    internal List<IDisposable> Owned => _owned;

    internal void RemoveOwned(IDisposable? item)
    {
        if (item is not null) _owned.Remove(item);
    }

    /// <summary>
    /// Registers UI to build once the game's UI is ready; runs immediately
    /// when it already is.
    /// </summary>
    public UiScope WhenReady(Action<UiScope> build)
    {
        if (build is null) return this;
        if (IsDisposed)
        {
            UiLog.OnceError("scope:ready-disposed:" + Id, $"cannot register UI on disposed scope '{Id}'");
            return this;
        }
        if (Runtime.IsDisposed)
        {
            UiLog.OnceError("scope:ready-runtime:" + Id, $"cannot register UI on scope '{Id}': the UiKit runtime is shutting down");
            return this;
        }
        try { Runtime.RegisterWhenReady(this, build); }
        catch (Exception ex) { UiLog.Error($"scope '{Id}' ready registration failed: {ex}"); }
        return this;
    }

    /// <summary>
    /// Destroys every window, panel, and handle this scope created through
    /// the API and detaches them from the game. Disposal is idempotent;
    /// teardown faults are logged and the remaining items are still disposed.
    /// </summary>
    public void Dispose()
    {
        if (IsDisposed) return;
        // Marking disposed before teardown makes re-entrant or repeated Dispose calls return
        // immediately.
        IsDisposed = true;
        try { Runtime.RemoveReady(this); }
        catch (Exception ex) { UiLog.Error($"scope '{Id}' ready unregister failed: {ex}"); }
        // Owned items are disposed newest first from a cleared copy, since an item's own Dispose
        // may call RemoveOwned on this list. One failing item is logged and the rest still run.
        var owned = _owned.ToArray();
        _owned.Clear();
        for (var i = owned.Length - 1; i >= 0; i--)
        {
            try { owned[i].Dispose(); }
            catch (Exception ex) { UiLog.Error($"scope '{Id}' dispose failed: {ex}"); }
        }
        try { Runtime.RemoveScope(this); }
        catch (Exception ex) { UiLog.Error($"scope '{Id}' unregister failed: {ex}"); }
    }
}

/// <summary>
/// Theme feature: runtime-owned UI sprites and fonts that plugins can build
/// actual in-game controls from. Assets resolve lazily from the host asset
/// catalog and are cached until the game swaps scenes. Every entry point
/// follows the UiKit contract: no exception escapes into the host, faults
/// are logged and reported through <see cref="UiGuard"/>.
/// </summary>
public sealed class UiTheme
{
    private readonly AssetCatalog _assets;

    internal UiTheme(AssetCatalog assets) => _assets = assets;

    /// <summary>
    /// The native body font asset the game itself uses, or null when the
    /// theme has not loaded yet. Plugins should use this (and
    /// <see cref="FontMaterial"/> for the shadow) rather than shipping their
    /// own font.
    /// </summary>
    public TMP_FontAsset? Font
        => UiGuard.Func("theme.font", () => _assets.Font, null);

    /// <summary>Material for <see cref="Font"/>, carrying the shadow.</summary>
    public Material? FontMaterial
        => UiGuard.Func("theme.material", () => _assets.FontShadowMaterial, null);

    /// <summary>The standard label color.</summary>
    public Color TextColor => AssetCatalog.DefaultTextColor;

    /// <summary>
    /// A cached control/ornament sprite by its original game asset name, or
    /// null when the game does not provide it. Names for enumeration come
    /// from <see cref="SpriteNames"/>.
    /// </summary>
    public Sprite? Sprite(string name)
        => UiGuard.Func("theme.sprite", () => _assets.Sprite(name ?? string.Empty), null);

    /// <summary>Alias of <see cref="Sprite"/> for icon-style assets.</summary>
    public Sprite? Icon(string name)
        => UiGuard.Func("theme.icon", () => _assets.Sprite(name ?? string.Empty), null);

    /// <summary>A themed window decoration ornament.</summary>
    public Sprite? Ornament(OrnamentStyle style)
        => UiGuard.Func("theme.ornament", () => _assets.Ornament(style), null);

    /// <summary>Names of available sprites, optionally filtered by substring, for discovery.</summary>
    public IEnumerable<string> SpriteNames(string? contains = null)
    {
        // The result is copied into a list so a failure during enumeration surfaces here, inside
        // the try, rather than later in the caller's loop.
        try { return new List<string>(_assets.SpriteNames(contains)); }
        catch (Exception ex) { UiGuard.Report("theme.sprite-names", ex, null); return Array.Empty<string>(); }
    }

    internal Sprite? Panel
        => UiGuard.Func("theme.panel", () => _assets.PanelSprite, null);

    internal Sprite? Button(AssetCatalog.ButtonVariant variant, AssetCatalog.ButtonState state)
        => UiGuard.Func("theme.button", () => _assets.ButtonSprite(variant, state), null);
}
