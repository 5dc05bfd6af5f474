using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// One top-bar button handle is kept per trimmed id within a scope. Buttons added without an id
/// get a generated one; a disposed handle's id can be reused.
/// </summary>
public sealed class TopBarApi
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private readonly Dictionary<string, TopBarButtonHandle> _buttons = new(StringComparer.Ordinal);
    private int _nextId;

    internal TopBarApi(UiScope scope)
    {
        _scope = scope;
        _host = scope.Runtime.NativeUi;
    }

    /// <summary>An icon button from the theme's icon <paramref name="icon"/>, placed by <paramref name="order"/>.</summary>
    public TopBarButtonHandle? AddIconButton(string icon, string? tooltip, Action? onClick, int order = 0) =>
        Add(new TopBarButtonSpec { IconName = icon, Tooltip = tooltip, OnClick = onClick, Order = order });

    public TopBarButtonHandle? Add(TopBarButtonSpec spec)
    {
        if (spec == null) return null;
        if (!_scope.IsAlive) { UiLog.OnceError("topbar:disposed-scope", "cannot add a top-bar button to a disposed scope"); return null; }
        string key;
        if (string.IsNullOrWhiteSpace(spec.Id))
        {
            do { key = "topbar-" + (++_nextId); } while (_buttons.ContainsKey(key));
        }
        else key = spec.Id.Trim();
        // A duplicate live id returns the existing handle instead of adding a second button.
        if (_buttons.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            UiLog.OnceError("topbar:duplicate:" + key, $"top-bar button '{key}' already exists in this scope");
            return existing;
        }
        _buttons.Remove(key);

        TopBarButtonHandle? handle = null;
        try
        {
            handle = new TopBarButtonHandle(_scope, _host, key, spec, _host.NextTopBarSequence(),
                value => _buttons.Remove(value.Id));
            if (!SkinPolicy.AllowNative(_scope.Runtime)) handle.MarkUnsupported("TemplatePolicy.ManagedOnly disables native top-bar buttons");
            _buttons[key] = handle;
            return _host.Register(handle);
        }
        catch (Exception ex)
        {
            UiGuard.Report("topbar.add", ex, _scope.Id);
            UiGuard.Run("topbar.rollback", () => handle?.Dispose(), _scope.Id);
            _buttons.Remove(key);
            return null;
        }
    }

    /// <summary>The live button this scope added under <paramref name="id"/>, or null.</summary>
    public TopBarButtonHandle? Get(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        return _buttons.TryGetValue(id.Trim(), out var handle) && !handle.IsDisposed ? handle : null;
    }
}

/// <summary>
/// A button in the game's active top bar, cloned from the bar's own icon button. Buttons of every
/// scope sit in Order (then Sequence) order ahead of the game's own; the button is rebuilt in the
/// new bar after a scene change and removed when its scope is disposed.
/// </summary>
public sealed class TopBarButtonHandle : NativeHandle
{
    private readonly NativeUiHost _host;
    private readonly Action<TopBarButtonHandle>? _onDispose;
    private readonly Sprite? _icon;
    private readonly string? _iconName;
    private readonly string? _tooltip;
    private readonly Action? _onClick;
    private readonly bool _visible;
    private bool _interactable;
    private NativeButton? _button;

    internal TopBarButtonHandle(UiScope scope, NativeUiHost host, string id, TopBarButtonSpec spec, int sequence,
        Action<TopBarButtonHandle>? onDispose) : base(scope, host, id)
    {
        _host = host;
        _onDispose = onDispose;
        _icon = spec.Icon;
        _iconName = spec.IconName;
        _tooltip = spec.Tooltip;
        _onClick = spec.OnClick;
        _visible = spec.InitiallyVisible;
        _interactable = spec.InitiallyInteractable;
        Order = spec.Order;
        Sequence = sequence;
    }

    public int Order { get; }
    internal int Sequence { get; }

    /// <summary>Kept while detached and applied again to the button rebuilt in the next bar.</summary>
    public void SetInteractable(bool on)
    {
        if (IsDisposed) return;
        _interactable = on;
        UiGuard.Run("topbar.interactable", () => _button?.SetInteractable(on), OwnerId);
    }

    internal bool IsInBar(Transform bar)
    {
        var go = _button?.Go;
        return go != null && bar != null && go.transform.parent == bar;
    }

    internal void MoveToIndex(int index)
    {
        var go = _button?.Go;
        if (go != null) go.transform.SetSiblingIndex(index);
    }

    internal override void Refresh(NativeScene scene)
    {
        if (IsDisposed || State == NativeState.Unsupported) return;
        var bar = scene.TopBar;
        if (bar == null) { DetachCore(); MarkWaiting("waiting for the top bar"); return; }
        // Still in this bar: nothing is rebuilt.
        if (_button != null && _button.IsAlive && IsInBar(bar)) { MarkAttached("top bar"); return; }
        DetachCore();
        try
        {
            var icon = _icon ?? (string.IsNullOrWhiteSpace(_iconName) ? null : Scope.Runtime.Theme.Icon(_iconName));
            _button = NativeButton.CreateBarIcon(Scope.Runtime.Templates, bar, "DM TopBar " + OwnerId + " " + Id, icon, Click, _tooltip);
            if (_button == null)
            {
                MarkFailed("the top bar has no button to copy");
                UiLog.OnceError("topbar:no-template:" + Id, "the top bar has no button to copy; the button will be retried");
                return;
            }
            _button.SetInteractable(_interactable);
            _button.SetVisible(_visible);
        }
        catch (Exception ex)
        {
            UiGuard.Report("topbar.attach", ex, OwnerId);
            DetachCore();
            MarkFailed("top-bar button could not be added");
            return;
        }
        _host.ReorderTopBar(bar);
        MarkAttached("top bar");
    }

    private void Click()
    {
        // NativeButton catches what the handler throws; a disabled button is not clicked at all.
        if (!IsDisposed && _interactable) _onClick?.Invoke();
    }

    protected override void DisposeCore()
    {
        try { _onDispose?.Invoke(this); }
        catch (Exception ex) { UiLog.OnceError("topbar:dispose-callback", "top-bar button cleanup failed: " + ex); }
    }

    protected override void DetachCore()
    {
        var button = _button;
        _button = null;
        if (button == null) return;
        // Hidden at once, since the destroy itself waits for the end of the frame.
        button.SetVisible(false);
        button.Destroy();
    }
}
