/*
 * Builds a dropdown by cloning the game's dropdown template into a staging root, removing the
 * game's own dropdown component and rewiring the underlying TMP_Dropdown so its value changes
 * reach one managed handler. Create sizes the control, fills its options and attaches the
 * listener. SetOptions and SetSilently then change what is shown under the _silent flag, and
 * OnValueChanged records Index and calls the handler only for changes made outside those updates.
 * After Destroy clears Rt and Dropdown, IsAlive is false and the public setters return early.
 */
using System.Collections.Generic;
using DiceKingdoms.Interface;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
namespace MelsaNex.UiKit.Native;

internal sealed class NativeDropdown
{
    public float Height { get; private set; } = 32f;

    private System.Action<int> _changed;
    /// <summary>
    /// The listener currently attached to onValueChanged, kept so SetChanged can remove it before
    /// adding a new one.
    /// </summary>
    private UnityAction<int> _unity;
    private bool _silent;
    /// <summary>
    /// Option count from the last SetOptions; SetSilently clamps against it.
    /// </summary>
    private int _count;

    public RectTransform Rt { get; private set; }
    public TMP_Dropdown Dropdown { get; private set; }
    public int Index { get; private set; }

    public bool IsAlive => Rt != null && Dropdown != null;
    public GameObject Go => Dropdown != null ? Dropdown.gameObject : (Rt != null ? Rt.gameObject : null);

    private NativeDropdown() { }

    public static NativeDropdown Create(TemplateCatalog templates, Transform parent,
                                        IEnumerable<string> options, int index)
    {
        DiceKingdoms.Interface.Dropdown template = templates?.Dropdown();
        if (template == null) return null;

        GameObject go = Object.Instantiate(template.gameObject, Staging.Root);
        go.name = "DM Dropdown";
        NativeButton.StripForeign(go);

        DiceKingdoms.Interface.Dropdown gameDropdown = go.GetComponent<DiceKingdoms.Interface.Dropdown>();
        // DestroyImmediate removes the game's dropdown component at once, before RepairBaseButtons
        // and the TMP_Dropdown lookup run on the clone.
        if (gameDropdown != null) Object.DestroyImmediate(gameDropdown);

        NativeButton.RepairBaseButtons(go);

        TMP_Dropdown dd = go.GetComponent<TMP_Dropdown>();
        if (dd == null) { Object.Destroy(go); return null; }
        // A fresh event drops any listeners the clone carried over from the template.
        dd.onValueChanged = new TMP_Dropdown.DropdownEvent();

        RectTransform rt = go.GetComponent<RectTransform>();
        float height = rt != null ? rt.rect.height : 0f;
        if (height <= 1f && rt != null) height = rt.sizeDelta.y;
        // Falls back from rect height to sizeDelta.y and then to 32, and clamps the result to
        // 28–44. A rect of 0 with sizeDelta 50 gives 44, and a rect of 20 gives 28.
        height = Mathf.Clamp(height > 1f ? height : 32f, 28f, 44f);

        go.transform.SetParent(parent, false);
        go.SetActive(true);

        NativeDropdown native = new NativeDropdown
        {
            Rt = rt,
            Dropdown = dd,
            Height = height
        };
        native.SetOptions(options, index);
        // The listener is there without a handler too, so Index follows the user's pick.
        native.SetChanged(null);
        return native;
    }

    public void SetChanged(System.Action<int> changed)
    {
        _changed = changed;
        if (Dropdown == null) return;

        // Removing the old listener first keeps one listener attached, so repeated calls do not
        // fire the handler more than once per change.
        if (_unity != null) Dropdown.onValueChanged.RemoveListener(_unity);

        // a throwing game handler must be contained: an escaped managed
        // exception from an IL2CPP listener invocation crashes the engine
        System.Action<int> managed = OnValueChanged;
        _unity = Il2CppDelegates.ToUnityActionInt(managed);
        if (_unity == null) return;
        Dropdown.onValueChanged.AddListener(_unity);
        Il2CppDelegates.Hold(Dropdown.gameObject, managed, _unity);
    }

    public void SetOptions(IEnumerable<string> options, int index)
    {
        if (Dropdown == null) return;

        List<string> texts = new List<string>();
        if (options != null) foreach (string text in options) texts.Add(text ?? string.Empty);
        // A single empty option keeps _count at least 1, so the clamp below has a valid range.
        // With three options, index 5 becomes 2 and -1 becomes 0.
        if (texts.Count == 0) texts.Add(string.Empty);

        _count = texts.Count;
        Index = Mathf.Clamp(index, 0, _count - 1);

        // The flag makes OnValueChanged ignore any callback raised while the options are rebuilt,
        // and finally clears it even if the rebuild throws.
        _silent = true;
        try
        {
            Dropdown.options.Clear();
            foreach (string text in texts) Dropdown.options.Add(new TMP_Dropdown.OptionData(text));
            Dropdown.SetValueWithoutNotify(Index);
            Dropdown.RefreshShownValue();
        }
        finally { _silent = false; }
    }

    public void SetSilently(int index)
    {
        if (Dropdown == null) return;
        // Max keeps the upper bound at 0 or more when no options were ever set.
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
        // Programmatic updates set _silent, so only other changes update Index and reach the
        // handler. Deselect runs even when the handler throws.
        if (_silent) return;
        Index = index;
        try { _changed?.Invoke(index); }
        catch (System.Exception ex) { UiLog.Error("native dropdown: " + ex); }
        NativeButton.Deselect();
    }

    public void Destroy()
    {
        // Go falls back to the RectTransform's object when Dropdown is already gone; clearing both
        // references makes IsAlive false.
        GameObject go = Go;
        if (go != null) Object.Destroy(go);
        Rt = null;
        Dropdown = null;
    }
}
