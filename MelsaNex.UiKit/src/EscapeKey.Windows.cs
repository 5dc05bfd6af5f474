using System;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = Il2CppSystem.Object;

namespace MelsaNex.UiKit;

// The rest of EscapeKey: the runtime whose windows Escape closes, the action handler, and the
// release at shutdown so a later runtime can create the action again.
internal static partial class EscapeKey
{
    private static UiKitRuntime _runtime;

    public static void Ensure(UiKitRuntime runtime)
    {
        _runtime = runtime;
        Ensure();
    }

    public static void Release()
    {
        var action = _action;
        var listener = _listener;
        _runtime = null;
        _action = null;
        _listener = null;
        try
        {
            if (listener != null) InputSystem.onActionChange -= listener;
            action?.Disable();
        }
        catch (Exception exception)
        {
            UiLog.Once("escape:release", "escape key release failed: " + exception.Message);
        }
    }

    private static void OnChange(Object source, InputActionChange change)
    {
        if (change != InputActionChange.ActionPerformed) return;
        try
        {
            // onActionChange reports every action of the game; only ours closes windows.
            var action = source?.TryCast<InputAction>();
            if (action == null || _action == null || action.name != _action.name) return;
            // Escape in a text field belongs to the field.
            if (Typing()) return;
            TopWindow()?.Close();
        }
        catch (Exception exception)
        {
            UiLog.Once("escape:change", "escape key handler failed: " + exception.Message);
        }
    }

    /// <summary>
    /// The shown window drawn last: the highest canvas sorting order (its layer's, or its own
    /// override), then the last sibling on that canvas (BringToFront).
    /// </summary>
    private static UiWindow TopWindow()
    {
        var runtime = _runtime;
        if (runtime == null || runtime.IsDisposed) return null;
        UiWindow top = null;
        int topOrder = 0, topIndex = 0;
        foreach (var scope in runtime.Scopes)
        {
            if (scope == null || !scope.IsAlive) continue;
            foreach (var owned in scope.Owned)
            {
                if (owned is not UiWindow window || !window.IsAlive || window.Root == null
                    || !window.Root.gameObject.activeInHierarchy) continue;
                var canvas = window.Root.GetComponentInParent<Canvas>();
                var order = canvas != null ? canvas.sortingOrder : 0;
                var index = window.Root.GetSiblingIndex();
                if (top != null && (order < topOrder || (order == topOrder && index <= topIndex))) continue;
                top = window;
                topOrder = order;
                topIndex = index;
            }
        }
        return top;
    }
}
