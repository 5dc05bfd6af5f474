using System;
using MelsaNex.UiKit.Custom;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// Bridges the library's private per-canvas size-change component to scopes without exposing
/// a public UiKit component to game behaviours. Change notifications are batched through
/// <see cref="LayoutOnce"/> and delivered to every subscriber of <see cref="CanvasChanged"/>.
/// </summary>
internal static class LayoutEvents
{
    private static bool _active;

    internal static event Action CanvasChanged;

    public static void Activate()
    {
        _active = true;
        // Activating drops subscribers from any earlier session.
        CanvasChanged = null;
    }

    public static void RequestCanvasChanged()
    {
        if (!_active) return;
        // Many size changes before the next render collapse into one notification per queued
        // request batch.
        LayoutOnce.Request(NotifyCanvasChanged);
    }

    /// <summary>
    /// Attaches one library-only Behaviour to the GameObject of a canvas root, unless it
    /// already has one; it is destroyed together with that GameObject.
    /// </summary>
    public static void Watch(Transform transform)
    {
        // Before Activate or after Clear, no watcher is added.
        if (!_active || transform == null) return;
        try
        {
            var go = transform.gameObject;
            // At most one watcher per GameObject, so repeated Watch calls are harmless.
            if (go == null || go.GetComponent<CanvasLayoutWatcher>() != null) return;
            go.AddComponent<CanvasLayoutWatcher>();
        }
        catch (Exception e)
        {
            UiLog.Once("layout:watch", "could not watch a canvas for size changes: " + e.Message);
        }
    }

    public static void Clear()
    {
        _active = false;
        CanvasChanged = null;
    }

    private static void NotifyCanvasChanged()
    {
        var handler = CanvasChanged;
        if (handler is null) return;
        foreach (Delegate invocation in handler.GetInvocationList())
        {
            try { ((Action)invocation)(); }
            catch (Exception e) { UiLog.Error("canvas layout listener failed: " + e.Message); }
        }
    }
}
