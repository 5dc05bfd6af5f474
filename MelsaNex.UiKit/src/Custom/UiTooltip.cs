#nullable enable
using MelsaNex.UiKit.Native;
using UnityEngine;

namespace MelsaNex.UiKit.Custom;

/// <summary>Attaches the game's native hover tooltip to any element.</summary>
public static class UiTooltip
{
    /// <summary>Attach a hover tooltip. No-op if element is dead or its root is null.</summary>
    public static T Tooltip<T>(this T element, string text) where T : UiElement
    {
        if (element == null || !element.IsAlive) return element;
        if (element.Root == null) return element;
        // A failure inside NativeTooltip is reported by the guard. The element is still returned
        // for chaining.
        UiGuard.Run("element.tooltip", () => NativeTooltip.Set(element.Root.gameObject, text));
        return element;
    }
}
