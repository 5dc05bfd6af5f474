using System;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// Drives the tooltip: opens a resting one and keeps it on the pointer. It is enabled
/// only while a tooltipped control is hovered.
/// </summary>
internal sealed class TooltipDriver : MonoBehaviour
{
    /// <summary>
    /// Only the first failure is logged. Tick still runs every frame.
    /// </summary>
    private bool _failed;

    /// <summary>
    /// Il2CppInterop creates injected components through this pointer constructor.
    /// </summary>
    public TooltipDriver(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        try
        {
            NativeTooltip.Tick();
        }
        catch (Exception ex)
        {
            if (_failed) return;
            _failed = true;
            UiLog.Warn("tooltip update failed: " + ex);
        }
    }
}
