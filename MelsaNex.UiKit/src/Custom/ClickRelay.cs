/*
 * Connects Unity UI events to managed delegates. ClickRelayRegistry adds a converted UnityAction
 * to a Button's onClick and remembers the button and action per relay in a weak table. That stored
 * pair lets the same listener be removed on rebind or when the relay is destroyed.
 * EventTriggerBinder appends one EventTrigger entry per call and can record the action in a
 * caller-owned list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Bridges EventSystem interaction to a consumer's managed delegates.
/// </summary>
internal sealed class ClickRelay : MonoBehaviour
{
    public ClickRelay(IntPtr ptr) : base(ptr) { }

    private void OnDestroy()
    {
        ClickRelayRegistry.Clear(this);
    }
}

internal static class ClickRelayRegistry
{
    private sealed class Binding
    {
        public Button? Button;
        public UnityEngine.Events.UnityAction? Callback;
    }

    private static readonly ConditionalWeakTable<ClickRelay, Binding> Table = new();

    /// <summary>
    /// Clearing first means each rebind replaces the previous listener. A null button or action
    /// leaves the relay with no binding.
    /// </summary>
    public static void Bind(ClickRelay relay, Button button, Action action)
    {
        if (relay == null)
        {
            return;
        }
        Clear(relay);
        if (button == null || action == null)
        {
            return;
        }
        var unityAction = EventRelay.ToUnity(action);
        if (unityAction == null)
        {
            return;
        }
        button.onClick.AddListener(unityAction);
        // The stored instance must be the same one passed to AddListener, or RemoveListener would
        // not find it.
        Table.Add(relay, new Binding { Button = button, Callback = unityAction });
    }

    public static void Clear(ClickRelay relay)
    {
        if (relay == null)
        {
            return;
        }
        if (!Table.TryGetValue(relay, out var binding))
        {
            return;
        }
        // The entry is removed before touching the button, so a later Clear finds nothing and does
        // not remove the listener twice.
        Table.Remove(relay);
        if (binding.Button != null && binding.Callback != null)
        {
            binding.Button.onClick.RemoveListener(binding.Callback);
        }
    }
}

internal static class EventTriggerBinder
{
    /// <summary>
    /// Each call adds a new entry without deduplicating. The optional keep list holds a managed
    /// reference to the action alongside the trigger.
    /// </summary>
    public static void Add(
        EventTrigger trigger,
        List<UnityEngine.Events.UnityAction<BaseEventData>>? keep,
        EventTriggerType type,
        UnityEngine.Events.UnityAction<BaseEventData> action)
    {
        if (trigger == null || action == null)
        {
            return;
        }

        var entry = new EventTrigger.Entry { eventID = type };
        entry.callback.AddListener(action);
        trigger.triggers.Add(entry);
        keep?.Add(action);
    }
}
