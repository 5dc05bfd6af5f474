/*
 * Lets one UI scope add civilizations to the Rules screen. Each trimmed key is checked for a live
 * duplicate, first in this scope and then across the shared host. The civilization then gets a
 * hash-derived id, is wrapped in a handle and is registered with the host. A per-scope dictionary
 * tracks handles by trimmed key, and each handle is given a callback that removes its entry.
 */
using System;
using System.Collections.Generic;
using DiceKingdoms.Game;

namespace MelsaNex.UiKit.Native;

public sealed class RulesApi
{
    private readonly UiScope _scope;
    private readonly NativeUiHost _host;
    private readonly Dictionary<string, RulesCivilizationHandle> _items =
        new(StringComparer.Ordinal);

    internal RulesApi(UiScope scope)
    {
        _scope = scope;
        _host = scope.Runtime.NativeUi;
    }

    public RulesCivilizationHandle? Add(RulesCivilizationSpec spec)
    {
        return spec == null ? null : AddCivilization(spec.Key, spec.Name, spec.TechTree, spec.SkinsLike);
    }

    public RulesCivilizationHandle? AddCivilization(
        string key,
        string name,
        Func<TechTree>? techTree = null,
        int skinsLike = 0)
    {
        if (!_scope.IsAlive)
        {
            UiLog.OnceError("rules:disposed-scope", "cannot add a civilization to a disposed scope");
            return null;
        }

        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(name))
        {
            UiLog.OnceError("rules:missing-name", "a civilization needs a stable key and a display name");
            return null;
        }

        var normalizedKey = key.Trim();
        // A live handle with the same trimmed key is returned as it is, after logging. A disposed
        // one is dropped so the key can be reused.
        if (_items.TryGetValue(normalizedKey, out var tracked) && !tracked.IsDisposed)
        {
            UiLog.OnceError("rules:duplicate:" + normalizedKey,
                "civilization '" + normalizedKey + "' already exists in this scope");
            return tracked;
        }

        _items.Remove(normalizedKey);
        // Keys must be unique across all scopes: a live civilization with this key from any scope
        // blocks the add.
        if (_host.FindCivilizationByKey(normalizedKey) != null)
        {
            UiLog.OnceError("rules:duplicate-global:" + normalizedKey,
                "civilization '" + normalizedKey + "' is already registered by another scope");
            return null;
        }

        var id = _host.AllocateCivilizationId(normalizedKey);

        RulesCivilizationHandle? handle = null;
        try
        {
            handle = new RulesCivilizationHandle(_scope, _host, normalizedKey, id, name.Trim(), techTree, skinsLike,
                value => _items.Remove(value.Key));
            // Under a managed-only policy the handle is still tracked and registered, but it is
            // marked Unsupported first.
            if (!SkinPolicy.AllowNative(_scope.Runtime))
            {
                handle.MarkUnsupported("TemplatePolicy.ManagedOnly disables native Rules-screen additions");
            }
            _items[normalizedKey] = handle;
            return _host.Register(handle);
        }
        catch (Exception exception)
        {
            UiGuard.Report("rules.add", exception, _scope.Id);
            UiGuard.Run("rules.rollback", () => handle?.Dispose(), _scope.Id);
            _items.Remove(normalizedKey);
            return null;
        }
    }
}
