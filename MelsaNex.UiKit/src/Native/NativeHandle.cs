/*
 * Tracks the lifecycle of one piece of native game UI that is owned by a scope and registered with
 * a host. Subclasses supply Refresh, and may override DetachCore and DisposeCore for their own
 * teardown. The base class turns detach, attach and dispose events into NativeState values and
 * status text. Once a handle is Disposed or Unsupported, Detach and MarkWaiting no longer change
 * its state.
 */
using System;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.Localization;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.UiKit.Native {
  public abstract class NativeHandle : IDisposable {
    readonly NativeUiHost _host;
    /// <summary>
    /// Set by MarkAttached and never cleared. MarkWaiting reads it to choose Detached instead of
    /// Pending.
    /// </summary>
    bool _everAttached;

    internal abstract void Refresh(NativeScene scene);

    internal NativeHandle(UiScope scope, NativeUiHost host, string id) {
      Scope = scope ?? throw new ArgumentNullException(nameof(scope));
      _host = host ?? throw new ArgumentNullException(nameof(host));
      // A null or blank id becomes "native"; any other id is trimmed, so " bar " becomes "bar".
      Id = string.IsNullOrWhiteSpace(id) ? "native" : id.Trim();
    }

    public string Id { get; }
    public NativeState State { get; private set; }
    public string Status { get; private set; }
    public bool IsAttached => State == NativeState.Attached;
    public bool IsDisposed => State == NativeState.Disposed;
    internal UiScope Scope { get; }
    internal string OwnerId => Scope.Id;

    internal void Detach(NativeDetachReason reason) {
      var state = State;
      if (state == NativeState.Disposed || state == NativeState.Unsupported) return;
      // A failing DetachCore is only reported, so the handle still moves into its waiting state
      // below.
      try { DetachCore(); }
      catch (Exception e) { UiGuard.Report("native.detach", e, OwnerId); }
      MarkWaiting(ReasonText(reason));
    }

    internal void MarkUnsupported(string status) => SetState(NativeState.Unsupported, status);

    protected void SetState(NativeState state, string status = null) {
      State = state;
      Status = status;
    }

    protected void MarkAttached(string status = null) {
      _everAttached = true;
      SetState(NativeState.Attached, status);
    }

    /// <summary>
    /// Example: a handle that was attached earlier becomes Detached. One never attached becomes
    /// Pending, unless it is Failed, in which case it stays Failed.
    /// </summary>
    protected void MarkWaiting(string status = null) {
      var state = State;
      if (state == NativeState.Disposed || state == NativeState.Unsupported) return;
      if (_everAttached) SetState(NativeState.Detached, status);
      else if (State != NativeState.Failed) MarkPending(status);
    }

    protected void MarkFailed(string status) => SetState(NativeState.Failed, status);
    protected void MarkPending(string status = null) => SetState(NativeState.Pending, status);

    protected virtual void DetachCore() { }
    protected virtual void DisposeCore() { }

    public void Dispose() {
      if (State == NativeState.Disposed) return;
      // Each teardown step is guarded separately, so a throwing DisposeCore still lets DetachCore
      // and the unregistering run.
      try { DisposeCore(); }
      catch (Exception e) { UiGuard.Report("native.dispose-core", e, OwnerId); }
      try { DetachCore(); }
      catch (Exception e) { UiGuard.Report("native.dispose-detach", e, OwnerId); }
      // The state is set before unregistering, so a repeat call to Dispose, even one made during
      // cleanup, returns early at the first check.
      SetState(NativeState.Disposed, null);
      try { _host.Unregister(this); }
      catch (Exception e) { UiLog.OnceError("native:unregister", "native registration cleanup failed: " + e); }
      try { Scope.RemoveOwned(this); }
      catch (Exception e) { UiLog.OnceError("native:untrack", "native registration untracking failed: " + e); }
    }

    /// <summary>
    /// Builds the status text used by Detach. Any reason not listed here gets "detached".
    /// </summary>
    static string ReasonText(NativeDetachReason reason) {
      switch (reason) {
        case NativeDetachReason.SceneChanged:
          return "waiting for the next scene";
        case NativeDetachReason.TargetLost:
          return "target is no longer available";
        case NativeDetachReason.Unsupported:
          return "not supported by the game";
        default:
          return "detached";
      }
    }
  }


}
