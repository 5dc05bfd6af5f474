/*
 * Builds settings rows from copies of an entry or header prefab, fills each row's content holder
 * with a native control chosen by the row kind, and writes control changes back into the row
 * handle before calling its callbacks. Each copy is made under a staging root, stripped of foreign
 * and Label components, given its text, then moved under the holder and activated. Build does not
 * record what it returns, so callers must pass each view to Add for Dispose to destroy it later.
 * BeginBatch and EndBatch keep a nesting depth that holds back per-row layout rebuilds until the
 * outermost batch ends. Widths come from the content rect, or from the holder's column width while
 * rects are still unresolved.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using MelsaNex.UiKit.Custom;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

internal sealed class SettingsRowHost
{
  /// <summary>
  /// Lowest spacing between label and control that AddLabelGap tries to reach.
  /// </summary>
  private const float LabelInputGap = 40f;
  private const float RowSpacing = 6f;
  private const float InfoRightMargin = 14f;
  /// <summary>
  /// Subtracted from the slider width and added to each button's natural width in a button row.
  /// </summary>
  private const float ScrollbarReserve = 24f;
  /// <summary>
  /// Also used as the fixed control-row height and as the default size in Place.
  /// </summary>
  private const float StepButtonWidth = 32f;
  private const float StepValueWidth = 64f;
  /// <summary>
  /// Also used as the one-line floor height for info rows and as the stepper glyph font size.
  /// </summary>
  private const float DescriptionHeightMinimum = 20f;

  private readonly UiScope _scope;
  private readonly UiKitRuntime _runtime;
  private readonly float _contentLeft;
  /// <summary>
  /// Nesting count; while it is above zero, NewEntry skips its immediate layout rebuild.
  /// </summary>
  private int _batchDepth;
  private readonly List<SettingsRowView> _views = new();

  public SettingsRowHost(UiScope scope, RectTransform holder,
    SettingEntryInterface entryPrefab, Label headerPrefab, float contentLeft = 0f)
  {
    _scope = scope;
    _runtime = scope.Runtime;
    Holder = holder;
    EntryPrefab = entryPrefab;
    HeaderPrefab = headerPrefab;
    // UiGuard.Finite is given a fallback of 0, and the result is clamped to at least 0, so a
    // negative inset becomes 0.
    _contentLeft = Mathf.Max(0f, UiGuard.Finite(contentLeft, 0f));
  }

  public RectTransform Holder { get; }
  public SettingEntryInterface EntryPrefab { get; }
  public Label HeaderPrefab { get; }
  /// <summary>
  /// The header prefab is not required here; BuildHeader checks it on its own.
  /// </summary>
  public bool IsAlive => Holder != null && EntryPrefab != null;

  public IReadOnlyList<SettingsRowView> Views => _views;

  public void BeginBatch()
  {
    // The post-increment means only the call that takes the depth from 0 to 1 rebuilds, which
    // flushes pending layout before the batch starts; nested calls only count.
    if (_batchDepth++ == 0) RebuildLayout();
  }

  public void EndBatch()
  {
    // An unmatched EndBatch is ignored so the depth never goes negative; only the call that brings
    // it back to 0 rebuilds.
    if (_batchDepth <= 0) return;
    _batchDepth--;
    if (_batchDepth == 0) RebuildLayout();
  }

  private void RebuildLayout()
  {
    if (Holder != null) LayoutRebuilder.ForceRebuildLayoutImmediate(Holder);
  }

  public SettingsRowView Build(SettingsRowHandle row)
  {
    // A null row or a dead host gives null instead of an exception; headers use the separate
    // header prefab.
    if (row == null || !IsAlive) return null;

    if (row.Kind == SettingsRowKind.Header) return BuildHeader(row);

    // Info rows get an empty label and no label gap, because their own text fills the content
    // area.
    GameObject go = NewEntry(row, row.Kind == SettingsRowKind.Info ? string.Empty : row.Label,
      row.Kind != SettingsRowKind.Info);
    if (go == null) return null;

    RectTransform content = null;
    try
    {
      SettingEntryInterface entry = go.GetComponent<SettingEntryInterface>();
      content = entry != null ? entry.contentHolder : null;
      // A prefab copy without a content holder is destroyed and logged once, and the caller gets
      // null.
      if (content == null)
      {
        Destroy(go);
        UiLog.OnceError("settings:no-content", "settings entry prefab has no content holder");
        return null;
      }

      var view = new SettingsRowView { Go = go };
      switch (row.Kind)
      {
        case SettingsRowKind.Toggle: BuildToggle(row, content, view); break;
        case SettingsRowKind.Slider: BuildSlider(row, content, view); break;
        case SettingsRowKind.Dropdown: BuildDropdown(row, content, view); break;
        case SettingsRowKind.Button: BuildButton(row, content, view); break;
        case SettingsRowKind.Buttons: BuildButtons(row, content, view); break;
        case SettingsRowKind.Stepper: BuildStepper(row, content, view); break;
        case SettingsRowKind.Info: BuildInfo(row, go, content, view); break;
      }
      // A kind not handled by the switch still returns a view that holds only the row object.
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

  public void Dispose()
  {
    // Each view is destroyed on its own; a failure is logged and the loop goes on, and the list is
    // cleared afterwards either way.
    foreach (SettingsRowView view in _views)
    {
      try { view.Destroy(); }
      catch (Exception e) { UiLog.Error("settings row cleanup failed: " + e.Message); }
    }
    _views.Clear();
  }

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
      // The copy is made under the staging root so it can be changed before it joins the holder.
      go = UnityEngine.Object.Instantiate(HeaderPrefab.gameObject, Staging.Root);
      go.name = "RENRITIA Settings Header";
      NativeButton.StripForeign(go);
      DestroyLabel(go);
      SetText(go, row.Label);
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
    GameObject go = UnityEngine.Object.Instantiate(EntryPrefab.gameObject, Staging.Root);
    try
    {
      go.name = "RENRITIA Settings Row";
      NativeButton.StripForeign(go);
      DestroyLabel(go);
      SetText(go, label);
      if (addLabelGap) AddLabelGap(go);
      // Passing false keeps the prefab's local layout values instead of preserving its world
      // position.
      go.transform.SetParent(Holder, false);
      go.SetActive(true);
      // Outside a batch each new entry forces a rebuild, so later width reads in AvailableWidth
      // see resolved rects.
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
    RectTransform controlRow = FixedRow(content);
    if (controlRow == null) return;

    // A null result from TryNative counts as a missing template and throws, which lets Build's
    // catch destroy the row.
    NativeToggle toggle = SkinPolicy.TryNative("settings toggle", () => NativeToggle.Create(
      _runtime.Templates, controlRow, row.BoolValue, value =>
      {
        // The handle is updated before BoolChanged runs, and handler exceptions are reported with
        // the scope id instead of being propagated.
        row.BoolValue = value;
        try { row.BoolChanged?.Invoke(value); }
        catch (Exception e) { UiGuard.Report("settings.toggle", e, _scope.Id); }
      }));
    if (toggle == null)
    {
      UiLog.OnceError("settings:no-toggle", "native toggle template is unavailable");
      throw new InvalidOperationException("native toggle template is unavailable");
    }
    view.Toggle = toggle;
    RectTransform visual = toggle.Go != null
      ? toggle.Go.GetComponent<RectTransform>() : null;
    SetControlSize(visual, 28f, 28f);
    AlignControlLeft(visual);
  }

  private void BuildSlider(SettingsRowHandle row, RectTransform content, SettingsRowView view)
  {
    RectTransform controlRow = FixedRow(content);
    if (controlRow == null) return;

    NativeSlider slider = SkinPolicy.TryNative("settings slider", () => NativeSlider.Create(
      _runtime.Templates, controlRow, row.Min, row.Max, row.FloatValue));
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
    // Example: content width 400 with contentLeft 20 gives AvailableWidth 380, minus 24 is 356;
    // the result never drops below 120.
    float sliderWidth = Mathf.Max(120f, AvailableWidth(content) - ScrollbarReserve);
    SetControlSize(slider.Rt, sliderWidth, slider.Height);
    AlignControlLeft(slider.Rt);
  }

  private void BuildDropdown(SettingsRowHandle row, RectTransform content, SettingsRowView view)
  {
    RectTransform controlRow = FixedRow(content);
    if (controlRow == null) return;

    NativeDropdown dropdown = SkinPolicy.TryNative("settings dropdown", () => NativeDropdown.Create(
      _runtime.Templates, controlRow, row.Options, row.Index));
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
    RectTransform controlRow = FixedRow(content);
    if (controlRow == null) return;

    NativeButton button = SkinPolicy.TryNative("settings button", () => NativeButton.CreateLabel(
      _runtime.Templates, controlRow, "RENRITIA Settings Button", row.ButtonText, 16f,
      () =>
      {
        try { row.Clicked?.Invoke(); }
        catch (Exception e) { UiGuard.Report("settings.button", e, _scope.Id); }
      }));
    if (button == null)
    {
      UiLog.OnceError("settings:no-button", "native button template is unavailable");
      throw new InvalidOperationException("native button template is unavailable");
    }
    button.SetSize(110f, 31.75f);
    AlignControlLeft(button.Rt);
    button.SetInteractable(row.Enabled);
    view.Button = button;
  }

  private void BuildButtons(SettingsRowHandle row, RectTransform content, SettingsRowView view)
  {
    // Unlike the other kinds, this row gets a horizontal layout group, so the buttons flow left to
    // right instead of being placed by AlignControlLeft.
    RectTransform controlRow = EnsureControlRow(content);
    if (controlRow == null) return;

    // The count is clamped to 1 to avoid dividing by zero. Example: 380 available width and 3
    // buttons gives (380 - 12) / 3 ≈ 122.7 per button, with a floor of 80.
    int count = Mathf.Max(1, row.Buttons.Count);
    float width = Mathf.Max(80f, (AvailableWidth(content) - RowSpacing * (count - 1)) / count);
    for (int i = 0; i < row.Buttons.Count; i++)
    {
      SettingsButtonDefinition def = row.Buttons[i];
      string text = string.IsNullOrWhiteSpace(def.Text) ? "OK" : def.Text;
      // The click handler is copied to a local so each lambda keeps its own definition's handler.
      Action click = def.Clicked;
      NativeButton button = SkinPolicy.TryNative("settings button", () => NativeButton.CreateLabel(
        _runtime.Templates, controlRow, "RENRITIA Settings Button", text, 16f,
        () =>
        {
          try { click?.Invoke(); }
          catch (Exception e) { UiGuard.Report("settings.button", e, _scope.Id); }
        }));
      if (button == null)
      {
        UiLog.OnceError("settings:no-button", "native button template is unavailable");
        // A single failed button is skipped; the row throws only if no button could be made.
        continue;
      }
      // Natural width is 14 per character plus 24, at least 80. For "Apply" that is 94, then
      // capped at the per-button share.
      float naturalWidth = Mathf.Max(80f, InfoRightMargin * text.Length + ScrollbarReserve);
      button.SetSize(Mathf.Min(naturalWidth, width), 31.75f);
      button.SetInteractable(row.Enabled);
      view.Buttons.Add(button);
    }
    if (view.Buttons.Count == 0)
    {
      UiLog.OnceError("settings:no-button", "native button template is unavailable");
      throw new InvalidOperationException("native button template is unavailable");
    }
  }

  private void BuildStepper(SettingsRowHandle row, RectTransform content, SettingsRowView view)
  {
    RectTransform controlRow = FixedRow(content);
    if (controlRow == null) return;

    NativeButton minus = null;
    NativeButton plus = null;
    TMP_Text text = null;
    // All three stepper parts are created before any null check, and they are placed by hand
    // instead of by a layout group.
    minus = SkinPolicy.TryNative("settings stepper", () => NativeButton.CreateLabel(
      _runtime.Templates, controlRow, "RENRITIA Settings Minus", "-", DescriptionHeightMinimum,
      () => Step(row, -1)));
    plus = SkinPolicy.TryNative("settings stepper", () => NativeButton.CreateLabel(
      _runtime.Templates, controlRow, "RENRITIA Settings Plus", "+", DescriptionHeightMinimum,
      () => Step(row, 1)));
    string value = row.ReadText();
    text = UiFactory.AddText(controlRow, "RENRITIA Settings Value", value, 16f,
      TextAlignmentOptions.Center, _runtime.Theme);

    if (minus == null || plus == null || text == null)
    {
      UiLog.OnceError("settings:no-stepper", "native stepper controls are unavailable");
      throw new InvalidOperationException("native stepper controls are unavailable");
    }
    minus.SetSize(StepButtonWidth, 31.75f);
    // With contentLeft 0: minus spans 0–32, the value text spans 38–102, and plus starts at 32 +
    // 64 + 12 = 108.
    Place(minus.Rt, _contentLeft);
    view.Buttons.Add(minus);
    Place(text.rectTransform, _contentLeft + StepButtonWidth + RowSpacing, StepValueWidth);
    plus.SetSize(StepButtonWidth, 31.75f);
    Place(plus.Rt, _contentLeft + StepButtonWidth + StepValueWidth + RowSpacing * 2f);
    view.Buttons.Add(plus);
    view.Text = text;
  }

  private void BuildInfo(SettingsRowHandle row, GameObject entryGo, RectTransform content,
    SettingsRowView view)
  {
    LayoutElement entryLayout = UiFactory.Layout(entryGo.GetComponent<RectTransform>());
    TextMeshProUGUI text = UiFactory.AddText(content, "RENRITIA Settings Info", row.ReadText(), 16f,
      TextAlignmentOptions.TopLeft, _runtime.Theme, false);
    text.enableWordWrapping = true;
    // The game reserves 38px on the right of the content before positioning the
    // scrollbar. Inset Settings-owned text by the same amount so it cannot
    // invade that lane while still filling the other three dimensions exactly.
    text.margin = new Vector4(0f, 0f, InfoRightMargin, 0f);
    RectTransform textRect = text.rectTransform;
    textRect.anchorMin = Vector2.zero;
    textRect.anchorMax = Vector2.one;
    textRect.offsetMin = new Vector2(_contentLeft, 0f);
    // Stretch anchors fill the content; the left offset follows contentLeft, and the right offset
    // leaves the 38px lane.
    textRect.offsetMax = new Vector2(-38f, 0f);

    if (entryLayout != null)
    {
      entryLayout.minHeight = entryLayout.preferredHeight = DescriptionHeightMinimum;
      entryLayout.flexibleHeight = 0f;
      // Information messages may change after construction. Treat the entry's
      // minimum as a one-line floor and grow it from the final wrapped text,
      // leaving the game's shared scroll/layout rebuild idempotent.
      AutoHeightText binding = text.gameObject.AddComponent<AutoHeightText>();
      binding.Bind(text, entryLayout);
      // Registers SettingsPageChrome.RequestRefresh as this binding's after-measure hook.
      AutoHeightRegistry.SetAfterMeasure(binding, SettingsPageChrome.RequestRefresh);
      binding.SetEnabled(true);
      view.AutoHeight = binding;
    }
    view.Text = text;
  }

  /// <summary>
  /// IntChanged receives the delta, −1 or +1, and not a new value, so the handler owns the stored
  /// number. RefreshText runs afterwards even if the handler threw.
  /// </summary>
  private void Step(SettingsRowHandle row, int delta)
  {
    try { row.IntChanged?.Invoke(delta); }
    catch (Exception e) { UiGuard.Report("settings.stepper", e, _scope.Id); }
    row.RefreshText();
  }

  private RectTransform EnsureControlRow(RectTransform content)
  {
    RectTransform row = FixedRow(content);
    if (row == null) return null;

    HorizontalLayoutGroup group = row.gameObject.AddComponent<HorizontalLayoutGroup>();
    group.spacing = RowSpacing;
    // Left padding is contentLeft cast to int; children keep their own sizes because the group
    // neither controls nor expands them.
    group.padding = new RectOffset((int)_contentLeft, 0, 0, 0);
    group.childAlignment = TextAnchor.MiddleLeft;
    group.childControlWidth = false;
    group.childControlHeight = false;
    group.childForceExpandWidth = false;
    group.childForceExpandHeight = false;
    return row;
  }

  /// <summary>
  /// Stretches over the content with no offsets and sets a min and preferred height of 32. If no
  /// LayoutElement is available, the row is returned without these height rules.
  /// </summary>
  private RectTransform FixedRow(RectTransform content)
  {
    RectTransform row = UiFactory.NewRect("RENRITIA Settings Control Row", content);
    row.anchorMin = Vector2.zero;
    row.anchorMax = Vector2.one;
    row.offsetMin = Vector2.zero;
    row.offsetMax = Vector2.zero;
    LayoutElement layout = UiFactory.Layout(row);
    if (layout == null) return row;

    layout.minHeight = layout.preferredHeight = StepButtonWidth;
    // Fill the principal editor's content column before native controls choose
    // their fixed widths. The host is the sole width policy for every row kind.
    layout.flexibleWidth = 1f;
    return row;
  }

  /// <summary>
  /// Anchors and pivots at the left middle; height is always 32, and width defaults to 32.
  /// </summary>
  private static void Place(RectTransform rt, float x, float? width = null)
  {
    if (rt == null) return;
    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
    rt.pivot = new Vector2(0f, 0.5f);
    rt.sizeDelta = new Vector2(width ?? StepButtonWidth, StepButtonWidth);
    rt.anchoredPosition = new Vector2(x, 0f);
  }

  /// <summary>
  /// Sets both the LayoutElement and sizeDelta, so the size holds whether or not a parent layout
  /// drives this rect.
  /// </summary>
  private void SetControlSize(RectTransform rt, float width, float height)
  {
    if (rt == null) return;
    LayoutElement layout = UiFactory.Layout(rt);
    if (layout != null)
    {
      layout.minWidth = layout.preferredWidth = width;
      layout.minHeight = layout.preferredHeight = height;
      layout.flexibleWidth = 0f;
      layout.flexibleHeight = 0f;
    }
    rt.sizeDelta = new Vector2(width, height);
  }

  private void AlignControlLeft(RectTransform rt)
  {
    if (rt == null) return;
    rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
    rt.pivot = new Vector2(0f, 0.5f);
    rt.anchoredPosition = new Vector2(_contentLeft, 0f);
  }

  /// <summary>
  /// Example: content width 0 and holder width 0 fall back to ColumnWidth 500, and 500 − 20 gives
  /// 480; the result never drops below 80.
  /// </summary>
  private float AvailableWidth(RectTransform content)
  {
    float width = content != null ? content.rect.width : 0f;
    if (width <= 1f) width = ColumnWidth;
    return Mathf.Max(80f, width - _contentLeft);
  }

  private static void AddLabelGap(GameObject entryGo)
  {
    if (entryGo == null) return;
    HorizontalLayoutGroup group = entryGo.GetComponent<HorizontalLayoutGroup>();
    Transform labelTransform = entryGo.transform.Find("Label");
    RectTransform label = labelTransform != null
      ? labelTransform.GetComponent<RectTransform>() : null;
    if (group == null || label == null) return;

    // Keep the group's outer alignment intact. Consume only the spacing the
    // source group had already reserved and add the extra editor gap into it;
    // adding LayoutElements back would degrade the prefab to its inside width.
    float sourceSpacing = group.spacing;
    float desiredSpacing = Mathf.Max(LabelInputGap, sourceSpacing);
    float consume = desiredSpacing - sourceSpacing;
    // Example: spacing 10 gives a desired 40 and consume 30, so a 200-wide label shrinks to 170
    // and the spacing becomes 40. A label at 110 or narrower, or spacing already 40 or more,
    // leaves everything unchanged.
    if (consume <= 0f || label.sizeDelta.x <= consume + 80f) return;

    label.sizeDelta = new Vector2(label.sizeDelta.x - consume, label.sizeDelta.y);
    group.spacing = desiredSpacing;
  }

  private static void DestroyLabel(GameObject go)
  {
    if (go == null) return;
    // DestroyImmediate removes Label components at once, including on inactive children, before
    // SetText runs and before the copy is activated.
    foreach (Label label in go.GetComponentsInChildren<Label>(true))
      if (label != null) UnityEngine.Object.DestroyImmediate(label);
  }

  private static void SetText(GameObject go, string text)
  {
    if (go == null) return;
    // Only the first TMP_Text found, including inactive ones, gets the text; null is written as
    // empty.
    TMP_Text tmp = go.GetComponentInChildren<TMP_Text>(true);
    if (tmp != null) tmp.text = text ?? string.Empty;
  }

  private static void Destroy(GameObject go)
  {
    if (go != null) UnityEngine.Object.Destroy(go);
  }

  private float ColumnWidth
  {
    get
    {
      float width = Holder != null ? Holder.rect.width : 0f;
      // During initial construction of the vanilla column Unity may not have
      // resolved its runtime rect. The game column prefab is 500px wide; use
      // that source width instead of letting a transient 0 feed a minimum width.
      if (width <= 50f) width = 500f;
      // Holder widths from 51 to 199 are raised to 200.
      return Mathf.Max(200f, width);
    }
  }
}

/// <summary>
/// Holds a row's root object and whichever controls its kind created; the others stay null, and
/// Buttons holds either the stepper's minus and plus or a button row's buttons.
/// </summary>
internal sealed class SettingsRowView
{
  public GameObject Go;
  public NativeToggle Toggle;
  public NativeSlider Slider;
  public NativeDropdown Dropdown;
  public NativeButton Button;
  public List<NativeButton> Buttons = new();
  public TMP_Text Text;
  public AutoHeightText AutoHeight;

  public bool IsAlive => Go != null;

  /// <summary>
  /// Applies to every control present; the slider is switched through its underlying Slider
  /// component.
  /// </summary>
  public void SetEnabled(bool enabled)
  {
    Toggle?.SetInteractable(enabled);
    Dropdown?.SetInteractable(enabled);
    Button?.SetInteractable(enabled);
    if (Slider?.Slider != null) Slider.Slider.interactable = enabled;
    foreach (NativeButton button in Buttons)
      button?.SetInteractable(enabled);
  }

  /// <summary>
  /// Each setter does nothing when the row has no control of that kind.
  /// </summary>
  public void SetBool(bool value) => Toggle?.SetSilently(value);
  public void SetFloat(float value) => Slider?.SetValueSilently(value);
  public void SetIndex(int index) => Dropdown?.SetSilently(index);
  public void SetText(string text)
  {
    if (Text != null) Text.text = text ?? string.Empty;
    // Re-running the height binding lets info rows resize to fit the new text.
    AutoHeight?.Refresh();
  }

  public void Destroy()
  {
    // References are dropped first and the root is then destroyed. Unity defers the actual removal
    // to the end of the frame. Go is set to null, so IsAlive turns false and later calls only
    // clear.
    ReleaseControls();
    if (Go == null) return;
    try { UnityEngine.Object.Destroy(Go); }
    catch (Exception e) { UiLog.Error("settings row cleanup failed: " + e.Message); }
    Go = null;
  }

  private void ReleaseControls()
  {
    Toggle = null;
    Slider = null;
    Dropdown = null;
    Button = null;
    Text = null;
    AutoHeight = null;
    Buttons.Clear();
  }
}
