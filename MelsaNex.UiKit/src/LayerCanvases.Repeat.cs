/*
 * Creates and maintains three root canvases that draw widgets behind, level with and above the
 * game's UI. They are built lazily on the first Get or OrderFor. At that point the HUD canvas is
 * chosen by a score, and sorting orders are derived from it and from the other active root
 * canvases. Each canvas copies the HUD's render mode, camera, sorting layer and scaler. Refresh
 * repeats that derivation on the existing canvases and then notifies OrdersChanged listeners.
 * Dispose destroys the canvases and resets state so a later call rebuilds them.
 */
using System;
using MelsaNex.UiKit.Native;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit;

/// <summary>
/// Three always-on overlay canvases, one per <see cref="Layer"/>, shared by every scope.
/// They follow the game's HUD canvas: same render mode, camera, sorting layer and scaler
/// values, with a raycaster — only the sort order differs, which places widgets relative
/// to the game's UI.
/// </summary>
internal sealed class LayerCanvases : IDisposable
{
    private readonly UiKitRuntime _runtime;
    private Canvas _behind;
    private Canvas _game;
    private Canvas _above;
    /// <summary>
    /// Sorting orders computed by ComputeOrders; they hold meaningful values only after Ensure or
    /// Refresh has run it.
    /// </summary>
    private int _gameOrder;
    private int _behindOrder;
    private int _aboveOrder;
    /// <summary>
    /// Set only once all three canvases exist; while false, Refresh does nothing and Get or
    /// OrderFor retry creation.
    /// </summary>
    private bool _initialized;

    internal event Action OrdersChanged;

    public LayerCanvases(UiKitRuntime runtime)
    {
        _runtime = runtime;
    }

    /// <summary>
    /// If creation failed, the fields stay null and this returns null. Any layer other than
    /// BehindGame and Game maps to the above canvas.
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

    /// <summary>Re-reads the HUD canvas settings and recomputes the layer orders.</summary>
    public void Refresh()
    {
        // Before the first Ensure there is nothing to update; the canvases are created with the
        // current settings when first needed.
        if (!_initialized) return;
        var hud = FindHudCanvas();
        ComputeOrders(hud);
        ApplyOrder(_behind, _behindOrder);
        ApplyOrder(_game, _gameOrder);
        ApplyOrder(_above, _aboveOrder);
        ApplyRenderMode(_behind, Layer.BehindGame, hud);
        ApplyRenderMode(_game, Layer.Game, hud);
        ApplyRenderMode(_above, Layer.AboveGame, hud);
        // With no HUD, the existing sorting layer and scaler values are left as they are; only the
        // orders and render mode are reset.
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

    /// <summary>
    /// Tells every listener that the layer orders may have moved; a failing listener is
    /// logged and does not stop the others.
    /// </summary>
    private void NotifyOrdersChanged()
    {
        // Copying the event to a local keeps the invocation list fixed even if a listener
        // subscribes or unsubscribes while it runs.
        var handler = OrdersChanged;
        if (handler is null) return;
        foreach (Delegate invocation in handler.GetInvocationList())
        {
            try { ((Action)invocation)(); }
            catch (Exception e) { UiLog.Error("layer order listener failed: " + e.Message); }
        }
    }

    public void Invalidate() => Refresh();

    private void Ensure()
    {
        if (_initialized) return;
        var hud = FindHudCanvas();
        ComputeOrders(hud);
        // All three canvases are created or none. If any Create throws, the ones already made are
        // destroyed (Destroy ignores null) and the fields stay unset, so the next call tries
        // again.
        Canvas behind = null, game = null, above = null;
        try
        {
            behind = Create("MelsaNex UiKit [Behind]", Layer.BehindGame, _behindOrder, hud);
            game = Create("MelsaNex UiKit [Game]", Layer.Game, _gameOrder, hud);
            above = Create("MelsaNex UiKit [Above]", Layer.AboveGame, _aboveOrder, hud);
        }
        catch (Exception e)
        {
            Destroy(above);
            Destroy(game);
            Destroy(behind);
            UiLog.Error("could not create the shared UI layers: " + e);
            return;
        }
        _behind = behind;
        _game = game;
        _above = above;
        _initialized = true;
        var mode = hud != null ? hud.renderMode.ToString() : "no HUD";
        var source = hud != null ? $"'{hud.name}'" : "none";
        // The logged HUD order is recovered as _gameOrder - 1, since ComputeOrders places the game
        // layer one above the HUD.
        UiLog.Info(
            $"UI layers ready (HUD {source}, {mode}, order {_gameOrder - 1}; game {_gameOrder}, behind {_behindOrder}, above {_aboveOrder})");
    }

    private static Canvas Create(string name, Layer layer, int order, Canvas hud)
    {
        RectTransform rt = null;
        try
        {
            rt = UiFactory.NewRect(name, null);
            var go = rt.gameObject;
            UnityEngine.Object.DontDestroyOnLoad(go);
            // Without a HUD, the object goes on Unity's built-in UI layer, 5.
            go.layer = hud != null ? hud.gameObject.layer : 5;
            rt.sizeDelta = new Vector2(1920f, 1080f);
            var canvas = go.AddComponent<Canvas>();
            ApplyRenderMode(canvas, layer, hud);
            canvas.sortingOrder = order;
            if (hud != null) canvas.sortingLayerID = hud.sortingLayerID;
            var scaler = go.AddComponent<CanvasScaler>();
            CopyScaler(hud, scaler);
            go.AddComponent<GraphicRaycaster>();
            // Each shared canvas root gets the size-change watcher, so its resizes can be reported
            // through LayoutEvents.
            LayoutEvents.Watch(rt);
            return canvas;
        }
        catch
        {
            // A partly built object is destroyed before rethrowing, so Ensure's cleanup only has
            // to handle finished canvases.
            if (rt != null) UnityEngine.Object.Destroy(rt.gameObject);
            throw;
        }
    }

    private static void ApplyRenderMode(Canvas canvas, Layer layer, Canvas hud)
    {
        if (canvas == null) return;
        // Overlay mode is used when there is no HUD, when the HUD is itself an overlay, or when it
        // has no camera to share.
        if (hud == null || hud.renderMode == RenderMode.ScreenSpaceOverlay || hud.worldCamera == null)
        {
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            return;
        }
        canvas.renderMode = RenderMode.ScreenSpaceCamera;
        canvas.worldCamera = hud.worldCamera;
        // Example: a HUD plane distance of 100 with a camera near plane of 0.3 gives behind 110,
        // game 100 and above 90. A HUD distance of 5 gives above max(0.31, -5) = 0.31, which keeps
        // it beyond the near clip plane. A distance of 0.01 or less falls back to 100.
        var baseDistance = hud.planeDistance > 0.01f ? hud.planeDistance : 100f;
        var minimum = hud.worldCamera != null ? hud.worldCamera.nearClipPlane + 0.01f : 0.01f;
        canvas.planeDistance = layer switch
        {
            Layer.BehindGame => baseDistance + 10f,
            Layer.Game => baseDistance,
            _ => Mathf.Max(minimum, baseDistance - 10f)
        };
    }

    private static void ApplyOrder(Canvas canvas, int order)
    {
        if (canvas != null) canvas.sortingOrder = order;
    }

    private static void ApplySortingLayer(Canvas canvas, Canvas hud)
    {
        if (canvas != null && hud != null) canvas.sortingLayerID = hud.sortingLayerID;
    }

    private static void CopyScaler(Canvas source, CanvasScaler target)
    {
        if (target == null) return;
        var sourceScaler = source != null ? source.GetComponent<CanvasScaler>() : null;
        // Without a HUD scaler, a 1920 by 1080 scale-with-screen-size setup that weighs width and
        // height equally is used.
        if (sourceScaler == null)
        {
            target.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            target.referenceResolution = new Vector2(1920f, 1080f);
            target.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            target.matchWidthOrHeight = 0.5f;
            target.referencePixelsPerUnit = 100f;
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

    /// <summary>
    /// Keeps our layers closely around the game's own overlay range: the game layer sits just
    /// above the HUD, and the behind and above layers 100 orders outside the lowest and highest
    /// active root canvases.
    /// </summary>
    private void ComputeOrders(Canvas hud)
    {
        // Lowest and highest start at the HUD order (0 without a HUD), so the HUD is always inside
        // the range. Example: a HUD at 0 and other root canvases at -5, 30 and 2000 give game 1,
        // behind -105 and above 130, with the 2000 canvas skipped.
        var hudOrder = hud != null ? hud.sortingOrder : 0;
        _gameOrder = hudOrder + 1;
        var lowest = hudOrder;
        var highest = hudOrder;
        foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
        {
            if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeInHierarchy) continue;
            if (canvas.renderMode == RenderMode.WorldSpace) continue;
            // Our own canvases are excluded by name prefix, so the computed range does not include
            // the layers it positions.
            if (canvas.gameObject.name.StartsWith("MelsaNex UiKit")) continue;
            // Canvases with far-offset sorting orders are ignored; only the ordinary overlay
            // range defines the game's presentation range.
            if (canvas.sortingOrder > 1000) continue;
            lowest = Mathf.Min(lowest, canvas.sortingOrder);
            highest = Mathf.Max(highest, canvas.sortingOrder);
        }
        _behindOrder = lowest - 100;
        _aboveOrder = highest + 100;
    }

    private static Canvas FindHudCanvas()
    {
        try
        {
            Canvas best = null;
            var bestScore = int.MinValue;
            foreach (var canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (canvas == null || !canvas.isRootCanvas || !canvas.gameObject.activeInHierarchy) continue;
                if (canvas.renderMode == RenderMode.WorldSpace) continue;
                if (canvas.gameObject.name.StartsWith("MelsaNex UiKit")) continue;
                // Score: +10 for a sorting order of 100 or below, +2 more for exactly 0, and +1000
                // when GameUi.FindBar finds something under the canvas. A canvas with a bar at
                // order 50 scores 1010 and beats a plain order-0 canvas at 12. Ties keep the first
                // canvas seen, since only a strictly higher score replaces it.
                var score = 0;
                if (canvas.sortingOrder <= 100) score += 10;
                if (canvas.sortingOrder == 0) score += 2;
                if (GameUi.FindBar(canvas.transform) != null) score += 1000;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = canvas;
                }
            }
            return best;
        }
        catch
        {
            // Any exception during the search is treated as having no HUD, which selects the
            // overlay and default-scaler paths.
            return null;
        }
    }

    public void Dispose()
    {
        // Listeners are cleared first so none fire during teardown; each canvas is destroyed in
        // its own UiGuard.Run call.
        OrdersChanged = null;
        UiGuard.Run("layers.behind", () => Destroy(_behind));
        UiGuard.Run("layers.game", () => Destroy(_game));
        UiGuard.Run("layers.above", () => Destroy(_above));
        _behind = null;
        _game = null;
        _above = null;
        // With _initialized reset, the next Get or OrderFor builds fresh canvases.
        _initialized = false;
    }

    private static void Destroy(Canvas canvas)
    {
        if (canvas == null) return;
        UnityEngine.Object.Destroy(canvas.gameObject);
    }
}
