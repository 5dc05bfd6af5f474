/*
 * Keeps managed delegates and their Il2Cpp conversions referenced in a static list, each paired
 * with a Unity owner, so they stay reachable while that owner lives. Entries leave through Sweep
 * once their owner reads as null, through RemoveOwner when a GameObject owner is destroyed, or all
 * at once through Clear. The To… helpers convert delegates with DelegateSupport and map null to
 * null.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal static class Il2CppDelegates
{
    private static readonly List<(UnityEngine.Object Owner, object Value)> Alive = new();

    public static void Hold(UnityEngine.Object owner, object keep)
    {
        if (owner == null || keep == null) return;
        Alive.Add((owner, keep));
        // Only GameObject owners get the cleanup component; entries owned by components wait for
        // Sweep or Clear.
        if (owner is GameObject gameObject)
        {
            try { if (gameObject.GetComponent<DelegateLifetime>() == null) gameObject.AddComponent<DelegateLifetime>(); }
            catch (Exception ex) { UiLog.Once("delegates:lifetime-add", "could not attach delegate lifetime cleanup: " + ex.Message); }
        }
    }

    public static void Sweep()
    {
        // Unity's == null is also true for destroyed objects, so this drops entries whose owner
        // was destroyed.
        if (Alive.Count > 0) Alive.RemoveAll(entry => entry.Item1 == null);
    }

    public static void RemoveOwner(GameObject owner)
    {
        if (owner == null) { Sweep(); return; }
        var pointer = owner.Pointer;
        // Matching by native pointer catches entries held by a different managed wrapper of the
        // same GameObject. Entries owned by components carry their own pointer and are not
        // matched.
        Alive.RemoveAll(entry => entry.Item1 == null || entry.Item1.Pointer == pointer);
    }

    public static void Clear() => Alive.Clear();

    public static global::Il2CppSystem.Action ToIl2CppAction(Action action) => action == null
        ? null : DelegateSupport.ConvertDelegate<global::Il2CppSystem.Action>(action);
    public static global::Il2CppSystem.Action<bool> ToIl2CppActionBool(Action<bool> action) => action == null
        ? null : DelegateSupport.ConvertDelegate<global::Il2CppSystem.Action<bool>>(action);
    public static global::UnityEngine.Events.UnityAction ToUnityAction(Action action) => action == null
        ? null : DelegateSupport.ConvertDelegate<global::UnityEngine.Events.UnityAction>(action);
    public static global::UnityEngine.Events.UnityAction<int> ToUnityActionInt(Action<int> action) => action == null
        ? null : DelegateSupport.ConvertDelegate<global::UnityEngine.Events.UnityAction<int>>(action);
    public static global::UnityEngine.Events.UnityAction<float> ToUnityActionFloat(Action<float> action) => action == null
        ? null : DelegateSupport.ConvertDelegate<global::UnityEngine.Events.UnityAction<float>>(action);
}
