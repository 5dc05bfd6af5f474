/*
 * Clones the game's dropdown template into a TMP_Dropdown wrapper whose Index tracks the selected
 * option. Create builds the clone under Staging.Root, removes the game's own dropdown component,
 * replaces the value event, works out a clamped height, then moves the clone under the parent,
 * fills its options and attaches the listener. SetOptions and SetSilently change the shown value
 * while _silent is raised, so OnValueChanged ignores them. Only user picks update Index there and
 * reach the handler given to SetChanged. After Destroy, IsAlive is false and the other methods do
 * nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using DKInterface = DiceKingdoms.Interface;

namespace MelsaNex.UiKit.Native
{
    internal sealed class NativeDropdown
    {
        public RectTransform Rt { get; private set; }
        public TMP_Dropdown Dropdown { get; private set; }
        /// <summary>
        /// Create replaces this default with the template's height clamped to 28–44.
        /// </summary>
        public float Height { get; private set; } = 32f;
        public int Index { get; private set; }
        public bool IsAlive => Rt != null && Dropdown != null;
        public GameObject Go => Dropdown != null ? Dropdown.gameObject : Rt != null ? Rt.gameObject : null;

        private Action<int> _changed;
        private UnityAction<int> _unity;
        /// <summary>
        /// Raised only while code sets the value, so OnValueChanged drops those changes.
        /// </summary>
        private bool _silent;
        /// <summary>
        /// Option count from the last SetOptions call, at least 1 after it and 0 before it.
        /// </summary>
        private int _count;

        private NativeDropdown() { }

        public static NativeDropdown Create(TemplateCatalog templates, Transform parent, IEnumerable<string> options, int index)
        {
            DKInterface.Dropdown stock = templates?.Dropdown();
            if (stock == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(stock.gameObject, Staging.Root);
            go.name = "DM Dropdown";
            NativeButton.StripForeign(go);
            DKInterface.Dropdown foreign = go.GetComponent<DKInterface.Dropdown>();
            // DestroyImmediate removes the component at once rather than at the end of the frame,
            // so it is gone before the clone is activated.
            if (foreign != null) UnityEngine.Object.DestroyImmediate(foreign);
            NativeButton.RepairBaseButtons(go);
            TMP_Dropdown dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // A fresh event drops any listeners copied over from the template.
            dropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            RectTransform stockRect = go.GetComponent<RectTransform>();
            float height = stockRect != null ? stockRect.rect.height : 0;
            if (height <= 1f && stockRect != null) height = stockRect.sizeDelta.y;
            // For example, a rect height of 0 with a sizeDelta.y of 60 gives 44, and when both are
            // at most 1 the height is 32.
            height = Mathf.Clamp(height > 1 ? height : 32f, 28f, 44f);
            go.transform.SetParent(parent, false);
            go.SetActive(true);
            NativeDropdown control = new NativeDropdown { Rt = stockRect, Dropdown = dropdown, Height = height };
            control.SetOptions(options, index);
            // The listener is there without a handler too, so Index follows the user's pick.
            control.SetChanged(null);
            return control;
        }

        public void SetChanged(Action<int> changed)
        {
            _changed = changed;
            if (Dropdown == null) return;
            // Removing the previous wrapper keeps repeated calls from stacking listeners, and
            // _changed is replaced even when the dropdown is gone.
            if (_unity != null) Dropdown.onValueChanged.RemoveListener(_unity);
            Action<int> handler = OnValueChanged;
            _unity = Il2CppDelegates.ToUnityActionInt(handler);
            // If the conversion gives null, no listener is attached and Index stops following user
            // picks.
            if (_unity == null) return;
            Dropdown.onValueChanged.AddListener(_unity);
            Il2CppDelegates.Hold(Dropdown.gameObject, handler, _unity);
        }

        public void SetOptions(IEnumerable<string> options, int index)
        {
            if (Dropdown == null) return;
            List<string> values = new List<string>();
            if (options != null)
            {
                foreach (string option in options) values.Add(option ?? string.Empty);
            }
            // A single blank entry keeps the clamp range valid, so with 3 options an index of 7
            // becomes 2 and -1 becomes 0.
            if (values.Count == 0) values.Add(string.Empty);
            _count = values.Count;
            Index = Mathf.Clamp(index, 0, _count - 1);
            _silent = true;
            try
            {
                Dropdown.options.Clear();
                foreach (string value in values) Dropdown.options.Add(new TMP_Dropdown.OptionData(value));
                // The finally block lowers _silent even if one of these steps throws.
                Dropdown.SetValueWithoutNotify(Index);
                Dropdown.RefreshShownValue();
            }
            finally { _silent = false; }
        }

        public void SetSilently(int index)
        {
            if (Dropdown == null) return;
            // Max keeps the range at 0..0 when SetOptions has not run and _count is 0.
            Index = Mathf.Clamp(index, 0, Mathf.Max(0, _count - 1));
            _silent = true;
            try
            {
                Dropdown.SetValueWithoutNotify(Index);
                Dropdown.RefreshShownValue();
            }
            finally { _silent = false; }
        }

        public void SetInteractable(bool on)
        {
            if (Dropdown != null) Dropdown.interactable = on;
        }

        private void OnValueChanged(int index)
        {
            if (_silent) return;
            Index = index;
            // Index is set before the handler runs, and a handler exception is logged so Deselect
            // still runs.
            try { _changed?.Invoke(index); }
            catch (Exception ex) { UiLog.Error("native dropdown: " + ex); }
            NativeButton.Deselect();
        }

        public void Destroy()
        {
            GameObject go = Go;
            if (go != null) UnityEngine.Object.Destroy(go);
            // Clearing both references makes IsAlive false and turns the other methods into
            // no-ops.
            Rt = null;
            Dropdown = null;
        }
    }
}
