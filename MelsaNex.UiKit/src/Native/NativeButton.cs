/*
 * Builds clickable controls by cloning the game's own button prefabs from a TemplateCatalog and
 * adapting each clone for reuse. Clone parks the copy under Staging.Root, strips DM-prefixed
 * children and localization components, resets its click event, adds or removes a tooltip, and
 * repairs BaseButton audio references from a live donor before moving it to its parent and
 * activating it. The three Create methods share Clone and then add text or an icon. SetClick
 * routes clicks through OnClick, which runs the stored action and then clears UI selection. Icon
 * sizing reads the box, fill and design size set at creation, and a lazily made dim overlay tracks
 * selection and interactability.
 */
using System;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using EventSystems = UnityEngine.EventSystems;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// A native ui kit button, built by cloning one of the game's own button (for a
/// text button: its Label Button) and rebasing it into our layout. The game's
/// button object carries the whole hover sound, cursor and visual-state stack, so
/// reusing it is what makes our buttons feel native.
/// </summary>
internal sealed class NativeButton
{
    public GameObject? Go { get; private set; }
    public RectTransform? Rt { get; private set; }
    public Image? Face { get; private set; }
    public UnityEngine.UI.Button? UnityButton { get; private set; }
    public BaseButton? Game { get; private set; }
    public TMP_Text? Text { get; private set; }
    public HasToolTip? Tip { get; private set; }
    /// <summary>
    /// Unity's overloaded null check also treats a destroyed GameObject as null, and Destroy clears
    /// Go, so after either this is false.
    /// </summary>
    public bool IsAlive => Go != null;

    /// <summary>
    /// Starts true, so no dim overlay is built until SetSelected(false) is called.
    /// </summary>
    public bool Selected { get; private set; } = true;

    /// <summary>
    /// Overlay image made by EnsureDim from the button's disabled sprite; it stays null if that
    /// sprite or the face is missing.
    /// </summary>
    private Image? _dim;
    /// <summary>
    /// Set once EnsureDim has subscribed to state changes; from then on UpdateDim also requires the
    /// last reported state to be Enabled.
    /// </summary>
    private bool _stateEvents;
    private System.Action? _click;
    /// <summary>
    /// The handler is bound only once; later SetClick calls just replace _click, which OnClick
    /// reads at click time.
    /// </summary>
    private bool _clickWired;
    /// <summary>
    /// Square area the icon is fitted into; NormalizeIcon does nothing while its width is below 1.
    /// </summary>
    private Vector2 _iconBox = new(24f, 24f);
    /// <summary>
    /// Set by FitIcon and clamped to 0.25 through 4.
    /// </summary>
    private float _iconScale = 1f;
    private float _iconFill = IconFill;
    /// <summary>
    /// Shared by all instances and checked again on each FindLiveDonor call before reuse.
    /// </summary>
    private static BaseButton? _liveDonor;
    /// <summary>
    /// Stays 0 for label buttons, so FitIcon has no effect on them.
    /// </summary>
    private float _designSize;
    private BaseButton.State _state = BaseButton.State.Enabled;

    /// <summary>The game's own fixed button height.</summary>
    public const float Height = 32f;

    /// <summary>
    /// Fit snaps any size strictly between 31 and 33 to this value.
    /// </summary>
    public const float SlicedFit = 31.75f;

    /// <summary>Fraction of the icon box an icon fills on a regular button.</summary>
    private const float IconFill = 0.82f;

    /// <summary>Showcase tray buttons (the portal bar icons).</summary>
    private const float BarIconFill = 0.70f;

    /// <summary>
    /// Instances come only from the Create factories, which fill the properties through Clone.
    /// </summary>
    private NativeButton()
    {
    }

    /// <summary>A text button: the game's Label Button with our text on it.</summary>
    public static NativeButton? CreateLabel(TemplateCatalog templates, Transform parent, string name,
        string text, float fontSize, System.Action click, string tooltip = null)
    {
        // A null catalog or a missing template makes the call return null without creating
        // anything.
        GameObject template = templates?.LabelButton();
        if (template == null) return null;

        NativeButton button = Clone(template, parent, name, tooltip);
        if (button == null || button.Go == null)
            return null;

        GameObject go = button.Go;

        ButtonLabel label = go.GetComponent<ButtonLabel>();
        // Prefer the text the ButtonLabel points at; otherwise fall back to the first TMP_Text
        // found, including inactive ones.
        button.Text = (label != null && label.label != null) ? label.label.visual : null;
        if (button.Text == null)
            button.Text = go.GetComponentInChildren<TMP_Text>(true);
        if (button.Text != null)
        {
            button.Text.text = text ?? string.Empty;
            FitInRect(button.Text, fontSize);
        }

        button.SetClick(click);
        return button;
    }

    /// <summary>An icon-only button at the game's fixed height: the game's Label Button face (warm wood) behind an icon, with the label removed.</summary>
    public static NativeButton? CreateIcon(TemplateCatalog templates, Transform parent, string name,
        Sprite? icon, System.Action click, string tooltip)
    {
        GameObject template = templates?.LabelButton();
        if (template == null) return null;

        NativeButton button = Clone(template, parent, name, tooltip);
        if (button == null || button.Go == null)
            return null;

        GameObject go = button.Go;

        ButtonLabel label = go.GetComponent<ButtonLabel>();
        // The template's label text is emptied rather than destroyed, so the button keeps its
        // layout.
        TMP_Text? tmp = (label != null && label.label != null) ? label.label.visual : go.GetComponentInChildren<TMP_Text>(true);
        if (tmp != null) tmp.text = string.Empty;

        // The icon goes under the "Top" child when it exists, otherwise directly under the button
        // root.
        Transform? top = go.transform.Find("Top");
        RectTransform iconParent = top != null ? top.GetComponent<RectTransform>() : button.Rt!;
        // Creating the image here gives SetIcon and NormalizeIcon an image named Icon to find.
        Image iconImage = UiFactory.NewRect("Icon", iconParent).gameObject.AddComponent<Image>();
        // Without this the icon would catch pointer events meant for the button.
        iconImage.raycastTarget = false;
        iconImage.preserveAspect = true;

        // With the design size equal to SlicedFit, FitIcon(31.75) gives scale 1 and FitIcon(63.5)
        // gives scale 2.
        button._designSize = SlicedFit;
        button._iconBox = new Vector2(24f, 24f);
        // With the 24 box and the 0.82 fill, the icon comes out 19.68 units square at scale 1.
        button.SetIcon(icon);
        button.SetClick(click);
        return button;
    }

    /// <summary>A showcase tray icon: the portal-bar's own icon button with the
    /// icon on top, the way the game dresses its selection-portal bar.</summary>
    public static NativeButton? CreateBarIcon(TemplateCatalog templates, Transform parent, string name,
        Sprite? icon, System.Action click, string tooltip)
    {
        GameObject template = templates?.IconButton();
        if (template == null) return null;

        NativeButton button = Clone(template, parent, name, tooltip);
        if (button == null)
            return null;

        // Bar icons fill 70% of their box instead of 82%.
        button._iconFill = BarIconFill;
        // the template's square sets the design size the icon scales against
        RectTransform? square = template.GetComponent<RectTransform>();
        // Takes the template's shorter side: a 40 by 36 template gives 36, so FitIcon(54) scales
        // the icon by 1.5.
        if (square != null)
            button._designSize = Mathf.Min(square.rect.width, square.rect.height);
        Image? topIcon = FindIconImageIn(template);
        if (topIcon != null)
        {
            Vector2 box = topIcon.rectTransform.rect.size;
            // Squares the box on the shorter side: a 30 by 28 icon gives 28 by 28, or 19.6 square
            // at the bar fill.
            button._iconBox = new Vector2(Mathf.Min(box.x, box.y), Mathf.Min(box.x, box.y));
        }
        button.SetIcon(icon);
        button.SetClick(click);
        return button;
    }

    private static NativeButton? Clone(GameObject template, Transform parent, string name, string tooltip)
    {
        // The copy stays under Staging.Root while it is stripped and repaired, and moves to the
        // real parent only afterwards.
        GameObject go = UnityEngine.Object.Instantiate(template, Staging.Root);
        go.name = name;
        // Removes DM-prefixed children, such as a dim overlay carried over from the template, and
        // any localization components.
        StripForeign(go);

        UnityEngine.UI.Button? btn = go.GetComponent<UnityEngine.UI.Button>();
        if (btn == null)
        {
            // Without a UI Button there is nothing to click, so the clone is discarded; Destroy
            // takes effect later in the frame.
            UnityEngine.Object.Destroy(go);
            return null;
        }

        // Swapping in an empty event means no listener carried over from the template fires; only
        // SetClick's handler is added.
        btn.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
        btn.interactable = true;

        // tooltips: only when asked for
        HasToolTip? tip = go.GetComponent<HasToolTip>();
        if (string.IsNullOrWhiteSpace(tooltip))
        {
            if (tip != null)
            {
                // DestroyImmediate removes the component at once, so later lookups on the clone no
                // longer see it.
                UnityEngine.Object.DestroyImmediate(tip);
                tip = null;
            }
        }
        else
        {
            tip = ConfigureTooltip(go, tip, tooltip);
        }

        RepairBaseButtons(go);          // every (grand)child BaseButton, right now
        // Read after the repair, because repair may have destroyed the root BaseButton.
        BaseButton? game = go.GetComponent<BaseButton>();

        // wired while parked in staging; now move it into place and wake it
        go.transform.SetParent(parent, false);
        go.SetActive(true);
        // Checked after activation: if the BaseButton has no AudioSources once awake, it is
        // removed and the button falls back to the plain UI Button.
        if (game != null && game.audioSources == null)
        {
            UiLog.Once("native:no-audio-late:" + go.name,
                "cloned control '" + go.name + "' lost its AudioSources after Awake; removed BaseButton to avoid hover errors");
            UnityEngine.Object.DestroyImmediate(game);
            game = null;
        }
        // Installed after repair and activation, so it wraps whatever state callback the live
        // component holds.
        GuardStateEvents(game, go);

        NativeButton button = new()
        {
            Go = go,
            Rt = go.GetComponent<RectTransform>(),
            Face = go.GetComponent<Image>(),
            UnityButton = btn,
            Game = game,
            Tip = tip,
        };
        // The button still works through UnityButton; the warning is logged once per template
        // name.
        if (button.Game == null)
        {
            UiLog.Once("native:no-base:" + template.name, "native button '" + template.name + "' has no BaseButton; cursor/sounds will be missing.");
        }

        if (tip != null)
        {
            tip.UpdateInitialText(tooltip ?? string.Empty);
        }
        return button;
    }

    /// <summary>Rewire every BaseButton under a root from a live donor, removing
    /// any that still lack usable references after wiring.</summary>
    internal static void RepairBaseButtons(GameObject? root)
    {
        if (root == null) return;
        BaseButton[] buttons;
        // Includes inactive descendants; if the scan throws, nothing is repaired or removed.
        try { buttons = root.GetComponentsInChildren<BaseButton>(true); }
        catch (Exception ex)
        {
            UiLog.Once("native:repair-scan", "could not scan cloned controls for BaseButton: " + ex.Message);
            return;
        }

        // The donor is looked up once per call; AudioSources come from it, or lazily from
        // FindAudioSources when the donor has none.
        BaseButton? donor = FindLiveDonor();
        AudioSources? audio = donor != null ? donor.audioSources : null;

        foreach (BaseButton game in buttons)
        {
            if (game == null) continue;
            bool usable = false;
            try
            {
                UnityEngine.UI.Button? button = game.GetComponent<UnityEngine.UI.Button>();
                if (button != null)
                {
                    // Only missing references are filled in; anything the clone already holds is
                    // kept.
                    if (game.unityButton == null)
                        game.unityButton = button;
                    if (game.audioSources == null)
                    {
                        if (audio == null)
                            audio = FindAudioSources();
                        if (audio != null)
                            game.audioSources = audio;
                    }
                    if (game.hoverSound == null && donor != null)
                        game.hoverSound = donor.hoverSound;
                    if (game.clickSound == null && donor != null)
                        game.clickSound = donor.clickSound;
                    // All three references must be set for the component to count as usable.
                    usable = game.audioSources != null
                             && game.hoverSound != null
                             && game.clickSound != null;
                }
            }
            catch (Exception ex)
            {
                UiLog.Once("native:repair-refs", "could not repair a cloned BaseButton: " + ex.Message);
            }
            // A BaseButton is also removed when its object has no UI Button or when the repair
            // threw, because usable stays false in both cases.
            if (!usable)
            {
                UiLog.Once("native:no-audio:" + root.name,
                    "cloned control '" + root.name + "' had a BaseButton without usable audio references; removed it to avoid hover errors");
                UnityEngine.Object.DestroyImmediate(game);
            }
        }
    }

    private static BaseButton? FindLiveDonor()
    {
        // The cached donor is reused only while all three audio references are still set;
        // otherwise it is cleared and the scene is scanned again.
        if (_liveDonor != null && _liveDonor.audioSources != null && _liveDonor.hoverSound != null && _liveDonor.clickSound != null)
            return _liveDonor;
        _liveDonor = null;
        try
        {
            // FindObjectsOfType returns active objects only, and candidates under our staging are
            // skipped, so the donor is a live game button.
            foreach (BaseButton candidate in UnityEngine.Object.FindObjectsOfType<BaseButton>())
            {
                if (candidate == null || candidate.gameObject == null || Staging.IsOurs(candidate.transform))
                    continue;
                if (candidate.audioSources != null && candidate.hoverSound != null && candidate.clickSound != null)
                {
                    _liveDonor = candidate;
                    return candidate;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>Wrap the game's state callback so it only runs while the button's
    /// audio references are alive; a failure is logged once instead of thrown on
    /// every transition.</summary>
    private static void GuardStateEvents(BaseButton? game, GameObject go)
    {
        if (game == null || go == null)
            return;

        string label = go.name;
        try
        {
            // The original delegate is captured so the wrapper can forward to it.
            Il2CppSystem.Action<BaseButton.State, BaseButton.State> original = game.onStateChange;
            System.Action<BaseButton.State, BaseButton.State> guarded = (previous, next) =>
            {
                try
                {
                    // Checked on every transition, so a button whose audio references later go
                    // missing skips the game callback instead of throwing.
                    if (game == null || game.audioSources == null || game.hoverSound == null || game.clickSound == null)
                        return;
                    original?.Invoke(previous, next);
                }
                catch (Exception ex)
                {
                    UiLog.Once("native:state:" + label, "native button state callback failed: " + ex.Message);
                }
            };
            // EnsureDim later adds its own handler beside this wrapper through Delegate.Combine,
            // so that handler is not subject to this check.
            var guardedIl2Cpp = DelegateSupport.ConvertDelegate<Il2CppSystem.Action<BaseButton.State, BaseButton.State>>(guarded);
            game.onStateChange = guardedIl2Cpp;
            // Both the managed lambda and its converted form are held against the GameObject,
            // keeping them alive as long as the button.
            Il2CppDelegates.Hold(go, new object[] { guarded, guardedIl2Cpp, original });
        }
        catch (Exception ex)
        {
            UiLog.Once("native:state-install:" + label, "could not guard native button state callback: " + ex.Message);
        }
    }

    private static AudioSources? FindAudioSources()
    {
        try
        {
            // The singleton instance is tried first; a scene search is the fallback, and either
            // failure yields null.
            AudioSources? global = AudioSources.instance;
            if (global != null)
                return global;
        }
        catch { }
        try { return UnityEngine.Object.FindObjectOfType<AudioSources>(); }
        catch { return null; }
    }

    private static HasToolTip ConfigureTooltip(GameObject go, HasToolTip? tip, string text)
    {
        if (tip == null)
            tip = go.AddComponent<HasToolTip>();
        // Replaces the localized text reference with a fresh empty one and sets the plain initial
        // text in its place.
        tip.localizedInitialText = new UnityEngine.Localization.LocalizedString();
        tip.initialText = text ?? string.Empty;
        return tip;
    }

    /// <summary>Remove foreign extra parts: any child we created and any localization component.</summary>
    internal static void StripForeign(GameObject go)
    {
        Transform t = go.transform;
        // Iterates backwards because DestroyImmediate removes the child at once and shifts the
        // indices after it.
        for (int i = t.childCount - 1; i >= 0; i--)
        {
            Transform child = t.GetChild(i);
            if (child != null && child.name.StartsWith("DM"))
            {
                UnityEngine.Object.DestroyImmediate(child.gameObject);
            }
        }

        try
        {
            MonoBehaviour[] behaviours = go.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b == null)
                    continue;
                // ToString on a Unity object includes its type name, so components whose type name
                // contains Localize are removed.
                string? type = b.ToString();
                if (type != null && type.Contains("Localize"))
                    UnityEngine.Object.DestroyImmediate(b);
            }
        }
        catch (Exception ex)
        {
            UiLog.Once("native:strip-localization", "could not strip localization components: " + ex.Message);
        }
    }

    public void SetText(string value)
    {
        // Icon buttons never set Text, so on them this does nothing.
        if (Text != null)
            Text.text = value ?? string.Empty;
    }

    public void SetIcon(Sprite? sprite)
    {
        // A null sprite leaves the current icon as it is.
        if (sprite == null || Go == null)
            return;
        ReduceAtlasBleed(sprite);

        // the game's own Button Icon behaviour keeps its sprite across state changes;
        // without one, the 'Top/Icon' image is ours to drive
        ButtonIcon? buttonIcon = Go.GetComponent<ButtonIcon>();
        // When the game's ButtonIcon exists it receives the sprite; otherwise the sprite goes
        // directly onto an image found or created by EnsureIconImage.
        if (buttonIcon != null)
        {
            buttonIcon.Icon = sprite;
        }
        else
        {
            Image? image = EnsureIconImage();
            if (image != null)
                image.sprite = sprite;
        }
        NormalizeIcon();
    }

    /// <summary>Bias the icon's atlas toward sharper mips so small icons do not
    /// sample their neighbours in the atlas.</summary>
    private static void ReduceAtlasBleed(Sprite sprite)
    {
        try
        {
            Texture2D? atlas = sprite.texture;
            // The bias applies to the whole texture and so to every sprite sharing it; textures
            // already at -2 or lower are left unchanged.
            if (atlas == null || atlas.mipMapBias <= -2f) return;
            atlas.mipMapBias = -2f;
        }
        catch (Exception ex)
        {
            UiLog.Once("native:atlas-bias", "could not adjust the icon atlas: " + ex.Message);
        }
    }

    private Image? EnsureIconImage()
    {
        // May return a fallback image that is not named as an icon, which then receives the
        // sprite.
        Image? existing = FindIconImageIn(Go!);
        if (existing != null) return existing;
        if (Go == null || Rt == null) return null;
        Transform? top = Go.transform.Find("Top");
        RectTransform iconParent = top != null ? top.GetComponent<RectTransform>() : Rt;
        Image image = UiFactory.NewRect("Icon", iconParent).gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.preserveAspect = true;
        return image;
    }

    private static Image? FindIconImageIn(GameObject? root)
    {
        if (root == null) return null;
        // Lookup order: the exact Top/Icon path, then the first image whose name contains Icon in
        // any case, then the first image not named like a shadow, background, outline or border.
        Transform? iconTransform = root.transform.Find("Top/Icon");
        Image? explicitIcon = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
        if (explicitIcon != null) return explicitIcon;

        Image? fallback = null;
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
        {
            // The root's own image is the button face and is never taken for the icon; images
            // under our staging are skipped as well.
            if (image == null || image.gameObject == root || Staging.IsOurs(image.transform))
                continue;
            string name = image.name;
            if (name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) >= 0)
                return image;

            // For example, children named "Shadow" and "Glyph" with no Icon match yield "Glyph".
            string lower = name.ToLowerInvariant();
            if (!lower.Contains("shadow") && !lower.Contains("background") && !lower.Contains("outline")
                && !lower.Contains("border") && fallback == null)
                fallback = image;
        }
        return fallback;
    }

    private void NormalizeIcon()
    {
        Image? icon = FindIconImageIn(Go);
        if (icon == null || _iconBox.x < 1f) return;
        RectTransform rt = icon.rectTransform;
        icon.preserveAspect = true;
        rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = Vector2.zero;
        rt.localScale = Vector3.one;
        // Example: box 24, fill 0.82 and scale 1 give 19.68; a bar icon with a 28 box at scale 1.5
        // gives 29.4.
        rt.sizeDelta = _iconBox * (_iconFill * _iconScale);
    }

    /// <summary>Scale the icon for a button of this size, relative to the
    /// template's design size.</summary>
    public void FitIcon(float buttonSize)
    {
        if (_designSize < 1f) return;
        // Example: design 31.75 with FitIcon(63.5) gives 2, while FitIcon(5) gives about 0.16,
        // which is clamped to 0.25.
        _iconScale = Mathf.Clamp(buttonSize / _designSize, 0.25f, 4f);
        NormalizeIcon();
    }

    /// <summary>Native hover tip for this button. One system: the game's own BaseTooltip,
    /// created from the game's tooltip prefab by HasToolTip. Passing null or whitespace removes it.</summary>
    public void SetTooltip(string? text)
    {
        if (Go == null) return;
        if (string.IsNullOrWhiteSpace(text))
        {
            if (Tip != null)
            {
                // DestroyImmediate, so a later SetTooltip sees no component and creates a fresh
                // one.
                UnityEngine.Object.DestroyImmediate(Tip);
                Tip = null;
            }
            return;
        }

        if (Tip == null)
        {
            Tip = ConfigureTooltip(Go, null, text!);
            return;
        }
        // An existing tooltip is updated in place.
        Tip.UpdateInitialText(text!);
    }

    public void SetVisible(bool visible)
    {
        if (Go != null && Go.activeSelf != visible)
            Go.SetActive(visible);
    }

    public void SetInteractable(bool on)
    {
        if (Go == null) return;
        // Goes through the game's BaseButton when present, otherwise sets the UI Button directly.
        if (Game != null)
            Game.Interactable = on;
        else if (UnityButton != null)
            UnityButton.interactable = on;
        // the dim overlay follows interactability
        UpdateDim();
    }

    public void SetClick(System.Action click)
    {
        _click = click;
        // Returns before marking wired when Go is gone, and the conversion failures below also
        // leave it unwired, so a later call tries again.
        if (_clickWired || Go == null) return;
        System.Action handler = OnClick;
        if (Game != null)
        {
            Il2CppSystem.Action? il2cppAction = Il2CppDelegates.ToIl2CppAction(handler);
            if (il2cppAction == null) return;
            // Assignment replaces whatever onClick the game component held.
            Game.onClick = il2cppAction;
            Il2CppDelegates.Hold(Go, new object[] { handler, il2cppAction });
        }
        else
        {
            UnityEngine.Events.UnityAction? unityAction = Il2CppDelegates.ToUnityAction(handler);
            if (unityAction == null || UnityButton == null) return;
            // Added to the empty event created in Clone, so this is its only listener.
            UnityButton.onClick.AddListener(unityAction);
            Il2CppDelegates.Hold(Go, new object[] { handler, unityAction });
        }
        _clickWired = true;
    }

    private void OnClick()
    {
        try
        {
            // A throwing action is logged rather than passed to the game's event code, and
            // Deselect still runs.
            _click?.Invoke();
        }
        catch (Exception ex)
        {
            UiLog.Error("native button click: " + ex);
        }
        Deselect();
    }

    public static void Deselect()
    {
        try
        {
            // Clearing the selected object stops the clicked button from staying in its selected
            // look.
            EventSystems.EventSystem current = EventSystems.EventSystem.current;
            if (current != null)
                current.SetSelectedGameObject(null);
        }
        catch { }
    }

    /// <summary>
    /// Sizes within a design pixel of the game's button height snap to the
    /// sliced art's own height. Anything genuinely different is kept.
    /// </summary>
    public static float Fit(float value)
    {
        // Example: 32 becomes 31.75, while 31 and 33 are kept as given.
        if (value > 31f && value < 33f) return SlicedFit;
        return value;
    }

    public void SetSize(float width, float height)
    {
        if (Go == null) return;
        width = Fit(width);
        height = Fit(height);
        LayoutElement? le = UiFactory.Layout(Rt);
        if (le != null)
        {
            // Minimum and preferred sizes are equal and flexible sizes zero, so a layout group
            // keeps the button at exactly this size.
            le.minWidth = le.preferredWidth = width;
            le.minHeight = le.preferredHeight = height;
            le.flexibleWidth = 0f;
            le.flexibleHeight = 0f;
        }
        if (Rt != null) Rt.sizeDelta = new Vector2(width, height);
        // shorter buttons scale the sliced border down with them
        if (Face != null && height < 31f)
            Face.pixelsPerUnitMultiplier = Height / Mathf.Max(8f, height);
        if (_dim != null && Face != null)
            _dim.pixelsPerUnitMultiplier = Face.pixelsPerUnitMultiplier;
    }

    // -------- selected state --------

    /// <summary>
    /// An action button's own selection state: when off, the game's native
    /// greyed disabled face is overlaid, so any of our buttons can act as the
    /// selected selector of a selector+action pair.
    /// </summary>
    public void SetSelected(bool selected)
    {
        Selected = selected;
        // The overlay is built only on the first deselect and then kept, with UpdateDim toggling
        // it.
        if (!selected) EnsureDim();
        UpdateDim();
    }

    private void EnsureDim()
    {
        // Without a UI Button, a disabled sprite or a face image no overlay is made, and selection
        // then has no visible effect.
        if (_dim != null || Go == null || UnityButton == null) return;
        Sprite? disabled = UnityButton.spriteState.disabledSprite;
        if (disabled == null || Face == null) return;
        // The DM prefix makes StripForeign remove this overlay if the button is later used as a
        // clone template.
        RectTransform rt = UiFactory.NewRect("DM Dim", Rt);
        UiFactory.Stretch(rt);
        // As the first child it draws over the parent's face but under the label and icon.
        rt.SetAsFirstSibling();
        _dim = rt.gameObject.AddComponent<Image>();
        _dim.sprite = disabled;
        // Matching the face's image type and multiplier makes the disabled sprite line up with the
        // face's sliced borders.
        _dim.type = Face.type;
        _dim.pixelsPerUnitMultiplier = Face.pixelsPerUnitMultiplier;
        _dim.raycastTarget = false;

        // track the game's button state so the dim only shows while it is enabled
        if (Game == null) return;
        try
        {
            Action<BaseButton.State, BaseButton.State> handler =
                (_, next) => { _state = next; UpdateDim(); };
            Il2CppSystem.Action<BaseButton.State, BaseButton.State> wrapped =
                DelegateSupport.ConvertDelegate<Il2CppSystem.Action<BaseButton.State, BaseButton.State>>(handler);
            // Combine appends to the guarded callback from Clone rather than replacing it.
            Game.onStateChange = Il2CppSystem.Delegate.Combine(Game.onStateChange, wrapped).Cast<Il2CppSystem.Action<BaseButton.State, BaseButton.State>>();
            Il2CppDelegates.Hold(Go, new object[] { handler, wrapped });
            _stateEvents = true;
        }
        catch (Exception ex)
        {
            UiLog.Once("native:state-events", "native button state events unavailable: " + ex.Message);
        }
    }

    private void UpdateDim()
    {
        if (_dim == null) return;
        // only a usable, unselected button is dimmed
        bool show = !Selected && UnityButton != null && UnityButton.interactable
                    && (!_stateEvents || _state == BaseButton.State.Enabled);
        if (_dim.gameObject.activeSelf != show) _dim.gameObject.SetActive(show);
    }

    private static void FitInRect(TMP_Text text, float maxSize)
    {
        if (text == null) return;
        // No wrapping, and autosizing between 8 and maxSize; text that still does not fit at 8
        // ends in an ellipsis.
        text.enableWordWrapping = false;
        text.enableAutoSizing = true;
        text.fontSizeMin = 8f;
        text.fontSizeMax = maxSize;
        text.overflowMode = TextOverflowModes.Ellipsis;
    }

    public void Destroy()
    {
        // Destroy takes effect later in the frame, but Go is cleared at once, so IsAlive turns
        // false and the setters that check Go do nothing.
        if (Go != null) UnityEngine.Object.Destroy(Go);
        Go = null;
    }
}
