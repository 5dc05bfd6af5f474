/*
 * Batches layout callbacks so they run together just before the next canvas render. Request queues
 * a callback and subscribes a single converted Flush handler to Canvas.willRenderCanvases. Flush
 * removes that handler before running the batch, so each batch fires once. Clear disables requests
 * until Begin is called again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// Queues layout work and runs the queued callbacks at the next Canvas.willRenderCanvases.
/// Requests between render callbacks share one subscription.
/// </summary>
internal static class LayoutOnce
{
    private static readonly List<Action> Pending = new();
    private static bool _enabled = true;
    private static Canvas.WillRenderCanvases _handler;
    /// <summary>
    /// _scheduled is true only while _handler is subscribed; it makes later requests join the
    /// current batch instead of subscribing again.
    /// </summary>
    private static bool _scheduled;

    public static void Begin()
    {
        _enabled = true;
    }

    public static bool Request(Action action)
    {
        // A false return means the action was not queued at all.
        if (!_enabled || action == null) return false;
        Pending.Add(action);
        if (_scheduled) return true;

        try
        {
            // if the render hook cannot be used, the queued work runs immediately instead of
            // being left pending.
            var converted = Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Canvas.WillRenderCanvases>(
                (Action)Flush);
            if (converted == null)
            {
                // The action then runs synchronously, before Request returns.
                Flush();
                return true;
            }
            _handler = converted;
            _scheduled = true;
            Canvas.willRenderCanvases += converted;
            return true;
        }
        catch (Exception e)
        {
            _handler = null;
            _scheduled = false;
            UiLog.Once("layout:once", "could not schedule a layout callback: " + e.Message);
            Flush();
            return true;
        }
    }

    public static void Clear()
    {
        _enabled = false;
        Unsubscribe();
        Pending.Clear();
    }

    private static void Flush()
    {
        // The batch is copied and the list cleared before any callback runs. A callback that calls
        // Request therefore starts a new batch for the following render instead of changing this
        // loop.
        Unsubscribe();
        var batch = Pending.ToArray();
        Pending.Clear();
        for (var i = 0; i < batch.Length; i++)
            UiGuard.Callback("layout.once", batch[i]);
    }

    private static void Unsubscribe()
    {
        var handler = _handler;
        _handler = null;
        _scheduled = false;
        if (handler == null) return;
        try
        {
            Canvas.willRenderCanvases -= handler;
        }
        catch (Exception e)
        {
            UiLog.Once("layout:unsubscribe", "could not remove a layout callback: " + e.Message);
        }
    }
}
