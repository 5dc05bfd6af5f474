/*
 * Turns pointer input over a RectTransform into UiPointerEvent and scroll calls on handlers stored
 * per receiver in PointerRegistry. Bind attaches EventTrigger entries for enter, exit, down, up,
 * click and the drag events. It also registers with PointerTracker for wheel and move polling,
 * gated on hover and on the pointer being inside the area. Positions are reported in area-local
 * units measured from the rect's bottom-left corner, plus a 0 to 1 normalized form. Handlers are
 * looked up on every event, so they can be set or cleared at any time through PointerRegistry.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Bridges EventSystem pointer traffic and PointerTracker polling (wheel and
/// move) into the delegates registered in PointerRegistry.
///
/// Throwing consumer handlers are caught and logged, so they cannot cross the
/// EventSystem or input native boundary.
/// </summary>
internal sealed class PointerReceiver : MonoBehaviour
{
    /// <summary>
    /// The rect whose bounds and local space every event is measured against.
    /// </summary>
    public RectTransform? Area;
    private EventTrigger? _trigger;
    /// <summary>
    /// Handle returned by PointerTracker.Add; it is kept so OnDestroy can unregister it.
    /// </summary>
    private PointerTracker.Entry? _entry;
    /// <summary>
    /// Set by enter and exit events; the tracker predicate reads it to decide whether wheel and
    /// move apply.
    /// </summary>
    private bool _hover;
    private Vector2 _lastLocal;
    /// <summary>
    /// Last position reported by OnMove, used for the move delta and for dedupe; cleared on enter
    /// and exit.
    /// </summary>
    private bool _hasLastLocal;
    private readonly List<UnityEngine.Events.UnityAction<BaseEventData>> _keep = new();

    public PointerReceiver(nint ptr) : base(ptr) { }

    public void Bind(RectTransform area)
    {
        Area = area;
        if (_trigger == null)
        {
            // Trigger entries are built only on the first Bind, and any existing entries are
            // cleared first. Later calls only change Area.
            var trigger = gameObject.GetComponent<EventTrigger>() ?? gameObject.AddComponent<EventTrigger>();
            _trigger = trigger;
            trigger.triggers.Clear();
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.PointerEnter,
                EventRelay.ToEvent(OnEnter));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.PointerExit,
                EventRelay.ToEvent(OnExit));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.PointerDown,
                EventRelay.ToEvent(OnDown));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.PointerUp,
                EventRelay.ToEvent(OnUp));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.PointerClick,
                EventRelay.ToEvent(OnClick));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.BeginDrag,
                EventRelay.ToEvent(OnBeginDrag));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.Drag,
                EventRelay.ToEvent(OnDrag));
            EventTriggerBinder.Add(trigger, _keep, EventTriggerType.EndDrag,
                EventRelay.ToEvent(OnEndDrag));
        }

        if (_entry == null)
        {
            // Added once per receiver. The predicate reads Area at call time, so a later Bind with
            // a new area takes effect without re-registering.
            _entry = PointerTracker.Add(this,
                position => _hover && Area != null && Area.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(Area, position, PointerTracker.CameraFor(Area)),
                OnWheel,
                OnMove,
                0);
        }
    }

    /// <summary>
    /// Screen-space overlay canvases need a null camera for RectTransformUtility conversions; other
    /// modes use the root canvas's world camera.
    /// </summary>
    private static Camera? CameraFor(RectTransform? rect)
    {
        if (rect == null)
        {
            return null;
        }
        var canvas = rect.GetComponentInParent<Canvas>();
        canvas = canvas != null ? canvas.rootCanvas : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }
        return canvas.worldCamera;
    }

    /// <summary>
    /// Falls back to 1 when there is no canvas or the scale is near zero, so the delta division
    /// below cannot divide by zero.
    /// </summary>
    private static float ScaleFor(RectTransform? rect)
    {
        if (rect == null)
        {
            return 1f;
        }
        var canvas = rect.GetComponentInParent<Canvas>();
        canvas = canvas != null ? canvas.rootCanvas : null;
        if (canvas == null || !(canvas.scaleFactor > 0.0001f))
        {
            return 1f;
        }
        return canvas.scaleFactor;
    }

    private void Raise(UiPointerKind kind, PointerEventData? data, int button)
    {
        var handler = PointerRegistry.Pointer(this);
        if (handler == null || Area == null || data == null)
        {
            return;
        }
        // Events whose position cannot be mapped into the area's plane are dropped.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                Area, data.position, CameraFor(Area), out var local))
        {
            return;
        }
        var rect = Area.rect;
        // Example: a 200x100 rect with a centred pivot has rect.min (-100, -50), so local (0, 0)
        // becomes (100, 50) and normalizes to (0.5, 0.5).
        var localAdjusted = local - rect.min;
        var normalized = new Vector2(
            rect.width > 0.001f ? localAdjusted.x / rect.width : 0f,
            rect.height > 0.001f ? localAdjusted.y / rect.height : 0f);
        // EventSystem deltas are in screen pixels. Dividing by the canvas scale converts them to
        // canvas units, so a delta of (20, 0) at scale 2 becomes (10, 0).
        var delta = data.delta / ScaleFor(Area);
        try
        {
            handler(new UiPointerEvent(kind, button, normalized, localAdjusted, delta));
        }
        catch (Exception exception)
        {
            UiLog.Error("image pointer handler: " + exception);
        }
    }

    private void OnEnter(BaseEventData data)
    {
        _hover = true;
        _hasLastLocal = false;
        // Enter and exit carry button -1, as does Move.
        Raise(UiPointerKind.Enter, data?.TryCast<PointerEventData>(), -1);
    }

    private void OnExit(BaseEventData data)
    {
        _hover = false;
        _hasLastLocal = false;
        Raise(UiPointerKind.Exit, data?.TryCast<PointerEventData>(), -1);
    }

    private void OnDown(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Down, pointer, pointer != null ? (int)pointer.button : -1);
    }

    private void OnUp(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Up, pointer, pointer != null ? (int)pointer.button : -1);
    }

    private void OnClick(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Click, pointer, pointer != null ? (int)pointer.button : -1);
    }

    /// <summary>
    /// BeginDrag and Drag both report Drag, and EndDrag reports Up, so a drag ends with an Up event
    /// for handlers.
    /// </summary>
    private void OnBeginDrag(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Drag, pointer, pointer != null ? (int)pointer.button : -1);
    }

    private void OnDrag(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Drag, pointer, pointer != null ? (int)pointer.button : -1);
    }

    private void OnEndDrag(BaseEventData data)
    {
        var pointer = data?.TryCast<PointerEventData>();
        Raise(UiPointerKind.Up, pointer, pointer != null ? (int)pointer.button : -1);
    }

    /// <summary>
    /// Returns true whenever a scroll handler is registered, even if that handler threw.
    /// </summary>
    private bool OnWheel(float notches)
    {
        var handler = PointerRegistry.Scroll(this);
        if (handler == null)
        {
            return false;
        }
        try
        {
            handler(notches);
        }
        catch (Exception exception)
        {
            UiLog.Error("image scroll handler: " + exception);
        }
        return true;
    }

    /// <summary>
    /// Move deltas come from successive local positions rather than the EventSystem, so they are
    /// already in canvas units and are zero on the first move after entering.
    /// </summary>
    private void OnMove(Vector2 screen)
    {
        var handler = PointerRegistry.Pointer(this);
        var area = Area;
        if (handler == null || area == null)
        {
            return;
        }
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(
                area, screen, PointerTracker.CameraFor(area), out var local))
        {
            return;
        }
        var rect = area.rect;
        var localAdjusted = local - rect.min;
        // An unchanged local point produces no event and leaves the stored position as it is.
        if (_hasLastLocal && localAdjusted == _lastLocal)
        {
            return; // dedupe: no event for an identical local point
        }
        var normalized = new Vector2(
            rect.width > 0.001f ? localAdjusted.x / rect.width : 0f,
            rect.height > 0.001f ? localAdjusted.y / rect.height : 0f);
        var delta = _hasLastLocal ? localAdjusted - _lastLocal : Vector2.zero;
        _lastLocal = localAdjusted;
        _hasLastLocal = true;
        try
        {
            handler(new UiPointerEvent(UiPointerKind.Move, -1, normalized, localAdjusted, delta));
        }
        catch (Exception exception)
        {
            UiLog.Error("image pointer handler: " + exception);
        }
    }

    /// <summary>
    /// Unregisters the handlers and the tracker entry and drops the kept trigger actions.
    /// </summary>
    private void OnDestroy()
    {
        PointerRegistry.Clear(this);
        PointerTracker.Remove(_entry);
        _entry = null;
        _keep.Clear();
    }
}

/// <summary>
/// Holds both handler slots for a receiver in one weak-keyed entry. The entry is removed once both
/// slots are null, and a new one is added only when no entry exists, because Add rejects duplicate
/// keys.
/// </summary>
internal static class PointerRegistry
{
    private sealed class Handlers
    {
        public Action<UiPointerEvent>? Pointer;
        public Action<float>? Scroll;
    }

    private static readonly ConditionalWeakTable<PointerReceiver, Handlers> Table = new();

    public static void SetPointer(PointerReceiver owner, Action<UiPointerEvent>? handler)
    {
        if (owner == null)
        {
            return;
        }
        if (!Table.TryGetValue(owner, out var entry))
        {
            entry = new Handlers();
            Table.Add(owner, entry);
        }
        entry.Pointer = handler;
        if (entry.Pointer == null && entry.Scroll == null)
        {
            Table.Remove(owner);
        }
    }

    public static void SetScroll(PointerReceiver owner, Action<float>? handler)
    {
        if (owner == null)
        {
            return;
        }
        if (!Table.TryGetValue(owner, out var entry))
        {
            entry = new Handlers();
            Table.Add(owner, entry);
        }
        entry.Scroll = handler;
        if (entry.Pointer == null && entry.Scroll == null)
        {
            Table.Remove(owner);
        }
    }

    public static Action<UiPointerEvent>? Pointer(PointerReceiver owner)
    {
        return owner != null && Table.TryGetValue(owner, out var entry) ? entry.Pointer : null;
    }

    public static Action<float>? Scroll(PointerReceiver owner)
    {
        return owner != null && Table.TryGetValue(owner, out var entry) ? entry.Scroll : null;
    }

    public static void Clear(PointerReceiver owner)
    {
        if (owner != null)
        {
            Table.Remove(owner);
        }
    }
}
