/*
 * Keeps a settings block's rows as data and builds them into views on the matching game Settings
 * page through a SettingsRowHost made from that page's row and header prefabs. Refresh looks the
 * page up, leaves valid views in place, and otherwise detaches and rebuilds; OnPageGenerated
 * always rebuilds. The block's state moves among waiting, attached and failed, and every rebuild
 * re-sorts the page's blocks and updates the page chrome. Rows can be added at any time but are
 * built at once only while the block sits on a live page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

/// <summary>
/// A slice of one of the game's own settings pages, optionally titled.
/// Multiple loaded mods can add isolated blocks to the same native page.
/// </summary>
public sealed class SettingsBlockHandle : NativeHandle
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private readonly Action<SettingsBlockHandle>? _onDispose;
    /// <summary>
    /// Page the current views live on; cleared whenever the rows are detached.
    /// </summary>
    private SettingSetInterface? _pageSet;
    private SettingsRowHost? _rowHost;
    /// <summary>
    /// Row definitions survive detaching and are rebuilt on each attach.
    /// </summary>
    private readonly List<SettingsRowHandle> _rows = new();

    internal SettingsBlockHandle(UiScope scope, NativeUiHost host, string id, SettingsPage page,
        string? title, int order, int sequence, Action<SettingsBlockHandle>? onDispose)
        : base(scope, host, id)
    {
        _scope = scope;
        _host = host;
        _onDispose = onDispose;
        Page = page;
        Title = string.IsNullOrWhiteSpace(title) ? null : title;
        Order = order;
        Sequence = sequence;
        // A non-blank title is stored as a leading header row.
        if (Title != null) _rows.Add(new SettingsRowHandle(_scope.Id, SettingsRowKind.Header, Title));
    }

    public SettingsPage Page { get; }
    public string? Title { get; }
    public int Order { get; }
    internal int Sequence { get; }
    public bool HasRows => _rows.Count > 0;
    internal bool HasAttachedRows
    {
        get
        {
            for (var i = 0; i < _rows.Count; i++) if (_rows[i].IsAttached) return true;
            return false;
        }
    }
    /// <summary>
    /// The page only counts as live while its holder and the row host both exist.
    /// </summary>
    internal bool IsPageAlive => _pageSet != null && _pageSet.holder != null && _rowHost != null && _rowHost.IsAlive;
    /// <summary>
    /// Page identity is decided by native pointer, not by the managed wrapper.
    /// </summary>
    internal bool IsOnPage(SettingSetInterface? set) => set != null && _pageSet != null &&
        _pageSet.Pointer == set.Pointer;
    internal IReadOnlyList<SettingsRowHandle> Rows => _rows;

    public SettingsRowHandle AddHeader(string text) => AddRow(SettingsRowKind.Header, text, _ => { });

    public SettingsRowHandle AddToggle(string label, bool value, Action<bool>? changed) =>
        AddRow(SettingsRowKind.Toggle, label, row =>
        {
            row.BoolValue = value;
            row.BoolChanged = changed;
        });

    public SettingsRowHandle AddSlider(string label, float min, float max, float value, Action<float>? changed,
        string format = "0.##", bool wholeNumbers = false) => AddRow(SettingsRowKind.Slider, label, row =>
        {
            row.Min = UiGuard.Finite(min);
            row.Max = UiGuard.Finite(max, row.Min + 1f);
            // Repairs an empty or inverted range: min 3 and max 3 give Max 4.
            if (row.Max <= row.Min) row.Max = row.Min + 1f;
            row.FloatValue = Mathf.Clamp(UiGuard.Finite(value, row.Min), row.Min, row.Max);
            row.WholeNumbers = wholeNumbers;
            // With whole numbers a clamped 2.6 rounds to 3.
            if (wholeNumbers) row.FloatValue = Mathf.Round(row.FloatValue);
            row.Format = SafeFormat(format);
            row.FloatChanged = changed;
        });

    public SettingsRowHandle AddDropdown(string label, IEnumerable<string>? options, int index, Action<int>? changed) =>
        AddRow(SettingsRowKind.Dropdown, label, row =>
        {
            try { row.Options = Normalize(options); }
            catch (Exception ex)
            {
                UiGuard.Report("settings.dropdown-options", ex, _scope.Id);
                row.Options = new List<string> { string.Empty };
            }
            // Index is pulled into the option range: two options and index 5 give 1.
            row.Index = Mathf.Clamp(index, 0, Mathf.Max(0, row.Options.Count - 1));
            row.IntChanged = changed;
        });

    public SettingsRowHandle AddButton(string label, string? buttonText, Action? clicked) =>
        AddRow(SettingsRowKind.Button, label, row =>
        {
            row.ButtonText = string.IsNullOrWhiteSpace(buttonText) ? "Open" : buttonText!;
            row.Clicked = clicked;
        });

    public SettingsRowHandle AddButtons(string? label, params (string Text, Action? Click)[] buttons) =>
        AddRow(SettingsRowKind.Buttons, label, row =>
        {
            if (buttons != null) foreach (var value in buttons) row.Buttons.Add(new SettingsButtonDefinition(value.Text, value.Click));
            // An empty or null button list still produces a single "OK" button.
            if (row.Buttons.Count == 0) row.Buttons.Add(new SettingsButtonDefinition("OK"));
        });

    public SettingsRowHandle AddStepper(string label, Func<string>? valueText, Action<int>? step) =>
        AddRow(SettingsRowKind.Stepper, label, row =>
        {
            row.TextProvider = valueText;
            // The stepper's text is read now, with failures turned into an empty string.
            row.Text = valueText == null ? string.Empty : SafeRead(valueText, _scope.Id);
            row.IntChanged = step;
        });

    public SettingsRowHandle AddKey(string label, string? keyText, Action? clicked) =>
        AddRow(SettingsRowKind.Key, label, row =>
        {
            row.Text = keyText ?? string.Empty;
            row.Clicked = clicked;
        });

    public SettingsRowHandle AddInfo(string text) => AddRow(SettingsRowKind.Info, null, row => row.Text = text ?? string.Empty);

    private SettingsRowHandle? AddRow(SettingsRowKind kind, string? label, Action<SettingsRowHandle> configure)
    {
        if (IsDisposed)
        {
            UiLog.OnceError("settings:block-disposed", "cannot add a settings row to a disposed block");
            return null;
        }
        var row = new SettingsRowHandle(_scope.Id, kind, label);
        configure(row);
        _rows.Add(row);
        // Rows added before the block is attached are only stored and get built on the next
        // attach.
        if (_rowHost != null && _rowHost.IsAlive)
        {
            BuildRow(row);
            // The new view is appended at the end, so the page's block order must be restored.
            UiGuard.Run("settings.block.reorder", () => _host.ReorderSettingsBlocks(_pageSet), _scope.Id);
            UpdateChrome(_pageSet);
        }
        return row;
    }

    internal override void Refresh(NativeScene scene)
    {
        if (IsDisposed || State == NativeState.Unsupported) return;
        SettingSetInterface? set;
        try { set = SettingsPages.Find(Page); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.block.find", ex, _scope.Id);
            MarkFailed("could not find the requested Settings page");
            return;
        }
        if (set == null)
        {
            // Logged once per block id while the page is absent.
            UiLog.InfoOnce("settings:block-missing:" + Id, $"settings block {Id} is waiting for the {Page} page");
            // Never retain handles whose backing containers belonged to the old page.
            DetachRows();
            MarkWaiting("waiting for the " + Page + " Settings page");
            return;
        }
        // The block is already on this live page with intact views.
        if (CanKeep(set))
        {
            MarkAttached("settings");
            return;
        }
        try { AttachToPage(set, force: false); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.block.attach", ex, _scope.Id);
            // A failed attach drops any partly built views before the failure is recorded.
            DetachRows();
            MarkFailed("settings block could not be attached");
            UpdateChrome(set);
            return;
        }
        // No row host after AttachToPage means the page lacked a row prefab.
        if (_rowHost != null) MarkAttached("settings");
        else
        {
            MarkFailed("settings page templates are unavailable");
            UpdateChrome(set);
        }
    }

    internal void OnPageGenerated(SettingSetInterface? set)
    {
        // Unsupported or disposed blocks ignore page regeneration.
        if (IsDisposed || State == NativeState.Unsupported || set == null) return;
        // force skips the keep check, since a regenerated page has destroyed the old views.
        try { AttachToPage(set, force: true); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.block.rebuild", ex, _scope.Id);
            DetachRows();
            MarkFailed("settings block could not be rebuilt");
            UpdateChrome(set);
            return;
        }
        if (_rowHost != null) MarkAttached("settings");
        else
        {
            MarkFailed("settings page templates are unavailable");
            UpdateChrome(set);
        }
    }

    private void AttachToPage(SettingSetInterface set, bool force)
    {
        // A page without a holder has nowhere to put rows, so attaching throws and the caller
        // marks the block failed.
        if (set == null || set.holder == null) throw new InvalidOperationException("settings page has no holder");
        if (!force && CanKeep(set)) return; // opening a page must not rebuild already-live rows
        DetachRows();

        var entryTemplate = set.settingEntryInterfacePrefab;
        var headerTemplate = set.headerPrefab;
        if (entryTemplate == null)
        {
            // With no row prefab nothing is built and _rowHost stays null.
            UiLog.OnceError("settings:block-entry", "settings page has no row prefab");
            return;
        }
        var measuredLeft = SettingsPageChrome.MeasureContentLeft(set);
        var rows = new SettingsRowHost(_scope, set.holder, entryTemplate, headerTemplate, measuredLeft);
        _pageSet = set;
        _rowHost = rows;
        // Rows are built inside one batch; EndBatch runs even when a build throws.
        rows.BeginBatch();
        try { foreach (var row in _rows) BuildRow(row); }
        finally { rows.EndBatch(); }
        // Rows are appended; restore the page's block order.
        _host.ReorderSettingsBlocks(set);
        UpdateChrome(set);
        // Forces the page's layout to recompute after rows were added.
        LayoutRebuilder.MarkLayoutForRebuild(set.holder);
    }

    private void UpdateChrome(SettingSetInterface? set)
    {
        if (set == null) return;
        // The chrome treats the page as having rows if this or any other block on it has attached
        // rows.
        var hasRows = HasAttachedRows || _host.HasAttachedSettingsRows(Page, this);
        UiGuard.Run("settings.block.chrome", () => SettingsPageChrome.Apply(set, hasRows), _scope.Id);
    }

    private void BuildRow(SettingsRowHandle row)
    {
        var rows = _rowHost;
        if (rows == null || row == null) return;
        SettingsRowView? view;
        // Build failures affect only this row.
        try { view = rows.Build(row); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.block.row", ex, _scope.Id);
            return;
        }
        if (view == null) return;
        try
        {
            row.Attach(view);
            rows.Add(view);
        }
        catch (Exception ex)
        {
            UiGuard.Report("settings.block.row.attach", ex, _scope.Id);
            // The row forgets the view and the view is destroyed, so no half-attached view stays
            // on the page.
            row.ResetView();
            view.Destroy();
        }
    }

    private void DetachRows()
    {
        var rows = _rowHost;
        // References are cleared first so a failing host dispose cannot leave them set.
        _rowHost = null;
        _pageSet = null;
        for (var i = 0; i < _rows.Count; i++) _rows[i].ResetView();
        if (rows != null) UiGuard.Run("settings.block.detach", rows.Dispose, _scope.Id);
    }

    protected override void DetachCore() => DetachRows();

    protected override void DisposeCore()
    {
        // The dispose callback runs under UiGuard before the host is told the block is gone.
        UiGuard.Run("settings.block.on-dispose", () => _onDispose?.Invoke(this), _scope.Id);
        try { _scope.Runtime.NativeUi.OnSettingsBlockDisposed(this); }
        catch (Exception ex) { UiLog.OnceError("settings:block-dispose", "settings block disposal failed: " + ex); }
    }

    private static string SafeFormat(string? format)
    {
        if (string.IsNullOrWhiteSpace(format)) return "0.##";
        // An invalid format throws when applied to zero and is replaced by "0.##".
        try { ((float)0).ToString(format!, CultureInfo.InvariantCulture); return format!; }
        catch { UiLog.Once("settings:format", "invalid settings number format '" + format + "'; using 0.##"); return "0.##"; }
    }

    private static List<string> Normalize(IEnumerable<string>? options)
    {
        var result = new List<string>();
        if (options != null) foreach (var option in options) result.Add(option ?? string.Empty);
        // An empty option list is padded with one empty entry.
        if (result.Count == 0) result.Add(string.Empty);
        return result;
    }

    private static string SafeRead(Func<string>? value, string ownerId)
    {
        if (value == null) return string.Empty;
        // Null results and exceptions from the provider both become an empty string.
        try { return value() ?? string.Empty; }
        catch (Exception ex) { UiLog.Once("settings:text:" + ownerId, "settings value text: " + ex.Message); return string.Empty; }
    }
}
