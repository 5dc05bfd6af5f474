/*
 * Defines the shared lifecycle of handles that tie a UI element to the game's native interface. It
 * also defines the spec types callers fill in to describe top-bar buttons, settings blocks and
 * tabs, and scoreboard columns. A handle moves among states such as Pending, Attached, Detached,
 * Failed, Unsupported and Disposed. Subclasses report attachment and failure, Detach records a
 * reason, and Dispose runs the subclass cleanup before unregistering from the host and the owning
 * scope.
 */
using System;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

public abstract class NativeHandle : IDisposable
{
    private readonly NativeUiHost _host;
    private bool _everAttached;

    internal abstract void Refresh(NativeScene scene);

    internal NativeHandle(UiScope scope, NativeUiHost host, string id)
    {
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _host = host ?? throw new ArgumentNullException(nameof(host));
        // Blank or whitespace ids become "native" and other ids are trimmed, so " a " and "a" end
        // up the same.
        Id = string.IsNullOrWhiteSpace(id) ? "native" : id.Trim();
    }

    public string Id { get; }
    public NativeState State { get; private set; }
    public string Status { get; private set; }
    public bool IsAttached => State == NativeState.Attached;
    public bool IsDisposed => State == NativeState.Disposed;
    internal UiScope Scope { get; }
    internal string OwnerId => Scope.Id;

    internal void Detach(NativeDetachReason reason)
    {
        // Detaching never moves a handle out of Disposed or Unsupported.
        if (State is NativeState.Disposed or NativeState.Unsupported) return;
        // A DetachCore failure is reported, and the state still moves to waiting.
        try { DetachCore(); }
        catch (Exception ex) { UiGuard.Report("native.detach", ex, OwnerId); }
        MarkWaiting(ReasonText(reason));
    }

    internal void MarkUnsupported(string status) => SetState(NativeState.Unsupported, status);

    protected void SetState(NativeState state, string status = null)
    {
        State = state;
        Status = status;
    }

    protected void MarkAttached(string status = null)
    {
        _everAttached = true;
        SetState(NativeState.Attached, status);
    }

    protected void MarkWaiting(string status = null)
    {
        if (State is NativeState.Disposed or NativeState.Unsupported) return;
        // A handle that was ever attached becomes Detached. One that never attached goes back to
        // Pending, except a Failed handle, which keeps both its state and its status.
        if (_everAttached) SetState(NativeState.Detached, status);
        else if (State != NativeState.Failed) MarkPending(status);
    }

    protected void MarkFailed(string status) => SetState(NativeState.Failed, status);
    protected void MarkPending(string status = null) => SetState(NativeState.Pending, status);
    protected virtual void DetachCore() { }
    protected virtual void DisposeCore() { }

    public void Dispose()
    {
        // Repeat calls return at once, so the cleanup runs at most once.
        if (State == NativeState.Disposed) return;
        try { DisposeCore(); }
        catch (Exception ex) { UiGuard.Report("native.dispose-core", ex, OwnerId); }
        // DetachCore runs after DisposeCore. A failure in any step is reported without skipping
        // the later steps.
        try { DetachCore(); }
        catch (Exception ex) { UiGuard.Report("native.dispose-detach", ex, OwnerId); }
        // The state is set before unregistering, so the handle already reads as disposed even if
        // the host or scope cleanup fails.
        SetState(NativeState.Disposed);
        try { _host.Unregister(this); }
        catch (Exception ex) { UiLog.OnceError("native:unregister", "native registration cleanup failed: " + ex); }
        try { Scope.RemoveOwned(this); }
        catch (Exception ex) { UiLog.OnceError("native:untrack", "native registration untracking failed: " + ex); }
    }

    private static string ReasonText(NativeDetachReason reason) => reason switch
    {
        NativeDetachReason.SceneChanged => "waiting for the next scene",
        NativeDetachReason.TargetLost => "target is no longer available",
        NativeDetachReason.Unsupported => "not supported by the game",
        _ => "detached",
    };
}

public sealed class TopBarButtonSpec
{
    public string Id { get; init; }
    public string IconName { get; init; }
    public Sprite Icon { get; init; }
    public string Tooltip { get; init; }
    public Action OnClick { get; init; }
    public int Order { get; init; }
    /// <summary>
    /// By default a new button is shown and clickable.
    /// </summary>
    public bool InitiallyVisible { get; init; } = true;
    public bool InitiallyInteractable { get; init; } = true;
}

public sealed class SettingsBlockSpec
{
    public string Id { get; init; }
    public string Title { get; init; }
    public int Order { get; init; }
    /// <summary>
    /// A block goes to the Game settings page unless another page is named.
    /// </summary>
    public SettingsPage Page { get; init; } = SettingsPage.Game;
    public Action<SettingsBlockHandle> Build { get; init; }
}

public sealed class SettingsTabSpec
{
    public string Id { get; init; }
    public string Title { get; init; }
    public Action<SettingsTabHandle> Build { get; init; }
}

public sealed class ScoreboardColumnSpec
{
    public string Id { get; init; }
    public string Tooltip { get; init; }
    public Sprite Icon { get; init; }
}

internal sealed class DelegateLifetime : MonoBehaviour
{
    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public DelegateLifetime(IntPtr ptr) : base(ptr) { }
    /// <summary>
    /// Errors are logged once rather than thrown, because this runs inside Unity's destroy
    /// callback.
    /// </summary>
    private void OnDestroy() { try { Il2CppDelegates.RemoveOwner(gameObject); } catch (Exception ex) { UiLog.Once("delegates:lifetime", "delegate lifetime cleanup failed: " + ex.Message); } }
}
