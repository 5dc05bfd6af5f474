/*
 * Clones the game's boolean setting row and removes its setting component, so only the Toggle
 * remains as a switch that reports to a UiKit callback. Create parents the clone, points the
 * Toggle's onChange at OnChange through an Il2Cpp delegate, then applies the initial value
 * silently. OnChange forwards each value to the current callback unless a silent set is running,
 * logs callback exceptions, and clears the selection.
 */
using System;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

internal sealed class NativeToggle
    {
        public GameObject? Go { get; private set; }
        public Toggle? Game { get; private set; }
        public bool IsAlive => Go != null && Game != null;
        public bool Value => Game != null && Game.Value;

        /// <summary>
        /// While true, OnChange drops incoming values without calling the callback or deselecting.
        /// </summary>
        private bool _silent;
        private Action<bool>? _changed;

        private NativeToggle()
        {
        }

        public static NativeToggle? Create(
            TemplateCatalog? templates, Transform parent, bool initial, Action<bool>? changed)
        {
            var template = templates?.BoolSetting();
            if (template == null) return null;

            GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, Staging.Root);
            clone.name = "DM Toggle";
            NativeButton.StripForeign(clone);

            // SettingInterfaceBool would wire the save; we only want the switch.
            SettingInterfaceBool? setting = clone.GetComponent<SettingInterfaceBool>();
            // DestroyImmediate removes it at once, before the clone is parented and activated,
            // rather than at the end of the frame.
            if (setting != null) UnityEngine.Object.DestroyImmediate(setting);

            NativeButton.RepairBaseButtons(clone);

            Toggle? found = clone.GetComponentInChildren<Toggle>(true);
            if (found == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }

            clone.transform.SetParent(parent, false);
            clone.SetActive(true);

            NativeToggle native = new() { Go = clone, Game = found, _changed = changed };
            Action<bool> managed = native.OnChange;
            Il2CppSystem.Action<bool> action = Il2CppDelegates.ToIl2CppActionBool(managed);
            // A failed conversion is handled like a missing Toggle: the clone is destroyed and
            // Create returns null.
            if (action == null)
            {
                UnityEngine.Object.Destroy(clone);
                return null;
            }
            // Assigning replaces whatever handler the template's Toggle carried instead of adding
            // to it.
            found.onChange = action;
            Il2CppDelegates.Hold(clone, managed, action!);

            // The initial value is applied after wiring and silently, so the callback is not
            // called for it.
            native.SetSilently(initial);
            return native;
        }

        public void SetChanged(Action<bool>? changed) => _changed = changed;

        private void OnChange(bool value)
        {
            if (_silent) return;
            try
            {
                _changed?.Invoke(value);
            }
            catch (Exception ex)
            {
                UiLog.Error("native toggle: " + ex);
            }
            // Deselect runs even when the callback throws.
            NativeButton.Deselect();
        }

        public void SetSilently(bool value)
        {
            if (Game == null) return;
            _silent = true;
            // The finally clears the flag even if the setter throws, so later user changes still
            // reach the callback.
            try { Game.Value = value; }
            finally { _silent = false; }
        }

        public void SetInteractable(bool on)
        {
            if (Game != null) Game.Interactable = on;
        }

        /// <summary>
        /// Only the clone is destroyed; Game stays set, but IsAlive turns false because Go is null.
        /// </summary>
        public void Destroy()
        {
            if (Go != null) UnityEngine.Object.Destroy(Go);
            Go = null;
        }
    }
