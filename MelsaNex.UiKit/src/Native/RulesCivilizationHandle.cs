/*
 * Adds one civilization entry to the Rules screen's civilization drop-down and keeps it there
 * across scene refreshes. The entry is a pair kept at the same index: an option in the TMP
 * drop-down and a boxed Civilization enum value in the game drop-down's values array. Refresh
 * keeps the entry if the stored value is still found and its option text still equals the name.
 * Otherwise it detaches and appends the pair again. DetachCore removes both halves, moves the
 * selection and clears every cached reference. SetName renames the option in place, and the tech
 * tree is a callback that is only read when TryGetTree runs.
 */
using System;
using DiceKingdoms.Game;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

public sealed class RulesCivilizationHandle : NativeHandle
{
    /// <summary>
    /// Called from DisposeCore so the creator can drop its reference to this handle.
    /// </summary>
    private readonly Action<RulesCivilizationHandle>? _onDispose;

    private string _name;
    private Func<TechTree?>? _techTree;
    private Rules? _rules;
    private DiceKingdoms.Interface.Dropdown? _dropdown;
    private TMP_Dropdown? _tmp;
    /// <summary>
    /// The boxed enum value appended by Attach. LocateValue searches for it, so the entry is still
    /// found after other entries shift position.
    /// </summary>
    private Il2CppSystem.Object? _value;
    /// <summary>
    /// Last known index of the option and the value, or -1 while detached. DetachCore falls back on
    /// these when LocateValue finds nothing.
    /// </summary>
    private int _optionIndex = -1;
    private int _valueIndex = -1;

    internal RulesCivilizationHandle(UiScope scope, NativeUiHost host, string key, int civilizationId, string name,
        Func<TechTree?>? techTree, int skinsLike, Action<RulesCivilizationHandle>? onDispose) : base(scope, host, key)
    {
        _onDispose = onDispose;
        Key = key;
        CivilizationId = civilizationId;
        _name = name;
        _techTree = techTree;
        // Clamped to 0..4, so 7 becomes 4 and -2 becomes 0.
        SkinsLike = Mathf.Clamp(skinsLike, 0, 4);
    }

    public string Key { get; }
    public int CivilizationId { get; }
    public string Name => _name;
    public int SkinsLike { get; }

    public void SetName(string name)
    {
        // Blank names are ignored, so the option text never becomes empty.
        if (IsDisposed || string.IsNullOrWhiteSpace(name)) return;
        var tmp = _tmp;
        var dropdown = _dropdown;
        // The index is taken from the current values array before the lambda runs, and the lambda
        // checks it against the option count.
        int optionIndex = dropdown != null ? LocateValue(dropdown.values) : -1;
        _name = name.Trim();
        UiGuard.Run("rules.set-name", () =>
        {
            // When detached, only _name changes. If the shown text later differs from _name,
            // OptionStillPresent fails and Refresh rebuilds the entry under the new name.
            if (tmp == null || optionIndex < 0 || optionIndex >= tmp.options.Count) return;
            tmp.options[optionIndex].text = _name;
            tmp.RefreshShownValue();
            _optionIndex = optionIndex;
            _valueIndex = optionIndex;
        }, OwnerId);
    }

    /// <summary>Replace the deferred source.</summary>
    public void SetTechTree(Func<TechTree?>? techTree)
    {
        if (!IsDisposed) _techTree = techTree;
    }

    /// <summary>
    /// Returns false when no source is set or when the source yields null, including a null
    /// returned by the guard.
    /// </summary>
    internal bool TryGetTree(out TechTree? tree)
    {
        tree = null;
        if (_techTree == null) return false;
        tree = UiGuard.Func("rules.tech-tree", _techTree, OwnerId);
        return tree != null;
    }

    internal override void Refresh(NativeScene scene)
    {
        // Unsupported handles do nothing on refresh.
        if (IsDisposed || State == NativeState.Unsupported) return;
        var rules = scene.RulesScreen;
        if (rules == null) { DetachCore(); MarkWaiting("waiting for the Rules screen"); return; }
        // Same screen instance with the entry intact: only confirm the state and change nothing.
        if (_rules == rules && _dropdown != null && _tmp != null && OptionStillPresent())
        {
            MarkAttached("Rules screen");
            return;
        }

        // Detaching first means the old entry is removed before a new one is appended, so the list
        // never holds two copies.
        DetachCore();
        try
        {
            Attach(rules);
        }
        catch (Exception ex)
        {
            UiGuard.Report("rules.attach", ex, OwnerId);
            DetachCore();
            MarkFailed("civilization could not be added to the Rules screen");
            return;
        }

        // This also fails when Attach returned early because there was no drop-down. In that case
        // the status Attach set is kept.
        if (OptionStillPresent()) MarkAttached("Rules screen");
        else MarkFailed(Status ?? "the Rules drop-down is unavailable");
    }

    private void Attach(Rules rules)
    {
        var dropdown = rules.civilizationDropdown;
        var tmp = dropdown != null ? dropdown.dropdown : null;
        if (dropdown == null || tmp == null)
        {
            MarkFailed("the Rules screen has no civilization drop-down");
            UiLog.OnceError("rules:no-dropdown:" + Key, "the Rules screen has no civilization drop-down; retrying");
            return;
        }

        // The new entry goes at the end. With 5 options the index is 5 and the new values array
        // has length 6.
        int index = tmp.options.Count;
        tmp.options.Add(new TMP_Dropdown.OptionData(_name));
        var previous = dropdown.values;
        try
        {
            int length = previous != null ? previous.Length : 0;
            var values = new Il2CppReferenceArray<Il2CppSystem.Object>(index + 1);
            // Copies at most index values. If the old array was shorter, the missing slots stay
            // null. Values beyond the option count are dropped, so both lists line up.
            for (int i = 0; i < index && i < length; i++) values[i] = previous![i];
            var value = Il2CppSystem.Enum.ToObject(Il2CppType.Of<DiceKingdoms.Interface.Civilization>(), CivilizationId);
            values[index] = value;
            dropdown.values = values;
            tmp.RefreshShownValue();
            _value = value;
        }
        catch
        {
            // Restores the old array and removes the appended option, then rethrows so Refresh
            // reports the failure.
            try { dropdown.values = previous!; } catch { }
            try { if (index < tmp.options.Count) tmp.options.RemoveAt(index); } catch { }
            throw;
        }

        // Fields are set only after success, so a failed attach leaves the handle detached.
        _rules = rules;
        _dropdown = dropdown;
        _tmp = tmp;
        _optionIndex = index;
        _valueIndex = index;
    }

    protected override void DisposeCore()
    {
        // Callback errors are logged and not rethrown.
        try { _onDispose?.Invoke(this); }
        catch (Exception ex) { UiLog.OnceError("rules:dispose-callback", "civilization cleanup failed: " + ex); }
    }

    protected override void DetachCore()
    {
        // The fields are copied to locals because the finally block clears them while the guarded
        // lambda still needs them.
        var tmp = _tmp;
        var dropdown = _dropdown;
        int storedOptionIndex = _optionIndex;
        int storedValueIndex = _valueIndex;
        string name = _name;
        var value = _value;
        try
        {
            if (tmp == null || dropdown == null) return;
            UiGuard.Run("rules.detach", () =>
            {
                var values = dropdown.values;
                int index = LocateValue(values);
                // Fallback: the stored index is used only if that slot holds the very same object.
                if (index < 0 && storedValueIndex >= 0 && values != null && storedValueIndex < values.Length &&
                    ReferenceEquals(values[storedValueIndex], value))
                {
                    index = storedValueIndex;
                }

                int removeIndex = index;
                // An option found only by its stored index is removed only when its text matches
                // the name exactly.
                if (removeIndex < 0 && storedOptionIndex >= 0 && storedOptionIndex < tmp.options.Count)
                {
                    var option = tmp.options[storedOptionIndex];
                    if (option != null && string.Equals(option.text, name, StringComparison.Ordinal))
                        removeIndex = storedOptionIndex;
                }
                if (removeIndex >= 0 && removeIndex < tmp.options.Count) tmp.options.RemoveAt(removeIndex);

                // The values array shrinks only when the value itself was located. With length 6
                // and index 5, the result keeps entries 0..4.
                if (values != null && index >= 0 && index < values.Length)
                {
                    var shortened = new Il2CppReferenceArray<Il2CppSystem.Object>(Mathf.Max(0, values.Length - 1));
                    int target = 0;
                    for (int i = 0; i < values.Length; i++)
                    {
                        if (i == index || target >= shortened.Length) continue;
                        shortened[target++] = values[i];
                    }
                    dropdown.values = shortened;
                }
                // The selection resets to 0 when it pointed at the removed entry or would now be
                // out of range. A selection after the removed entry moves down with its entry.
                if (tmp.options.Count == 0) tmp.SetValueWithoutNotify(0);
                else if (removeIndex >= 0 && tmp.value > removeIndex) tmp.SetValueWithoutNotify(tmp.value - 1);
                else if (tmp.value == removeIndex || tmp.value >= tmp.options.Count) tmp.SetValueWithoutNotify(0);
                tmp.RefreshShownValue();
            }, OwnerId);
        }
        finally
        {
            // Cleared in every case, even when the drop-down is gone or the guarded block failed.
            _tmp = null;
            _dropdown = null;
            _rules = null;
            _value = null;
            _optionIndex = -1;
            _valueIndex = -1;
        }
    }

    private bool OptionStillPresent()
    {
        var tmp = _tmp;
        var dropdown = _dropdown;
        if (tmp == null || dropdown == null) return false;
        int found = LocateValue(dropdown.values);
        if (found < 0 || found >= tmp.options.Count) return false;
        // All three conditions must hold: the value is found, its index is within the options, and
        // the option text matches the name. Passing also refreshes the cached indexes.
        if (tmp.options[found] is not { } option || !string.Equals(option.text, _name, StringComparison.Ordinal)) return false;
        _optionIndex = found;
        _valueIndex = found;
        return true;
    }

    /// <summary>
    /// Linear scan that returns the first match, skips null entries, and returns -1 when there is
    /// no stored value or no array.
    /// </summary>
    private int LocateValue(Il2CppReferenceArray<Il2CppSystem.Object>? values)
    {
        var stored = _value;
        if (stored == null || values == null) return -1;
        for (int i = 0; i < values.Length; i++)
        {
            var candidate = values[i];
            if (candidate == null) continue;
            // Il2Cpp enum values may be reboxed across the interop bridge, so a reference check
            // can miss the same value; Equals is the fallback.
            if (ReferenceEquals(candidate, stored)) return i;
            // An Equals that throws is skipped so the scan continues.
            try { if (candidate.Equals(stored)) return i; } catch { }
        }
        return -1;
    }
}
