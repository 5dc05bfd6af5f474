using System;

namespace MelsaNex.UiKit;

/// <summary>
/// Mod-provided callbacks, lookups and resource loads run through this, so a
/// broken consumer degrades one call instead of breaking the UiKit instance or
/// the owning mod.
/// </summary>
internal static class UiGuard
{
    public static void Run(string operation, Action? action, string? scope = null)
    {
        if (action == null)
        {
            return;
        }
        try
        {
            action();
        }
        catch (Exception exception)
        {
            Report(operation, exception, scope);
        }
    }

    /// <summary>
    /// Null stands for both "no action" and "action threw", so callers cannot tell them apart.
    /// </summary>
    public static T? Func<T>(string operation, Func<T>? action, string? scope = null) where T : class
    {
        if (action == null)
        {
            return null;
        }
        try
        {
            return action();
        }
        catch (Exception exception)
        {
            Report(operation, exception, scope);
            return null;
        }
    }

    /// <summary>
    /// The fallback comes back both for a null action and for a thrown exception.
    /// </summary>
    public static T Value<T>(string operation, Func<T> action, T fallback, string? scope = null)
    {
        if (action == null)
        {
            return fallback;
        }
        try
        {
            return action();
        }
        catch (Exception exception)
        {
            Report(operation, exception, scope);
            return fallback;
        }
    }

    /// <summary>Invokes a consumer action (event handler, observer), reporting failure once per call site.</summary>
    public static void Callback(string operation, Action? callback)
    {
        if (callback == null)
        {
            return;
        }
        try
        {
            callback();
        }
        catch (Exception exception)
        {
            Report("callback." + operation, exception);
        }
    }

    /// <summary>
    /// The key joins scope and operation, so each operation reports only its first failure per
    /// scope until UiLog.ResetOnce.
    /// </summary>
    public static void Report(string operation, Exception exception, string? scope = null)
    {
        // A null or blank scope gives "uikit", scope "x" gives "uikit[x]".
        string prefix = string.IsNullOrWhiteSpace(scope) ? "uikit" : "uikit[" + scope + "]";
        try
        {
            UiLog.OnceError($"guard:{prefix}:{operation}", $"{prefix}: {operation} failed: {exception}");
        }
        catch
        {
            // Never let reporting itself throw into a caller's unsafe callback.
        }
    }

    public static string Text(string? value) => value ?? string.Empty;

    /// <summary>
    /// NaN and both infinities map to the fallback; every finite value passes through unchanged.
    /// </summary>
    public static float Finite(float value, float fallback)
    {
        return float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;
    }
}
