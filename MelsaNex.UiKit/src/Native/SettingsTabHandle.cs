/*
 * Adds a custom tab to the game's Settings screen and rebuilds it whenever that screen appears
 * again. Callers record rows through the Add methods; every row is kept in a list whether or not a
 * view exists, and is built at once only while a view is alive. Refresh, given the current scene,
 * attaches by cloning an existing tab title and settings page as templates, appending them to the
 * game's tab area and building every recorded row in one batch. Detaching clears each row's view
 * link and removes the cloned tab, so a later Refresh can rebuild from the same row list.
 */
namespace MelsaNex.UiKit.Native;

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Holds the row definitions itself and keeps the live UI in the nested view, so the rows outlive
/// any one instance of the Settings screen.
/// </summary>
public sealed class SettingsTabHandle : NativeHandle
{
    /// <summary>
    /// Supplies the id used in every error report and is passed to the row host.
    /// </summary>
    private readonly UiScope _scope;
    private readonly Action<SettingsTabHandle> _onDispose;
    /// <summary>
    /// Null while detached; set inside Attach once the tab has been appended, and cleared first
    /// thing in DetachCore.
    /// </summary>
    private SettingsTabView? _view;
    /// <summary>
    /// Rows in the order they were added, which is also the build order on each attach; nothing
    /// removes entries from this list.
    /// </summary>
    private readonly List<SettingsRowHandle> _rows = new();

    internal SettingsTabHandle(UiScope scope, NativeUiHost host, string id, string title,
        Action<SettingsTabHandle> onDispose)
        : base(scope, host, id)
    {
        _scope = scope;
        _onDispose = onDispose;
        Title = title;
    }

    public string Title { get; }

    /// <summary>
    /// A view object can outlive its Unity objects, so IsAlive also checks that those have not been
    /// destroyed.
    /// </summary>
    private bool HasView => _view is not null && _view.IsAlive;

    public void Select()
    {
        if (IsDisposed) return;
        // While detached the view is null and the call does nothing; exceptions are reported under
        // the scope id.
        UiGuard.Run("settings.select", () => _view?.Select(), _scope.Id);
    }

    public SettingsRowHandle AddHeader(string text)
    {
        var row = NewRow(SettingsRowKind.Header, text);
        // On a disposed tab nothing is recorded and the caller receives null.
        if (row is null) return null!;
        // The row is already recorded, so when no view exists it is built on the next attach
        // instead.
        if (HasView)
            BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddToggle(string label, bool value, Action<bool> changed)
    {
        var row = NewRow(SettingsRowKind.Toggle, label);
        if (row is null) return null!;
        row.BoolValue = value;
        row.BoolChanged = changed;
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddSlider(
        string label, float min, float max, float value, Action<float> changed,
        string format = "0.##", bool wholeNumbers = false)
    {
        var row = NewRow(SettingsRowKind.Slider, label);
        if (row is null) return null!;
        // A bad min falls back to 0 and a bad max to min + 1, and an inverted or empty range is
        // widened: min 5 and max 5 give max 6, and a value of 10 is then clamped to 6.
        row.Min = UiGuard.Finite(min, 0f);
        row.Max = UiGuard.Finite(max, row.Min + 1f);
        if (row.Max <= row.Min) row.Max = row.Min + 1f;
        row.FloatValue = Mathf.Clamp(UiGuard.Finite(value, row.Min), row.Min, row.Max);
        row.WholeNumbers = wholeNumbers;
        // Mathf.Round rounds halves to even, so 2.6 becomes 3 but 2.5 becomes 2.
        if (wholeNumbers) row.FloatValue = Mathf.Round(row.FloatValue);
        row.Format = SafeFormat(format);
        row.FloatChanged = changed;
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddDropdown(
        string label, IEnumerable<string> options, int index, Action<int> changed)
    {
        var row = NewRow(SettingsRowKind.Dropdown, label);
        if (row is null) return null!;
        // Enumerating caller-supplied options can throw; the row then gets a single empty option
        // so the index rules below still hold.
        try { row.Options = Normalize(options); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.dropdown-options", ex, _scope.Id);
            row.Options = new List<string> { string.Empty };
        }
        // The list always has at least one entry, so with 3 options an index of 7 becomes 2 and -1
        // becomes 0.
        row.Index = Mathf.Clamp(index, 0, Mathf.Max(0, row.Options.Count - 1));
        row.IntChanged = changed;
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddButton(string label, string buttonText, Action clicked)
    {
        var row = NewRow(SettingsRowKind.Button, label);
        if (row is null) return null!;
        row.ButtonText = string.IsNullOrWhiteSpace(buttonText) ? "Open" : buttonText;
        row.Clicked = clicked;
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddButtons(
        string label, params (string Text, Action? Click)[] buttons)
    {
        var row = NewRow(SettingsRowKind.Buttons, label);
        if (row is null) return null!;
        // A null params array is accepted, and an empty one is given a single OK button with no
        // action.
        if (buttons is not null)
            foreach (var b in buttons)
                row.Buttons.Add(new SettingsButtonDefinition(b.Text, b.Click));
        if (row.Buttons.Count == 0)
            row.Buttons.Add(new SettingsButtonDefinition("OK", null));
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddStepper(
        string label, Func<string> valueText, Action<int> step)
    {
        var row = NewRow(SettingsRowKind.Stepper, label);
        if (row is null) return null!;
        // The provider is stored for later reads, while the initial text is read now; an exception
        // from it yields empty text.
        row.TextProvider = valueText;
        row.Text = valueText is null ? string.Empty : SafeRead(valueText, _scope.Id);
        row.IntChanged = step;
        if (HasView) BuildRow(row);
        return row;
    }

    public SettingsRowHandle AddInfo(string text)
    {
        // Info rows carry no label, only the text.
        var row = NewRow(SettingsRowKind.Info, null);
        if (row is null) return null!;
        row.Text = text ?? string.Empty;
        if (HasView) BuildRow(row);
        return row;
    }

    private SettingsRowHandle? NewRow(SettingsRowKind kind, string? label)
    {
        // The error is logged once for all disposed tabs, not once per call.
        if (IsDisposed)
        {
            UiLog.OnceError("settings:disposed", "cannot add a settings row to a disposed tab");
            return null;
        }
        var row = new SettingsRowHandle(_scope.Id, kind, label);
        _rows.Add(row);
        return row;
    }

    /// <summary>
    /// Runs each time the host offers a scene; Failed and Waiting states do not stop it, so missing
    /// templates or an absent screen are retried on later calls.
    /// </summary>
    internal override void Refresh(NativeScene scene)
    {
        if (IsDisposed || State == NativeState.Unsupported)
            return;

        var settings = scene.Settings;
        // An attachment to the same, still alive Settings instance is kept; otherwise the old tab
        // is removed first so the new screen never ends up with two copies.
        if (_view is not null)
        {
            if (settings != null && _view.IsAlive && _view.Settings == settings)
            {
                MarkAttached("settings");
                return;
            }
            DetachCore();
        }

        if (settings == null)
        {
            MarkWaiting("waiting for the Settings screen");
            return;
        }

        // Attach may throw after cloning or appending; the detach below removes whatever part of
        // the tab was recorded in the view.
        try { Attach(settings); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.attach", ex, _scope.Id);
            DetachCore();
            MarkFailed("settings tab could not be attached");
            return;
        }

        // Attach also returns without throwing when templates are missing, having marked the
        // failure itself, so the view is checked again here.
        if (HasView) MarkAttached("settings");
        else MarkFailed(Status ?? "settings UI templates are unavailable");
    }

    private void Attach(DiceKingdoms.Meta.SettingSetsInterface settings)
    {
        // Expects a Tabs child holding the TabArea, with Titles and Contents children beneath it.
        var tabsRoot = settings.transform.Find("Tabs");
        var tabArea = tabsRoot == null ? null : tabsRoot.GetComponent<DiceKingdoms.Interface.TabArea>();
        var titlesRoot = tabsRoot == null ? null : tabsRoot.Find("Titles");
        var contentsRoot = tabsRoot == null ? null : tabsRoot.Find("Contents");
        if (tabArea == null || titlesRoot == null || contentsRoot == null)
        {
            MissingTemplate();
            return;
        }

        var titleTemplate = FindTitleTemplate(titlesRoot);
        var pageTemplate = FindPageTemplate(contentsRoot, settings);
        if (titleTemplate == null || pageTemplate == null)
        {
            MissingTemplate();
            return;
        }

        GameObject? titleGo = null;
        GameObject? pageGo = null;
        DiceKingdoms.Interface.TabAreaTabTitle? tabTitle = null;
        try
        {
            // Cloning under the inactive staging root keeps the copy inactive until it is
            // reparented, and the DM prefix lets Staging.IsOurs recognize it.
            titleGo = UnityEngine.Object.Instantiate(titleTemplate.gameObject, Staging.Root);
            titleGo.name = "DM Settings Tab " + Id;
            NativeButton.StripForeign(titleGo);
            tabTitle = titleGo.GetComponent<DiceKingdoms.Interface.TabAreaTabTitle>();
            if (tabTitle == null)
            {
                UnityEngine.Object.Destroy(titleGo);
                titleGo = null;
                MissingTemplate();
                return;
            }
            // Label components are removed from the clone before the first TMP text, inactive ones
            // included, is given the title.
            DestroyLabel(titleGo);
            SetText(titleGo, Title);
            tabTitle.Selected = false;
            // Passing false keeps local layout values, so the title takes its place in the Titles
            // layout.
            titleGo.transform.SetParent(titlesRoot, false);
            titleGo.SetActive(true);

            pageGo = UnityEngine.Object.Instantiate(pageTemplate.gameObject, Staging.Root);
            pageGo.name = "DM Settings Page " + Id;
            // The holder and both prefabs are read from the page component before it is destroyed;
            // DestroyImmediate removes it at once rather than at the end of the frame.
            var pageComponent = pageGo.GetComponent<DiceKingdoms.Meta.SettingSetInterface>();
            var holder = pageComponent == null ? null : pageComponent.holder;
            var entryPrefab = pageComponent == null ? null : pageComponent.settingEntryInterfacePrefab;
            var headerPrefab = pageComponent == null ? null : pageComponent.headerPrefab;
            if (pageComponent != null)
                UnityEngine.Object.DestroyImmediate(pageComponent);
            if (holder == null)
                holder = FindHolder(pageGo.transform);
            if (holder == null || entryPrefab == null)
            {
                UnityEngine.Object.Destroy(titleGo);
                titleGo = null;
                UnityEngine.Object.Destroy(pageGo);
                pageGo = null;
                MissingTemplate();
                return;
            }

            // Removes the template page's own entries so only this tab's rows appear.
            Clear(holder);
            pageGo.transform.SetParent(contentsRoot, false);
            // Stays hidden until the tab area selects it.
            pageGo.SetActive(false);

            var pageRect = pageGo.GetComponent<RectTransform>();
            if (pageRect == null)
            {
                UnityEngine.Object.Destroy(titleGo);
                titleGo = null;
                UnityEngine.Object.Destroy(pageGo);
                pageGo = null;
                MissingTemplate();
                return;
            }

            var rowHost = new SettingsRowHost(_scope, holder, entryPrefab, headerPrefab, 0f);
            var view = new SettingsTabView(settings, tabArea, titleGo, pageGo, pageRect, rowHost, tabTitle);
            // The tab is appended before the view is stored, and the view is stored before rows
            // are built, so a failure while building rows goes through DetachCore and removes the
            // appended tab.
            AppendTab(tabArea, tabTitle, pageRect);
            _view = view;
            // All recorded rows are built inside one batch; EndBatch runs even if a row throws.
            rowHost.BeginBatch();
            try
            {
                foreach (var row in _rows)
                    BuildRow(row);
            }
            finally { rowHost.EndBatch(); }
            MarkAttached("settings");
        }
        catch
        {
            // With no view stored yet, RemoveTab deletes the tab only if it was appended and
            // always destroys the clones; the exception is then rethrown to Refresh.
            if (_view is not null)
                DetachCore();
            else
                UiGuard.Run("settings.rollback", () =>
                    RemoveTab(tabArea, tabTitle, titleGo, pageGo), _scope.Id);
            throw;
        }
    }

    /// <summary>
    /// Works in two stages: a failed build leaves nothing behind, while a failed attach or add
    /// clears the row's view link and destroys the built view, so the row is still built again on
    /// the next attach.
    /// </summary>
    private void BuildRow(SettingsRowHandle row)
    {
        var view = _view;
        if (view is null || !view.IsAlive || row is null)
            return;
        SettingsRowView? rowView;
        try { rowView = view.RowHost.Build(row); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.row", ex, _scope.Id);
            return;
        }
        if (rowView is null)
            return;
        try { row.Attach(rowView); view.RowHost.Add(rowView); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.row.attach", ex, _scope.Id);
            row.ResetView();
            rowView.Destroy();
        }
    }

    /// <summary>
    /// Returns the first child carrying a tab title component.
    /// </summary>
    private static Transform? FindTitleTemplate(Transform titlesRoot)
    {
        if (titlesRoot == null)
            return null;
        for (var i = 0; i < titlesRoot.childCount; i++)
        {
            var child = titlesRoot.GetChild(i);
            if (child == null) continue;
            if (child.GetComponent<DiceKingdoms.Interface.TabAreaTabTitle>() != null)
                return child;
        }
        return null;
    }

    /// <summary>
    /// Prefers the first page under Contents and otherwise tries the game, video, audio and input
    /// pages of the settings object in that order.
    /// </summary>
    private static DiceKingdoms.Meta.SettingSetInterface? FindPageTemplate(
        Transform contentsRoot, DiceKingdoms.Meta.SettingSetsInterface settings)
    {
        if (contentsRoot != null)
        {
            for (var i = 0; i < contentsRoot.childCount; i++)
            {
                var child = contentsRoot.GetChild(i);
                var page = child.GetComponent<DiceKingdoms.Meta.SettingSetInterface>();
                if (page != null)
                    return page;
            }
        }
        return settings.game ?? settings.video ?? settings.audio ?? settings.input;
    }

    /// <summary>
    /// Returns null when any part of the path is missing or the content is not a RectTransform.
    /// </summary>
    private static RectTransform? FindHolder(Transform page)
    {
        if (page == null) return null;
        var scroll = page.Find("Vertical Scroll");
        var viewport = scroll == null ? null : scroll.Find("Viewport");
        var content = viewport == null ? null : viewport.Find("Content");
        return content as RectTransform;
    }

    private static void Clear(Transform holder)
    {
        // Walks backwards because DestroyImmediate removes the child at once and shifts the
        // indices of those after it.
        for (var i = holder.childCount - 1; i >= 0; i--)
        {
            var child = holder.GetChild(i);
            if (child != null)
                UnityEngine.Object.DestroyImmediate(child.gameObject);
        }
    }

    private static void DestroyLabel(GameObject go)
    {
        if (go == null) return;
        foreach (var label in go.GetComponentsInChildren<DiceKingdoms.Interface.Label>(true))
        {
            if (label != null)
                UnityEngine.Object.DestroyImmediate(label);
        }
    }

    private static void SetText(GameObject go, string text)
    {
        if (go == null) return;
        var tmp = go.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (tmp != null)
            tmp.text = text ?? string.Empty;
    }

    /// <summary>
    /// Il2Cpp arrays have a fixed size, so a new array one longer is built: with 4 tabs the new one
    /// lands at index 4, and its title object is mapped to 4 in titleIndex, which is created if
    /// absent.
    /// </summary>
    private static void AppendTab(
        DiceKingdoms.Interface.TabArea tabArea,
        DiceKingdoms.Interface.TabAreaTabTitle title,
        RectTransform content)
    {
        var old = tabArea.tabs;
        var oldCount = old is null ? 0 : old.Length;
        var next = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<
            DiceKingdoms.Interface.TabArea.TabDefinition>(oldCount + 1);
        if (old is not null)
            for (var i = 0; i < oldCount; i++)
                next[i] = old[i];
        next[oldCount] = new DiceKingdoms.Interface.TabArea.TabDefinition
        {
            title = title,
            content = content,
        };
        tabArea.tabs = next;
        if (title != null)
        {
            var map = tabArea.titleIndex;
            if (map is null)
            {
                map = new Il2CppSystem.Collections.Generic.Dictionary<GameObject, int>();
                tabArea.titleIndex = map;
            }
            map[title.gameObject] = oldCount;
        }
    }

    /// <summary>
    /// Removes the first tab matching either the title or the page, then destroys both clones in
    /// the finally block, even when the tab area is gone or removal throws.
    /// </summary>
    private static void RemoveTab(
        DiceKingdoms.Interface.TabArea tabArea,
        DiceKingdoms.Interface.TabAreaTabTitle title,
        GameObject titleGo, GameObject pageGo)
    {
        try
        {
            if (tabArea != null)
            {
                var old = tabArea.tabs;
                var index = -1;
                if (old is not null)
                    for (var i = 0; i < old.Length; i++)
                    {
                        var tab = old[i];
                        var byTitle = title != null && tab.title != null
                            && tab.title.gameObject == title.gameObject;
                        var byPage = pageGo != null && tab.content != null
                            && tab.content.gameObject == pageGo;
                        if (byTitle || byPage)
                        {
                            index = i;
                            break;
                        }
                    }
                // Rebuilds the array without the matched entry: removing index 1 of 4 moves old
                // entries 2 and 3 to 1 and 2.
                if (index >= 0 && old is not null)
                {
                    var count = old.Length - 1;
                    var next = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<
                        DiceKingdoms.Interface.TabArea.TabDefinition>(Math.Max(0, count));
                    var writeIndex = 0;
                    for (var i = 0; i < old.Length; i++)
                    {
                        if (i == index) continue;
                        if (writeIndex < next.Length) next[writeIndex++] = old[i];
                    }
                    tabArea.tabs = next;

                    // Every later index shifts, so the whole title map is rebuilt instead of one
                    // key being removed.
                    var map = tabArea.titleIndex;
                    if (map is not null)
                    {
                        map.Clear();
                        for (var i = 0; i < next.Length; i++)
                        {
                            var tab = next[i];
                            if (tab.title != null)
                                map[tab.title.gameObject] = i;
                        }
                    }

                    // An active page means this tab was showing; the first remaining tab is
                    // selected so the area is not left showing a destroyed page.
                    if (pageGo != null && pageGo.activeSelf && next.Length > 0)
                    {
                        try { tabArea.SelectTab(0); }
                        catch (Exception ex)
                        {
                            UiLog.OnceError("settings:select-after-remove",
                                "could not select another settings tab: " + ex.Message);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            UiLog.Error("settings tab removal failed: " + ex.Message);
        }
        finally
        {
            if (titleGo != null)
                UnityEngine.Object.Destroy(titleGo);
            if (pageGo != null)
                UnityEngine.Object.Destroy(pageGo);
        }
    }

    /// <summary>
    /// The view is cleared before cleanup so HasView is false meanwhile, and rows drop their links
    /// to row views about to be destroyed.
    /// </summary>
    protected override void DetachCore()
    {
        var view = _view;
        _view = null;
        if (view is null)
            return;
        for (var i = 0; i < _rows.Count; i++)
            _rows[i].ResetView();
        UiGuard.Run("settings.detach", view.Dispose, _scope.Id);
    }

    /// <summary>
    /// Logs once per tab id; because Refresh does not stop on Failed, later calls attempt the
    /// attach again.
    /// </summary>
    private void MissingTemplate()
    {
        MarkFailed("settings UI templates are unavailable");
        UiLog.OnceError("settings:no-template:" + Id,
            "settings UI templates are unavailable; the tab will be retried");
    }

    /// <summary>
    /// Hands this handle to the owner's callback, with exceptions reported rather than thrown.
    /// </summary>
    protected override void DisposeCore()
    {
        UiGuard.Run("settings.on-dispose", () => _onDispose?.Invoke(this), _scope.Id);
    }

    /// <summary>
    /// Test-formats zero under the invariant culture; a format that throws is replaced by 0.##,
    /// which renders 1.5 as 1.5 and 2 as 2.
    /// </summary>
    private static string SafeFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
            return "0.##";
        try
        {
            0f.ToString(format, CultureInfo.InvariantCulture);
            return format!;
        }
        catch
        {
            UiLog.Once("settings:format", "invalid settings number format '" + format + "'; using 0.##");
            return "0.##";
        }
    }

    /// <summary>
    /// Null entries become empty strings, and an empty or null source yields one empty option.
    /// </summary>
    private static List<string> Normalize(IEnumerable<string>? options)
    {
        var values = new List<string>();
        if (options is not null)
            foreach (var option in options)
                values.Add(option ?? string.Empty);
        if (values.Count == 0)
            values.Add(string.Empty);
        return values;
    }

    /// <summary>
    /// Exceptions from the provider are logged once per scope id and read as empty text.
    /// </summary>
    private static string SafeRead(Func<string?>? value, string ownerId)
    {
        if (value is null)
            return string.Empty;
        try { return value() ?? string.Empty; }
        catch (Exception ex)
        {
            UiLog.Once("settings:text:" + ownerId, "settings value text: " + ex.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Holds the Unity objects of one attachment, which are removed together on Dispose.
    /// </summary>
    internal sealed class SettingsTabView
    {
        private readonly DiceKingdoms.Interface.TabArea _tabArea;
        private readonly GameObject _titleGo;
        private readonly GameObject _pageGo;
        private readonly DiceKingdoms.Interface.TabAreaTabTitle _title;

        public SettingsTabView(
            DiceKingdoms.Meta.SettingSetsInterface settings,
            DiceKingdoms.Interface.TabArea tabArea,
            GameObject titleGo,
            GameObject pageGo,
            RectTransform pageRect,
            SettingsRowHost rowHost,
            DiceKingdoms.Interface.TabAreaTabTitle title)
        {
            Settings = settings;
            _tabArea = tabArea;
            _titleGo = titleGo;
            _pageGo = pageGo;
            _title = title;
            PageRect = pageRect;
            RowHost = rowHost;
        }

        public DiceKingdoms.Meta.SettingSetsInterface Settings { get; }
        public RectTransform PageRect { get; }
        public SettingsRowHost RowHost { get; }

        /// <summary>
        /// Unity's overloaded equality reports destroyed objects as null, so this turns false as
        /// soon as any of them is destroyed.
        /// </summary>
        public bool IsAlive => Settings != null && _tabArea != null
            && _titleGo != null && _pageGo != null && RowHost.IsAlive;

        /// <summary>
        /// Looks the tab up by its title object each time, because removing other tabs shifts its
        /// index.
        /// </summary>
        public void Select()
        {
            if (!IsAlive || _tabArea.tabs is null)
                return;
            try
            {
                for (var i = 0; i < _tabArea.tabs.Length; i++)
                {
                    var tab = _tabArea.tabs[i];
                    if (tab.title != null && tab.title.gameObject == _titleGo)
                    {
                        _tabArea.SelectTab(i);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                UiLog.OnceError("settings:select", "could not select settings tab: " + ex.Message);
            }
        }

        /// <summary>
        /// Disposes the row host before removing and destroying the tab objects; a failure in
        /// removal is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            RowHost.Dispose();
            try { RemoveTab(_tabArea, _title, _titleGo, _pageGo); }
            catch (Exception ex) { UiLog.Error("settings tab view cleanup failed: " + ex.Message); }
        }
    }
}
