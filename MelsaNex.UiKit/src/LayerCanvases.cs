/*
 * Creates and maintains three persistent root canvases placed behind, just above and on top of the
 * game's HUD canvas. Ensure builds them lazily on the first Get or OrderFor: it picks the HUD by
 * scoring root screen canvases, derives sorting orders from all of them, and copies the HUD's
 * render mode, sorting layer and scaler. Refresh repeats that work on the existing canvases and
 * then raises OrdersChanged. Dispose destroys them and clears listeners; the next Get builds new
 * ones.
 */
using System;
using System.Linq;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MelsaNex.UiKit;

internal sealed class LayerCanvases : IDisposable
{
    private readonly UiKitRuntime _runtime;
    private Canvas _behind;
    private Canvas _game;
    private Canvas _above;
    private int _gameOrder;
    private int _behindOrder;
    private int _aboveOrder;
    private bool _initialized;
    // Whether the overlay layer is currently hidden for a dialog.
    private bool _dialogOpen;

    internal event Action OrdersChanged;

    public LayerCanvases(UiKitRuntime runtime) => _runtime = runtime;

    /// <summary>
    /// Any layer other than BehindGame and Game maps to the overlay canvas; the result is null
    /// while creation keeps failing, since Ensure then leaves the fields unset.
    /// </summary>
    public Canvas Get(Layer layer)
    {
        Ensure();
        return layer switch
        {
            Layer.BehindGame => _behind,
            Layer.Game => _game,
            _ => _above
        };
    }

    public int OrderFor(Layer layer)
    {
        Ensure();
        return layer switch
        {
            Layer.BehindGame => _behindOrder,
            Layer.Game => _gameOrder,
            _ => _aboveOrder
        };
    }

    // Re-reads the live HUD canvas and re-bases the native game layer directly above it.
    public void Refresh()
    {
        // Before the first successful Ensure there is nothing to update, so Refresh returns
        // instead of creating canvases.
        if (!_initialized)
        {
            return;
        }

        var hud = FindHudCanvas();
        ComputeOrders(hud);
        ApplyOrder(_behind, _behindOrder);
        ApplyOrder(_game, _gameOrder);
        ApplyOrder(_above, _aboveOrder);
        ApplyRenderMode(_behind, Layer.BehindGame, hud);
        ApplyRenderMode(_game, Layer.Game, hud);
        ApplyRenderMode(_above, Layer.AboveGame, hud);
        // Without a HUD the sorting layers and scalers keep their current settings, while render
        // modes still fall back to screen-space overlay.
        if (hud != null)
        {
            ApplySortingLayer(_behind, hud);
            ApplySortingLayer(_game, hud);
            ApplySortingLayer(_above, hud);
            CopyScaler(hud, _behind != null ? _behind.GetComponent<CanvasScaler>() : null);
            CopyScaler(hud, _game != null ? _game.GetComponent<CanvasScaler>() : null);
            CopyScaler(hud, _above != null ? _above.GetComponent<CanvasScaler>() : null);
        }
        NotifyOrdersChanged();
    }

    private void NotifyOrdersChanged()
    {
        var handler = OrdersChanged;
        if (handler == null) return;
        // Each subscriber runs in its own try, so one failing listener neither skips the rest nor
        // breaks Refresh.
        foreach (Delegate subscriber in handler.GetInvocationList())
            try { ((Action)subscriber)(); }
            catch (Exception e) { UiLog.Error("layer order listener failed: " + e.Message); }
    }

    public void Invalidate() => Refresh();

    // Hides the overlay layer while a native dialog is open and restores it afterwards.
    internal void SetDialogOpen(bool open)
    {
        // Repeated calls with the same state are ignored; before the canvases exist only the flag
        // changes.
        if (open == _dialogOpen) return;
        _dialogOpen = open;
        if (_above != null) _above.enabled = !open;
    }

    private void Ensure()
    {
        if (_initialized) return;

        var hud = FindHudCanvas();
        ComputeOrders(hud);

        // Locals hold the new canvases until all three succeed; on failure the ones already made
        // are destroyed, nulls being ignored, and _initialized stays false so the next Get or
        // OrderFor retries.
        Canvas behind = null;
        Canvas game = null;
        Canvas above = null;
        try
        {
            behind = Create("MelsaNex UiKit [Behind]", Layer.BehindGame, _behindOrder, hud);
            game = Create("MelsaNex UiKit [Game]", Layer.Game, _gameOrder, hud);
            above = Create("MelsaNex UiKit [Above]", Layer.AboveGame, _aboveOrder, hud);
        }
        catch (Exception exception)
        {
            Destroy(above);
            Destroy(game);
            Destroy(behind);
            UiLog.Error("could not create the shared UI layers: " + exception);
            return;
        }

        _behind = behind;
        _game = game;
        _above = above;
        // A dialog opened before the layers existed keeps the new overlay hidden.
        if (_dialogOpen) _above.enabled = false;
        _initialized = true;
        // The logged HUD order is recovered as _gameOrder - 1, which is 0 when no HUD was found.
        var mode = hud != null ? hud.renderMode.ToString() : "no HUD";
        var hudName = hud != null ? "'" + hud.name + "'" : "none";
        UiLog.Info($"UI layers ready (HUD {hudName}, {mode}, order {_gameOrder - 1}; game {_gameOrder}, behind {_behindOrder}, above {_aboveOrder})");
    }

    /// <summary>
    /// DontDestroyOnLoad keeps the canvas across scene loads; it gets the HUD's sorting layer and
    /// scaler plus a raycaster for input. If any step throws, the half-built object is destroyed
    /// and the exception rethrown to Ensure.
    /// </summary>
    private static Canvas Create(string name, Layer layer, int order, Canvas hud)
    {
        RectTransform rect = null;
        try
        {
            rect = UiFactory.NewRect(name, null);
            var go = rect.gameObject;
            Object.DontDestroyOnLoad(go);
            // Match the host HUD's layer.
            go.layer = hud != null ? hud.gameObject.layer : 5;
            rect.sizeDelta = new Vector2(1920, 1080);

            var canvas = go.AddComponent<Canvas>();
            ApplyRenderMode(canvas, layer, hud);
            canvas.sortingOrder = order;
            if (hud != null)
            {
                // Share the host HUD's sorting layer so sortingOrder compares against it.
                canvas.sortingLayerID = hud.sortingLayerID;
            }
            var scaler = go.AddComponent<CanvasScaler>();
            CopyScaler(hud, scaler);
            go.AddComponent<GraphicRaycaster>();
            LayoutEvents.Watch(rect);
            return canvas;
        }
        catch
        {
            if (rect != null) Object.Destroy(rect.gameObject);
            throw;
        }
    }

    // The overlay always renders in screen space; the other layers follow the HUD's
    // camera when it has one.
    private static void ApplyRenderMode(Canvas canvas, Layer layer, Canvas hud)
    {
        if (canvas == null) return;
        // The overlay layer, a missing HUD, an overlay HUD or a HUD without a camera all lead to
        // screen-space overlay.
        if (layer == Layer.AboveGame || hud == null || hud.renderMode == RenderMode.ScreenSpaceOverlay
            || hud.worldCamera == null)
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            return;
        }

        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = hud.worldCamera;
        // A HUD plane distance of 0.01 or less is replaced by 100; with distance 100 the behind
        // canvas sits at 110 and the game canvas at 100, so the behind layer is farther from the
        // camera.
        float distance = hud.planeDistance > 0.01f ? hud.planeDistance : 100f;
        float near = hud.worldCamera != null ? hud.worldCamera.nearClipPlane + 0.01f : 0.01f;
        canvas.planeDistance = layer == Layer.BehindGame
            ? distance + 10f
            : layer == Layer.Game ? distance : Mathf.Max(near, distance - 10f);
    }

    private static void ApplySortingLayer(Canvas canvas, Canvas hud)
    {
        if (canvas != null && hud != null) canvas.sortingLayerID = hud.sortingLayerID;
    }

    private static void ApplyOrder(Canvas canvas, int order)
    {
        if (canvas != null) canvas.sortingOrder = order;
    }

    // Copies the HUD's CanvasScaler so the overlay resolves the same reference resolution
    // and DPI settings as the game's own UI.
    private static void CopyScaler(Canvas source, CanvasScaler target)
    {
        // Without a source scaler the target gets fixed defaults, scaling with screen size against
        // 1920 by 1080 with width and height weighted equally.
        if (target == null) return;
        var sourceScaler = source != null ? source.GetComponent<CanvasScaler>() : null;
        if (sourceScaler == null)
        {
            target.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            target.referenceResolution = new Vector2(1920, 1080);
            target.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            target.matchWidthOrHeight = 0.5f;
            target.referencePixelsPerUnit = 100;
            return;
        }

        target.uiScaleMode = sourceScaler.uiScaleMode;
        target.referenceResolution = sourceScaler.referenceResolution;
        target.screenMatchMode = sourceScaler.screenMatchMode;
        target.matchWidthOrHeight = sourceScaler.matchWidthOrHeight;
        target.referencePixelsPerUnit = sourceScaler.referencePixelsPerUnit;
        target.scaleFactor = sourceScaler.scaleFactor;
        target.physicalUnit = sourceScaler.physicalUnit;
        target.fallbackScreenDPI = sourceScaler.fallbackScreenDPI;
        target.defaultSpriteDPI = sourceScaler.defaultSpriteDPI;
    }

    // The game layer sits just above the HUD; the behind and above layers clear every
    // other screen canvas up to order 1000 by 100.
    private void ComputeOrders(Canvas hud)
    {
        // Example: a HUD at order 0 and other root screen canvases at -5 and 30 give game 1,
        // behind -105, above 130. Nested, inactive and world-space canvases, those above 1000 and
        // this kit's own prefixed canvases are ignored, so existing layers never push the next
        // computation higher.
        int hudOrder = hud != null ? hud.sortingOrder : 0;
        _gameOrder = hudOrder + 1;
        int lowest = hudOrder;
        int highest = hudOrder;
        foreach (var canvas in Object.FindObjectsOfType<Canvas>())
        {
            if (canvas == null || !canvas.isRootCanvas) continue;
            if (!canvas.gameObject.activeInHierarchy) continue;
            if (canvas.renderMode == RenderMode.WorldSpace) continue;
            if (canvas.gameObject.name.StartsWith("MelsaNex UiKit")) continue;
            if (canvas.sortingOrder > 1000) continue;
            lowest = Mathf.Min(lowest, canvas.sortingOrder);
            highest = Mathf.Max(highest, canvas.sortingOrder);
        }
        _behindOrder = lowest - 100;
        _aboveOrder = highest + 100;
    }

    // Picks the root screen canvas most likely to be the game's HUD, preferring the one
    // that holds the native bar.
    private static Canvas FindHudCanvas()
    {
        try
        {
            Canvas best = null;
            int bestScore = int.MinValue;
            // Order at most 100 adds 10, exactly 0 adds 2 more, holding the native bar adds 1000;
            // a bar canvas at order 0 scores 1012 and beats any canvas without a bar. Ties keep
            // the first canvas found, and any exception returns null, handled as no HUD.
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                if (canvas == null || !canvas.isRootCanvas) continue;
                if (!canvas.gameObject.activeInHierarchy) continue;
                if (canvas.renderMode == RenderMode.WorldSpace) continue;
                if (canvas.gameObject.name.StartsWith("MelsaNex UiKit")) continue;
                int score = 0;
                if (canvas.sortingOrder <= 100) score += 10;
                if (canvas.sortingOrder == 0) score += 2;
                if (GameUi.FindBar(canvas.transform) != null) score += 1000;
                if (score > bestScore) { bestScore = score; best = canvas; }
            }
            return best;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// OrdersChanged is cleared first so no listener hears the teardown; each destroy runs under
    /// its own UiGuard, and resetting _initialized lets a later Get build fresh canvases.
    /// </summary>
    public void Dispose()
    {
        OrdersChanged = null;
        UiGuard.Run("layers.behind", () => Destroy(_behind));
        UiGuard.Run("layers.game", () => Destroy(_game));
        UiGuard.Run("layers.above", () => Destroy(_above));
        _behind = null;
        _game = null;
        _above = null;
        _initialized = false;
    }

    private static void Destroy(Canvas canvas)
    {
        if (canvas == null) return;
        Object.Destroy(canvas.gameObject);
    }
}
