/*
 * Wraps managed callbacks taking nothing, a float or event data as il2cpp UnityAction delegates.
 * Each wrapper catches exceptions from the callback and logs the full exception text through
 * UiLog.Error, so a failing handler does not propagate into the engine's event invocation.
 */
using Il2CppInterop.Runtime;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace MelsaNex.UiKit;

// Managed callbacks are converted to il2cpp UnityAction delegates. Callback exceptions
// are contained and logged.
internal static class EventRelay
{
    public static UnityAction ToUnity(System.Action action)
    {
        // A null callback yields null rather than a wrapper.
        if (action == null) return null;
        return DelegateSupport.ConvertDelegate<UnityAction>(new System.Action(() =>
        {
            try { action(); }
            catch (System.Exception e) { UiLog.Error("UI callback failed: " + e.ToString()); }
        }));
    }

    public static UnityAction<float> ToUnity(System.Action<float> action)
    {
        if (action == null) return null;
        // Same wrapping as above; the float is passed through unchanged.
        return DelegateSupport.ConvertDelegate<UnityAction<float>>(new System.Action<float>(value =>
        {
            try { action(value); }
            catch (System.Exception e) { UiLog.Error("UI callback failed: " + e.ToString()); }
        }));
    }

    public static UnityAction<BaseEventData> ToEvent(System.Action<BaseEventData> action)
    {
        if (action == null) return null;
        return DelegateSupport.ConvertDelegate<UnityAction<BaseEventData>>(new System.Action<BaseEventData>(data =>
        {
            try { action(data); }
            catch (System.Exception e) { UiLog.Error("UI event callback failed: " + e.ToString()); }
        }));
    }
}
