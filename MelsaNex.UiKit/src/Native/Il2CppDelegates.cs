using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace MelsaNex.UiKit.Native {
  /// <summary>Attached to the GameObject that owns pinned delegates. When that object
  /// is destroyed, the pins it owns are released, even if the owner was never
  /// disposed explicitly.</summary>
  internal sealed class DelegateLifetime : MonoBehaviour {
    public DelegateLifetime(IntPtr ptr) : base(ptr) { }

    /// <summary>
    /// Runs on the owner's destruction, so pins are released even when the handle was never
    /// disposed.
    /// </summary>
    void OnDestroy() {
      try { Il2CppDelegates.RemoveOwner(gameObject); }
      catch (Exception e) { UiLog.Once("delegates:lifetime", "delegate lifetime cleanup failed: " + e.Message); }
    }
  }

  internal static class Il2CppDelegates {
    /// <summary>
    /// Strong references that keep converted delegates alive while the game side holds them.
    /// Entries are matched to owners by reference or by native pointer.
    /// </summary>
    static readonly List<(UnityEngine.Object owner, object keep)> Alive
      = new List<(UnityEngine.Object, object)>();

    public static void Hold(UnityEngine.Object owner, object keep) {
      if (owner == null || keep == null) return;
      // Pins whose owner is not a GameObject get no lifetime component. They are dropped only by
      // Sweep, RemoveOwner or Clear.
      Alive.Add((owner, keep));
      // Tie this pin's lifetime to its owner's GameObject so it is released when
      // that object is destroyed.
      if (owner is GameObject go) {
        try {
          // Only one lifetime component is added per GameObject, however many pins it owns.
          if (go.GetComponent<DelegateLifetime>() == null) go.AddComponent<DelegateLifetime>();
        } catch (Exception e) {
          UiLog.Once("delegates:lifetime-add", "could not attach delegate lifetime cleanup: " + e.Message);
        }
      }
    }

    /// <summary>Pins a managed delegate together with its converted form as one entry.</summary>
    public static void Hold(UnityEngine.Object owner, object keep, object keepToo) =>
      Hold(owner, new[] { keep, keepToo });

    /// <summary>Forget entries whose owner native went away (native destroyed).</summary>
    public static void Sweep() {
      // The owner == null check uses Unity's overloaded equality, which is true once the native
      // object is destroyed.
      if (Alive.Count > 0) Alive.RemoveAll(entry => entry.owner == null);
    }

    /// <summary>Release every pin owned by a destroyed owner GameObject, including
    /// entries whose managed UnityEngine wrapper is already gone.</summary>
    public static void RemoveOwner(GameObject owner) {
      if (owner == null) { Sweep(); return; }
      // The pointer is captured before the removal, so every entry that refers to the same native
      // object is removed, including those held through a different wrapper instance.
      var pointer = owner.Pointer;
      Alive.RemoveAll(entry => entry.owner == null || entry.owner.Pointer == pointer);
    }

    public static void Clear() => Alive.Clear();

    /// <summary>
    /// A null action maps to a null delegate, so optional callbacks pass straight through. The
    /// result is not pinned; callers must Hold it.
    /// </summary>
    public static Il2CppSystem.Action ToIl2CppAction(Action action) {
      return action != null ? DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(action) : null;
    }

    public static UnityEngine.Events.UnityAction ToUnityAction(Action action) {
      return action != null ? DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction>(action) : null;
    }

    public static UnityEngine.Events.UnityAction<int> ToUnityActionInt(Action<int> action) {
      return action != null ? DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<int>>(action) : null;
    }

    public static UnityEngine.Events.UnityAction<float> ToUnityActionFloat(Action<float> action) {
      return action != null ? DelegateSupport.ConvertDelegate<UnityEngine.Events.UnityAction<float>>(action) : null;
    }

    public static Il2CppSystem.Action<bool> ToIl2CppActionBool(Action<bool> action) {
      return action != null ? DelegateSupport.ConvertDelegate<Il2CppSystem.Action<bool>>(action) : null;
    }
  }
}
