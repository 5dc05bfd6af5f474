/*
 * Shows a two-pane mod settings window, where a click on a mod in the left list fills the right
 * pane with that mod's settings, one control row per entry. Open scans the config catalog and
 * builds the window once; later calls only re-show it or bring it forward. Each row goes through a
 * ConfigEntryAdapter and leaves a RowBinding in _rowBindings, so that user edits and
 * SettingChanged events from the selected mod's ConfigFile update only the matching control. The
 * SettingChanged subscription follows the selection: it is dropped and re-attached on every
 * selection change, reload or catalog refresh, and on close or dispose. Close and Dispose both
 * clear the cached UI handles so that a later Open rebuilds from scratch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Custom;
using TMPro;
using UnityEngine;

namespace ConfigMenu;

/// <summary>
/// ConfigMenu's own window.
///
/// Layout is a two-pane master/detail panel over <see cref="UiWindow"/>:
///   - left pane: a scroll of every mod that has a config file;
///   - right pane: a tool row plus a scroll listing the selected mod's grouped
///     settings, one row per <see cref="ConfigEntryAdapter"/>.
/// The right pane is rebuilt wholesale on selection changes; single-value
/// changes instead refresh the affected row in place, so the checkbox/slider in
/// hand never gets destroyed and re-created under the user's cursor.
/// </summary>
internal sealed class ConfigWindow : IDisposable
{
    /// <summary>
    /// Colours are RGBA with components from 0 to 1; the header colour is also used for ordinary
    /// status messages.
    /// </summary>
    private static readonly UnityEngine.Color HeaderColor = new(0.95f, 0.83f, 0.55f, 1f);
    private static readonly UnityEngine.Color DimColor = new(0.72f, 0.68f, 0.60f, 1f);
    private static readonly UnityEngine.Color ErrorColor = new(1f, 0.42f, 0.38f, 1f);

    private readonly UiScope _scope;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Left-pane buttons keyed by plugin GUID, so a selection change can flip their Selected state
    /// without rebuilding the list.
    /// </summary>
    private readonly Dictionary<string, UiButton> _pluginButtons = new();
    /// <summary>
    /// One binding per visible row, keyed by the same ConfigEntryBase object that user edits and
    /// SettingChanged events report, so both paths find the row to refresh.
    /// </summary>
    private readonly Dictionary<ConfigEntryBase, RowBinding> _rowBindings = new();

    /// <summary>
    /// Replaced wholesale by each catalog scan; starts empty so SelectedPlugin and SaveAll work
    /// before the first Open.
    /// </summary>
    private List<PluginConfig> _plugins = new();
    private UiWindow? _window;
    private UiContainer? _pluginList;
    private UiScroll? _pluginScroll;
    private UiScroll? _entryScroll;
    private UiText? _pluginTitle;
    private UiText? _pluginMeta;
    private UiText? _status;
    private string? _selectedGuid;

    /// <summary>
    /// The file and handler are kept together so that Unsubscribe can detach the exact delegate it
    /// attached, even after the selection has moved to another file.
    /// </summary>
    private ConfigFile? _subscribedFile;
    private EventHandler<SettingChangedEventArgs>? _settingChanged;
    private bool _disposed;

    public ConfigWindow(UiScope scope, ManualLogSource log)
    {
        _scope = scope;
        _log = log;
    }

    /// <summary>Show or close the window from its top-bar button.</summary>
    public void Toggle()
    {
        // After Dispose the window is never rebuilt, so a late button press is a no-op.
        if (_disposed)
        {
            return;
        }

        try
        {
            // Only a live, visible window is closed; a hidden or destroyed one falls through to
            // Open, which shows or rebuilds it.
            if (_window != null && _window.IsAlive && _window.IsVisible)
            {
                _window.Close();
                return;
            }

            Open();
        }
        catch (Exception exception)
        {
            _log.LogError($"ConfigMenu: could not toggle the window: {exception}");
        }
    }

    /// <summary>Show the window, building it on first use and bringing it to front after.</summary>
    public void Open()
    {
        if (_disposed || _scope.IsDisposed)
        {
            return;
        }

        try
        {
            // A window that is still alive keeps its built state, so reopening does not rescan
            // config files; only the Refresh button or a rebuild after close does.
            if (_window != null && _window.IsAlive)
            {
                if (!_window.IsVisible)
                {
                    _window.Show();
                }

                _window.BringToFront();
                return;
            }

            // The catalog must be scanned before building, because BuildWindow picks the initial
            // selection and fills both panes from _plugins.
            RefreshCatalog();
            BuildWindow();
        }
        catch (Exception exception)
        {
            _log.LogError($"ConfigMenu: could not open the window: {exception}");
        }
    }

    /// <summary>Tear the window down. Safe to call more than once.</summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so that a re-entrant Toggle or Open during teardown returns at once.
        _disposed = true;
        Unsubscribe();
        // The field is cleared before disposing, so anything that runs during window.Dispose, such
        // as a close callback, sees no window and cannot dispose it a second time.
        var window = _window;
        _window = null;
        if (window != null)
        {
            try
            {
                window.Dispose();
            }
            catch (Exception exception)
            {
                _log.LogWarning($"ConfigMenu: window cleanup failed: {exception.Message}");
            }
        }

        ResetViewFields();
    }

    // ------------------------------------------------------------------
    // Build
    // ------------------------------------------------------------------

    private void BuildWindow()
    {
        // Runs before the lists are built so the left pane can mark the selected button and the
        // right pane has a mod to show.
        EnsureSelection();
        _pluginButtons.Clear();
        _rowBindings.Clear();

        // The builder callbacks below store the controls they create in fields; any that come back
        // null leave their field null, and later code skips them through null checks.
        var window = _scope.Custom.Window(w =>
        {
            w.Title("Mod Configuration")
                .Size(920, 620)
                .Center()
                .Draggable(true)
                .Closable(true)
                .Fullscreenable(true)
                .FullscreenButton(true)
                .Ornament(OrnamentStyle.Gradient)
                .OnClose(HandleClosed);
            w.Body.Row(bodyRow =>
            {
                // --- left: the mod list ---
                bodyRow.Column(left =>
                {
                    left.Text("Mods")?.Size(18)
                        .Color(HeaderColor);
                    // The list container is kept so RefreshCatalog can rebuild the mod buttons in
                    // place inside the same scroll.
                    _pluginScroll = left.Scroll(list =>
                    {
                        _pluginList = list;
                        BuildPluginList(list);
                    })
                        ?.FillHeight();
                })?.FixedW(232).FillHeight();

                // --- right: the selected mod's settings ---
                bodyRow.Column(right =>
                {
                    _pluginTitle = right.Text(string.Empty)?.Size(18).Color(HeaderColor);
                    _pluginMeta = right.Text(string.Empty)?.Size(12).Color(DimColor);
                    right.Row(tools =>
                    {
                        tools.Button("Refresh", RefreshClicked)?.FixedW(90);
                        tools.Button("Reload", ReloadClicked)?.FixedW(90);
                        tools.Button("Save all", SaveAllClicked)?.FixedW(90);
                    })?.Height(34)?.Spacing(8);
                    _status = right.Text("Ready.")?.Size(13).Color(DimColor);
                    // The entry rows are built inside the scroll's content; later rebuilds reuse
                    // _entryScroll.Content instead of creating a new scroll.
                    _entryScroll = right.Scroll(list => BuildEntries(list));
                    _entryScroll?.FillHeight();
                })?.WeightW(1f).FillHeight();
            })?.FillHeight();
        });

        // On failure every view field keeps what the callbacks set, but with _window null the next
        // Open retries the whole build.
        if (window == null)
        {
            _window = null;
            _log.LogError("ConfigMenu: the window could not be created.");
            return;
        }

        _window = window;
        // The header and subscription come after _window is assigned because they read the
        // selection and the text fields that the build just filled.
        UpdateHeader();
        Subscribe();
        Status("Ready.");
    }

    /// <summary>The user closed the window: drop our handle without disposing it twice.</summary>
    private void HandleClosed()
    {
        // No Dispose here: the window is closing itself, and this only drops the handle, the event
        // subscription and the stale control references.
        Unsubscribe();
        _window = null;
        ResetViewFields();
    }

    private void ResetViewFields()
    {
        // Stale references must not survive a close, because Refresh and Subscribe would otherwise
        // write into destroyed controls.
        _pluginList = null;
        _pluginScroll = null;
        _entryScroll = null;
        _pluginTitle = null;
        _pluginMeta = null;
        _status = null;
        _pluginButtons.Clear();
        _rowBindings.Clear();
    }

    // ------------------------------------------------------------------
    // Selection + catalog
    // ------------------------------------------------------------------

    private PluginConfig? SelectedPlugin => string.IsNullOrEmpty(_selectedGuid)
        ? null
        : _plugins.FirstOrDefault(p => p.Guid == _selectedGuid);

    /// <summary>
    /// Keeps a valid selection: for example, with plugins A and B and a stored GUID C that is no
    /// longer present, A becomes selected; with no plugins the selection becomes null.
    /// </summary>
    private void EnsureSelection()
    {
        if (_plugins.Count == 0)
        {
            _selectedGuid = null;
            return;
        }

        if (string.IsNullOrEmpty(_selectedGuid) || _plugins.All(p => p.Guid != _selectedGuid))
        {
            _selectedGuid = _plugins[0].Guid;
        }
    }

    /// <summary>Rescan config files. Used on open and refresh.</summary>
    private void RefreshCatalog()
    {
        // The selection is kept across a rescan when its GUID is still present; otherwise it falls
        // back to the first plugin, or null when the scan finds none.
        var previous = _selectedGuid;
        _plugins = ConfigCatalog.Scan(_log);
        if (!string.IsNullOrEmpty(previous) && _plugins.Any(p => p.Guid == previous))
        {
            _selectedGuid = previous;
        }
        else
        {
            _selectedGuid = _plugins.FirstOrDefault()?.Guid;
        }

        // When called from Open there is no window yet, so only the catalog and selection change
        // and BuildWindow does the rest.
        if (_window == null || !_window.IsAlive)
        {
            return;
        }

        if (_pluginList != null)
        {
            BuildPluginList(_pluginList);
        }

        if (_entryScroll?.Content != null)
        {
            BuildEntries(_entryScroll.Content);
        }

        UpdateHeader();
        // The rescan can produce new ConfigFile objects, so the subscription is re-attached to the
        // current selection's file.
        Subscribe();
    }

    private void BuildPluginList(UiContainer list)
    {
        // Clearing both the container and the button map keeps the map limited to buttons that are
        // actually shown.
        list.Clear();
        _pluginButtons.Clear();
        if (_plugins.Count == 0)
        {
            list.Paragraph("No mods with configuration files were found.");
            return;
        }

        foreach (var plugin in _plugins)
        {
            // The lambda captures the plugin's GUID rather than a list index, so the click still
            // selects the right mod after the list order changes.
            var button = list.Button($"{plugin.Name} ({plugin.EntryCount})", () => SelectPlugin(plugin.Guid));
            button?.Height(32);
            button?.Selected(plugin.Guid == _selectedGuid);
            if (button != null)
            {
                // A duplicate GUID overwrites the earlier entry, so only the last button with that
                // GUID gets its highlight updated on selection.
                _pluginButtons[plugin.Guid] = button;
            }
        }
    }

    private void SelectPlugin(string guid)
    {
        // Re-clicking the current mod does nothing, so an unchanged selection never rebuilds the
        // right pane.
        if (_selectedGuid == guid)
        {
            return;
        }

        Unsubscribe();
        // Subscribe reads SelectedPlugin, so the GUID has to change before it runs for the handler
        // to attach to the new mod's file.
        _selectedGuid = guid;
        foreach (var pair in _pluginButtons)
        {
            pair.Value.Selected(pair.Key == guid);
        }

        Subscribe();
        if (_entryScroll?.Content != null)
        {
            BuildEntries(_entryScroll.Content);
        }

        UpdateHeader();
        Status("Selected " + (SelectedPlugin?.Name ?? guid) + ".");
    }

    private void UpdateHeader()
    {
        var plugin = SelectedPlugin;
        if (_pluginTitle != null)
        {
            // Trim removes the trailing space when the version is empty.
            _pluginTitle.Value = plugin == null ? "No mods found" : (plugin.Name + " " + plugin.Version).Trim();
        }

        if (_pluginMeta != null)
        {
            _pluginMeta.Value = plugin == null
                ? string.Empty
                : $"{plugin.Guid}  |  {plugin.ConfigPath}  |  {plugin.EntryCount} settings";
        }
    }

    // ------------------------------------------------------------------
    // Entry rows
    // ------------------------------------------------------------------

    private void BuildEntries(UiContainer list)
    {
        // Every rebuild starts from an empty binding map, so bindings never point at controls from
        // a previous mod or section.
        list.Clear();
        _rowBindings.Clear();
        var plugin = SelectedPlugin;
        if (plugin == null)
        {
            list.Paragraph("Select a mod to see its settings.");
            return;
        }

        if (plugin.Sections.Count == 0)
        {
            list.Paragraph("This mod does not expose any editable settings.");
            return;
        }

        // Read-only kinds are skipped unless explicitly requested: being a config
        // entry is not the same as having a value a player can safely change.
        var showReadOnly = Plugin.ShowReadOnly?.Value ?? true;
        var anyEntries = false;
        foreach (var section in plugin.Sections)
        {
            // Project first, header second: a section that inspects to nothing
            // visible must not leave a heading above nothing.
            var adapters = new List<ConfigEntryAdapter>();
            foreach (var entry in section.Entries)
            {
                try
                {
                    // The adapter is built per entry inside the try, so one entry that cannot be
                    // inspected is logged and skipped without hiding the rest of its section.
                    var candidate = new ConfigEntryAdapter(entry);
                    if (!showReadOnly && candidate.Kind == ConfigValueKind.ReadOnly)
                    {
                        continue;
                    }

                    adapters.Add(candidate);
                }
                catch (Exception exception)
                {
                    _log.LogWarning($"ConfigMenu: could not inspect row {entry.Definition}: {exception.Message}");
                }
            }

            if (adapters.Count == 0)
            {
                continue;
            }

            anyEntries = true;
            list.Text(section.Name)?.Size(16).Color(HeaderColor);
            list.Separator(1);
            list.Spacer(2);
            foreach (var adapter in adapters)
            {
                try
                {
                    BuildEntryRow(list, adapter);
                }
                catch (Exception exception)
                {
                    _log.LogWarning($"ConfigMenu: could not build row {adapter.Entry.Definition}: {exception.Message}");
                    // A row that fails to build is replaced by a red line naming the setting, so
                    // the section still shows that the entry exists.
                    list.Paragraph(adapter.Label + ": could not be displayed (" + exception.Message + ")")?.Size(12).Color(ErrorColor);
                }
            }

            list.Spacer(10);
        }

        // The message depends on whether hiding read-only rows is the reason the pane is empty.
        if (!anyEntries)
        {
            list.Paragraph(showReadOnly
                ? "This mod does not expose any settings ConfigMenu can display."
                : "This mod has no editable settings. Enable ShowReadOnly in ConfigMenu's own settings to see them.");
        }
    }

    private void BuildEntryRow(UiContainer list, ConfigEntryAdapter adapter)
    {
        // The row callback fills these locals; the binding then stores whatever they hold, and any
        // left null make RowBinding.Refresh skip that control.
        UiToggle? toggle = null;
        UiDropdown? dropdown = null;
        UiSlider? slider = null;
        UiText? valueText = null;

        var row = list.Row(controlRow =>
        {
            switch (adapter.Kind)
            {
                case ConfigValueKind.Bool:
                    toggle = controlRow.Toggle(adapter.Label, adapter.BoolValue,
                        value => OnBool(adapter, value))?.WeightW(1f);
                    break;
                case ConfigValueKind.Choice:
                    controlRow.Text(adapter.Label)?.WeightW(1f);
                    dropdown = controlRow.Dropdown(adapter.ChoiceLabels, adapter.ChoiceIndex,
                        index => OnChoice(adapter, index))?.FixedW(280);
                    break;
                case ConfigValueKind.Range:
                    controlRow.Text(adapter.Label)?.WeightW(1f);
                    // The slider works in float, so the double value is narrowed here and again in
                    // RowBinding.Refresh.
                    slider = controlRow.Slider(adapter.RangeMin, adapter.RangeMax, (float)adapter.NumberValue,
                            value => OnNumber(adapter, value))
                        ?.Format(adapter.NumberFormat)
                        ?.WholeNumbers(adapter.WholeNumbers)
                        ?.WeightW(1.4f);
                    break;
                case ConfigValueKind.Number:
                    // Free-form number: no range to bind a slider to, so it gets
                    // explicit step buttons around a formatted readout.
                    controlRow.Text(adapter.Label)?.WeightW(1f);
                    controlRow.Button("-", () => OnStep(adapter, -1))?.FixedW(30);
                    valueText = controlRow.Text(adapter.DisplayValue)?.FixedW(120);
                    valueText?.Align(TextAlignmentOptions.MidlineRight);
                    controlRow.Button("+", () => OnStep(adapter, 1))?.FixedW(30);
                    break;
                default:
                    // Opaque kind: shown so a mod's catalog stays complete, but
                    // never writable from here.
                    controlRow.Text(adapter.Label)?.WeightW(1f);
                    valueText = controlRow.Text(adapter.DisplayValue)?.WeightW(1f);
                    valueText?.Align(TextAlignmentOptions.MidlineRight);
                    valueText?.Color(DimColor);
                    controlRow.Text("read-only")?.FixedW(72).Color(DimColor);
                    break;
            }

            // Every kind, read-only included, gets a Reset button; whether a reset is allowed is
            // decided by the adapter's TryReset.
            controlRow.Button("Reset", () => OnReset(adapter))?.FixedW(58);
        });

        row?.Height(34).Spacing(8);
        // Keyed by the entry, so a second row for the same entry would replace the first binding,
        // and only the last row would refresh.
        _rowBindings[adapter.Entry] = new RowBinding(adapter, toggle, dropdown, slider, valueText);
        var hint = adapter.Hint;
        if (!string.IsNullOrWhiteSpace(hint))
        {
            // The hint comes after the row's controls, as a separate dimmed paragraph.
            list.Paragraph(hint)?.Size(12).Color(DimColor);
        }
    }

    // ------------------------------------------------------------------
    // Value changes
    // ------------------------------------------------------------------

    private void OnBool(ConfigEntryAdapter adapter, bool value)
    {
        // On success only this row's control is refreshed from the live entry; on failure the
        // control keeps what the user set, and the status line reports the error.
        if (adapter.TrySetBool(value, out var error))
        {
            RefreshEntry(adapter.Entry);
            Status($"Saved {adapter.Section}/{adapter.Label}.");
        }
        else
        {
            StatusError("Could not save " + adapter.Label + ": " + error);
        }
    }

    private void OnChoice(ConfigEntryAdapter adapter, int index)
    {
        if (adapter.TrySetChoice(index, out var error))
        {
            RefreshEntry(adapter.Entry);
            Status($"Saved {adapter.Section}/{adapter.Label}.");
        }
        else
        {
            StatusError("Could not save " + adapter.Label + ": " + error);
        }
    }

    /// <summary>
    /// Each slider change writes the setting and refreshes only this row, so a drag produces many
    /// writes and status updates.
    /// </summary>
    private void OnNumber(ConfigEntryAdapter adapter, float value)
    {
        // Slider drags: no log line on success, and the row updates in place
        // so the slider under the user's thumb is never rebuilt.
        if (adapter.TrySetNumber(value, out var error))
        {
            RefreshEntry(adapter.Entry);
            Status($"Saved {adapter.Section}/{adapter.Label}.");
        }
        else
        {
            StatusError("Could not save " + adapter.Label + ": " + error);
        }
    }

    /// <summary>
    /// direction is -1 or +1 from the two step buttons; the adapter decides the step size and any
    /// bounds.
    /// </summary>
    private void OnStep(ConfigEntryAdapter adapter, int direction)
    {
        if (adapter.TryStep(direction, out var error))
        {
            RefreshEntry(adapter.Entry);
            Status($"Saved {adapter.Section}/{adapter.Label}.");
        }
        else
        {
            StatusError("Could not save " + adapter.Label + ": " + error);
        }
    }

    private void OnReset(ConfigEntryAdapter adapter)
    {
        if (adapter.TryReset(out var error))
        {
            RefreshEntry(adapter.Entry);
            Status($"Reset {adapter.Section}/{adapter.Label} to default.");
        }
        else
        {
            StatusError("Could not reset " + adapter.Label + ": " + error);
        }
    }

    /// <summary>
    /// Entries without a binding, such as filtered read-only ones or those from another section's
    /// failed build, are ignored.
    /// </summary>
    private void RefreshEntry(ConfigEntryBase entry)
    {
        if (_rowBindings.TryGetValue(entry, out var binding))
        {
            binding.Refresh();
        }
    }

    // ------------------------------------------------------------------
    // External-change syncing
    // ------------------------------------------------------------------

    private void Subscribe()
    {
        // Detaches any earlier handler first, so repeated calls never stack several handlers on
        // one file.
        Unsubscribe();
        var plugin = SelectedPlugin;
        if (plugin == null)
        {
            return;
        }

        _settingChanged = (_, args) =>
        {
            try
            {
                // A change to UI/ShowReadOnly in the watched file changes which rows exist, so the
                // whole pane is rebuilt instead of a single row being refreshed.
                if (args.ChangedSetting.Definition.Section == "UI" && args.ChangedSetting.Definition.Key == "ShowReadOnly")
                {
                    if (_entryScroll?.Content != null)
                    {
                        BuildEntries(_entryScroll.Content);
                    }
                    return;
                }
                // Edits made in this window also raise this event, so their row is refreshed
                // twice; Refresh only pushes the current value, so the second pass changes
                // nothing.
                RefreshEntry(args.ChangedSetting);
            }
            catch (Exception exception)
            {
                _log.LogWarning($"ConfigMenu: could not refresh a setting row: {exception.Message}");
            }
        };
        try
        {
            plugin.File.SettingChanged += _settingChanged;
            _subscribedFile = plugin.File;
        }
        catch (Exception exception)
        {
            _log.LogWarning($"ConfigMenu: could not subscribe to {plugin.Guid} settings: {exception.Message}");
            // After a failed attach _subscribedFile stays null, so Unsubscribe will not try to
            // remove a handler that was never added.
            _settingChanged = null;
        }
    }

    private void Unsubscribe()
    {
        if (_subscribedFile != null && _settingChanged != null)
        {
            try
            {
                _subscribedFile.SettingChanged -= _settingChanged;
            }
            catch (Exception exception)
            {
                _log.LogWarning($"ConfigMenu: could not unsubscribe from settings: {exception.Message}");
            }
        }

        // Both fields are cleared even when removal threw, so a failed detach is not retried
        // against the same file.
        _subscribedFile = null;
        _settingChanged = null;
    }

    // ------------------------------------------------------------------
    // Tool row
    // ------------------------------------------------------------------

    private void RefreshClicked()
    {
        // A full rescan, which keeps the current selection when possible and rebuilds both panes
        // if the window is alive.
        RefreshCatalog();
        Status($"Refreshed: {_plugins.Count} mod(s) with settings.");
    }

    private void ReloadClicked()
    {
        var plugin = SelectedPlugin;
        if (plugin == null)
        {
            return;
        }

        try
        {
            // The handler is detached across Reload, so the events raised while values are re-read
            // from disk do not refresh rows one at a time before the full rebuild.
            Unsubscribe();
            plugin.File.Reload();
            // Reload changes the entries, so the sections are regrouped before the entries are
            // rebuilt from them.
            plugin.BuildSections();
            Subscribe();
            if (_entryScroll?.Content != null)
            {
                BuildEntries(_entryScroll.Content);
            }

            UpdateHeader();
            Status("Reloaded " + plugin.ConfigPath + " from disk.");
        }
        catch (Exception exception)
        {
            StatusError("Could not reload " + plugin.Name + ": " + exception.Message);
            _log.LogWarning($"ConfigMenu: reload of {plugin.Guid} failed: {exception}");
        }
    }

    private void SaveAllClicked()
    {
        var saved = 0;
        var failed = 0;
        // Saves every scanned mod's file, not only the selected one; for example, five files with
        // one failing gives "Saved 4 file(s); 1 failed."
        foreach (var plugin in _plugins)
        {
            try
            {
                plugin.File.Save();
                saved++;
            }
            catch (Exception exception)
            {
                failed++;
                _log.LogWarning($"ConfigMenu: could not save {plugin.Guid}: {exception.Message}");
            }
        }

        if (failed > 0)
        {
            StatusError($"Saved {saved} file(s); {failed} failed.");
        }
        else
        {
            Status($"Saved {saved} config file(s).");
        }
    }

    // ------------------------------------------------------------------
    // Status line
    // ------------------------------------------------------------------

    private void Status(string message)
    {
        // Without a window, ordinary status messages are dropped, while StatusError still writes
        // to the log.
        if (_status == null)
        {
            return;
        }

        _status.Value = message;
        // The colour is reset every time, because a previous error left the line red.
        _status.Color(HeaderColor);
    }

    private void StatusError(string message)
    {
        if (_status != null)
        {
            _status.Value = message;
            _status.Color(ErrorColor);
        }
        // Errors are logged even when the status line exists, so a failed save stays on record
        // after the text is overwritten.
        _log.LogWarning($"ConfigMenu: {message}");
    }

    /// <summary>
    /// The refresh binding of one entry row. Lets a single-value change update
    /// its one control (or readout) in place; a full right-pane rebuild is only
    /// for structural changes (selection, catalog refresh, ShowReadOnly).
    /// </summary>
    private sealed class RowBinding
    {
        /// <summary>
        /// Only the control that matches the adapter's kind is non-null; the others stay null and
        /// are never touched.
        /// </summary>
        private readonly ConfigEntryAdapter _adapter;
        private readonly UiToggle? _toggle;
        private readonly UiDropdown? _dropdown;
        private readonly UiSlider? _slider;
        private readonly UiText? _valueText;

        public RowBinding(ConfigEntryAdapter adapter, UiToggle? toggle, UiDropdown? dropdown, UiSlider? slider, UiText? valueText)
        {
            _adapter = adapter;
            _toggle = toggle;
            _dropdown = dropdown;
            _slider = slider;
            _valueText = valueText;
        }

        /// <summary>Push the current value (read from the live entry) into the right control or readout.</summary>
        public void Refresh()
        {
            try
            {
                // The Number kind and read-only kinds share the default branch, which updates
                // their text readout from DisplayValue.
                switch (_adapter.Kind)
                {
                    case ConfigValueKind.Bool:
                        _toggle?.Set(_adapter.BoolValue);
                        break;
                    case ConfigValueKind.Choice:
                        _dropdown?.Set(_adapter.ChoiceIndex);
                        break;
                    case ConfigValueKind.Range:
                        _slider?.Set((float)_adapter.NumberValue);
                        break;
                    default:
                        if (_valueText != null)
                        {
                            _valueText.Value = _adapter.DisplayValue;
                        }
                        break;
                }
            }
            catch (Exception)
            {
                // A failed cosmetic refresh must never break a working change.
            }
        }
    }
}
