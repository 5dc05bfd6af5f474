/*
 * Registers per-widget pointer callbacks and drives them all from one Input System after-update
 * hook. Add installs the hook when the first entry arrives. Remove and Clear tear it down once no
 * entries remain; a removal that happens inside a callback is deferred through LayoutOnce instead.
 * Each update reads the mouse position and scroll, sends position changes to every hovered entry
 * that has a Move callback, and offers scroll notches to hovered entries with a Wheel callback, in
 * priority order, until one consumes them. Entries whose owner has been destroyed are pruned
 * during dispatch.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppSystem.Reflection;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MelsaNex.UiKit.Custom;

/// <summary>
/// Keeps pointer polling out of every image widget. One shared input hook
/// dispatches movement and scroll-wheel ticks only to live widgets under the
/// current pointer.
/// </summary>
internal static class PointerTracker
{
    /// <summary>
    /// Registration record returned by Add and handed back to Remove; it is matched by reference,
    /// so callers must keep the instance.
    /// </summary>
    internal sealed class Entry
    {
        /// <summary>
        /// Unity's overloaded null check makes a destroyed owner compare equal to null, which is
        /// how dispatch detects it.
        /// </summary>
        public UnityEngine.Object Owner;          // destroyed owner ⇒ entry pruned
        public Func<Vector2, bool> Hover;         // true when this widget is under the pointer
        public Func<float, bool> Wheel;           // notches; true if the widget consumed them
        public Action<Vector2> Move;              // position sample on pointer movement while hovering
        /// <summary>
        /// Example: if entries with priorities 0 and 5 are both hovered, the priority 0 entry is
        /// offered the wheel first.
        /// </summary>
        public int WheelPriority;                 // lower number wins overlapping UI
    }

    /// <summary>
    /// Kept so the same delegate instance can be unsubscribed later; non-null means the hook is
    /// installed.
    /// </summary>
    private static Il2CppSystem.Action _updateHandler;
    private static Vector2 _lastPosition;
    /// <summary>
    /// False forces the next sample to dispatch Move even if the position matches the stored one.
    /// </summary>
    private static bool _hasLastPosition;
    /// <summary>
    /// Static, so the initialization warning appears at most once, however many Add calls fail.
    /// </summary>
    private static bool _inputErrorLogged;
    /// <summary>
    /// Counts MoveAt and WheelAt calls still running; while it is nonzero, the hook must not be
    /// removed immediately.
    /// </summary>
    private static int _dispatchDepth;

    private static readonly List<Entry> Entries = new();

    /// <summary>
    /// No duplicate check, so one owner can register several entries. The hook is created lazily
    /// here.
    /// </summary>
    public static Entry Add(UnityEngine.Object owner, Func<Vector2, bool> hover,
                            Func<float, bool> wheel, Action<Vector2> move,
                            int wheelPriority = 0)
    {
        var e = new Entry
        {
            Owner = owner,
            Hover = hover,
            Wheel = wheel,
            Move = move,
            WheelPriority = wheelPriority,
        };
        Entries.Add(e);
        EnsureInput();
        return e;
    }

    public static void Remove(Entry entry)
    {
        if (entry == null) return;
        Entries.Remove(entry);
        DisposeIfIdle();
    }

    /// <summary>Drops every entry and releases the input hook.</summary>
    public static void Clear()
    {
        Entries.Clear();
        DisposeInput();
    }

    private static void DisposeIfIdle()
    {
        if (Entries.Count != 0) return;
        if (_dispatchDepth > 0)
        {
            // A callback removed the final pointer widget. Keep the input
            // delegate alive until dispatch returns instead of removing it
            // from inside the same callback stack.
            LayoutOnce.Request(DisposeIfIdle);
            return;
        }
        DisposeInput();
    }

    private static void EndDispatch()
    {
        _dispatchDepth--;
        // Also covers entries pruned by dispatch itself, since that pruning never calls
        // DisposeIfIdle.
        if (_dispatchDepth == 0 && Entries.Count == 0)
        {
            LayoutOnce.Request(DisposeIfIdle);
        }
    }

    private static void EnsureInput()
    {
        // Calling this again is harmless: it does nothing while hooked or while no entries exist.
        if (_updateHandler != null || Entries.Count == 0) return;
        try
        {
            // Wraps the managed method so the Il2Cpp event can invoke it.
            var raw = DelegateSupport.ConvertDelegate<Il2CppSystem.Action>(
                (System.Action)OnInputAfterUpdate);
            if (raw == null)
            {
                throw new InvalidOperationException("could not create the pointer update callback");
            }

            InputSystem.onAfterUpdate += raw;
            _updateHandler = raw;
        }
        catch (Exception ex)
        {
            // _updateHandler stays null, so a later Add tries the hook again.
            DisposeInput();
            if (!_inputErrorLogged)
            {
                _inputErrorLogged = true;
                UiLog.Warn("pointer input could not be initialized; " +
                           "image Move and wheel callbacks are disabled: " + ex.Message);
            }
        }
    }

    private static void DisposeInput()
    {
        var h = _updateHandler;
        _updateHandler = null;
        // Reset so the first sample after re-hooking always reaches Move handlers.
        _hasLastPosition = false;
        _lastPosition = default;
        if (h == null) return;
        try { InputSystem.onAfterUpdate -= h; }
        catch (Exception ex)
        {
            UiLog.Once("pointer:input-dispose",
                "could not remove the pointer update callback: " + ex.Message);
        }
    }

    private static void OnInputAfterUpdate()
    {
        try
        {
            if (Entries.Count == 0) return;
            var mouse = Mouse.current;
            if (mouse == null) return;

            var pos = mouse.position.ReadValue();
            // Move fires only on the first sample or when the position actually changed, not on
            // every update.
            if (!_hasLastPosition || pos != _lastPosition)
            {
                _hasLastPosition = true;
                _lastPosition = pos;
                MoveAt(pos);
            }

            float scroll = mouse.scroll.ReadValue().y;
            if (scroll == 0f) return;
            // Large values are treated as 120 units per notch; small values
            // are already notches.
            float notches = Mathf.Abs(scroll) >= 20f ? scroll / 120f : scroll;
            if (notches != 0f) WheelAt(pos, notches);
        }
        catch (Exception ex)
        {
            // Errors are swallowed so the input update loop keeps running; each key logs once.
            UiLog.Once("pointer:input", "pointer input failed: " + ex.Message);
        }
    }

    private static void MoveAt(Vector2 position)
    {
        _dispatchDepth++;
        try
        {
            // A copy is scanned, so a handler that removes entries cannot shift the scan.
            var snapshot = Entries.ToArray();
            // Runs from last to first, so later-registered entries get Move before earlier ones.
            for (int i = snapshot.Length - 1; i >= 0; i--)
            {
                var e = snapshot[i];
                // Drops entries whose owner was destroyed and skips entries already removed by an
                // earlier handler in this pass.
                if (e.Owner == null || !Entries.Contains(e)) { Entries.Remove(e); continue; }
                if (e.Move == null) continue;
                bool hovered;
                // A Hover callback that throws counts as not hovered.
                try { hovered = e.Hover != null && e.Hover(position); }
                catch { hovered = false; }
                if (hovered)
                {
                    try { e.Move(position); }
                    catch (Exception ex)
                    {
                        UiLog.Once("pointer:move", "pointer move handler: " + ex);
                    }
                }
            }
        }
        finally { EndDispatch(); }
    }

    private static void WheelAt(Vector2 position, float notches)
    {
        _dispatchDepth++;
        try
        {
            // A handler can move or destroy several UI hierarchies, so collect
            // the hovered entries first and address each one by reference
            // instead of by a stale snapshot index.
            List<Entry> hovered = new();
            // Reverse order lets RemoveAt prune destroyed owners without skipping the next entry.
            for (int i = Entries.Count - 1; i >= 0; i--)
            {
                var e = Entries[i];
                if (e.Owner == null) { Entries.RemoveAt(i); continue; }
                if (e.Wheel == null) continue;
                bool isHovered;
                try { isHovered = e.Hover != null && e.Hover(position); }
                catch { isHovered = false; }
                if (isHovered) hovered.Add(e);
            }

            while (hovered.Count > 0)
            {
                // Ties keep the earliest index. Because hovered was filled last-first, entries A
                // then B, both priority 0, give [B, A], so B is offered first.
                int best = 0;
                for (int i = 1; i < hovered.Count; i++)
                {
                    if (hovered[i].WheelPriority < hovered[best].WheelPriority) best = i;
                }
                var candidate = hovered[best];
                hovered.RemoveAt(best);
                try
                {
                    // A true result stops the search. A false result or an exception passes the
                    // notches to the next candidate.
                    if (candidate.Wheel != null && candidate.Wheel(notches)) return;
                }
                catch (Exception ex)
                {
                    UiLog.Once("pointer:wheel", "wheel handler: " + ex);
                }
            }
        }
        finally { EndDispatch(); }
    }

    /// <summary>
    /// Returns null when there is no canvas or the root canvas is screen-space overlay, which is
    /// what Unity's screen-point conversions expect for overlays. Otherwise it returns the root
    /// canvas's world camera.
    /// </summary>
    public static Camera CameraFor(RectTransform rect)
    {
        if (rect == null) return null;
        var canvas = rect.GetComponentInParent<Canvas>();
        canvas = canvas != null ? canvas.rootCanvas : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }
        return canvas.worldCamera;
    }

}
