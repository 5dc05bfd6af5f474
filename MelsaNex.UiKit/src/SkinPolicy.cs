using System;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// How widgets decide between game-authored templates and UiKit's managed controllers.
/// Under <see cref="TemplatePolicy.PreferNative"/> a managed fallback is a last resort and
/// is not an error.
/// </summary>
internal static class SkinPolicy
{
    public static bool AllowNative(UiKitRuntime runtime)
        => runtime != null && runtime.Options.Templates != TemplatePolicy.ManagedOnly;

    public static bool AllowManaged(UiKitRuntime runtime)
        => runtime == null || runtime.Options.Templates != TemplatePolicy.NativeOnly;

    /// <summary>
    /// Runs a native-dependent creation path, logging any exception once and returning null.
    /// </summary>
    public static T TryNative<T>(string widget, Func<T> create) where T : class
    {
        try
        {
            return create();
        }
        catch (Exception e)
        {
            UiLog.OnceError("skin:error:" + widget, $"native {widget} could not be created: {e}");
            return null;
        }
    }

    /// <summary>
    /// Reports that <paramref name="widget"/> has no native counterpart. Returns whether a
    /// managed fallback should be used, falling back quietly (the default policy) or loudly
    /// when the policy forbids fallbacks.
    /// </summary>
    public static bool MissingNative(UiKitRuntime runtime, string widget)
    {
        // Each fallback or skip message is logged once per widget name.
        if (AllowManaged(runtime))
        {
            UiLog.Once("skin:fallback:" + widget,
                "native " + widget + " template not found; using the managed fallback");
            return true;
        }
        UiLog.OnceError("skin:missing:" + widget,
            "native " + widget + " template not found and TemplatePolicy is NativeOnly; the widget was skipped");
        return false;
    }

    /// <summary>
    /// Reports that <paramref name="widget"/> needed a managed fallback that is not allowed.
    /// Logs the error once and always returns false.
    /// </summary>
    public static bool MissingManaged(UiKitRuntime runtime, string widget)
    {
        // The runtime is not consulted; callers reach this only when managed widgets are already
        // forbidden.
        UiLog.OnceError("skin:managed-disabled:" + widget,
            widget + " needs a managed fallback, but TemplatePolicy is NativeOnly; the widget was skipped");
        return false;
    }
}
