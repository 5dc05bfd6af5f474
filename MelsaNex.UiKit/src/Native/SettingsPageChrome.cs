using System;
using System.Collections.Generic;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal static class SettingsPageChrome
{
    private const float WheelSensitivity = 12f;
    private const float BottomSpacerFallback = 60f;

    private static readonly List<SettingSetInterface> Active = new();
    private static readonly List<WheelTarget> Targets = new();
    private static readonly List<WheelSpeed> Speeds = new();
    private static readonly List<LobbyFit> LobbyFits = new();
    private static bool _refreshQueued;

    public static void Apply(SettingSetInterface set, bool hasMods)
    {
        // A set without a holder has no rows to adjust, so nothing is applied or restored.
        if (set == null || set.holder == null) return;
        if (!hasMods)
        {
            Restore(set);
            return;
        }

        // A set is added once. Contains matches by native pointer, so repeated Apply calls do not
        // duplicate it.
        if (!Contains(set)) Active.Add(set);
        EnsureWheelTarget(set.holder);
        SetWheelSpeed(set);
        // A Lobby page gets only the box fit. It gets no spacer, viewport pad or Close shift.
        if (SettingsPages.IsLobby(set))
            FitLobbyScroll(FindScroll(set));
        else
        {
            AddBottomSpacer(set);
            SettingsViewport.Update(set, true);
            // The Close shift follows only a page that is actually shown, so a hidden set cannot
            // move the button.
            if (set.gameObject.activeInHierarchy) SettingsCloseShift.Update(set, true);
        }

        LayoutRebuilder.MarkLayoutForRebuild(set.holder);
        RequestRefresh();
    }

    /// Asks for one settle pass, and coalesces the rest.
    /// Several handlers settle a page for the same reason: an own row completing its deferred build, and each
    /// ready setting still to complete on the open page rebuilding. Asked separately, the later one overwrites the
    /// earlier, so the first row to finish takes its restack and lower-height evaluation out with it, and that state
    /// stays on screen for good. Asked once, every completion stays true.
    public static void RequestRefresh()
    {
        if (_refreshQueued) return;
        _refreshQueued = true;
        LayoutOnce.Request(FlushRefresh);
    }

    private static void FlushRefresh()
    {
        _refreshQueued = false;
        RefreshVisible();
    }

    public static void RefreshVisible()
    {
        // Destroyed sets compare equal to null in Unity, so they are purged before the visible one
        // is chosen.
        for (var i = Active.Count - 1; i >= 0; i--)
            if (Active[i] == null)
                Active.RemoveAt(i);

        SettingSetInterface visible = null;
        // The first active set in list order is the one treated as on screen.
        for (var i = 0; i < Active.Count; i++)
        {
            var set = Active[i];
            if (set != null && set.gameObject.activeInHierarchy)
            {
                visible = set;
                break;
            }
        }

        if (visible == null)
        {
            SettingsCloseShift.Hide();
            return;
        }

        // repeated rebuild-only passes also lengthen measured rows; Remapping's arrow crossed Close that way
        // A Lobby page gets only the box fit, as in Apply; its Close shift is taken off.
        var lobby = SettingsPages.IsLobby(visible);
        SettingsCloseShift.Update(visible, !lobby);
        if (!lobby) SettingsViewport.Update(visible, true);
        SettingsHeaderAlign.Apply(visible);
        if (lobby) FitLobbyScroll(FindScroll(visible));
    }

    public static void OnScreenHidden()
    {
        SettingsCloseShift.Hide();
        RequestRefresh();
    }

    public static void Restore(SettingSetInterface set)
    {
        if (set == null) return;
        Remove(set);
        if (SettingsPages.IsLobby(set))
            RestoreLobbyScroll(FindScroll(set));
        else
            SettingsViewport.Update(set, false);
        RestoreWheelSpeed(set);
        RemoveWheelTarget(set.holder);
        RemoveBottomSpacer(set.holder);
        if (set.holder != null) LayoutRebuilder.MarkLayoutForRebuild(set.holder);
        RequestRefresh();
        // The immediate pass updates the screen now, and the queued one settles it again after
        // layout has rebuilt.
        RefreshVisible();
    }

    public static void Reset()
    {
        // The flag is cleared so that a request after Reset can queue a new pass.
        _refreshQueued = false;
        Active.Clear();
        SettingsHeaderAlign.Forget();
        for (var i = 0; i < Targets.Count; i++)
        {
            var image = Targets[i].Image;
            if (image != null) UnityEngine.Object.Destroy(image);
        }

        Targets.Clear();
        for (var i = 0; i < Speeds.Count; i++)
        {
            var speed = Speeds[i];
            if (speed.Scroll != null) speed.Scroll.scrollSensitivity = speed.Original;
        }

        Speeds.Clear();
        // Each restore removes its own entry, and walking backwards keeps the indices valid while
        // that happens.
        for (var i = LobbyFits.Count - 1; i >= 0; i--)
            RestoreLobbyScroll(LobbyFits[i].Scroll);
        LobbyFits.Clear();
        SettingsViewport.Reset();
        SettingsCloseShift.Hide();
        SettingsCloseShift.Reset();
    }

    public static bool IsActive(SettingSetInterface set)
    {
        return set != null && Contains(set);
    }

    /// Measures the inset the game gives its rows, from live geometry rather than a guessed number.
    /// Every SettingSetInterface page draws its rows inside <c>holder</c> at one shared x, but measurement is what
    /// keeps any future page honest, and it catches the page a hardcoded +2px would have matched by luck.
    public static float MeasureContentLeft(SettingSetInterface set)
    {
        var left = 0f;
        try
        {
            var holder = set != null ? set.holder : null;
            if (holder == null) return 0f;
            // Layout is rebuilt first so that positions reflect the current rows and not the
            // previous frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(holder);

            for (var r = 0; r < holder.childCount; r++)
            {
                var row = holder.GetChild(r);
                // Rows named with DM are this kit's own, so they are skipped when measuring the
                // game's inset.
                if (row == null || row.name.StartsWith("DM")) continue;

                // The host pads toolbars, notices and error banners inside the same holder,
                // so the first generic graphic in holder order is frequently not a setting row.
                // A setting entry names its own frame, whatever class its content uses.
                var entry = row.GetComponent<SettingEntryInterface>();
                var frame = entry != null ? entry.contentHolder : null;
                if (frame == null) continue;

                var rowLeft = float.MaxValue;
                foreach (var graphic in frame.GetComponentsInChildren<Graphic>(false))
                {
                    if (graphic == null || graphic.transform == frame) continue;

                    var rt = graphic.rectTransform;
                    // Graphics under 4 units on either side are ignored.
                    if (rt.rect.width < 4 || rt.rect.height < 4) continue;

                    // empty text still reports a tiny width, and that slivers would steal the leftmost slot
                    var localX = frame.InverseTransformPoint(rt.TransformPoint(new Vector3(rt.rect.xMin, 0, 0))).x -
                                 frame.rect.xMin;
                    // A tolerance of -0.5 accepts rounding just left of the frame edge, while
                    // anything further left is treated as outside the row.
                    if (localX >= -0.5f && localX < rowLeft) rowLeft = localX;
                }

                // A row with no qualifying graphic keeps float.MaxValue and falls through to the
                // next row. If no row qualifies, the result is 0.
                if (rowLeft < 400f)
                {
                    left = Mathf.Max(0f, rowLeft);
                    break;
                }
            }
        }
        catch (Exception e)
        {
            UiLog.Once("settings:content-left", "settings: could not measure native rows: " + e.Message);
        }

        return left;
    }

    internal static ScrollRect FindScroll(SettingSetInterface set)
    {
        if (set == null || set.holder == null) return null;
        // One per host, not per set: the four tabs share the single SettingSetsInterface the game frames, so a
        // walk stops at the nearest scroll that happens to hold the row, which is never that frame.
        var sets = set.GetComponentInParent<SettingSetsInterface>(true);
        if (sets != null)
            foreach (var scroll in sets.GetComponentsInChildren<ScrollRect>(true))
                if (scroll != null && scroll.content != null &&
                    scroll.content.Pointer == set.holder.Pointer)
                    return scroll;
        // When no scroll under the host claims this holder as content, the nearest parent
        // ScrollRect is used.
        return set.holder.GetComponentInParent<ScrollRect>(true);
    }

    /// Keeps the mod controls above the game's own Close control.
    /// Sharing its measured height keeps mod controls above Close.
    private static void AddBottomSpacer(SettingSetInterface set)
    {
        var holder = set != null ? set.holder : null;
        if (holder == null) return;

        // Any earlier spacer is removed first, so repeated Apply calls leave exactly one.
        // DestroyImmediate takes it out of childCount this frame.
        for (var i = holder.childCount - 1; i >= 0; i--)
        {
            var child = holder.GetChild(i);
            if (child != null && child.name == "DM Settings Spacer")
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }

        // The spacer is created after all rows, so it is the last child and sits at the bottom of
        // the list.
        var spacer = UiFactory.NewRect("DM Settings Spacer", holder);
        var layout = UiFactory.Layout(spacer);
        if (layout == null) return;
        layout.minHeight = layout.preferredHeight = CloseButtonHeight(set);
        layout.flexibleWidth = 0f;
    }

    private static void RemoveBottomSpacer(Transform holder)
    {
        if (holder == null) return;
        for (var i = holder.childCount - 1; i >= 0; i--)
        {
            var child = holder.GetChild(i);
            if (child != null && child.name == "DM Settings Spacer")
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
    }

    private static float CloseButtonHeight(SettingSetInterface set)
    {
        try
        {
            var sets = set != null ? set.GetComponentInParent<SettingSetsInterface>(true) : null;
            var close = sets != null ? sets.closeButton : null;
            var rect = close != null ? close.GetComponent<RectTransform>() : null;
            // The spacer is the Close height plus 16, so a 40-high button gives 56. When the
            // button is missing or 4 or less high, the 60 fallback is used.
            if (rect != null && rect.rect.height > 4f) return rect.rect.height + 16f;
        }
        catch (Exception e)
        {
            UiLog.Once("settings:close-height", "settings: could not measure Close: " + e.Message);
        }

        return BottomSpacerFallback;
    }

    private static void EnsureWheelTarget(RectTransform holder)
    {
        // When the holder already has a Graphic, nothing is added. Only the images created here
        // are tracked, so removal never destroys one of the game's own.
        if (holder == null || holder.GetComponent<Graphic>() != null) return;
        var image = holder.gameObject.AddComponent<Image>();
        // The image is fully transparent, but it is a raycast target, so wheel events over empty
        // gaps between rows still reach the ScrollRect.
        image.color = new Color(0, 0, 0, 0);
        image.raycastTarget = true;
        Targets.Add(new WheelTarget(holder, image));
        UiLog.InfoOnce("settings:wheeltarget", "settings: scroll content now accepts raycasts, so the game's ScrollRect gets the wheel");
    }

    private static void RemoveWheelTarget(RectTransform holder)
    {
        if (holder == null) return;
        for (var i = Targets.Count - 1; i >= 0; i--)
        {
            var target = Targets[i];
            if (target.Holder == null || target.Image == null)
            {
                Targets.RemoveAt(i);
                continue;
            }

            if (!Same(target.Holder, holder)) continue;
            Targets.RemoveAt(i);
            UnityEngine.Object.Destroy(target.Image);
        }
    }

    private static void SetWheelSpeed(SettingSetInterface set)
    {
        var scroll = FindScroll(set);
        if (scroll == null) return;
        for (var i = 0; i < Speeds.Count; i++)
            if (Same(Speeds[i].Scroll, scroll))
            {
                // Sensitivity is only ever raised to 12, never lowered. The original is recorded
                // only the first time a scroll is seen, so a later Apply never records 12 as the
                // original.
                if (scroll.scrollSensitivity < WheelSensitivity) scroll.scrollSensitivity = WheelSensitivity;
                return;
            }

        Speeds.Add(new WheelSpeed(scroll, scroll.scrollSensitivity));
        if (scroll.scrollSensitivity < WheelSensitivity) scroll.scrollSensitivity = WheelSensitivity;
    }

    private static void RestoreWheelSpeed(SettingSetInterface set)
    {
        var scroll = FindScroll(set);
        if (scroll == null) return;
        for (var i = Speeds.Count - 1; i >= 0; i--)
        {
            if (!Same(Speeds[i].Scroll, scroll)) continue;
            var speed = Speeds[i];
            Speeds.RemoveAt(i);
            if (speed.Scroll != null) speed.Scroll.scrollSensitivity = speed.Original;
        }
    }

    internal static bool Same(UnityEngine.Object left, UnityEngine.Object right)
    {
        // Instance IDs compare the underlying objects. A destroyed or null object is never equal
        // to anything.
        return left != null && right != null && left.GetInstanceID() == right.GetInstanceID();
    }

    /// Refits the native Lobby scroll, whose box the game sized for its own three text rows.
    /// The view clip runs higher than the box while the scrollbar runs lower, so short text leaves a visible step
    /// at the top and a hairline of the next row at the bottom. Moves neither content nor row size: the rows are
    /// already measured, and the clip edges are where their paint is meant to stop.
    /// Idempotence is keyed on the ScrollRect, not the set, because the game hands the same box to every page that
    /// links the Lobby tab.
    private static void FitLobbyScroll(ScrollRect scroll)
    {
        if (scroll == null) return;
        // Only the Lobby's own box is ours to refit: the controller hands this same extension point to every
        // setting set, and Mods rows fit their measured bounds.
        if (scroll.GetComponentInParent<SettingSetsInterface>() != null) return;

        for (var i = LobbyFits.Count - 1; i >= 0; i--)
        {
            if (LobbyFits[i].Scroll == null)
            {
                LobbyFits.RemoveAt(i);
                continue;
            }

            // An entry already present means this box is fitted, so the offsets are not stacked
            // again.
            if (Same(LobbyFits[i].Scroll, scroll)) return;
        }

        try
        {
            var mask = scroll.viewport != null ? scroll.viewport.GetComponent<RectMask2D>() : null;
            var bar = scroll.verticalScrollbar != null ? scroll.verticalScrollbar.GetComponent<RectTransform>() : null;
            // The original padding and offsets are captured here, before anything below changes
            // them.
            var state = new LobbyFit(scroll, mask, bar);
            // The clip is padded 2 units at the top and bottom.
            if (mask != null) mask.padding = new Vector4(0, 2, 0, 2);
            if (bar != null)
            {
                // Raising the bottom edge by 4 and lowering the top edge by 4 shortens the bar by
                // 8 in all.
                bar.offsetMin = new Vector2(bar.offsetMin.x, bar.offsetMin.y + 4);
                bar.offsetMax = new Vector2(bar.offsetMax.x, bar.offsetMax.y - 4);
            }

            LobbyFits.Add(state);
            UiLog.Info("settings: lobby box clip and scrollbar pulled inside the frame");
        }
        catch (Exception e)
        {
            UiLog.Warn("settings: lobby scroll fit failed: " + e.Message);
        }
    }

    private static void RestoreLobbyScroll(ScrollRect scroll)
    {
        if (scroll == null) return;
        for (var i = LobbyFits.Count - 1; i >= 0; i--)
        {
            var state = LobbyFits[i];
            if (state.Scroll == null)
            {
                LobbyFits.RemoveAt(i);
                continue;
            }

            if (!Same(state.Scroll, scroll)) continue;

            // The entry is removed before restoring, so a restore that throws is not retried on
            // the next call.
            LobbyFits.RemoveAt(i);
            try
            {
                if (state.Mask != null) state.Mask.padding = state.MaskPadding;
                if (state.Bar != null)
                {
                    state.Bar.offsetMin = state.BarOffsetMin;
                    state.Bar.offsetMax = state.BarOffsetMax;
                }
            }
            catch (Exception e)
            {
                UiLog.Once("settings:lobby-restore", "settings: could not restore the Lobby scroll: " + e.Message);
            }

            return;
        }
    }

    private static bool Contains(SettingSetInterface set)
    {
        for (var i = 0; i < Active.Count; i++)
            if (Active[i] != null && Active[i].Pointer == set.Pointer)
                return true;
        return false;
    }

    private static void Remove(SettingSetInterface set)
    {
        for (var i = Active.Count - 1; i >= 0; i--)
            if (Active[i] == null || Active[i].Pointer == set.Pointer)
                Active.RemoveAt(i);
    }

    private sealed class WheelTarget
    {
        public WheelTarget(RectTransform holder, Image image)
        {
            Holder = holder;
            Image = image;
        }

        public RectTransform Holder { get; }
        public Image Image { get; }
    }

    private sealed class WheelSpeed
    {
        public WheelSpeed(ScrollRect scroll, float original)
        {
            Scroll = scroll;
            Original = original;
        }

        public ScrollRect Scroll { get; }
        public float Original { get; }
    }

    private sealed class LobbyFit
    {
        public LobbyFit(ScrollRect scroll, RectMask2D mask, RectTransform bar)
        {
            Scroll = scroll;
            Mask = mask;
            Bar = bar;
            MaskPadding = mask != null ? mask.padding : default;
            BarOffsetMin = bar != null ? bar.offsetMin : default;
            BarOffsetMax = bar != null ? bar.offsetMax : default;
        }

        public ScrollRect Scroll { get; }
        public RectMask2D Mask { get; }
        public RectTransform Bar { get; }
        public Vector4 MaskPadding { get; }
        public Vector2 BarOffsetMin { get; }
        public Vector2 BarOffsetMax { get; }
    }
}

/// <summary>Shifts the game's Close button left while the settings list has a scrollbar, so its arrows have the column to themselves and the close text sits centred beside it.</summary>
internal static class SettingsCloseShift
{
    private static SettingSetInterface _set;
    private static bool _hasMods;
    private const string Marker = "DM Shifted";

    public static void Update(SettingSetInterface set, bool hasMods)
    {
        _set = set;
        _hasMods = hasMods;
        Evaluate();
    }

    public static void Hide()
    {
        if (_set == null) return;
        // The holder survives the screen even when its scrollbar is destroyed, so the marker kept the shift,
        // and the close button came back over the reset control.
        _hasMods = false;
        Evaluate();
    }

    public static void Reset()
    {
        _set = null;
        _hasMods = false;
    }

    private static void Evaluate()
    {
        if (_set == null) return;
        try
        {
            var sets = _set.GetComponentInParent<SettingSetsInterface>(true);
            var close = sets != null ? sets.closeButton : null;
            if (close == null) return;

            var bar = FindBar(sets);
            // A scrollbar size below about 1 means the content is taller than the view, so a
            // scrollbar is showing and the shift applies.
            var active = _hasMods && bar != null && bar.size < 0.995f;
            // The scrollbar root is stretch-spanned, so a child the close button also claims reads its width back.
            var barWidth = bar != null ? Mathf.Max(8f, bar.GetComponent<RectTransform>().rect.width) : 24f;
            var rt = close.GetComponent<RectTransform>();
            var existing = rt.Find(Marker);

            // The marker child is the record that the shift is in place. Its presence stops the
            // offset being applied twice over repeated updates.
            if (active && existing == null)
            {
                rt.anchoredPosition += new Vector2(-barWidth, 0);
                var marker = UiFactory.NewRect(Marker, rt);
                marker.anchorMin = marker.anchorMax = new Vector2(0.5f, 0.5f);
                marker.sizeDelta = new Vector2(barWidth, 0);
            }
            else if (!active && existing != null)
            {
                var spacer = existing.GetComponent<RectTransform>();
                // The shift is undone by the marker's stored width, not the current bar width, so
                // the button returns to exactly where it was even if the bar has since resized.
                if (spacer != null) rt.anchoredPosition += new Vector2(spacer.sizeDelta.x, 0);
                UnityEngine.Object.DestroyImmediate(existing.gameObject);
            }
        }
        catch (Exception e)
        {
            UiLog.Once("settings:closeshift", "settings: close button shift: " + e.Message);
        }
    }

    /// The one scrollbar of the list on screen. The holder can carry a second, inactive one, so the holder's own
    /// scroll rect is not where the bar is.
    private static Scrollbar FindBar(SettingSetsInterface sets)
    {
        if (sets == null) return null;
        foreach (var bar in sets.GetComponentsInChildren<Scrollbar>(false))
        {
            if (bar == null) continue;
            var rt = bar.GetComponent<RectTransform>();
            // Only a tall, narrow bar counts: more than 100 high and over twice as high as it is
            // wide. This skips horizontal bars and small ones.
            if (rt.rect.height > 100f && rt.rect.height > rt.rect.width * 2f) return bar;
        }

        return null;
    }
}

/// <summary>Gives native settings rows a smaller masked viewport without starting scroll below the top.</summary>
/// <remarks>
/// <para>
/// Pads the bottom of the list's mask so the rows stop above the game's Close button. The mask's own
/// padding is recorded first and put back once the page no longer carries mod rows.
/// </para>
/// </remarks>
internal static class SettingsViewport
{
    private const float Gap = 8f;

    private static readonly List<ViewportState> Viewports = new();

    public static void Reset()
    {
        for (var i = Viewports.Count - 1; i >= 0; i--) RestoreViewport(Viewports[i].Mask);
        Viewports.Clear();
    }

    public static void Update(SettingSetInterface set, bool hasMods)
    {
        if (set == null) return;
        try
        {
            var scroll = SettingsPageChrome.FindScroll(set);
            if (scroll == null) return;
            var mask = scroll.GetComponentInChildren<RectMask2D>(true);
            if (mask == null) return;
            if (!hasMods)
            {
                RestoreViewport(mask);
                return;
            }

            var sets = set.GetComponentInParent<SettingSetsInterface>(true);
            var closeButton = sets != null ? sets.closeButton : null;
            if (closeButton == null) return;

            var viewport = mask.GetComponent<RectTransform>();
            // A viewport that has not been laid out yet has no usable corners, so the update waits
            // for a later pass.
            if (viewport.rect.width < 1 || viewport.rect.height < 1) return;
            // The original padding is recorded before it is first changed, and only once per mask,
            // so a restore puts back the game's value and not one of ours.
            EnsureViewport(mask);

            var buttonCorners = new Il2CppStructArray<Vector3>(4);
            var viewCorners = new Il2CppStructArray<Vector3>(4);
            closeButton.GetComponent<RectTransform>().GetWorldCorners(buttonCorners);
            viewport.GetWorldCorners(viewCorners);

            var scale = Mathf.Abs(viewport.lossyScale.y);
            var extra = 0f;
            // A zero or near-zero scale would make the division blow up, so the padding stays at 0
            // in that case.
            if (scale > 0.00001f)
            {
                var buttonTop = buttonCorners[1].y; // bottom-left, top-left, top-right, bottom-right
                var viewBottom = viewCorners[0].y;
                var viewTop = viewCorners[1].y;
                // Worked example: with the Close top at world y 130, the view bottom at 100 and a
                // scale of 1, hidden is (130 - 100) / 1 + 8 = 38. The mask then pads 38 units,
                // capped at half the viewport height. When the button sits below the view, hidden
                // is at most Gap and no padding is added.
                var hidden = (buttonTop - viewBottom) / scale + Gap;
                // Shrinking the bottom moves the thumb up; a native row taller than the viewport moves it opposite.
                if (hidden > Gap && buttonTop < viewTop)
                    extra = Mathf.Min(hidden, viewport.rect.height * 0.5f);
            }

            var padding = mask.padding;
            // Within half a unit, the mask is left untouched, so repeated refresh passes do not
            // re-dirty it every time.
            if (Mathf.Abs(padding.y - extra) < 0.5f) return;
            padding.y = extra;
            mask.padding = padding;
        }
        catch (Exception e)
        {
            UiLog.Once("settings:viewport", "settings: viewport update: " + e.Message);
        }
    }

    private static void EnsureViewport(RectMask2D mask)
    {
        for (var i = Viewports.Count - 1; i >= 0; i--)
        {
            if (Viewports[i].Mask == null)
            {
                Viewports.RemoveAt(i);
                continue;
            }

            if (SettingsPageChrome.Same(Viewports[i].Mask, mask)) return;
        }

        Viewports.Add(new ViewportState(mask, mask.padding));
    }

    private static void RestoreViewport(RectMask2D mask)
    {
        if (mask == null) return;
        for (var i = Viewports.Count - 1; i >= 0; i--)
        {
            var state = Viewports[i];
            if (state.Mask == null)
            {
                Viewports.RemoveAt(i);
                continue;
            }

            if (!SettingsPageChrome.Same(state.Mask, mask)) continue;

            Viewports.RemoveAt(i);
            try
            {
                state.Mask.padding = state.Original;
            }
            catch (Exception e)
            {
                UiLog.Once("settings:viewport-restore", "settings: could not restore the viewport: " + e.Message);
            }

            return;
        }
    }

    private sealed class ViewportState
    {
        public ViewportState(RectMask2D mask, Vector4 original)
        {
            Mask = mask;
            Original = original;
        }

        public RectMask2D Mask { get; }
        public Vector4 Original { get; }
    }
}
