/*
 * Builds a slider and a toggle by cloning the game's own float and bool setting templates under
 * Staging.Root, removing their setting components, then moving the clone under the given parent.
 * Each wrapper keeps references to the cloned parts it drives. It turns a managed adapter into an
 * Il2Cpp delegate and hands both delegates to Il2CppDelegates.Hold with a GameObject. User changes
 * reach the caller's callback, which is wrapped so exceptions are logged, and are followed by
 * NativeButton.Deselect. Silent setters change the value without calling the caller's callback.
 * Create returns null when no template exists or a needed part is missing, destroying any clone it
 * made.
 */
using System;
using System.Globalization;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Toggle = DiceKingdoms.Interface.Toggle;

namespace MelsaNex.UiKit.Native;

internal sealed class NativeSlider
{
    /// <summary>
    /// The value label takes the left 64 units, and the slider bar starts after ValueWidth +
    /// ValueGap = 72.
    /// </summary>
    private const float ValueWidth = 64f;
    private const float ValueGap = 8f;

    public RectTransform Rt { get; private set; }
    public Slider Slider { get; private set; }
    public TMPro.TMP_Text ValueText { get; internal set; }
    public float Height { get; private set; } = 32f;
    public bool IsAlive => Rt != null && Slider != null;
    public float Value => Slider != null ? Slider.value : 0f;

    private System.Action<float> _changed;
    private UnityAction<float> _unity;
    /// <summary>
    /// Used with the invariant culture, so "0.##" shows up to two decimals: 0.5 gives "0.5" and 3
    /// gives "3".
    /// </summary>
    private string _format = "0.##";

    private NativeSlider() { }

    public static NativeSlider Create(TemplateCatalog templates, Transform parent, float min, float max, float value)
    {
        var template = templates?.FloatSetting();
        if (template == null) return null;
        var go = UnityEngine.Object.Instantiate(template.gameObject, Staging.Root);
        go.name = "DM Slider";
        NativeButton.StripForeign(go);

        var setting = go.GetComponent<SettingInterfaceFloat>();
        var slider = setting != null ? setting.slider : null;
        // Falls back to the first Slider among the children, inactive ones included.
        if (slider == null) slider = go.GetComponentInChildren<Slider>(true);
        var label = setting != null && setting.label != null ? setting.label.visual : null;
        if (label == null) label = go.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (setting != null) UnityEngine.Object.DestroyImmediate(setting);
        if (slider == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        NativeButton.RepairBaseButtons(go);
        var layout = go.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (layout != null) layout.enabled = false;

        var root = go.GetComponent<RectTransform>();
        // If the rect has no size yet, sizeDelta.y is used, then 32 as a default, clamped to
        // 24..48. For example, a height of 0 with sizeDelta 60 gives 48.
        var height = root != null ? root.rect.height : 0f;
        if (height <= 1f && root != null) height = root.sizeDelta.y;
        height = Mathf.Clamp(height > 1f ? height : 32f, 24f, 48f);

        go.transform.SetParent(parent, false);
        go.SetActive(true);

        // A fresh event holds no listeners, so handlers that came with the template cannot fire.
        slider.onValueChanged = new Slider.SliderEvent();
        slider.wholeNumbers = false;
        slider.minValue = min;
        // A max not above min is raised to min + 1, so (5, 5) becomes the range 5..6.
        slider.maxValue = max > min ? max : min + 1f;
        slider.SetValueWithoutNotify(Mathf.Clamp(value, slider.minValue, slider.maxValue));
        LayoutParts(label, slider);

        var result = new NativeSlider { Rt = root, Slider = slider, ValueText = label, Height = height };
        result.UpdateLabel();
        return result;
    }

    /// <summary>
    /// The previous Unity listener is removed before a new one is added, so repeated calls leave at
    /// most one adapter attached. If the conversion returns null, _changed is stored but nothing is
    /// attached.
    /// </summary>
    public void SetChanged(System.Action<float> changed)
    {
        _changed = changed;
        if (Slider == null) return;

        if (_unity != null) Slider.onValueChanged.RemoveListener(_unity);
        if (changed == null)
        {
            _unity = null;
            return;
        }

        System.Action<float> adapterCapture = OnValueChanged;
        _unity = Il2CppDelegates.ToUnityActionFloat(adapterCapture);
        if (_unity == null) return;

        Slider.onValueChanged.AddListener(_unity);
        Il2CppDelegates.Hold(Slider.gameObject, adapterCapture, _unity);
    }

    public void SetFormat(string format)
    {
        _format = string.IsNullOrEmpty(format) ? "0.##" : format;
        UpdateLabel();
    }

    public void SetWholeNumbers(bool on)
    {
        if (Slider == null) return;
        Slider.wholeNumbers = on;
        // Bounds and value are rounded with Mathf.Round. For example, 0.4..9.6 with value 2.5
        // becomes 0..10 with value 2, because halves round to even.
        if (on)
        {
            Slider.minValue = Mathf.Round(Slider.minValue);
            Slider.maxValue = Mathf.Round(Slider.maxValue);
            Slider.SetValueWithoutNotify(Mathf.Round(Slider.value));
        }
        UpdateLabel();
    }

    public void SetValueSilently(float value)
    {
        if (Slider == null) return;
        Slider.SetValueWithoutNotify(Mathf.Clamp(value, Slider.minValue, Slider.maxValue));
        UpdateLabel();
    }

    public void SetRange(float min, float max)
    {
        if (Slider == null) return;
        max = max > min ? max : min + 1f;
        // Widened first, so no bound clamps the value with the callback before the silent clamp.
        Slider.minValue = Mathf.Min(min, Slider.minValue);
        Slider.maxValue = Mathf.Max(max, Slider.maxValue);
        // Example: the old range is 0..10 with value 8, and the new range is 0..5. The bounds stay
        // 0..10, the value is set silently to 5, and then the max narrows to 5 with nothing left
        // to clamp.
        Slider.SetValueWithoutNotify(Mathf.Clamp(Slider.value, min, max));
        Slider.minValue = min;
        Slider.maxValue = max;
        UpdateLabel();
    }

    /// <summary>
    /// The label is updated first, so it shows the new value even if the callback throws. The
    /// exception is logged instead of passing into the Unity event.
    /// </summary>
    private void OnValueChanged(float value)
    {
        UpdateLabel();
        try { _changed?.Invoke(value); }
        catch (Exception e) { UiLog.Error("native slider: " + e); }

        NativeButton.Deselect();
    }

    /// <summary>
    /// Puts the label at the left middle, 64 wide and right-aligned. The slider stretches to the
    /// right edge and is centred vertically with its own height, defaulting to 20 and clamped to
    /// 16..32. Without a label the slider starts at 0.
    /// </summary>
    private static void LayoutParts(TMPro.TMP_Text label, Slider slider)
    {
        if (label != null)
        {
            var rt = label.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(ValueWidth, 32f);
            label.alignment = TMPro.TextAlignmentOptions.Right;
        }

        var rect = slider != null ? slider.GetComponent<RectTransform>() : null;
        if (rect == null) return;
        var height = rect.rect.height;
        if (height <= 1f) height = rect.sizeDelta.y;
        height = Mathf.Clamp(height > 1f ? height : 20f, 16f, 32f);
        rect.anchorMin = new Vector2(0f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.offsetMin = new Vector2(label != null ? ValueWidth + ValueGap : 0f, -height * 0.5f);
        rect.offsetMax = new Vector2(0f, height * 0.5f);
    }

    /// <summary>
    /// If the format string throws, the default is restored and kept, so later updates use a
    /// working format.
    /// </summary>
    private void UpdateLabel()
    {
        if (ValueText == null || Slider == null) return;
        try
        {
            ValueText.text = Slider.value.ToString(_format, CultureInfo.InvariantCulture);
        }
        catch
        {
            _format = "0.##";
            ValueText.text = Slider.value.ToString(_format, CultureInfo.InvariantCulture);
        }
    }
}

/// <summary>
/// Wraps a cloned bool setting whose game Toggle reports changes through its onChange delegate.
/// </summary>
internal sealed class NativeToggle
{
    public GameObject Go { get; private set; }
    public Toggle Game { get; private set; }
    public bool IsAlive => Go != null && Game != null;
    public bool Value => Game != null && Game.Value;

    private NativeToggle() { }
    /// <summary>
    /// Set while SetSilently writes Game.Value, so OnChange skips the caller's callback.
    /// </summary>
    private bool _silent;
    private System.Action<bool> _changed;

    public static NativeToggle Create(TemplateCatalog templates, Transform parent, bool initial, System.Action<bool> changed)
    {
        var template = templates?.BoolSetting();
        if (template == null) return null;
        var go = UnityEngine.Object.Instantiate(template.gameObject, Staging.Root);
        go.name = "DM Toggle";
        NativeButton.StripForeign(go);
        var setting = go.GetComponent<SettingInterfaceBool>();
        if (setting != null) UnityEngine.Object.DestroyImmediate(setting);
        NativeButton.RepairBaseButtons(go);
        var game = go.GetComponentInChildren<Toggle>(true);
        if (game == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        go.transform.SetParent(parent, false);
        go.SetActive(true);

        var result = new NativeToggle { Go = go, Game = game, _changed = changed };
        Action<bool> adapter = result.OnChange;
        var action = Il2CppDelegates.ToIl2CppActionBool(adapter);
        if (action == null)
        {
            UnityEngine.Object.Destroy(go);
            return null;
        }
        // Replacing onChange means only this wrapper's adapter handles toggle changes.
        game.onChange = action;
        Il2CppDelegates.Hold(go, adapter, action);
        // The initial state is applied silently, so the callback does not fire during creation.
        result.SetSilently(initial);
        return result;
    }

    public void SetChanged(System.Action<bool> changed)
    {
        _changed = changed;
    }

    private void OnChange(bool value)
    {
        if (_silent) return;
        try { _changed?.Invoke(value); }
        catch (Exception e) { UiLog.Error("native toggle: " + e); }
        NativeButton.Deselect();
    }

    public void SetSilently(bool value)
    {
        if (Game == null) return;
        _silent = true;
        try { Game.Value = value; }
        finally { _silent = false; }
    }

    public void SetInteractable(bool on)
    {
        if (Game != null) Game.Interactable = on;
    }

    /// <summary>
    /// After Destroy, IsAlive reports false because Go is null, though Game still holds its old
    /// reference.
    /// </summary>
    public void Destroy()
    {
        if (Go != null) UnityEngine.Object.Destroy(Go);
        Go = null;
    }
}
