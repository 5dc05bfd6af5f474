/*
 * Adds extra columns to the game's scoreboard rows. ScoreboardApi holds at most one live
 * ScoreboardColumnHandle per trimmed id in its scope and registers it with the native UI host. The
 * handle removes its id from that map when disposed. On Refresh, the handle clones a stat cell
 * from each row, strips its game scripts and buttons, and inserts the clone at the donor's
 * position. It records the clone as a Cell keyed by the row's instance id. Text is stored per
 * island instance id, so values set before any row exists appear once cells attach. PrepareLayout
 * collapses donor trails through ScoreboardLayout, and detach or prune releases them before
 * destroying the clones.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Game;
using DiceKingdoms.Interface;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native;

public sealed class ScoreboardApi
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    /// <summary>
    /// Handles by trimmed id, so a repeated id can return the column that already exists.
    /// </summary>
    private readonly Dictionary<string, ScoreboardColumnHandle> _columns = new();

    internal ScoreboardApi(UiScope scope)
    {
        _scope = scope;
        _host = scope.Runtime.NativeUi;
    }

    public ScoreboardColumnHandle? Add(ScoreboardColumnSpec spec) =>
        spec == null ? null : AddColumn(spec.Id, spec.Tooltip, spec.Icon);

    public ScoreboardColumnHandle? AddColumn(string id, string? tooltip = null, Sprite? icon = null)
    {
        if (!_scope.IsAlive) { UiLog.OnceError("scoreboard:disposed-scope", "cannot add a scoreboard column to a disposed scope"); return null; }
        // Ids are trimmed, so " gold " and "gold" refer to the same column.
        if (string.IsNullOrWhiteSpace(id)) { UiLog.OnceError("scoreboard:no-id", "a scoreboard column needs a stable id"); return null; }
        string key = id.Trim();
        // A live duplicate is returned with a one-time error. A disposed entry is dropped and
        // replaced.
        if (_columns.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            UiLog.OnceError("scoreboard:duplicate:" + key, $"scoreboard column '{key}' already exists in this scope");
            return existing;
        }
        _columns.Remove(key);

        ScoreboardColumnHandle? handle = null;
        try
        {
            handle = new ScoreboardColumnHandle(_scope, _host, key, tooltip, icon, value => _columns.Remove(value.Id));
            // The handle is still registered when unsupported, and Refresh then leaves it idle.
            if (!SkinPolicy.AllowNative(_scope.Runtime)) handle.MarkUnsupported("TemplatePolicy.ManagedOnly disables native scoreboard columns");
            _columns[key] = handle;
            return _host.Register(handle);
        }
        catch (Exception ex)
        {
            UiGuard.Report("scoreboard.add", ex, _scope.Id);
            // Disposing the partly built handle also runs its callback, which removes the key.
            UiGuard.Run("scoreboard.rollback", () => handle?.Dispose(), _scope.Id);
            _columns.Remove(key);
            return null;
        }
    }
}

public sealed class ScoreboardColumnHandle : NativeHandle
{
    private readonly Action<ScoreboardColumnHandle>? _onDispose;

    private string? _tooltip;
    private Sprite? _icon;
    /// <summary>
    /// _values is keyed by island instance id and _cells by scoreboard row instance id.
    /// </summary>
    private readonly Dictionary<int, string> _values = new();
    private readonly Dictionary<int, Cell> _cells = new();

    internal ScoreboardColumnHandle(UiScope scope, NativeUiHost host, string id, string? tooltip, Sprite? icon,
        Action<ScoreboardColumnHandle>? onDispose) : base(scope, host, id)
    {
        _onDispose = onDispose;
        _tooltip = tooltip;
        _icon = icon;
    }

    public string? Tooltip => _tooltip;
    public Sprite? Icon => _icon;
    /// <summary>
    /// Counts cells whose clone and row both still pass Unity's null check.
    /// </summary>
    public int AttachedCells
    {
        get
        {
            int count = 0;
            foreach (var cell in _cells.Values) if (cell.Go != null && cell.Row != null) count++;
            return count;
        }
    }
    /// <summary>
    /// The first live clone in dictionary order, or null.
    /// </summary>
    internal Transform? FirstCell
    {
        get
        {
            foreach (var cell in _cells.Values) if (cell.Go != null) return cell.Go.transform;
            return null;
        }
    }

    public void SetValue(Island island, string? value)
    {
        if (IsDisposed || island == null) return;
        int id;
        try { id = island.GetInstanceID(); } catch (Exception ex) { UiGuard.Report("scoreboard.value", ex, OwnerId); return; }
        // Null is stored as an empty string, which blanks the cell.
        _values[id] = value ?? string.Empty;
        ApplyValue(id);
    }

    public void SetValues(IEnumerable<KeyValuePair<Island, string?>>? values)
    {
        if (IsDisposed) return;
        // Builds a fresh map so that an exception during enumeration leaves the old values in
        // place. If an island appears twice, its last value wins.
        var next = new Dictionary<int, string>();
        if (values != null)
        {
            try
            {
                foreach (var pair in values)
                {
                    if (pair.Key == null) continue;
                    next[pair.Key.GetInstanceID()] = pair.Value ?? string.Empty;
                }
            }
            catch (Exception ex) { UiGuard.Report("scoreboard.values", ex, OwnerId); return; }
        }
        _values.Clear();
        foreach (var kvp in next) _values[kvp.Key] = kvp.Value;
        // Every cell is repainted, and islands missing from the new set show empty text.
        foreach (var cell in _cells.Values) ApplyCellText(cell);
    }

    public void ClearValues() => SetValues(null);

    public void SetTooltip(string? tooltip)
    {
        if (IsDisposed) return;
        _tooltip = tooltip;
        foreach (var cell in _cells.Values) ApplyTooltip(cell);
    }

    public void SetIcon(Sprite? icon)
    {
        if (IsDisposed) return;
        _icon = icon;
        foreach (var cell in _cells.Values) ApplyIcon(cell);
    }

    internal override void Refresh(NativeScene scene)
    {
        if (IsDisposed || State == NativeState.Unsupported) return;
        // Pruning first lets rows whose clone was destroyed be rebuilt in the loop below.
        PruneCells();
        var rows = scene.ScoreboardRows;
        if (rows == null || rows.Count == 0) { DetachCore(); MarkWaiting("waiting for the scoreboard"); return; }
        int attached = 0;
        int failures = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row == null) continue;
            int key;
            try { key = row.GetInstanceID(); } catch { continue; }
            // Rows that already have a live cell count as attached and are not rebuilt.
            if (_cells.TryGetValue(key, out var existing) && existing.Go != null) { attached++; continue; }
            if (TryAttach(row, key)) attached++;
            else failures++;
        }
        // One attached row is enough. For example, 3 of 4 rows gives Attached with the message "1
        // scoreboard row(s) could not be extended".
        if (attached > 0) MarkAttached(failures > 0 ? $"{failures} scoreboard row(s) could not be extended" : "scoreboard");
        else MarkFailed("no scoreboard row has a stat cell to copy");
    }

    /// <summary>
    /// Collapse the donor trails and repaint every live cell. Returns the number of cells handled
    /// so the caller can count this as reflow work.
    /// </summary>
    internal int PrepareLayout()
    {
        if (IsDisposed || State == NativeState.Unsupported) return 0;
        PruneCells();
        foreach (var cell in _cells.Values)
        {
            // Each trail is collapsed at most once. TrailCollapsed keeps the result so only
            // collapsed trails are released later.
            if (!cell.TrailCollapsed && cell.Trail != null)
                cell.TrailCollapsed = ScoreboardLayout.CollapseTrail(cell.Trail);
            ApplyCellText(cell);
        }
        return _cells.Count;
    }

    /// <summary>
    /// Repaint the cell this column holds for <paramref name="row"/>, if that cell is still alive.
    /// </summary>
    internal void ReapplyRow(ScoreboardRow row)
    {
        if (IsDisposed || State == NativeState.Unsupported || row == null) return;
        int key;
        try { key = row.GetInstanceID(); } catch { return; }
        if (_cells.TryGetValue(key, out var existing) && existing.Go != null)
        {
            ApplyCellText(existing);
        }
    }

    protected override void DisposeCore()
    {
        try { _onDispose?.Invoke(this); }
        catch (Exception ex) { UiLog.OnceError("scoreboard:dispose-callback", "scoreboard column cleanup failed: " + ex); }
        // The host is notified after the owner callback, even if that callback failed.
        Scope.Runtime.NativeUi.OnScoreboardColumnDisposed();
    }

    protected override void DetachCore()
    {
        foreach (var cell in _cells.Values)
        {
            // Put the donor trail back first: it belonged to a container it still lives in.
            if (cell.TrailCollapsed) ScoreboardLayout.ReleaseTrail(cell.Trail);
            if (cell.Go != null) UiGuard.Run("scoreboard.destroy", () => UnityEngine.Object.Destroy(cell.Go), OwnerId);
        }
        _cells.Clear();
    }

    private bool TryAttach(ScoreboardRow row, int key)
    {
        GameObject? go = null;
        try
        {
            var stats = row.stats;
            // The donor is the row's last stat cell, or firstStat when the stats array is empty.
            var donor = stats != null && stats.Length > 0 ? stats![stats.Length - 1] : row.firstStat;
            if (donor == null || donor.gameObject == null)
            {
                UiLog.OnceError("scoreboard:nodonor:" + Id, "a scoreboard row has no stat cell to copy; the column will be retried");
                return false;
            }

            go = UnityEngine.Object.Instantiate(donor.gameObject, Staging.Root);
            go.name = "DM Scoreboard " + Id;
            // The game's stat script and button components are removed at once, so the clone only
            // displays.
            NativeButton.StripForeign(go);
            var script = go.GetComponent<ScoreboardStat>();
            if (script != null) UnityEngine.Object.DestroyImmediate(script);
            var donorButton = go.GetComponent<BaseButton>();
            if (donorButton != null) UnityEngine.Object.DestroyImmediate(donorButton);
            var button = go.GetComponent<Button>();
            if (button != null) UnityEngine.Object.DestroyImmediate(button);
            var text = FindText(go);
            if (text == null)
            {
                UiLog.OnceError("scoreboard:notext:" + Id, "the scoreboard stat template has no text; the column will be retried");
                UnityEngine.Object.Destroy(go);
                return false;
            }
            var tip = ConfigureTooltip(go, go.GetComponent<HasToolTip>());
            // Trail is the donor cell itself, which stays in place and is never destroyed here.
            var cell = new Cell { Row = row, Go = go, Text = text, Tip = tip, Trail = donor.gameObject };

            // The clone takes the donor's sibling index, so it sits directly before the donor
            // under the same parent.
            int siblingIndex = donor.transform.GetSiblingIndex();
            go.transform.SetParent(donor.transform.parent, false);
            go.transform.SetSiblingIndex(siblingIndex);
            go.SetActive(true);
            FitText(text);
            ApplyIcon(cell);
            ApplyTooltip(cell);
            ApplyCellText(cell);
            _cells[key] = cell;
            return true;
        }
        catch (Exception ex)
        {
            // On failure the clone is destroyed and nothing is stored, so the row is tried again
            // on the next Refresh.
            if (go != null) UiGuard.Run("scoreboard.rollback", () => UnityEngine.Object.Destroy(go), OwnerId);
            UiGuard.Report("scoreboard.attach", ex, OwnerId);
            return false;
        }
    }

    /// <summary>
    /// Matches cells through their row's island id and skips any cell whose lookup throws.
    /// </summary>
    private void ApplyValue(int islandId)
    {
        foreach (var cell in _cells.Values)
        {
            if (cell.Row == null) continue;
            int cellIslandId;
            try { cellIslandId = cell.Row.island.GetInstanceID(); } catch { continue; }
            if (cellIslandId == islandId) ApplyCellText(cell);
        }
    }

    private void ApplyCellText(Cell cell)
    {
        if (cell.Text == null || cell.Row == null) return;
        string value = string.Empty;
        try
        {
            var island = cell.Row.island;
            if (island != null && _values.TryGetValue(island.GetInstanceID(), out var stored)) value = stored;
        }
        catch (Exception ex) { UiGuard.Report("scoreboard.read-value", ex, OwnerId); }
        value ??= string.Empty;
        // Shown caches the last text written, so an unchanged value skips the TMP write.
        if (cell.Shown == value) return;
        cell.Shown = value;
        UiGuard.Run("scoreboard.text", () => { if (cell.Text != null) cell.Text.text = value; }, OwnerId);
    }

    private void ApplyTooltip(Cell cell)
    {
        if (cell.Go == null) return;
        UiGuard.Run("scoreboard.tooltip", () =>
        {
            var tip = ConfigureTooltip(cell.Go, cell.Tip);
            cell.Tip = tip;
            if (tip != null) tip.UpdateInitialText(_tooltip ?? string.Empty);
        }, OwnerId);
    }

    private void ApplyIcon(Cell cell)
    {
        if (cell.Go == null) return;
        UiGuard.Run("scoreboard.icon", () =>
        {
            var images = cell.Go.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                var image = images[i];
                if (image == null || image.gameObject == cell.Go) continue;
                // Only child images whose names contain "Icon", ignoring case, are changed, and
                // the root image is skipped. A null icon hides them.
                if (image.name.IndexOf("Icon", StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (_icon == null) image.enabled = false;
                else
                {
                    image.enabled = true;
                    image.sprite = _icon;
                    image.preserveAspect = true;
                }
            }
        }, OwnerId);
    }

    private HasToolTip? ConfigureTooltip(GameObject go, HasToolTip? tip)
    {
        // A blank tooltip removes the component rather than showing empty text.
        if (string.IsNullOrWhiteSpace(_tooltip))
        {
            if (tip != null) UnityEngine.Object.DestroyImmediate(tip);
            return null;
        }
        if (tip == null) tip = go.AddComponent<HasToolTip>();
        // The localized text is replaced by a new LocalizedString, and the plain string is set as
        // initialText.
        tip.localizedInitialText = new UnityEngine.Localization.LocalizedString();
        tip.initialText = _tooltip;
        return tip;
    }

    private static TMPro.TMP_Text? FindText(GameObject go)
    {
        // Includes inactive children and returns the first non-null text.
        var texts = go.GetComponentsInChildren<TMPro.TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++) if (texts[i] != null) return texts[i];
        return null;
    }

    /// <summary>
    /// Turns off wrapping and auto-sizes between 8 and the current size, so a 24-point label ranges
    /// from 8 to 24, with an ellipsis on overflow.
    /// </summary>
    private static void FitText(TMPro.TMP_Text text)
    {
        if (text == null) return;
        text.enableWordWrapping = false;
        text.enableAutoSizing = true;
        text.fontSizeMin = 8;
        text.fontSizeMax = text.fontSize;
        text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
    }

    private void PruneCells()
    {
        if (_cells.Count == 0) return;
        var dead = new List<int>();
        foreach (var kvp in _cells)
        {
            // A cell is dead when its clone was destroyed or its row is gone.
            if (kvp.Value.Go == null || kvp.Value.Row == null) dead.Add(kvp.Key);
        }
        for (int i = 0; i < dead.Count; i++)
        {
            if (!_cells.TryGetValue(dead[i], out var cell)) continue;
            // Hand the donor trail back before the cell goes; the trail itself is never destroyed.
            if (cell.TrailCollapsed) ScoreboardLayout.ReleaseTrail(cell.Trail);
            var go = cell.Go;
            if (go != null) UiGuard.Run("scoreboard.prune", () => UnityEngine.Object.Destroy(go), OwnerId);
            _cells.Remove(dead[i]);
        }
    }

    /// <summary>
    /// One clone per scoreboard row: the row, the clone, its text, its tooltip component and the
    /// donor trail.
    /// </summary>
    private sealed class Cell
    {
        public ScoreboardRow? Row;
        public GameObject? Go;
        public TMPro.TMP_Text? Text;
        public HasToolTip? Tip;
        // The stock trail this cell copies, and whether PrepareLayout has taken it out of play.
        public GameObject? Trail;
        public bool TrailCollapsed;
        /// <summary>
        /// The text last written to the cell, compared before each repaint.
        /// </summary>
        public string? Shown;
    }
}
