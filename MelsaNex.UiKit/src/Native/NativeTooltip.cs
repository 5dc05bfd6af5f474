using System;
using System.Collections.Generic;
using System.Reflection;
using DiceKingdoms.Interface;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Mathematics;

namespace MelsaNex.UiKit.Native;

// Native tooltips. UiKit opens them itself when the pointer rests on a control given
// a tooltip, using a clone of the game's own tooltip object that follows the pointer.
// The clone lives in UiKit's own holder on the above-game layer, sorted above it.
//
// The hover source is a postfix on BaseInputModule.HandlePointerExitAndEnter, which
// the engine calls with the new enter target on each pointer pass.
internal static class NativeTooltip
{
    /// <summary>Seconds the pointer must rest before the tooltip opens.</summary>
    private const float Delay = 0.4f;

    /// <summary>Sorting order added on top of the above-game layer's own order.</summary>
    private const int OrderAboveWindows = 10000;

    private sealed class Target
    {
        public GameObject? Go;
        public string Text = string.Empty;
    }

    /// <summary>
    /// Keyed by GameObject instance ID. The stored object is kept to detect controls that were
    /// destroyed, since those compare equal to null.
    /// </summary>
    private static readonly Dictionary<int, Target> Targets = new();

    private static UiKitRuntime? _runtime;
    private static GameObject? _holder;
    private static Canvas? _holderCanvas;
    private static ToolTip? _tip;
    private static bool _noTemplateLogged;
    private static TooltipDriver? _driver;
    private static Harmony? _harmony;

    // Hover and display state.
    private static int _hoverId;
    private static float _hoverSince;
    private static int _shownId;
    private static IntPtr _lastTarget;

    public static void Attach(UiKitRuntime runtime)
    {
        _runtime = runtime;
        // Patched only once. A later Attach only swaps the runtime, and Detach never unpatches.
        if (_harmony != null) return;

        try
        {
            // What the pointer hovers. HandlePointerExitAndEnter already walks
            // enter/exit each raycast pass; the postfix returns at once while no
            // control has a tooltip.
            MethodInfo? method = AccessTools.Method(typeof(BaseInputModule), "HandlePointerExitAndEnter");
            if (method == null)
            {
                UiLog.Warn("tooltip: BaseInputModule.HandlePointerExitAndEnter not found; tooltips are off");
                return;
            }
            _harmony = new Harmony("MelsaNex.UiKit.tooltips");
            _harmony.Patch(method,
                postfix: new HarmonyMethod(typeof(NativeTooltip), nameof(HoverPostfix)));
        }
        catch (Exception ex)
        {
            UiLog.Warn("tooltip: hover hook failed: " + ex.Message);
        }
    }

    public static void Detach()
    {
        _lastTarget = IntPtr.Zero;
        Targets.Clear();
        Hide();
        _hoverId = 0;
        // Destroy is deferred, but the fields are cleared now, so the next EnsureHolder builds a
        // fresh holder.
        if (_holder != null) UnityEngine.Object.Destroy(_holder);
        _holder = null;
        _holderCanvas = null;
        _tip = null;
        _driver = null;
        _runtime = null;
        // Native tooltip patching stays alive for scene changes.
    }

    public static void HoverPostfix(GameObject? newEnterTarget)
    {
        try
        {
            // Fast path while no control has a tooltip and nothing is hovered.
            if (Targets.Count == 0 && _hoverId == 0) return;
            var ptr = newEnterTarget != null ? newEnterTarget.Pointer : IntPtr.Zero;
            // Same native object as the last pass, so the parent walk runs only when the enter
            // target changes.
            if (ptr == _lastTarget) return;
            _lastTarget = ptr;

            int id = Find(newEnterTarget);
            // Moving between children of the same tipped control keeps its timer and any open tip.
            if (id == _hoverId) return;
            _hoverId = id;
            // Unscaled time, so the delay still elapses while the time scale is 0.
            _hoverSince = Time.unscaledTime;
            // Any change hides the open tip, and the new target waits the full delay.
            if (_shownId != 0) Hide();
            Wake(id != 0);
        }
        catch (Exception ex)
        {
            UiLog.Once("tooltip:hover", "tooltip hover: " + ex.Message);
        }
    }

    /// <summary>
    /// The tooltipped control the pointer is over, or 0. Walks up from the enter
    /// target through its parents.
    /// </summary>
    private static int Find(GameObject? go)
    {
        Transform? t = go != null ? go.transform : null;
        while (t != null)
        {
            // Walking up means the nearest tipped ancestor wins when tipped controls are nested.
            int id = t.gameObject.GetInstanceID();
            if (Targets.TryGetValue(id, out Target target))
            {
                if (target.Go != null) return id;
                // The control was destroyed. Forget it.
                Targets.Remove(id);
            }
            t = t.parent;
        }
        return 0;
    }

    /// <summary>Turns the driver on while a tooltipped control is hovered, and off
    /// otherwise.</summary>
    private static void Wake(bool on)
    {
        // The holder is built on first hover. If the layer is missing, there is no driver and
        // nothing ticks.
        if (on) EnsureHolder();
        if (_driver != null && _driver.enabled != on) _driver.enabled = on;
    }

    public static void Set(GameObject? go, string? text)
    {
        if (go == null) return;
        // Let the next hover pass resolve the target again, even if it did not change.
        _lastTarget = IntPtr.Zero;

        int id = go.GetInstanceID();
        // Blank or whitespace-only text removes the tooltip.
        if (string.IsNullOrWhiteSpace(text))
        {
            Targets.Remove(id);
            if (_shownId == id) Hide();
            return;
        }

        HasToolTip? game = go.GetComponent<HasToolTip>();
        // The control's own HasToolTip component is removed, so from here only this class shows
        // its tooltip.
        if (game != null) UnityEngine.Object.DestroyImmediate(game);

        // Forget targets whose control has been destroyed. Cheap: the dictionary only
        // ever holds tipped controls, and this runs when one is tipped.
        Sweep();

        // Setting again replaces the text, and an open tip is updated in place below.
        Targets[id] = new Target { Go = go, Text = text! };
        EnsureHoverable(go);
        EnsureHolder();
        if (_shownId == id && _tip != null) _tip.Text = GameTextFactory.Plain(text);
    }

    /// <summary>
    /// Driven by <see cref="TooltipDriver"/> while a tooltipped control is hovered:
    /// opens the tooltip once the pointer has rested and keeps it at the pointer.
    /// </summary>
    internal static void Tick()
    {
        // The target was removed or nothing is hovered, so hide and stop the driver.
        if (_hoverId == 0 || !Targets.ContainsKey(_hoverId))
        {
            _hoverId = 0;
            if (_shownId != 0) Hide();
            Wake(false);
            return;
        }

        Mouse? mouse = Mouse.current;
        if (mouse == null) return;

        // With a hover starting at t = 10.0, the tip opens on the first tick at or after 10.4.
        if (_shownId == 0 && Time.unscaledTime - _hoverSince >= Delay) Show(_hoverId);

        if (_shownId != 0 && _tip != null)
        {
            Vector2 p = mouse.position.ReadValue();
            _tip.SetScreenPosition(new float2(p.x, p.y));
        }
    }

    private static void Show(int id)
    {
        if (!Targets.TryGetValue(id, out Target target) || target.Go == null) return;
        ToolTip? tip = EnsureTip();
        if (tip == null || _holder == null) return;

        // Size and sorting are refreshed on every show, not only when the holder is created.
        FitHolder();
        // Above anything that landed in the layer later.
        _holder.transform.SetAsLastSibling();
        tip.Text = GameTextFactory.Plain(target.Text);
        // Positioned at the pointer later in the same Tick.
        if (!tip.gameObject.activeSelf) tip.gameObject.SetActive(true);
        _shownId = id;
    }

    private static void Hide()
    {
        _shownId = 0;
        if (_tip != null && _tip.gameObject.activeSelf) _tip.gameObject.SetActive(false);
    }

    private static void Sweep()
    {
        List<int>? dead = null;
        foreach (var kv in Targets)
        {
            if (kv.Value.Go == null)
            {
                (dead ??= new List<int>()).Add(kv.Key);
            }
        }
        if (dead == null) return;
        foreach (int id in dead) Targets.Remove(id);
    }

    private static void EnsureHolder()
    {
        if (_holder != null) return;
        Canvas? layer = _runtime?.Layers.Get(Layer.AboveGame);
        if (layer == null) return;

        GameObject go = new GameObject("DM Tooltips") { layer = layer.gameObject.layer };
        RectTransform rt = go.AddComponent<RectTransform>();
        rt.SetParent(layer.transform, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.localScale = Vector3.one;
        CanvasGroup g = go.AddComponent<CanvasGroup>();
        // The holder never catches the pointer, so it cannot steal the enter target it reacts to.
        g.blocksRaycasts = false;
        g.interactable = false;
        _holderCanvas = go.AddComponent<Canvas>();
        _driver = go.AddComponent<TooltipDriver>();
        // Starts enabled only if a hover is already pending.
        _driver.enabled = _hoverId != 0;
        _holder = go;
        FitHolder();
    }

    private static void FitHolder()
    {
        if (_holder == null || _holderCanvas == null) return;
        Canvas? root = _holderCanvas.rootCanvas;
        RectTransform? source = root != null ? root.GetComponent<RectTransform>() : null;
        RectTransform? mine = _holder.GetComponent<RectTransform>();
        if (mine != null && source != null && mine.sizeDelta != source.sizeDelta)
        {
            mine.sizeDelta = source.sizeDelta;
        }

        // Unity sorting orders are 16-bit, so the sum is capped at 32767. A layer order of 200
        // gives 10200.
        int order = Math.Min((_runtime?.Layers.OrderFor(Layer.AboveGame) ?? 0) + OrderAboveWindows, 32767);
        // A nested canvas uses its own sortingOrder only with overrideSorting on.
        if (!_holderCanvas.overrideSorting) _holderCanvas.overrideSorting = true;
        if (_holderCanvas.sortingOrder != order) _holderCanvas.sortingOrder = order;
    }

    private static ToolTip? EnsureTip()
    {
        if (_tip != null) return _tip;
        EnsureHolder();
        if (_holder == null) return null;

        ToolTip? template = FindTemplate();
        if (template == null)
        {
            // Warned once, and the flag resets after a successful clone so a later loss warns
            // again.
            if (!_noTemplateLogged)
            {
                _noTemplateLogged = true;
                UiLog.Warn("tooltip: the game's tooltip was not found yet; UiKit tooltips appear once a game screen is loaded");
            }
            return null;
        }

        GameObject clone = UnityEngine.Object.Instantiate(template.gameObject, Staging.Root);
        clone.name = "DM Tooltip";
        // Kept inactive until Show opens it.
        clone.SetActive(false);
        Clean(clone);
        clone.transform.SetParent(_holder.transform, false);

        _tip = clone.GetComponent<ToolTip>();
        // A clone without ToolTip is discarded, and the next Show searches again.
        if (_tip == null) UnityEngine.Object.Destroy(clone);
        _noTemplateLogged = false;
        return _tip;
    }

    /// <summary>
    /// The game's tooltip: the one held by its tooltip list, else any tooltip in a
    /// valid scene that is not our own clone.
    /// </summary>
    private static ToolTip? FindTemplate()
    {
        ToolTips? list = UnityEngine.Object.FindObjectOfType<ToolTips>();
        if (list != null && list.toolTip != null) return list.toolTip;
        // FindObjectOfType only sees active objects, while this fallback also returns inactive
        // ones and assets.
        foreach (ToolTip candidate in Resources.FindObjectsOfTypeAll<ToolTip>())
        {
            if (candidate == null) continue;
            // Only objects in a valid scene, never assets.
            GameObject go = candidate.gameObject;
            if (!go.scene.IsValid()) continue;
            if (_holder != null && candidate.transform.IsChildOf(_holder.transform)) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Prepare the clone: raycasting is stopped so it never intercepts the pointer, and
    /// its localization components and the game's tooltip hook are removed.
    /// </summary>
    private static void Clean(GameObject go)
    {
        foreach (var g in go.GetComponentsInChildren<Graphic>(true))
        {
            if (g != null) g.raycastTarget = false;
        }

        foreach (Component c in go.GetComponentsInChildren<Component>(true))
        {
            if (c == null) continue;
            // Matched by Il2Cpp type name: any type whose name contains "Localize", and exactly
            // "GameHasToolTip".
            string typeName = ((Il2CppSystem.Object)c).GetIl2CppType().Name;
            if (typeName.Contains("Localize") || typeName == "GameHasToolTip")
            {
                UnityEngine.Object.DestroyImmediate(c);
            }
        }
    }

    /// <summary>
    /// A control with no raycast-target graphic never becomes an enter target, so its first graphic
    /// is switched on. Without any graphic, its tooltip never opens.
    /// </summary>
    private static void EnsureHoverable(GameObject go)
    {
        foreach (var g in go.GetComponentsInChildren<Graphic>(true))
        {
            if (g != null && g.raycastTarget) return;
        }
        Graphic? any = go.GetComponentInChildren<Graphic>(true);
        if (any != null) any.raycastTarget = true;
    }
}
