using System;
using UnityEngine;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Publishes layout-relevant Canvas lifecycle changes (enable, size change)
/// through LayoutEvents.
/// </summary>
internal sealed class CanvasLayoutWatcher : MonoBehaviour
{
    public CanvasLayoutWatcher(IntPtr ptr) : base(ptr) { }

    private void OnEnable()
    {
        // Both enabling and resizing can change the available space, so both publish the same
        // layout event.
        LayoutEvents.RequestCanvasChanged();
    }

    private void OnRectTransformDimensionsChange()
    {
        LayoutEvents.RequestCanvasChanged();
    }
}
