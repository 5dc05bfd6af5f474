// Stand-in for UnityEngine.InputSystem (InputAction, InputSystem callbacks, Mouse) plus the stand-in-only InputSystemHost; Unity is not available here.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionChange
    {
        ActionEnabled, ActionDisabled, ActionMapEnabled, ActionMapDisabled, ActionStarted, ActionPerformed, ActionCanceled,
        BoundControlsAboutToChange, BoundControlsChanged
    }

    public class InputAction : Il2CppSystem.Object
    {
        public struct CallbackContext
        {
            internal InputAction Source;
        }

        private readonly string _binding;

        /// <summary>
        /// interactions, processors and expectedControlType are ignored here, and binding is kept
        /// only as a path matched without regard to case, whereas the Input System resolves
        /// bindings to device controls.
        /// </summary>
        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null,
            string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            _binding = binding;
        }

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }

        public event Il2CppSystem.Action<CallbackContext> performed;

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            InputSystem.Enabled.Add(this);
            InputSystem.Notify(this, InputActionChange.ActionEnabled);
        }

        public void Disable()
        {
            if (!enabled) return;
            enabled = false;
            InputSystem.Enabled.Remove(this);
            InputSystem.Notify(this, InputActionChange.ActionDisabled);
        }

        internal bool BoundTo(string path) => string.Equals(_binding, path, StringComparison.OrdinalIgnoreCase);

        // A button press and release: started, performed (with the performed callback), then canceled.
        internal void PressAndRelease()
        {
            InputSystem.Notify(this, InputActionChange.ActionStarted);
            if (!enabled) return;
            InputSystem.Notify(this, InputActionChange.ActionPerformed);
            performed?.Invoke(new CallbackContext { Source = this });
            if (enabled) InputSystem.Notify(this, InputActionChange.ActionCanceled);
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputAction> Enabled = new();

        // The input update runs once at the start of every frame.
        static InputSystem() => EngineLoop.BeforeUpdate += AfterUpdate;

        public static event Il2CppSystem.Action<Il2CppSystem.Object, InputActionChange> onActionChange;
        public static event Il2CppSystem.Action onAfterUpdate;

        internal static void Notify(InputAction action, InputActionChange change) => onActionChange?.Invoke(action, change);
        internal static void AfterUpdate() => onAfterUpdate?.Invoke();
    }

    // Stand-in only: what a key press on the keyboard would do, for the typed commands of the host.
    public static class InputSystemHost
    {
        // Performs every enabled action bound to bindingPath (e.g. "<Keyboard>/escape"); returns how many.
        public static int Press(string bindingPath)
        {
            int count = 0;
            foreach (var action in InputSystem.Enabled.ToArray())
            {
                if (!action.enabled || !action.BoundTo(bindingPath)) continue;
                action.PressAndRelease();
                count++;
            }
            InputSystem.AfterUpdate();
            return count;
        }
    }

    public class InputDevice : Il2CppSystem.Object { }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; } = new Vector2Control();
    }

    public class Mouse : Pointer
    {
        /// <summary>
        /// current is a single fixed Mouse here and is never null, whereas the Input System's
        /// Mouse.current is null until a mouse device is added.
        /// </summary>
        public static Mouse current { get; } = new Mouse();
        public Vector2Control scroll { get; } = new Vector2Control();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class Vector2Control
    {
        internal Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
