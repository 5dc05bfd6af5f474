namespace MelsaNex.UiKit;

using System;
using System.Collections.Generic;
using Custom;
using Native;

/// <summary>
/// A disposable ownership boundary for one mod's UI. Scopes may outlive games:
/// the owner keeps the scope across a return to the main menu and calls
/// <see cref="Dispose"/> before its own plugin unloads. The runtime disposes
/// every scope at shutdown as a last resort, never as the normal path.
/// </summary>
public sealed class UiScope : IDisposable {
  /// <summary>
  /// Owned items are disposed in the reverse of the order they were added.
  /// </summary>
  private readonly List<IDisposable> _owned = new();

  internal UiScope(UiKitRuntime runtime, string id) {
    Runtime = runtime;
    Id = id;
    Custom = new CustomApi(this);
    Native = new NativeApi(this);
  }

  internal UiKitRuntime Runtime { get; }

  /// <summary>The scope identifier (generated when the caller passed none).</summary>
  public string Id { get; }

  /// <summary>Custom UI originated by this kit.</summary>
  public CustomApi Custom { get; }

  /// <summary>Supported integrations inside the game's own UI.</summary>
  public NativeApi Native { get; }

  /// <summary>Whether this scope has been disposed.</summary>
  public bool IsDisposed { get; private set; }

  /// <summary>
  /// A scope is also dead once the runtime is disposed, even if its own Dispose never ran.
  /// </summary>
  internal bool IsAlive => !IsDisposed && !Runtime.IsDisposed;

  internal List<IDisposable> Owned => _owned;

  internal void RemoveOwned(IDisposable item) {
    if (item != null) {
      _owned.Remove(item);
    }
  }

  /// <summary>
  /// Register UI to be built at the content registration point (the first
  /// moment this kit considers the game UI ready, or immediately when it
  /// already is). A throwing builder is logged and the scope stays alive. A
  /// null argument is ignored and the scope is returned.
  /// </summary>
  public UiScope WhenReady(Action<UiScope>? build) {
    if (build == null) {
      return this;
    }
    if (IsDisposed) {
      // The once-key includes the scope id, so each scope reports its own error once.
      UiLog.OnceError("scope:ready-disposed:" + Id, "cannot register UI on disposed scope '" + Id + "'");
      return this;
    }
    if (Runtime.IsDisposed) {
      UiLog.OnceError("scope:ready-runtime:" + Id, "cannot register UI on scope '" + Id + "': the UiKit runtime is shutting down");
      return this;
    }
    try {
      Runtime.RegisterWhenReady(this, build);
    } catch (Exception ex) {
      UiLog.Error($"scope '{Id}' ready registration failed: {ex}");
    }
    return this;
  }

  /// <summary>
  /// Dispose every owned component, callback, and surface in reverse creation
  /// order before returning. Idempotent. Failures of one owned disposal never
  /// prevent disposing the rest.
  /// </summary>
  public void Dispose() {
    if (IsDisposed) {
      return;
    }
    // The flag is set first. A re-entrant Dispose from an owned item then returns at once, and
    // IsAlive reads false from here on.
    IsDisposed = true;
    try {
      // Pending ready callbacks are dropped before any owned item is disposed, so none can fire
      // against a half-disposed scope.
      Runtime.RemoveReady(this);
    } catch (Exception ex) {
      UiLog.Error($"scope '{Id}' ready unregister failed: {ex}");
    }
    // Take a snapshot and clear, so items calling RemoveOwned from their own Dispose do not change
    // the array being walked.
    var owned = _owned.ToArray();
    _owned.Clear();
    for (int i = owned.Length - 1; i >= 0; i--) {
      try {
        owned[i].Dispose();
      } catch (Exception ex) {
        UiLog.Error($"scope '{Id}' dispose failed: {ex}");
      }
    }
    try {
      Runtime.RemoveScope(this);
    } catch (Exception ex) {
      UiLog.Error($"scope '{Id}' unregister failed: {ex}");
    }
  }
}
