using System;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;

namespace MelsaNex.UiKit;

/// <summary>
/// The game's own controls, found in the loaded scene and handed out as templates to clone: a
/// Label Button, a top-bar icon button, the settings screen's bool, float and dropdown rows and a
/// vertical scrollbar. The scene is searched once and the result kept until <see cref="Invalidate"/>
/// (scene change, demo Rebuild); a template the game has since destroyed starts a fresh search.
/// </summary>
internal sealed class TemplateCatalog
{
    private GameObject _labelButton;
    private GameObject _iconButton;
    private SettingInterfaceBool _boolSetting;
    private SettingInterfaceFloat _floatSetting;
    private DiceKingdoms.Interface.Dropdown _dropdown;
    private UnityEngine.UI.Scrollbar _verticalScrollbar;
    private bool _scanned;

    public GameObject LabelButton() => Scanned()._labelButton;
    public GameObject IconButton() => Scanned()._iconButton;
    public SettingInterfaceBool BoolSetting() => Scanned()._boolSetting;
    public SettingInterfaceFloat FloatSetting() => Scanned()._floatSetting;
    public DiceKingdoms.Interface.Dropdown Dropdown() => Scanned()._dropdown;
    public UnityEngine.UI.Scrollbar VerticalScrollbar() => Scanned()._verticalScrollbar;

    public void Invalidate()
    {
        _labelButton = null;
        _iconButton = null;
        _boolSetting = null;
        _floatSetting = null;
        _dropdown = null;
        _verticalScrollbar = null;
        _scanned = false;
    }

    private TemplateCatalog Scanned()
    {
        if (!_scanned || Lost(_labelButton) || Lost(_iconButton) || Lost(_boolSetting) || Lost(_floatSetting)
            || Lost(_dropdown) || Lost(_verticalScrollbar))
        {
            Scan();
        }
        return this;
    }

    /// <summary>Found once, and destroyed since: the wrapper is still held but compares equal to null.</summary>
    private static bool Lost(UnityEngine.Object found) => !ReferenceEquals(found, null) && found == null;

    private void Scan()
    {
        Invalidate();
        _scanned = true;
        try
        {
            // The game's text button: its ButtonLabel and the Unity button on one object.
            _labelButton = Find<ButtonLabel>(label => label.GetComponent<UnityEngine.UI.Button>() != null)?.gameObject;
            // The top bar's own icon buttons come first; any other icon button in the scene is the fallback.
            _iconButton = FindBarButton() ?? Find<ButtonIcon>(icon => icon.GetComponent<UnityEngine.UI.Button>() != null)?.gameObject;
            _boolSetting = Find<SettingInterfaceBool>(setting => setting.GetComponentInChildren<DiceKingdoms.Interface.Toggle>(true) != null);
            _floatSetting = Find<SettingInterfaceFloat>(setting => setting.GetComponentInChildren<UnityEngine.UI.Slider>(true) != null);
            // NativeDropdown drives the copy through the TMP_Dropdown on the same object.
            _dropdown = Find<DiceKingdoms.Interface.Dropdown>(dropdown => dropdown.GetComponent<TMP_Dropdown>() != null);
            _verticalScrollbar = Find<UnityEngine.UI.Scrollbar>(bar => bar.handleRect != null
                && (bar.direction == UnityEngine.UI.Scrollbar.Direction.BottomToTop
                    || bar.direction == UnityEngine.UI.Scrollbar.Direction.TopToBottom));
        }
        catch (Exception ex)
        {
            UiLog.Once("templates:scan", "native template search failed: " + ex.Message);
        }
    }

    private static GameObject FindBarButton()
    {
        var bar = GameUi.FindActiveBar();
        if (bar == null) return null;
        GameObject plain = null;
        for (var i = 0; i < bar.childCount; i++)
        {
            var child = bar.GetChild(i);
            // Our own buttons in the bar are "DM " clones and never serve as templates.
            if (child == null || Staging.IsOurs(child) || child.GetComponent<UnityEngine.UI.Button>() == null) continue;
            if (child.GetComponent<ButtonIcon>() != null) return child.gameObject;
            plain ??= child.gameObject;
        }
        return plain;
    }

    /// <summary>
    /// The first fitting component that is active in the hierarchy, else the first inactive one.
    /// Copies of our own (staged or placed) are skipped.
    /// </summary>
    private static T Find<T>(Func<T, bool> fits) where T : Component
    {
        T inactive = null;
        foreach (var candidate in UnityEngine.Object.FindObjectsOfType<T>(true))
        {
            if (candidate == null || Staging.IsOurs(candidate.transform) || !fits(candidate)) continue;
            if (candidate.gameObject.activeInHierarchy) return candidate;
            inactive ??= candidate;
        }
        return inactive;
    }
}
