using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Keeps a scroll view pinned to its top while content grows, as long as the
/// user has not scrolled away from it.
/// </summary>
internal sealed class ScrollPin : MonoBehaviour
{
    ScrollRect? _scroll;
    UnityAction<Vector2>? _handler;
    bool _applying;
    bool _pinned = true;

    public ScrollPin(System.IntPtr ptr) : base(ptr) { }

    public void Bind(ScrollRect? scroll)
    {
        if(scroll==null) return;
        _scroll=scroll;
        // Record the user's position whenever it changes by hand; our own
        // restore comes back with _applying set and is ignored.
        var handler=DelegateSupport.ConvertDelegate<UnityAction<Vector2>>(new System.Action<Vector2>(OnScroll));
        if(handler==null) return;
        _handler=handler;
        scroll.onValueChanged.AddListener(handler);
    }

    void OnScroll(Vector2 v)
    {
        if(_applying||_scroll==null) return;
        // In a ScrollRect, verticalNormalizedPosition 1 is the top. The 0.999 margin treats tiny
        // float drift as still at the top.
        _pinned=_scroll.verticalNormalizedPosition>0.999f;
    }

    /// <summary>A layout pass ran: restore the top while pinned.</summary>
    void OnRectTransformDimensionsChange()
    {
        if(_scroll==null||!_pinned) return;
        // Setting the position raises onValueChanged synchronously. The flag makes OnScroll ignore
        // that echo, so _pinned stays true.
        _applying=true;
        _scroll.verticalNormalizedPosition=1f;
        _applying=false;
    }

    void OnDestroy()
    {
        if(_scroll!=null&&_handler!=null) _scroll.onValueChanged.RemoveListener(_handler);
        _scroll=null;
        _handler=null;
    }
}

/// <summary>
/// Owner of a slider binding; destroying it removes the slider listener.
/// </summary>
internal sealed class SliderRelay : MonoBehaviour
{
    public SliderRelay(System.IntPtr ptr) : base(ptr) { }

    void OnDestroy()=>SliderRelayRegistry.Clear(this);
}

internal static class SliderRelayRegistry
{
    /// <summary>
    /// The weak table keeps a binding alive only as long as its relay, without holding the relay
    /// itself.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SliderRelay,Binding> Table=new();

    public static void Bind(SliderRelay relay,UnityEngine.UI.Slider? slider,System.Action<float> action)
    {
        if(relay==null) return;
        // Clearing first makes rebinding replace the old listener rather than stack a second one.
        // It also means binding a null slider or action just unbinds.
        Clear(relay);
        if(slider==null||action==null) return;
        var callback=EventRelay.ToUnity(action);
        if(callback==null) return;

        slider.onValueChanged.AddListener(callback);
        // ConditionalWeakTable.Add throws on an existing key. The Clear above guarantees the key
        // is absent here.
        Table.Add(relay,new Binding{Slider=slider,Callback=callback});
    }

    public static void Clear(SliderRelay relay)
    {
        if(relay==null) return;
        if(!Table.TryGetValue(relay,out var binding)) return;
        // The entry is removed before the listener, so a second Clear finds nothing and does no
        // further work.
        Table.Remove(relay);
        if(binding.Slider!=null&&binding.Callback!=null) binding.Slider.onValueChanged.RemoveListener(binding.Callback);
    }

    sealed class Binding
    {
        public UnityEngine.UI.Slider? Slider;
        public UnityAction<float>? Callback;
    }
}

internal sealed class WidthWatcher : MonoBehaviour
{
    TMP_Text? _text;
    /// <summary>
    /// -1 cannot match any real width, so the first layout pass always re-wraps.
    /// </summary>
    float _lastWidth=-1f;

    public WidthWatcher(System.IntPtr ptr) : base(ptr) { }

    public void Bind(TMP_Text? text)
    {
        _text=text;
    }

    void OnEnable()
    {
        // Re-enabling forces a re-wrap on the next dimension change, even at an unchanged width.
        _lastWidth=-1f;
    }

    void OnRectTransformDimensionsChange()
    {
        var text=_text;
        if(text==null) return;
        try
        {
            // Wrapper getters can throw; the catch below treats that as not
            // measurable.
            var rect=text.rectTransform;
            if(rect==null) return;
            // Only a real width change re-wraps text; window motion alone
            // must not do this work.
            var width=rect.rect.width;
            // Changes under half a unit are treated as layout noise and do no work.
            if(Mathf.Abs(width-_lastWidth)<0.5f) return;
            _lastWidth=width;
            if(!TmpTextSafety.EnsureMeasurable(text)) return;
            text.SetAllDirty();
            text.ForceMeshUpdate();
        }
        catch
        {
        }
    }

    void OnDestroy()
    {
        _text=null;
    }
}

internal sealed class WindowDragHandler : MonoBehaviour
{
    RectTransform? _root;
    bool _dragging;
    bool _pressCanDrag;
    Canvas? _canvas;
    EventTrigger? _trigger;
    // Part of the window height that must stay inside the parent.
    float _minVisible=8f;
    bool _dragEnabled=true;
    // Live delegates: dropping them while the EventTrigger still holds entries
    // lets the engine invoke a collected delegate.
    readonly System.Collections.Generic.List<UnityAction<BaseEventData>> _keep=new();

    public WindowDragHandler(System.IntPtr ptr) : base(ptr) { }

    public void Bind(RectTransform root,float minVisible)
    {
        _root=root;
        _minVisible=minVisible;
        _dragEnabled=true;
        _canvas=GetComponentInParent<Canvas>();
        if(_canvas!=null) _canvas=_canvas.rootCanvas;
        // The EventTrigger is wired only on the first Bind. Later calls update only root, margin,
        // canvas and the drag flag.
        if(_trigger!=null) return;
        _trigger=gameObject.GetComponent<EventTrigger>()??gameObject.AddComponent<EventTrigger>();
        var et=_trigger;
        // An EventTrigger found on the object loses any existing entries, so only this handler's
        // five callbacks remain.
        et.triggers.Clear();
        EventTriggerBinder.Add(et,_keep,EventTriggerType.PointerDown,EventRelay.ToEvent(OnPointerDown));
        EventTriggerBinder.Add(et,_keep,EventTriggerType.BeginDrag,EventRelay.ToEvent(OnBeginDrag));
        EventTriggerBinder.Add(et,_keep,EventTriggerType.Drag,EventRelay.ToEvent(OnDrag));
        EventTriggerBinder.Add(et,_keep,EventTriggerType.EndDrag,EventRelay.ToEvent(OnEndDrag));
        EventTriggerBinder.Add(et,_keep,EventTriggerType.PointerClick,EventRelay.ToEvent(OnPointerClick));
    }

    public void SetCanDrag(bool canDrag)
    {
        _dragEnabled=canDrag;
        // Turning dragging off also cancels a drag in progress. Turning it on does not resume one
        // until the next press.
        if(!canDrag){_dragging=false;_pressCanDrag=false;}
    }

    /// <summary>A press that lands on a control (button, toggle, field,
    /// scroll area) must work like stock UI; only the dead frame around the
    /// controls moves the window.</summary>
    static bool IsInteractive(GameObject? hit)
    {
        if(hit==null) return false;
        if(hit.GetComponentInParent<Selectable>()!=null) return true;
        if(hit.GetComponentInParent<ScrollRect>()!=null) return true;
        return hit.GetComponentInParent<TMP_InputField>()!=null;
    }

    void OnPointerDown(BaseEventData data)
    {
        var ev=data?.TryCast<PointerEventData>();
        // Any press with the left button raises the window, including a press on a control.
        if(ev==null||ev.button!=PointerEventData.InputButton.Left) return;
        WindowDragRegistry.BringToFront(this);
        // The press decides whether the following drag may move the window. Any non-left press
        // leaves the previous decision in place.
        _pressCanDrag=!IsInteractive(ev.pointerCurrentRaycast.gameObject);
    }

    void OnBeginDrag(BaseEventData data)
    {
        var ev=data?.TryCast<PointerEventData>();
        _dragging=_pressCanDrag&&ev!=null&&ev.button==PointerEventData.InputButton.Left;
    }

    // Position follows the pointer with a clamp so the window cannot be
    // lost off screen; parent size is read on each drag step.
    void OnDrag(BaseEventData data)
    {
        var ev=data?.TryCast<PointerEventData>();
        if(!_dragging||_root==null||ev==null) return;
        if(!_dragEnabled) return;
        // Screen pixels are canvas units x the scale factor: dividing restores
        // the anchored position, or the move is too slow on the upscaled HUD.
        var scale=_canvas!=null&&_canvas.scaleFactor>0.0001f?_canvas.scaleFactor:1f;
        // For example, with a scale factor of 2, a 10-pixel pointer delta moves the window by 5
        // canvas units. A zero or near-zero factor falls back to 1 to avoid dividing by it.
        var pos=_root.anchoredPosition+ev.delta/scale;
        ClampToParent(_root,ref pos);
        _root.anchoredPosition=pos;
    }

    void OnEndDrag(BaseEventData data)
    {
        _dragging=false;
    }

    // A double-click on the window body runs the window's double-click
    // action; controls keep their own double click.
    void OnPointerClick(BaseEventData data)
    {
        var ev=data?.TryCast<PointerEventData>();
        if(ev==null||ev.button!=PointerEventData.InputButton.Left) return;
        // Single clicks are ignored here and left to the control under the pointer.
        if(ev.clickCount<2) return;
        if(IsInteractive(ev.pointerCurrentRaycast.gameObject)) return;
        WindowDragRegistry.DoubleClick(this);
    }

    void OnDisable()
    {
        _dragging=false;
        _pressCanDrag=false;
    }

    // Keep the window horizontally inside the parent and at least
    // _minVisible of it vertically inside.
    void ClampToParent(RectTransform root,ref Vector2 position)
    {
        // A parent that is not a RectTransform leaves the position unclamped.
        var parent=root.parent!=null?root.parent.TryCast<RectTransform>():null;
        if(parent==null) return;
        var parentRect=parent.rect;
        var rootRect=root.rect;
        // Parent bounds: this is the window layer.
        var minX=0f;
        // For example, a parent 800 wide and a window 300 wide allow x from 0 to 500. A window
        // wider than its parent is held at x = 0.
        var maxX=Mathf.Max(0f,parentRect.width-rootRect.width);
        // For example, a parent 600 high with _minVisible 8 allows y from -592 to 0. Y is never
        // positive, so the window cannot go above the parent's top edge.
        var minY=-Mathf.Max(0f,parentRect.height-_minVisible);
        var maxY=0f;
        position.x=Mathf.Clamp(position.x,minX,maxX);
        position.y=Mathf.Clamp(position.y,minY,maxY);
    }

    void OnDestroy()
    {
        WindowDragRegistry.Clear(this);
        _keep.Clear();
        _root=null;
    }
}

internal static class WindowDragRegistry
{
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<WindowDragHandler,Binding> Table=new();

    public static void Bind(WindowDragHandler handler,System.Action bringToFront,System.Action doubleClick)
    {
        if(handler==null) return;
        // Remove precedes Add because Add throws on a duplicate key. Binding again replaces both
        // callbacks.
        Table.Remove(handler);
        Table.Add(handler,new Binding
        {
            BringToFront=EventRelay.ToUnity(bringToFront),
            DoubleClick=EventRelay.ToUnity(doubleClick)
        });
    }

    public static void BringToFront(WindowDragHandler handler)
    {
        if(handler!=null&&Table.TryGetValue(handler,out var binding)) binding.BringToFront?.Invoke();
    }

    public static void DoubleClick(WindowDragHandler handler)
    {
        if(handler!=null&&Table.TryGetValue(handler,out var binding)) binding.DoubleClick?.Invoke();
    }

    public static void Clear(WindowDragHandler handler)
    {
        if(handler!=null) Table.Remove(handler);
    }

    sealed class Binding
    {
        public UnityAction? BringToFront;
        public UnityAction? DoubleClick;
    }
}

/// <summary>
/// Dispatches pointer moves and wheel notches to registered entries whose
/// hover test passes for the current mouse position.
/// </summary>
internal static class PointerTracker
{
    internal sealed class Entry
    {
        public UnityEngine.Object? Owner;
        public System.Func<UnityEngine.Vector2,bool>? Hover;
        public System.Func<float,bool>? Wheel;
        public System.Action<UnityEngine.Vector2>? Move;
        /// <summary>Lower values get first chance at nested wheel regions.</summary>
        public int WheelPriority;
    }

    static readonly System.Collections.Generic.List<Entry> Entries=new();
    static Il2CppSystem.Action? _updateHandler;
    static UnityEngine.Vector2 _lastPosition;
    static bool _hasLastPosition;
    static bool _inputErrorLogged;
    // Nesting depth of Move/Wheel dispatch; input is released only outside it.
    static int _dispatchDepth;

    public static Entry Add(UnityEngine.Object owner,System.Func<UnityEngine.Vector2,bool>? hover,System.Func<float,bool>? wheel,System.Action<UnityEngine.Vector2>? move,int wheelPriority=0)
    {
        var entry=new Entry { Owner=owner,Hover=hover,Wheel=wheel,Move=move,WheelPriority=wheelPriority };
        Entries.Add(entry);
        EnsureInput();
        return entry;
    }

    public static void Remove(Entry? entry)
    {
        if(entry is null) return;
        Entries.Remove(entry);
        DisposeIfIdle();
    }

    public static void Clear()
    {
        Entries.Clear();
        DisposeInput();
    }

    static void DisposeIfIdle()
    {
        // A Move/Wheel callback is still iterating Entries: do not pull the
        // subscription out from under it; retry after the layout pass.
        if(Entries.Count!=0) return;
        if(_dispatchDepth>0)
        {
            // The retry calls DisposeIfIdle again, which checks Entries.Count afresh. An entry
            // added in the meantime keeps the subscription.
            LayoutOnce.Request(DisposeIfIdle);
            return;
        }
        DisposeInput();
    }

    /// <summary>Ends a dispatch; when the outermost one ends with no entries
    /// left, schedules the release of the input callback.</summary>
    static void EndDispatch()
    {
        // Only the outermost dispatch can schedule the release, because nested Move/Wheel calls
        // leave the depth above zero.
        if(--_dispatchDepth==0&&Entries.Count==0) LayoutOnce.Request(DisposeIfIdle);
    }

    /// <summary>
    /// Subscribes once to the input system's after-update callback while
    /// entries exist.
    /// </summary>
    static void EnsureInput()
    {
        // This makes subscribing idempotent, and there is nothing to listen for with no entries.
        if(_updateHandler!=null||Entries.Count==0) return;
        try
        {
            var handler=Il2CppInterop.Runtime.DelegateSupport.ConvertDelegate<Il2CppSystem.Action>((System.Action)OnInputAfterUpdate);
            if(handler is null) throw new System.InvalidOperationException("could not create the pointer update callback");
            UnityEngine.InputSystem.InputSystem.onAfterUpdate+=handler;
            _updateHandler=handler;
        }
        catch(System.Exception ex)
        {
            // This resets any partial state, so a later Add tries to subscribe again. The warning
            // is logged only once per run.
            DisposeInput();
            if(!_inputErrorLogged)
            {
                _inputErrorLogged=true;
                UiLog.Warn("pointer input could not be initialized; image Move and wheel callbacks are disabled: "+ex.Message);
            }
        }
    }

    static void DisposeInput()
    {
        var handler=_updateHandler;
        _updateHandler=null;
        // Forgetting the last position makes the first update after resubscribing dispatch a Move
        // even if the mouse has not moved.
        _hasLastPosition=false;
        _lastPosition=default;
        if(handler is null) return;
        try { UnityEngine.InputSystem.InputSystem.onAfterUpdate-=handler; }
        catch(System.Exception ex) { UiLog.Once("pointer:input-dispose","could not remove the pointer update callback: "+ex.Message); }
    }

    static void OnInputAfterUpdate()
    {
        try
        {
            if(Entries.Count==0) return;
            var mouse=UnityEngine.InputSystem.Mouse.current;
            if(mouse==null) return;
            var position=mouse.position.ReadValue();
            // Move is sent on the first update and afterwards only when the position changes. The
            // wheel is checked on every update.
            if(!_hasLastPosition||position!=_lastPosition)
            {
                _hasLastPosition=true;
                _lastPosition=position;
                MoveAt(position);
            }
            var raw=mouse.scroll.ReadValue().y;
            if(raw==0f) return;
            // Large scroll values are pixel counts (120 per notch); small ones
            // are already notches.
            var notches=Mathf.Abs(raw)>=20f?raw/120f:raw;
            if(notches!=0f) WheelAt(position,notches);
        }
        catch(System.Exception ex)
        {
            UiLog.Once("pointer:input","pointer input failed: "+ex.Message);
        }
    }

    /// <summary>
    /// Move runs for every hovered entry, not just the first. A hover test that throws counts as a
    /// miss, so one broken entry cannot stop the others.
    /// </summary>
    static void MoveAt(UnityEngine.Vector2 position)
    {
        // Scan a copy from the end, so a handler that removes entries cannot shift the scan.
        _dispatchDepth++;
        try
        {
            var snapshot=Entries.ToArray();
            for(var i=snapshot.Length-1;i>=0;i--)
            {
                var entry=snapshot[i];
                // Owner uses Unity's null check, so a destroyed owner drops its entry here. An
                // entry a handler has removed is skipped.
                if(entry.Owner==null||!Entries.Contains(entry)) { Entries.Remove(entry); continue; }
                if(entry.Move is null) continue;
                // Hover is read defensively so a stale wrapper cannot escape
                // into the engine input delegate.
                bool hit;
                try { hit=entry.Hover!=null&&entry.Hover(position); }
                catch { hit=false; }
                if(!hit) continue;
                try { entry.Move(position); }
                catch(System.Exception ex) { UiLog.Once("pointer:move","pointer move handler: "+ex); }
            }
        }
        finally { EndDispatch(); }
    }

    static void WheelAt(UnityEngine.Vector2 position,float notches)
    {
        _dispatchDepth++;
        try
        {
            // Collect the hovered entries, then offer the wheel in priority
            // order until one handles it.
            var under=new System.Collections.Generic.List<Entry>();
            for(var i=Entries.Count-1;i>=0;i--)
            {
                var entry=Entries[i];
                if(entry.Owner==null) { Entries.RemoveAt(i); continue; }
                if(entry.Wheel is null) continue;
                bool hit;
                try { hit=entry.Hover!=null&&entry.Hover(position); }
                catch { hit=false; }
                if(hit) under.Add(entry);
            }
            while(under.Count>0)
            {
                // A linear scan for the lowest WheelPriority. On a tie the earlier collected entry
                // wins, which is the one later in Entries because collection runs from the end. So
                // among equal priorities, the most recently added entry goes first.
                var best=0;
                for(var i=1;i<under.Count;i++)
                    if(under[i].WheelPriority<under[best].WheelPriority) best=i;
                var entry=under[best];
                under.RemoveAt(best);
                // Returning true consumes the wheel event. False or an exception offers it to the
                // next hovered entry in priority order.
                try { if(entry.Wheel!=null&&entry.Wheel(notches)) return; }
                catch(System.Exception ex) { UiLog.Once("pointer:wheel","wheel handler: "+ex); }
            }
        }
        finally { EndDispatch(); }
    }

    /// <summary>
    /// The camera a screen-space check must use for an image inside this
    /// canvas: none for Overlay, the world camera for Camera/World-space.
    /// </summary>
    public static UnityEngine.Camera? CameraFor(UnityEngine.RectTransform? rect)
    {
        if(rect==null) return null;
        var canvas=rect.GetComponentInParent<UnityEngine.Canvas>();
        canvas=canvas!=null?canvas.rootCanvas:null;
        // For an Overlay canvas no camera is returned. For other modes worldCamera is returned,
        // and it may itself be null.
        if(canvas==null||canvas.renderMode==UnityEngine.RenderMode.ScreenSpaceOverlay) return null;
        return canvas.worldCamera;
    }
}
