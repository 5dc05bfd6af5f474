/*
 * Creates a scope's settings tabs and settings blocks and registers them with the native UI host,
 * keyed by a trimmed id unique within the scope. A blank id gets a generated "tab-N" or "block-N";
 * a repeated id whose handle is still live logs an error once and returns that handle, while a
 * disposed one is dropped and replaced. Each handle gets a callback that removes it from its
 * dictionary when disposed. Any failure while constructing, building or registering disposes the
 * new handle and yields null.
 */
using System;
using System.Collections.Generic;

namespace MelsaNex.UiKit.Native;

public sealed class SettingsApi
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private readonly Dictionary<string, SettingsTabHandle> _tabs = new();
    private readonly Dictionary<string, SettingsBlockHandle> _blocks = new();
    private int _nextTabId;
    private int _nextBlockId;
    internal SettingsApi(UiScope scope) { _scope = scope; _host = scope.Runtime.NativeUi; }

    public SettingsTabHandle? Add(SettingsTabSpec spec) => spec == null ? null : AddTab(spec.Id, spec.Title, spec.Build);

    public SettingsBlockHandle? AddBlock(SettingsBlockSpec spec)
    {
        if (spec == null) return null;
        // created is false when an existing live block came back; its Build is not run again and
        // it is not registered again.
        var block = CreateBlock(spec.Id, spec.Page, spec.Title, spec.Order, out var created);
        if (block == null || !created) return block;
        if (spec.Build != null)
        {
            try { spec.Build(block); }
            catch (Exception ex)
            {
                UiGuard.Report("settings.block.build", ex, _scope.Id);
                // A block whose build threw is disposed, so a half-built block never reaches the
                // host.
                UiGuard.Run("settings.block.build-cleanup", block.Dispose, _scope.Id);
                return null;
            }
        }
        return RegisterBlock(block);
    }

    /// <summary>
    /// Passes a null id, so the block receives a generated one.
    /// </summary>
    public SettingsBlockHandle? AddBlock(SettingsPage page, string? title = null, int order = 0) =>
        AddBlock(null, page, title, order);

    public SettingsBlockHandle? AddBlock(string? id, SettingsPage page, string? title = null, int order = 0)
    {
        var block = CreateBlock(id, page, title, order, out var created);
        return block == null || !created ? block : RegisterBlock(block);
    }

    private SettingsBlockHandle? CreateBlock(string? id, SettingsPage page, string? title, int order, out bool created)
    {
        created = false;
        if (!_scope.IsAlive) { UiLog.OnceError("settings:disposed-scope", "cannot add a settings block to a disposed scope"); return null; }
        string key;
        // Generated ids skip keys already taken: if "block-1" was given explicitly, the next
        // generated id is "block-2".
        if (string.IsNullOrWhiteSpace(id)) do { key = "block-" + (++_nextBlockId); } while (_blocks.ContainsKey(key));
        else key = id.Trim();
        if (_blocks.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            UiLog.OnceError($"settings:duplicate-block:{key}", $"settings block '{key}' already exists in this scope");
            return existing;
        }
        _blocks.Remove(key); // forget a stale disposed block before replacing it
        SettingsBlockHandle block;
        try
        {
            block = new SettingsBlockHandle(_scope, _host, key, page, title, order, _host.NextSettingsBlockSequence(), b => _blocks.Remove(b.Id));
            // Under the managed-only policy the block is still created and tracked, only marked
            // unsupported.
            if (!SkinPolicy.AllowNative(_scope.Runtime)) block.MarkUnsupported("TemplatePolicy.ManagedOnly disables native Settings pages");
        }
        catch (Exception ex) { UiGuard.Report("settings.create-block", ex, _scope.Id); return null; }
        _blocks[key] = block;
        created = true;
        return block;
    }

    private SettingsBlockHandle? RegisterBlock(SettingsBlockHandle block)
    {
        if (block == null) return null;
        // A build callback can have disposed the block before registration.
        if (block.IsDisposed)
        {
            _blocks.Remove(block.Id);
            return null;
        }
        try { return _host.Register(block); }
        catch (Exception ex)
        {
            UiGuard.Report("settings.attach-block", ex, _scope.Id);
            _blocks.Remove(block.Id);
            UiGuard.Run("settings.block-cleanup", block.Dispose, _scope.Id);
            return null;
        }
    }

    public SettingsTabHandle? AddTab(string? id, string? title, Action<SettingsTabHandle>? build = null)
    {
        if (!_scope.IsAlive) { UiLog.OnceError("settings:disposed-scope", "cannot add a settings tab to a disposed scope"); return null; }
        string key;
        if (string.IsNullOrWhiteSpace(id)) do { key = "tab-" + (++_nextTabId); } while (_tabs.ContainsKey(key));
        else key = id.Trim();
        if (_tabs.TryGetValue(key, out var existing) && !existing.IsDisposed)
        {
            UiLog.OnceError($"settings:duplicate:{key}", $"settings tab '{key}' already exists in this scope");
            return existing;
        }
        _tabs.Remove(key); // forget a stale disposed tab before replacing it
        SettingsTabHandle tab;
        try
        {
            // A blank title falls back to the key as the visible name.
            tab = new SettingsTabHandle(_scope, _host, key, string.IsNullOrWhiteSpace(title) ? key : title!, t => _tabs.Remove(t.Id));
            if (!SkinPolicy.AllowNative(_scope.Runtime)) tab.MarkUnsupported("TemplatePolicy.ManagedOnly disables native settings tabs");
        }
        catch (Exception ex) { UiGuard.Report("settings.create-tab", ex, _scope.Id); return null; }
        // Stored before build runs, so a tab disposed inside its build callback removes this entry
        // through its dispose callback.
        _tabs[key] = tab;
        try { build?.Invoke(tab); }
        catch (Exception ex) { UiGuard.Report("settings.build", ex, _scope.Id); RemoveTab(key, tab); return null; }
        // A build callback may dispose the tab.
        if (tab.IsDisposed) { _tabs.Remove(key); return null; }
        try { return _host.Register(tab); }
        catch (Exception ex) { UiGuard.Report("settings.attach", ex, _scope.Id); RemoveTab(key, tab); return null; }
    }

    private void RemoveTab(string id, SettingsTabHandle tab)
    {
        // Removal comes first; the dispose callback removing the same key again does nothing
        // further.
        _tabs.Remove(id);
        UiGuard.Run("settings.cleanup", tab.Dispose, _scope.Id);
    }
}
