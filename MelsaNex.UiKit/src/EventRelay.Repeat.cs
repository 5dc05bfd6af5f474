using System;
using Il2CppInterop.Runtime;
using UnityEngine.Events;

namespace MelsaNex.UiKit;

/// <summary>
/// Converts managed callbacks into il2cpp UnityActions. Delegates created by the CLR are not
/// directly assignable to UnityEvent's IL2CPP signatures. Exceptions from a callback are logged
/// instead of escaping into the game.
/// </summary>
internal static class EventRelay
{
    public static UnityAction ToUnity(Action action)
    {
        // A null callback yields a null UnityAction rather than a wrapper.
        if (action is null) return null;
        // Each wrapper catches the callback's exception and logs it, so a failing add-on callback
        // never reaches the game's event dispatch.
        return DelegateSupport.ConvertDelegate<UnityAction>((Action)(() =>
        {
            try { action(); }
            catch (Exception e) { UiLog.Error("UI callback failed: " + e); }
        }));
    }

    public static UnityAction<float> ToUnity(Action<float> action)
    {
        if (action is null) return null;
        return DelegateSupport.ConvertDelegate<UnityAction<float>>((Action<float>)(value =>
        {
            try { action(value); }
            catch (Exception e) { UiLog.Error("UI callback failed: " + e); }
        }));
    }

    public static UnityAction<UnityEngine.EventSystems.BaseEventData> ToEvent(
        Action<UnityEngine.EventSystems.BaseEventData> action)
    {
        if (action is null) return null;
        return DelegateSupport.ConvertDelegate<UnityAction<UnityEngine.EventSystems.BaseEventData>>(
            (Action<UnityEngine.EventSystems.BaseEventData>)(data =>
        {
            try { action(data); }
            catch (Exception e) { UiLog.Error("UI event callback failed: " + e); }
        }));
    }
}
