/*
 * Lets a scope create settings tabs and settings blocks, and implements a block as a list of row
 * handles built into views on one of the game's Settings pages. SettingsApi resolves or generates
 * an id, returns an existing live handle for a repeated id, creates the handle, runs the caller's
 * build callback and registers the handle with NativeUiHost; any failure disposes it and returns
 * null. A block keeps its rows as data and, through Refresh or OnPageGenerated, builds them with a
 * SettingsRowHost made from the page's own prefabs, dropping the views whenever its page is
 * missing or regenerated. Rows added while attached are built at once, after which the host
 * re-sorts the page's blocks and the page chrome is updated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
namespace MelsaNex.UiKit.Native;
public sealed class SettingsApi
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private int _nextTabId;
    private int _nextBlockId;
    private readonly Dictionary<string, SettingsTabHandle> _tabs = new();
    private readonly Dictionary<string, SettingsBlockHandle> _blocks = new();
    internal SettingsApi(UiScope scope)
    {
        _scope = scope;
        // The runtime's native UI host is captured once; every tab and block made here registers
        // with it.
        _host = scope.Runtime.NativeUi;
    }
    public SettingsTabHandle? Add(SettingsTabSpec spec)
        => spec == null ? null : AddTab(spec.Id, spec.Title, spec.Build);

    public SettingsBlockHandle? AddBlock(SettingsBlockSpec? spec)
    {
        if (spec == null) return null;
        var created = CreateBlock(spec.Id, spec.Page, spec.Title, spec.Order, out var isNew);
        // isNew is false for an existing live block with the same id, which is handed back
        // untouched.
        if (created == null || !isNew) return created;
        if (spec.Build != null)
        {
            try { spec.Build(created); }
            catch (Exception e)
            {
                UiGuard.Report("settings.block.build", e, _scope.Id);
                UiGuard.Run("settings.block.build-cleanup", created.Dispose, _scope.Id);
                return null;
            }
        }
        // The build callback may have disposed the block; RegisterBlock handles that case.
        return RegisterBlock(created);
    }
    public SettingsBlockHandle? AddBlock(SettingsPage page, string? title = null, int order = 0)
        => AddBlock(null, page, title, order);

    /// <summary>Add a Settings block whose rows follow its ordered location.</summary>
    public SettingsBlockHandle? AddBlock(string? id, SettingsPage page, string? title = null, int order = 0)
    {
        // Without a build callback a new block goes straight to registration.
        var created = CreateBlock(id, page, title, order, out var isNew);
        return created == null || !isNew ? created : RegisterBlock(created);
    }

    /// <summary>
    /// Returns a new block with created set, the existing live block for a repeated id with created
    /// false, or null for a dead scope or a constructor failure.
    /// </summary>
    private SettingsBlockHandle? CreateBlock(string? id, SettingsPage page, string? title, int order, out bool created)
    {
        created = false;
        if (!_scope.IsAlive)
        {
            UiLog.OnceError("settings:disposed-scope", "cannot add a settings block to a disposed scope");
            return null;
        }
        string blockId;
        if (string.IsNullOrWhiteSpace(id))
        {
            // Generated ids count upward and skip any key already in use.
            do { blockId = "block-" + (++_nextBlockId); } while (_blocks.ContainsKey(blockId));
        }
        else blockId = id.Trim();
        if (_blocks.TryGetValue(blockId, out var existingBlock) && !existingBlock.IsDisposed)
        {
            UiLog.OnceError("settings:duplicate-block:" + blockId, $"settings block '{blockId}' already exists in this scope");
            return existingBlock;
        }
        // A disposed block left under this id is forgotten so the new block can take the key.
        _blocks.Remove(blockId);
        SettingsBlockHandle block;
        try
        {
            // The host's sequence number is stored with the order; the callback drops this id from
            // the dictionary when the block is disposed.
            block = new SettingsBlockHandle(_scope, _host, blockId, page, title, order, _host.NextSettingsBlockSequence(), b => _blocks.Remove(b.Id));
            if (!SkinPolicy.AllowNative(_scope.Runtime)) block.MarkUnsupported("TemplatePolicy.ManagedOnly disables native Settings pages");
        }
        catch (Exception e) { UiGuard.Report("settings.create-block", e, _scope.Id); return null; }
        _blocks[blockId] = block;
        created = true;
        return block;
    }

    /// <summary>
    /// Registration step shared by both AddBlock paths; the caller receives whatever the host
    /// returns.
    /// </summary>
    private SettingsBlockHandle? RegisterBlock(SettingsBlockHandle block)
    {
        if (block == null) return null;
        if (block.IsDisposed)
        {
            // A block disposed by its own build callback is forgotten instead of registered.
            _blocks.Remove(block.Id);
            return null;
        }
        try { return _host.Register(block); }
        catch (Exception e)
        {
            UiGuard.Report("settings.attach-block", e, _scope.Id);
            _blocks.Remove(block.Id);
            // Registration failure: the entry is dropped before the block is disposed.
            UiGuard.Run("settings.block-cleanup", block.Dispose, _scope.Id);
            return null;
        }
    }

    /// <summary>
    /// Follows the same id rules as blocks, with "tab-N" for generated ids; a blank title falls
    /// back to the id.
    /// </summary>
    public SettingsTabHandle? AddTab(string? id, string title, Action<SettingsTabHandle>? build = null)
    {
        SettingsTabHandle? tab = null;
        if (!_scope.IsAlive)
        {
            UiLog.OnceError("settings:disposed-scope", "cannot add a settings tab to a disposed scope");
            return null;
        }
        string tabId;
        if (string.IsNullOrWhiteSpace(id)) { do { tabId = "tab-" + (++_nextTabId); } while (_tabs.ContainsKey(tabId)); }
        else tabId = id.Trim();
        if (_tabs.TryGetValue(tabId, out var existing) && !existing.IsDisposed)
        {
            UiLog.OnceError("settings:duplicate:" + tabId, $"settings tab '{tabId}' already exists in this scope");
            return existing;
        }
        _tabs.Remove(tabId);
        try
        {
            tab = new SettingsTabHandle(_scope, _host, tabId, string.IsNullOrWhiteSpace(title) ? tabId : title,
                t => _tabs.Remove(t.Id));
            if (!SkinPolicy.AllowNative(_scope.Runtime)) tab.MarkUnsupported("TemplatePolicy.ManagedOnly disables native settings tabs");
        }
        catch (Exception e) { UiGuard.Report("settings.create-tab", e, _scope.Id); return null; }
        // Entered in the map before build runs, so a tab disposed by its build callback removes
        // itself.
        _tabs[tabId] = tab;
        try { build?.Invoke(tab); }
        catch (Exception e)
        {
            UiGuard.Report("settings.build", e, _scope.Id);
            RemoveTab(tabId, tab);
            return null;
        }
        // The build callback disposed the tab, so it is forgotten rather than registered.
        if (tab.IsDisposed) { _tabs.Remove(tabId); return null; }
        try { return _host.Register(tab); }
        catch (Exception e)
        {
            UiGuard.Report("settings.attach", e, _scope.Id);
            RemoveTab(tabId, tab);
            return null;
        }
    }

    /// <summary>
    /// Drops the map entry, then disposes the tab, with any dispose error routed through UiGuard.
    /// </summary>
    private void RemoveTab(string id, SettingsTabHandle tab)
    {
        _tabs.Remove(id);
        UiGuard.Run("settings.cleanup", tab.Dispose, _scope.Id);
    }
}

/// <summary>
/// A block of rows on one of the game's Settings pages, built from that page's
/// own row and header prefabs.
/// </summary>
public sealed partial class SettingsBlockHandle : NativeHandle
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private readonly Action<SettingsBlockHandle>? _onDispose;
    /// <summary>
    /// The page these rows were last built on; null while detached.
    /// </summary>
    private SettingSetInterface? _pageSet;
    /// <summary>
    /// Builds and holds the row views on that page; replaced on each rebuild and disposed on
    /// detach.
    /// </summary>
    private SettingsRowHost? _rowHost;
    /// <summary>
    /// Row data in display order; it outlives detaching, so the same rows can be rebuilt on a later
    /// page.
    /// </summary>
    private readonly List<SettingsRowHandle> _rows = new();

    internal SettingsBlockHandle(UiScope scope, NativeUiHost host, string id, SettingsPage page,
        string? title, int order, int sequence, Action<SettingsBlockHandle>? onDispose) : base(scope, host, id)
    {
        _scope = scope;
        _host = host;
        _onDispose = onDispose;
        Page = page;
        Title = string.IsNullOrWhiteSpace(title) ? null : title;
        Order = order;
        Sequence = sequence;
        // A title becomes the block's first row, as a header.
        if (Title != null) _rows.Add(new SettingsRowHandle(_scope.Id, SettingsRowKind.Header, Title));
    }

    public SettingsPage Page { get; }
    public string? Title { get; }
    public int Order { get; }
    internal int Sequence { get; }
    public bool HasRows => _rows.Count > 0;
    /// <summary>
    /// True only if at least one row currently has a built view; a block can have rows yet none
    /// attached while it waits for its page.
    /// </summary>
    internal bool HasAttachedRows
    {
        get
        {
            for (var i = 0; i < _rows.Count; i++) if (_rows[i].IsAttached) return true;
            return false;
        }
    }
    /// <summary>
    /// Live only while both the page's holder and the row host still exist.
    /// </summary>
    internal bool IsPageAlive => _pageSet != null && _pageSet!.holder != null && _rowHost != null && _rowHost.IsAlive;
    /// <summary>
    /// Compares the underlying native objects by pointer rather than the managed wrappers.
    /// </summary>
    internal bool IsOnPage(SettingSetInterface? set) => set != null && _pageSet != null
        && _pageSet.Pointer == set.Pointer;
    /// <summary>
    /// The rows stay as they are while the block is on this live page and no built row view has
    /// been destroyed under it (a regenerated page); rows that never built are not retried here.
    /// </summary>
    private bool CanKeep(SettingSetInterface? set)
    {
        // Leaving the page or losing any built view forces a full rebuild.
        if (!IsPageAlive || !IsOnPage(set)) return false;
        for (var i = 0; i < _rows.Count; i++) if (_rows[i].View != null && !_rows[i].View.IsAlive) return false;
        return true;
    }
    internal IReadOnlyList<SettingsRowHandle> Rows => _rows;

    public SettingsRowHandle AddHeader(string text)
        => AddRow(SettingsRowKind.Header, text, _ => { });

    public SettingsRowHandle AddToggle(string label, bool value, Action<bool>? changed)
        => AddRow(SettingsRowKind.Toggle, label, row => { row.BoolValue = value; row.BoolChanged = changed; });

    public SettingsRowHandle AddSlider(string label, float min, float max, float value,
        Action<float>? changed, string format = "0.##", bool wholeNumbers = false)
        => AddRow(SettingsRowKind.Slider, label, row =>
        {
            // Non-finite bounds fall back to 0 and Min + 1; an inverted range is repaired, e.g.
            // min 5 and max 2 give Max 6, and a value of 10 then clamps to 6.
            row.Min = UiGuard.Finite(min, 0f); row.Max = UiGuard.Finite(max, row.Min + 1f);
            if (row.Max <= row.Min) row.Max = row.Min + 1f;
            row.FloatValue = UnityEngine.Mathf.Clamp(UiGuard.Finite(value, row.Min), row.Min, row.Max);
            row.WholeNumbers = wholeNumbers;
            // Rounding happens after clamping, so 5.4 becomes 5.
            if (wholeNumbers) row.FloatValue = UnityEngine.Mathf.Round(row.FloatValue);
            row.Format = SafeFormat(format);
            row.FloatChanged = changed;
        });

    public SettingsRowHandle AddDropdown(string label, IEnumerable<string> options, int index,
        Action<int>? changed)
        => AddRow(SettingsRowKind.Dropdown, label, row =>
        {
            // An enumeration that throws leaves one empty option instead of breaking the row.
            try { row.Options = Normalize(options); }
            catch (Exception e)
            {
                UiGuard.Report("settings.dropdown-options", e, _scope.Id);
                row.Options = new List<string> { string.Empty };
            }
            // With three options, index 7 becomes 2 and -1 becomes 0; with the single placeholder
            // option it is always 0.
            row.Index = UnityEngine.Mathf.Clamp(index, 0, UnityEngine.Mathf.Max(0, row.Options.Count - 1));
            row.IntChanged = changed;
        });

    public SettingsRowHandle AddButton(string label, string? buttonText, Action? clicked)
        => AddRow(SettingsRowKind.Button, label, row =>
        {
            // A blank button caption shows "Open".
            row.ButtonText = string.IsNullOrWhiteSpace(buttonText) ? "Open" : buttonText;
            row.Clicked = clicked;
        });

    public SettingsRowHandle AddButtons(string label, params (string Text, Action? Click)[] buttons)
        => AddRow(SettingsRowKind.Buttons, label, row =>
        {
            if (buttons != null) foreach (var (text, click) in buttons)
                row.Buttons.Add(new SettingsButtonDefinition(text, click));
            // A row always gets at least one button; with none given it shows "OK" with no action.
            if (row.Buttons.Count == 0) row.Buttons.Add(new SettingsButtonDefinition("OK", null));
        });

    public SettingsRowHandle AddStepper(string label, Func<string>? valueText, Action<int>? step)
        => AddRow(SettingsRowKind.Stepper, label, row =>
        {
            row.TextProvider = valueText;
            // The text is read once now; the provider itself is kept on the row as well.
            row.Text = valueText == null ? string.Empty : SafeRead(valueText, _scope.Id);
            row.IntChanged = step;
        });

    public SettingsRowHandle AddKey(string label, string? keyText, Action? clicked)
        => AddRow(SettingsRowKind.Key, label, row =>
        {
            row.Text = keyText ?? string.Empty;
            row.Clicked = clicked;
        });

    public SettingsRowHandle AddInfo(string text)
        => AddRow(SettingsRowKind.Info, null, row => row.Text = text ?? string.Empty);

    private SettingsRowHandle AddRow(SettingsRowKind kind, string? label, Action<SettingsRowHandle> configure)
    {
        // Adding to a disposed block logs once and gives no row.
        if (IsDisposed) { UiLog.OnceError("settings:block-disposed", "cannot add a settings row to a disposed block"); return null; }
        var row = new SettingsRowHandle(_scope.Id, kind, label);
        configure(row);
        _rows.Add(row);
        // On a live page the row is built at once; because its view is appended, the page's blocks
        // are re-sorted and the chrome updated.
        if (_rowHost != null && _rowHost.IsAlive)
        {
            BuildRow(row);
            UiGuard.Run("settings.block.reorder", () => _host.ReorderSettingsBlocks(_pageSet), _scope.Id);
            UpdateChrome(_pageSet);
        }
        return row;
    }

    internal override void Refresh(NativeScene scene)
    {
        if (IsDisposed || State == NativeState.Unsupported) return;
        SettingSetInterface? set;
        // A lookup that throws marks the block failed; a page that is simply absent is handled
        // below as waiting.
        try { set = SettingsPages.Find(Page); }
        catch (Exception e) { UiGuard.Report("settings.block.find", e, _scope.Id); MarkFailed("could not find the requested Settings page"); return; }
        if (set == null)
        {
            UiLog.InfoOnce("settings:block-missing:" + Id, $"settings block {Id} is waiting for the {Page} page");
            // Views belonging to a page that is gone are dropped; the row data stays for the next
            // attach.
            DetachRows();
            MarkWaiting("waiting for the " + Page + " Settings page");
            return;
        }
        // Views still valid on this page are left as they are.
        if (CanKeep(set)) { MarkAttached("settings"); return; }
        try { AttachToPage(set, force: false); }
        catch (Exception e) { UiGuard.Report("settings.block.attach", e, _scope.Id); DetachRows(); MarkFailed("settings block could not be attached"); UpdateChrome(set); return; }
        // AttachToPage leaves no row host when the page has no row prefab, which is treated as a
        // failure.
        if (_rowHost == null) { MarkFailed("settings page templates are unavailable"); UpdateChrome(set); }
        else MarkAttached("settings");
    }

    internal void OnPageGenerated(SettingSetInterface? set)
    {
        // The page was regenerated, so the rows are rebuilt even if they look attached.
        if (IsDisposed || State == NativeState.Unsupported || set == null) return;
        try { AttachToPage(set, force: true); }
        catch (Exception e) { UiGuard.Report("settings.block.rebuild", e, _scope.Id); DetachRows(); MarkFailed("settings block could not be rebuilt"); UpdateChrome(set); return; }
        if (_rowHost == null) { MarkFailed("settings page templates are unavailable"); UpdateChrome(set); }
        else MarkAttached("settings");
    }

    private void AttachToPage(SettingSetInterface set, bool force)
    {
        if (set == null || set.holder == null) throw new InvalidOperationException("settings page has no holder");
        if (!force && CanKeep(set)) return;
        // Any previous row host is disposed before building on the new page.
        DetachRows();
        var entryPrefab = set.settingEntryInterfacePrefab;
        var headerPrefab = set.headerPrefab;
        // Returning here leaves _rowHost null, which the callers read as missing templates.
        if (entryPrefab == null) { UiLog.OnceError("settings:block-entry", "settings page has no row prefab"); return; }
        // The content's left offset is measured on the page and handed to the row host.
        var contentLeft = SettingsPageChrome.MeasureContentLeft(set);
        var host = new SettingsRowHost(_scope, set.holder, entryPrefab, headerPrefab, contentLeft);
        _pageSet = set; _rowHost = host;
        host.BeginBatch();
        // EndBatch runs in finally, so a throwing row never leaves the host inside a batch.
        try { foreach (var row in _rows) BuildRow(row); }
        finally { host.EndBatch(); }
        _host.ReorderSettingsBlocks(set);
        UpdateChrome(set);
        UnityEngine.UI.LayoutRebuilder.MarkLayoutForRebuild(set.holder);
    }

    private void UpdateChrome(SettingSetInterface? set)
    {
        if (set == null) return;
        // Other blocks on the same page count too, so the chrome reflects the whole page rather
        // than this block alone.
        var hasRows = HasAttachedRows || _host.HasAttachedSettingsRows(Page, this);
        UiGuard.Run("settings.block.chrome", () => SettingsPageChrome.Apply(set, hasRows), _scope.Id);
    }

    private void BuildRow(SettingsRowHandle row)
    {
        var host = _rowHost;
        if (host == null || row == null) return;
        SettingsRowView? view;
        // A row that fails to build is skipped; the other rows still build.
        try { view = host.Build(row); }
        catch (Exception e) { UiGuard.Report("settings.block.row", e, _scope.Id); return; }
        if (view == null) return;
        try { row.Attach(view); host.Add(view); }
        catch (Exception e)
        {
            UiGuard.Report("settings.block.row.attach", e, _scope.Id);
            // If attaching fails, the row is reset and the orphaned view destroyed.
            row.ResetView();
            view.Destroy();
        }
    }

    private void DetachRows()
    {
        var host = _rowHost;
        // Fields are cleared before the host is disposed, so nothing keeps pointing at a host
        // whose disposal threw.
        _rowHost = null; _pageSet = null;
        for (var i = 0; i < _rows.Count; i++) _rows[i].ResetView();
        if (host != null) UiGuard.Run("settings.block.detach", host.Dispose, _scope.Id);
    }

    protected override void DetachCore() => DetachRows();

    protected override void DisposeCore()
    {
        // The callback removes this block from its SettingsApi; the host is notified afterwards.
        UiGuard.Run("settings.block.on-dispose", () => _onDispose?.Invoke(this), _scope.Id);
        try { _scope.Runtime.NativeUi.OnSettingsBlockDisposed(this); }
        catch (Exception e) { UiLog.OnceError("settings:block-dispose", "settings block disposal failed: " + e); }
    }

    private static string SafeFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format)) return "0.##";
        // Formats zero with the invariant culture as a test; a format string that throws falls
        // back to "0.##".
        try { 0f.ToString(format, CultureInfo.InvariantCulture); return format!; }
        catch { UiLog.Once("settings:format", "invalid settings number format '" + format + "'; using 0.##"); return "0.##"; }
    }

    private static List<string> Normalize(IEnumerable<string>? options)
    {
        var result = new List<string>();
        // Null options become empty strings and an empty list gets one empty option, so a dropdown
        // always has an entry.
        if (options != null) foreach (var option in options) result.Add(option ?? string.Empty);
        if (result.Count == 0) result.Add(string.Empty);
        return result;
    }

    private static string SafeRead(Func<string>? value, string ownerId)
    {
        if (value == null) return string.Empty;
        // A provider that throws or returns null yields an empty string; the error is logged once
        // per scope.
        try { return value() ?? string.Empty; }
        catch (Exception e) { UiLog.Once("settings:text:" + ownerId, "settings value text: " + e.Message); return string.Empty; }
    }
}
