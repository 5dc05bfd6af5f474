/*
 * Creates one managed Escape button action, enables it, and subscribes a converted callback to
 * InputSystem.onActionChange. Typing reports whether a TextMeshPro input field currently has
 * keyboard focus.
 */
using Il2CppInterop.Runtime;
using System;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using Action = System.Action;
using Object = Il2CppSystem.Object;

namespace MelsaNex.UiKit;

// Escape closes the UiWindow on top. The action is created in managed code and its
// changes are observed through InputSystem.onActionChange.
internal static partial class EscapeKey
{
    private static InputAction _action;
    private static Il2CppSystem.Action<Object, InputActionChange> _listener;

    public static void Ensure()
    {
        // After a successful setup later calls do nothing; if the InputAction constructor throws,
        // _action stays null and the next call tries again.
        if (_action != null) return;
        try
        {
            _action = new InputAction("uikit.escape", InputActionType.Button, "<Keyboard>/escape");
            _listener = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<Object, InputActionChange>>(
                new Action<Object, InputActionChange>(OnChange));
            InputSystem.onActionChange += _listener;
            _action.Enable();
        }
        catch (Exception exception)
        {
            UiLog.Once("escape:init", "escape key unavailable: " + exception.Message);
        }
    }

    /// <summary>
    /// True only when the event system's selected object has a focused TMP_InputField; no event
    /// system or no selection gives false.
    /// </summary>
    private static bool Typing()
    {
        var current = EventSystem.current;
        var selected = current != null ? current.currentSelectedGameObject : null;
        if (selected == null) return false;
        var field = selected.GetComponent<TMPro.TMP_InputField>();
        return field != null && field.isFocused;
    }
}
