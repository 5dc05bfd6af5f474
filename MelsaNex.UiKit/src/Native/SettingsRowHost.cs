/*
 * Builds settings rows from prefabs under a holder transform, filling each row's content area with
 * a native control chosen by the row's kind and wiring the control's callbacks back into the row
 * handle. Handler exceptions are reported and never propagate out of a control callback. Build
 * returns a SettingsRowView without registering it; callers pass it to Add, and Dispose destroys
 * every registered view. BeginBatch and EndBatch nest, rebuilding layout when the outermost batch
 * opens and closes, while entries created outside a batch each force their own rebuild.
 * SettingsRowView keeps the created controls so callers can change values, text and
 * interactability later.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using MelsaNex.UiKit.Custom;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal sealed class SettingsRowHost
{
    /// <summary>
    /// Minimum gap between a row's label and its input, enforced by AddLabelGap by shrinking the
    /// label rather than widening the row.
    /// </summary>
    private const float LabelInputGap = 40f;
    /// <summary>
    /// Gap between neighbouring controls, used by the stepper placement, the Buttons layout group
    /// and the even-width split.
    /// </summary>
    private const float RowSpacing = 6f;
    private const float InfoRightMargin = 14f;
    /// <summary>
    /// Right-side strip kept free of controls; subtracted in AvailableWidth and used as the
    /// slider's right offset.
    /// </summary>
    private const float RowRightInset = 52f;
    /// <summary>
    /// Also serves as the fixed control-row height and as the default width and height in Place.
    /// </summary>
    private const float StepButtonWidth = 32f;
    private const float StepValueWidth = 64f;
    /// <summary>
    /// Starting height of an info row before AutoHeightText measures its text.
    /// </summary>
    private const float DescriptionHeightMinimum = 20f;

    private readonly UiScope _scope;
    private readonly UiKitRuntime _runtime;
    private readonly List<SettingsRowView> _views = new();
    private readonly float _contentLeft;
    /// <summary>
    /// Nesting depth of BeginBatch/EndBatch; while above zero, NewEntry skips its per-entry layout
    /// rebuild.
    /// </summary>
    private int _batchDepth;

    public SettingsRowHost(UiScope scope, RectTransform holder, SettingEntryInterface entryPrefab,
        Label headerPrefab, float contentLeft = 0f)
    {
        _scope = scope; _runtime = scope.Runtime; Holder = holder;
        EntryPrefab = entryPrefab; HeaderPrefab = headerPrefab;
        // The left offset passes through UiGuard.Finite with a 0 fallback and is then clamped to
        // at least 0.
        _contentLeft = UnityEngine.Mathf.Max(0f, UiGuard.Finite(contentLeft, 0f));
    }

    public RectTransform Holder { get; }
    public SettingEntryInterface EntryPrefab { get; }
    public Label HeaderPrefab { get; }
    /// <summary>
    /// Rows can be built only while both the holder and the entry prefab exist; a missing header
    /// prefab disables only header rows.
    /// </summary>
    public bool IsAlive => Holder != null && EntryPrefab != null;
    public IReadOnlyList<SettingsRowView> Views => _views;

    public void BeginBatch()
    {
        // Only the outermost call rebuilds: Begin, Begin, End, End rebuilds on the first Begin and
        // on the last End.
        if (_batchDepth++ == 0) RebuildLayout();
    }

    public void EndBatch()
    {
        // An unmatched EndBatch is ignored, so the depth never goes below zero.
        if (_batchDepth <= 0) return;
        _batchDepth--;
        if (_batchDepth == 0) RebuildLayout();
    }

    private void RebuildLayout()
    {
        if (Holder != null) LayoutRebuilder.ForceRebuildLayoutImmediate(Holder);
    }

    /// <summary>
    /// Returns null when the row is null, the host is not alive, or the entry prefab has no content
    /// holder. A control builder that throws leaves no entry behind, because the entry is destroyed
    /// before the exception is rethrown.
    /// </summary>
    public SettingsRowView Build(SettingsRowHandle row)
    {
        if (row == null || !IsAlive) return null;
        if (row.Kind == SettingsRowKind.Header) return BuildHeader(row);

        // Info rows get an empty label because their text goes into the content area; Button and
        // Buttons rows skip the label gap.
        var go = NewEntry(row, row.Kind == SettingsRowKind.Info ? string.Empty : row.Label,
            addLabelGap: row.Kind is not SettingsRowKind.Button and not SettingsRowKind.Buttons);
        if (go == null) return null;

        RectTransform content = null;
        try
        {
            var entry = go.GetComponent<SettingEntryInterface>();
            content = entry != null ? entry.contentHolder : null;
            if (content == null)
            {
                Destroy(go);
                UiLog.OnceError("settings:no-content", "settings entry prefab has no content holder");
                return null;
            }

            var view = new SettingsRowView { Go = go };
            // A kind with no case here produces a view holding only the bare entry object.
            switch (row.Kind)
            {
                case SettingsRowKind.Toggle: BuildToggle(row, content, view); break;
                case SettingsRowKind.Slider: BuildSlider(row, content, view); break;
                case SettingsRowKind.Dropdown: BuildDropdown(row, content, view); break;
                case SettingsRowKind.Button: BuildButton(row, content, view); break;
                case SettingsRowKind.Buttons: BuildButtons(row, content, view); break;
                case SettingsRowKind.Stepper: BuildStepper(row, content, view); break;
                case SettingsRowKind.Info: BuildInfo(row, go, content, view); break;
                case SettingsRowKind.Key: BuildKey(row, content, view); break;
            }

            return view;
        }
        catch
        {
            Destroy(go);
            throw;
        }
    }

    public void Add(SettingsRowView view)
    {
        if (view != null) _views.Add(view);
    }

    /// <summary>
    /// Each view is destroyed in its own try block, so one failing view does not stop the rest; the
    /// list is emptied afterwards.
    /// </summary>
    public void Dispose()
    {
        foreach (var view in _views)
        {
            try { view.Destroy(); }
            catch (Exception e) { UiLog.Error("settings row cleanup failed: " + e.Message); }
        }
        _views.Clear();
    }

    /// <summary>
    /// Headers come from their own prefab; without it the row yields null and the error is logged
    /// once.
    /// </summary>
    private SettingsRowView BuildHeader(SettingsRowHandle row)
    {
        if (HeaderPrefab == null)
        {
            UiLog.OnceError("settings:no-header", "settings header template is unavailable");
            return null;
        }

        GameObject go = null;
        try
        {
            // Instantiated under Staging.Root and moved to Holder only after its contents are
            // adjusted; NewEntry follows the same order.
            go = UnityEngine.Object.Instantiate(HeaderPrefab.gameObject, Staging.Root);
            go.name = SettingsHeaderAlign.HeaderName;
            NativeButton.StripForeign(go);
            // Label components are removed before SetText writes to the first TMP_Text in the
            // hierarchy.
            DestroyLabel(go);
            SetText(go, row.Label);
            // Passing false keeps the prefab's local layout values instead of preserving its world
            // position.
            go.transform.SetParent(Holder, false);
            go.SetActive(true);
            return new SettingsRowView { Go = go };
        }
        catch
        {
            if (go != null) Destroy(go);
            throw;
        }
    }

    private GameObject NewEntry(SettingsRowHandle row, string label, bool addLabelGap)
    {
        var go = UnityEngine.Object.Instantiate(EntryPrefab.gameObject, Staging.Root);
        try
        {
            go.name = "DM Settings Row";
            NativeButton.StripForeign(go);
            DestroyLabel(go);
            SetText(go, label);
            if (addLabelGap) AddLabelGap(go);
            go.transform.SetParent(Holder, false);
            go.SetActive(true);
            // Outside a batch the new entry is laid out immediately, so its content rect has a
            // real size before builders read AvailableWidth.
            if (_batchDepth == 0) RebuildLayout();
            return go;
        }
        catch
        {
            Destroy(go);
            throw;
        }
    }

    private void BuildToggle(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        var controlRow = FixedRow(content);
        if (controlRow == null) return;
        // The callback stores the new value on the row before invoking BoolChanged, so the row
        // stays updated even when the handler throws and is reported.
        var toggle = SkinPolicy.TryNative("settings toggle",
            () => NativeToggle.Create(_runtime.Templates, controlRow, row.BoolValue, value =>
            {
                row.BoolValue = value;
                try { row.BoolChanged?.Invoke(value); }
                catch (Exception e) { UiGuard.Report("settings.toggle", e, _scope.Id); }
            }));
        if (toggle == null)
        {
            UiLog.OnceError("settings:no-toggle", "native toggle template is unavailable");
            // Throwing makes Build destroy the entry and rethrow.
            throw new InvalidOperationException("native toggle template is unavailable");
        }
        view.Toggle = toggle;
        var rt = toggle.Go != null ? toggle.Go.GetComponent<RectTransform>() : null;
        // The toggle gets a fixed 28 by 28 size and sits at the content's left offset.
        SetControlSize(rt, 28f, 28f);
        AlignControlLeft(rt);
    }

    private void BuildSlider(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        var controlRow = FixedRow(content);
        if (controlRow == null) return;
        var slider = SkinPolicy.TryNative("settings slider",
            () => NativeSlider.Create(_runtime.Templates, controlRow, row.Min, row.Max, row.FloatValue));
        if (slider == null)
        {
            UiLog.OnceError("settings:no-slider", "native slider template is unavailable");
            throw new InvalidOperationException("native slider template is unavailable");
        }
        slider.SetFormat(row.Format);
        slider.SetWholeNumbers(row.WholeNumbers);
        slider.SetChanged(value =>
        {
            row.FloatValue = value;
            try { row.FloatChanged?.Invoke(value); }
            catch (Exception e) { UiGuard.Report("settings.slider", e, _scope.Id); }
        });
        view.Slider = slider;
        // The 120 width only seeds the layout sizes; StretchControlRight then anchors the slider
        // from _contentLeft to RowRightInset short of the right edge.
        SetControlSize(slider.Rt, 120f, slider.Height);
        StretchControlRight(slider.Rt, slider.Height);
    }

    private void BuildDropdown(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        var controlRow = FixedRow(content);
        if (controlRow == null) return;
        var dropdown = SkinPolicy.TryNative("settings dropdown",
            () => NativeDropdown.Create(_runtime.Templates, controlRow, row.Options, row.Index));
        if (dropdown == null)
        {
            UiLog.OnceError("settings:no-dropdown", "native dropdown template is unavailable");
            throw new InvalidOperationException("native dropdown template is unavailable");
        }
        dropdown.SetChanged(index =>
        {
            row.Index = index;
            try { row.IntChanged?.Invoke(index); }
            catch (Exception e) { UiGuard.Report("settings.dropdown", e, _scope.Id); }
        });
        view.Dropdown = dropdown;
        SetControlSize(dropdown.Rt, 220f, dropdown.Height);
        AlignControlLeft(dropdown.Rt);
    }

    private void BuildButton(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        var controlRow = FixedRow(content);
        if (controlRow == null) return;
        var button = SkinPolicy.TryNative("settings button", () => NativeButton.CreateLabel(
            _runtime.Templates, controlRow, "DM Settings Button", row.ButtonText, 16f, () =>
        {
            try { row.Clicked?.Invoke(); }
            catch (Exception e) { UiGuard.Report("settings.button", e, _scope.Id); }
        }));
        if (button == null)
        {
            UiLog.OnceError("settings:no-button", "native button template is unavailable");
            throw new InvalidOperationException("native button template is unavailable");
        }
        button.SetSize(110f, NativeButton.SlicedFit);
        AlignControlLeft(button.Rt);
        // The button starts interactable only when the row is enabled.
        button.SetInteractable(row.Enabled);
        view.Button = button;
    }

    private void BuildButtons(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        // Unlike the other kinds, this row gets a HorizontalLayoutGroup so several buttons line up
        // automatically.
        var controlRow = EnsureControlRow(content);
        if (controlRow == null) return;
        // Counting at least one button avoids dividing by zero; with an empty list the loop
        // creates nothing and the check below throws.
        var count = UnityEngine.Mathf.Max(1, row.Buttons.Count);
        // Example: 400 available and 3 buttons gives (400 - 6 * 2) / 3 = 129.33, above the 80
        // floor.
        var evenWidth = UnityEngine.Mathf.Max(80f, (AvailableWidth(content) - RowSpacing * (count - 1)) / count);

        for (var i = 0; i < row.Buttons.Count; i++)
        {
            var definition = row.Buttons[i];
            var text = string.IsNullOrWhiteSpace(definition.Text) ? "OK" : definition.Text;
            // The handler is read now, so each button's lambda keeps the handler its definition
            // had at build time.
            var click = definition.Clicked;
            var native = SkinPolicy.TryNative("settings button", () => NativeButton.CreateLabel(
                _runtime.Templates, controlRow, "DM Settings Button", text, 16f, () =>
            {
                try { click?.Invoke(); }
                catch (Exception e) { UiGuard.Report("settings.button", e, _scope.Id); }
            }));
            if (native == null)
            {
                UiLog.OnceError("settings:no-button", "native button template is unavailable");
                // A button that fails to build is skipped; the row fails only when none were
                // created.
                continue;
            }
            // Example: "Reset" gives 14 * 5 + 24 = 94, which stays 94 when capped by an even width
            // of 129.33.
            var natural = UnityEngine.Mathf.Max(80f, 14f * text.Length + 24f);
            native.SetSize(UnityEngine.Mathf.Min(natural, evenWidth), NativeButton.SlicedFit);
            native.SetInteractable(row.Enabled);
            view.Buttons.Add(native);
        }

        if (view.Buttons.Count == 0)
        {
            UiLog.OnceError("settings:no-button", "native button template is unavailable");
            throw new InvalidOperationException("native button template is unavailable");
        }
    }

    private void BuildKey(SettingsRowHandle row, RectTransform content,
        SettingsRowView view)
    {
        // The key field goes straight into the content area, without a fixed control row or the
        // runtime templates.
        var key = SkinPolicy.TryNative("settings key", () => NativeKeyField.Create(
            content, row.ReadText(), () =>
            {
                try { row.Clicked?.Invoke(); }
                catch (Exception e) { UiGuard.Report("settings.key", e, _scope.Id); }
            }));
        if (key == null)
        {
            UiLog.OnceError("settings:no-key", "native key template is unavailable");
            throw new InvalidOperationException("native key template is unavailable");
        }
        view.Key = key;
    }

    private void BuildStepper(SettingsRowHandle row, RectTransform content, SettingsRowView view)
    {
        var controlRow = FixedRow(content);
        if (controlRow == null) return;
        // Layout example with _contentLeft 0: minus spans 0 to 32, the value text 38 to 102, and
        // plus 108 to 140.
        NativeButton minus = null; NativeButton plus = null; TMP_Text text = null;
        minus = SkinPolicy.TryNative("settings stepper", () => NativeButton.CreateLabel(
            _runtime.Templates, controlRow, "DM Settings Minus", "-",
            20f, () => Step(row, -1)));
        plus = SkinPolicy.TryNative("settings stepper", () => NativeButton.CreateLabel(
            _runtime.Templates, controlRow, "DM Settings Plus", "+",
            20f, () => Step(row, +1)));
        var value = row.ReadText();
        text = UiFactory.AddText(controlRow, "DM Settings Value", value, 16f,
            TextAlignmentOptions.Center, _runtime.Theme);
        // All three parts are required; any missing part fails the whole row.
        if (minus == null || plus == null || text == null)
        {
            UiLog.OnceError("settings:no-stepper", "native stepper controls are unavailable");
            throw new InvalidOperationException("native stepper controls are unavailable");
        }
        minus.SetSize(StepButtonWidth, NativeButton.SlicedFit);
        Place(minus.Rt, _contentLeft);
        view.Buttons.Add(minus);
        Place(text.rectTransform, _contentLeft + StepButtonWidth + RowSpacing, StepValueWidth);
        plus.SetSize(StepButtonWidth, NativeButton.SlicedFit);
        Place(plus.Rt, _contentLeft + StepButtonWidth + StepValueWidth + RowSpacing * 2);
        view.Buttons.Add(plus);
        view.Text = text;
    }

    private void BuildInfo(SettingsRowHandle row, GameObject entryGo, RectTransform content,
        SettingsRowView view)
    {
        // The entry's layout element receives the measured height, so the whole row grows with
        // wrapped text.
        var layout = UiFactory.Layout(entryGo.GetComponent<RectTransform>());
        var text = UiFactory.AddText(content, "DM Settings Info", row.ReadText(), 16f,
            TextAlignmentOptions.TopLeft, _runtime.Theme);
        text.enableWordWrapping = true;
        text.margin = new UnityEngine.Vector4(0f, 0f, InfoRightMargin, 0f);
        var rt = text.rectTransform;
        rt.anchorMin = UnityEngine.Vector2.zero;
        rt.anchorMax = UnityEngine.Vector2.one;
        rt.offsetMin = new UnityEngine.Vector2(_contentLeft, 0f);
        // The text fills the content area, starting at _contentLeft and stopping 38 short of the
        // right edge.
        rt.offsetMax = new UnityEngine.Vector2(-38f, 0f);
        if (layout != null)
        {
            // The height starts at 20 and stays fixed to the measured value instead of flexing.
            layout.minHeight = layout.preferredHeight = DescriptionHeightMinimum;
            layout.flexibleHeight = 0f;
            // AutoHeightText is bound to the text and the layout, and
            // SettingsPageChrome.RequestRefresh is registered as its after-measure callback;
            // without a layout element the text keeps its anchored size.
            var auto = text.gameObject.AddComponent<AutoHeightText>();
            auto.Bind(text, layout);
            AutoHeightRegistry.SetAfterMeasure(auto, SettingsPageChrome.RequestRefresh);
            auto.SetEnabled(true);
            view.AutoHeight = auto;
        }
        view.Text = text;
    }

    /// <summary>
    /// IntChanged receives the step delta, -1 or +1, not a new value; RefreshText still runs when
    /// the handler throws, because the exception is caught.
    /// </summary>
    private void Step(SettingsRowHandle row, int delta)
    {
        try { row.IntChanged?.Invoke(delta); }
        catch (Exception e) { UiGuard.Report("settings.stepper", e, _scope.Id); }
        row.RefreshText();
    }

    private RectTransform EnsureControlRow(RectTransform content)
    {
        var row = FixedRow(content);
        if (row == null) return null;
        var group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        group.spacing = RowSpacing;
        // The cast truncates fractional offsets, for example 12.7 becomes 12 pixels of padding.
        group.padding = new UnityEngine.RectOffset((int)_contentLeft, 0, 0, 0);
        group.childAlignment = TextAnchor.MiddleLeft;
        // With child control and force-expand off, each button keeps the size set by SetSize.
        group.childControlWidth = false;
        group.childControlHeight = false;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        return row;
    }

    /// <summary>
    /// Creates a rect that fills the content area; its layout element fixes the height at 32 and
    /// takes any spare width.
    /// </summary>
    private RectTransform FixedRow(RectTransform content)
    {
        var row = UiFactory.NewRect("DM Settings Control Row", content);
        row.anchorMin = UnityEngine.Vector2.zero;
        row.anchorMax = UnityEngine.Vector2.one;
        row.offsetMin = UnityEngine.Vector2.zero;
        row.offsetMax = UnityEngine.Vector2.zero;
        var layout = UiFactory.Layout(row);
        if (layout == null) return row;
        layout.minHeight = layout.preferredHeight = StepButtonWidth;
        layout.flexibleWidth = 1f;
        return row;
    }

    /// <summary>
    /// Anchors and pivots at the left middle; the height is always StepButtonWidth, and the width
    /// defaults to it.
    /// </summary>
    private static void Place(RectTransform rt, float x, float? width = null)
    {
        if (rt == null) return;
        rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0f, 0.5f);
        rt.pivot = new UnityEngine.Vector2(0f, 0.5f);
        rt.sizeDelta = new UnityEngine.Vector2(width ?? StepButtonWidth, StepButtonWidth);
        rt.anchoredPosition = new UnityEngine.Vector2(x, 0f);
    }

    /// <summary>
    /// Both the layout element and sizeDelta are set, so the size holds whether or not a parent
    /// layout group drives the control.
    /// </summary>
    private void SetControlSize(RectTransform rt, float width, float height)
    {
        if (rt == null) return;
        var layout = UiFactory.Layout(rt);
        if (layout != null)
        {
            layout.minWidth = layout.preferredWidth = width;
            layout.minHeight = layout.preferredHeight = height;
            layout.flexibleWidth = 0f;
            layout.flexibleHeight = 0f;
        }
        rt.sizeDelta = new UnityEngine.Vector2(width, height);
    }

    private void StretchControlRight(RectTransform rt, float height)
    {
        if (rt == null) return;
        rt.anchorMin = new UnityEngine.Vector2(0f, 0.5f);
        rt.anchorMax = new UnityEngine.Vector2(1f, 0.5f);
        rt.pivot = new UnityEngine.Vector2(0f, 0.5f);
        rt.offsetMin = new UnityEngine.Vector2(_contentLeft, -height * 0.5f);
        rt.offsetMax = new UnityEngine.Vector2(-RowRightInset, height * 0.5f);
    }

    private void AlignControlLeft(RectTransform rt)
    {
        if (rt == null) return;
        rt.anchorMin = rt.anchorMax = new UnityEngine.Vector2(0f, 0.5f);
        rt.pivot = new UnityEngine.Vector2(0f, 0.5f);
        rt.anchoredPosition = new UnityEngine.Vector2(_contentLeft, 0f);
    }

    /// <summary>
    /// Widths of 1 or less count as not laid out, so it falls back first to the prefab's content
    /// width and then to ColumnWidth. Example: 500 wide with _contentLeft 0 gives 500 - 0 - 52 =
    /// 448, never less than 80.
    /// </summary>
    private float AvailableWidth(RectTransform content)
    {
        var width = content != null ? content.rect.width : 0f;
        if (width <= 1f) width = PrefabContentWidth();
        if (width <= 1f) width = ColumnWidth;
        return UnityEngine.Mathf.Max(80f, width - _contentLeft - RowRightInset);
    }

    private float PrefabContentWidth()
    {
        var content = EntryPrefab != null ? EntryPrefab.contentHolder : null;
        if (content == null) return 0f;
        var layout = content.GetComponent<LayoutElement>();
        var preferred = layout != null ? UnityEngine.Mathf.Max(layout.preferredWidth, layout.minWidth) : 0f;
        // A preferred or minimum width above 1 takes priority over the rect width.
        return preferred > 1f ? preferred : content.rect.width;
    }

    /// <summary>
    /// Raises the group spacing to at least 40 and shrinks the label by the same amount, so the
    /// total width is unchanged. Example: spacing 10 gives a reduction of 30, so a 200 label
    /// becomes 170; a label of 110 or less is left alone.
    /// </summary>
    private static void AddLabelGap(GameObject entryGo)
    {
        if (entryGo == null) return;
        var group = entryGo.GetComponent<HorizontalLayoutGroup>();
        var labelTransform = entryGo.transform.Find("Label");
        var label = labelTransform != null ? labelTransform.GetComponent<RectTransform>() : null;
        if (group == null || label == null) return;
        var spacing = group.spacing;
        var targetGap = UnityEngine.Mathf.Max(LabelInputGap, spacing);
        var labelReduction = targetGap - spacing;
        if (labelReduction <= 0f || label.sizeDelta.x <= labelReduction + 80f) return;
        label.sizeDelta = new UnityEngine.Vector2(label.sizeDelta.x - labelReduction, label.sizeDelta.y);
        group.spacing = targetGap;
    }

    private static void DestroyLabel(GameObject go)
    {
        if (go == null) return;
        // DestroyImmediate removes the components, including those on inactive children, before
        // the caller keeps configuring the entry.
        foreach (var label in go.GetComponentsInChildren<Label>(true))
            if (label != null) UnityEngine.Object.DestroyImmediate(label);
    }

    private static void SetText(GameObject go, string text)
    {
        if (go == null) return;
        // Only the first TMP_Text found is set, inactive ones included; a null text becomes empty.
        var t = go.GetComponentInChildren<TMP_Text>(true);
        if (t != null) t.text = text ?? string.Empty;
    }

    private static void Destroy(GameObject go)
    {
        // Object.Destroy is deferred to the end of the frame, so the object still exists for the
        // rest of the current frame.
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Uses the holder's width, with 500 when it is 50 or less, and never returns less than 200.
    /// </summary>
    private float ColumnWidth
    {
        get
        {
            var width = Holder != null ? Holder.rect.width : 0f;
            if (width <= 50f) width = 500f;
            return UnityEngine.Mathf.Max(200f, width);
        }
    }
}

/// <summary>
/// Only the fields matching the row's kind are set; the others stay null, and each setter skips a
/// missing control.
/// </summary>
internal sealed class SettingsRowView
{
    public GameObject Go;
    public NativeToggle Toggle;
    public NativeSlider Slider;
    public NativeDropdown Dropdown;
    public NativeButton Button;
    public List<NativeButton> Buttons = new();
    public NativeKeyField Key;
    public TMP_Text Text;
    public AutoHeightText AutoHeight;

    public bool IsAlive => Go != null;

    /// <summary>
    /// Key fields and plain text are not affected; the slider's interactable flag is set on its
    /// underlying Slider.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        Toggle?.SetInteractable(enabled);
        Dropdown?.SetInteractable(enabled);
        Button?.SetInteractable(enabled);
        if (Slider?.Slider != null) Slider.Slider.interactable = enabled;
        foreach (var button in Buttons)
            if (button != null) button.SetInteractable(enabled);
    }

    public void SetBool(bool value) => Toggle?.SetSilently(value);
    public void SetFloat(float value) => Slider?.SetValueSilently(value);
    public void SetIndex(int index) => Dropdown?.SetSilently(index);

    /// <summary>
    /// Updates both the text label and any key field, then has AutoHeight remeasure the new text.
    /// </summary>
    public void SetText(string text)
    {
        if (Text != null) Text.text = text ?? string.Empty;
        Key?.SetText(text);
        AutoHeight?.Refresh();
    }

    /// <summary>
    /// References are cleared before Go is destroyed; once Go is null, a second call only clears
    /// the references again.
    /// </summary>
    public void Destroy()
    {
        ReleaseControls();
        if (Go == null) return;
        try { UnityEngine.Object.Destroy(Go); }
        catch (Exception e) { UiLog.Error("settings row cleanup failed: " + e.Message); }
        Go = null;
    }

    private void ReleaseControls()
    {
        Toggle = null; Slider = null; Dropdown = null; Button = null; Key = null; Text = null;
        AutoHeight = null;
        Buttons.Clear();
    }
}
