/*
 * Sizes a bound TextMeshPro text's LayoutElement to the height the text needs at its current
 * width. SetEnabled, OnEnable, Start and Refresh defer the work to MeasureSoon, which subscribes a
 * one-shot handler to Canvas.willRenderCanvases. Rect size changes call Measure directly. Measure
 * writes the height, marks the parent layout for rebuild, then runs any after-measure callback
 * that AutoHeightRegistry holds for the component. That registry keys callbacks weakly per
 * component, so entries disappear with their owner.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Keeps a UiKit-owned multiline TextMeshProUGUI's LayoutElement minimum
/// height equal to the height the width-constrained text wants, so a proper
/// LayoutGroup owner sizes the rect before its parent lays out.
/// </summary>
internal static class AutoHeightRegistry
{
    private sealed class Binding
    {
        public Action? Callback;
    }

    /// <summary>
    /// The weak table does not keep a destroyed component alive; OnDestroy also removes its entry
    /// explicitly.
    /// </summary>
    private static readonly ConditionalWeakTable<AutoHeightText, Binding> Table = new();

    /// <summary>
    /// A null callback unregisters the owner. Otherwise an existing binding is overwritten in
    /// place, because ConditionalWeakTable.Add throws if the key is already present.
    /// </summary>
    public static void SetAfterMeasure(AutoHeightText owner, Action? callback)
    {
        if (owner == null)
        {
            return;
        }
        if (callback == null)
        {
            Table.Remove(owner);
            return;
        }
        if (Table.TryGetValue(owner, out var binding))
        {
            binding.Callback = callback;
        }
        else
        {
            Table.Add(owner, new Binding { Callback = callback });
        }
    }

    public static void Invoke(AutoHeightText owner)
    {
        if (owner == null || !Table.TryGetValue(owner, out var binding))
        {
            return;
        }
        // Routing through UiGuard.Callback means a throwing consumer callback is reported instead
        // of escaping from Measure.
        UiGuard.Callback("auto-height", binding.Callback);
    }

    public static void Clear(AutoHeightText owner)
    {
        if (owner != null)
        {
            Table.Remove(owner);
        }
    }
}

internal sealed class AutoHeightText : MonoBehaviour
{
    private TMP_Text? _text;
    private LayoutElement? _layout;
    /// <summary>
    /// True while a handler is subscribed, so repeated MeasureSoon calls before the next render add
    /// only one subscription.
    /// </summary>
    private bool _scheduled;
    private Canvas.WillRenderCanvases? _canvasHandler;
    /// <summary>
    /// -1 never matches a real height, so the first Measure after enabling always writes the
    /// layout.
    /// </summary>
    private float _lastHeight = -1f;

    public AutoHeightText(IntPtr ptr) : base(ptr) { }

    public bool Enabled { get; private set; }

    public void Bind(TMP_Text text, LayoutElement layout)
    {
        _text = text;
        _layout = layout;
    }

    public void SetEnabled(bool enabled)
    {
        Enabled = enabled;
        // Clearing the cached height forces the next Measure to rewrite the layout even when the
        // height has not changed.
        _lastHeight = -1f;
        if (enabled)
        {
            MeasureSoon();
        }
    }

    private void OnEnable()
    {
        if (Enabled)
        {
            MeasureSoon();
        }
    }

    private void Start()
    {
        if (Enabled)
        {
            MeasureSoon();
        }
    }

    private void OnRectTransformDimensionsChange()
    {
        if (Enabled)
        {
            Measure();
        }
    }

    /// <summary>Forces a synchronous measure; for tests and explicit relayout.</summary>
    public void MeasureNow()
    {
        if (Enabled)
        {
            Measure();
        }
    }

    /// <summary>Schedules a measure on the next canvas render.</summary>
    public void Refresh()
    {
        MeasureSoon();
    }

    private void MeasureSoon()
    {
        if (!Enabled || _scheduled || _text == null)
        {
            return;
        }
        // The managed Action must be converted to a native delegate before it can be added to the
        // canvas event. If conversion fails, _scheduled stays false so a later call can try again.
        Canvas.WillRenderCanvases handler =
            DelegateSupport.ConvertDelegate<Canvas.WillRenderCanvases>(new Action(OnWillRenderCanvases));
        if (handler == null)
        {
            return;
        }
        _scheduled = true;
        // Keeping the exact delegate instance is what allows it to be unsubscribed later.
        _canvasHandler = handler;
        Canvas.willRenderCanvases += handler;
    }

    private void OnWillRenderCanvases()
    {
        // Unsubscribing first makes the handler fire once per scheduling.
        if (_canvasHandler != null)
        {
            Canvas.willRenderCanvases -= _canvasHandler;
            _canvasHandler = null;
        }
        _scheduled = false;
        Measure();
    }

    private void Measure()
    {
        if (!Enabled)
        {
            return;
        }
        var text = _text;
        var layout = _layout;
        if (text == null || layout == null)
        {
            return;
        }
        float width;
        try
        {
            // The il2cpp text proxy can outlive the native component during Unity teardown.
            var rect = text.rectTransform;
            if (rect == null)
            {
                return;
            }
            width = rect.rect.width;
        }
        catch (Exception)
        {
            return;
        }
        // A width below one pixel means layout has not run yet, and measuring would give an
        // absurdly tall result.
        if (width < 1f)
        {
            // Unmeasured layout; the first real rebuild re-triggers this.
            return;
        }
        if (!TmpTextSafety.TryPreferredValues(text, text.text, width, 0f, out var preferred))
        {
            return;
        }
        // Example: preferred.y 37.2 and fontSize 24 give target 38 and floor ceil(28.8) = 29, so
        // 38 is kept; preferred.y 10 would be raised to 29.
        float target = Mathf.Ceil(preferred.y);
        float floor = Mathf.Ceil(text.fontSize * 1.2f);
        if (target < floor)
        {
            target = floor;
        }
        // Changes under half a pixel are ignored, so a stable height does not keep re-marking the
        // parent or re-running the callback.
        if (Mathf.Abs(target - _lastHeight) < 0.5f)
        {
            return;
        }
        _lastHeight = target;
        layout.minHeight = target;
        layout.preferredHeight = target;
        // Zero flexible height stops the parent group from stretching the text past the measured
        // height.
        layout.flexibleHeight = 0f;

        // The parent, not the text, is marked so that the owning LayoutGroup re-reads the new
        // minimum.
        var parent = text.rectTransform.parent;
        if (parent != null)
        {
            var parentRect = parent.TryCast<RectTransform>();
            if (parentRect != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(parentRect);
            }
        }
        AutoHeightRegistry.Invoke(this);
    }

    /// <summary>
    /// Drops any pending render handler so a disabled component is not measured; OnEnable
    /// reschedules it.
    /// </summary>
    private void OnDisable()
    {
        if (_canvasHandler != null)
        {
            Canvas.willRenderCanvases -= _canvasHandler;
            _canvasHandler = null;
        }
        _scheduled = false;
    }

    /// <summary>
    /// Reuses OnDisable to unsubscribe, then releases the registry entry and the bound references.
    /// </summary>
    private void OnDestroy()
    {
        OnDisable();
        AutoHeightRegistry.Clear(this);
        _text = null;
        _layout = null;
    }
}
