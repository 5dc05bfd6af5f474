/*
 * Opens the game's own confirm modal as a confirm dialog or an info dialog, with plain text, an
 * optional icon and callbacks. Each call runs under UiGuard with the scope's id and is refused
 * once the scope is gone. Find caches the first modal that sits in a loaded scene. Wrap turns each
 * user callback into a pinned Il2Cpp action that hides the drawn icon before it defers the
 * callback. The warning icon id is drawn as a sprite instead of being passed as label text.
 */
using System;
using DiceKingdoms.Interface;
using UnityEngine;

namespace MelsaNex.UiKit.Native;

public sealed class DialogsApi
{
    public const string WarningIcon = "uikit:warning";
    private readonly UiScope _scope;

    internal DialogsApi(UiScope scope) => _scope = scope;

    /// <summary>
    /// Returns false when no modal exists or when UiGuard falls back to its default.
    /// </summary>
    public bool IsOpen => UiGuard.Value("dialogs.open", static () =>
    {
        var modal = Find();
        return modal != null && modal.Opened;
    }, false, _scope.Id);

    public bool Confirm(string text, Action onConfirm, Action onCancel = null, string icon = null, string dontShowAgainId = null)
    {
        if (!_scope.IsAlive) return false;
        return UiGuard.Value("dialogs.confirm", () =>
        {
            var modal = Find(); if (modal == null) return false;
            modal.OpenConfirm(Icon(icon), GameTextFactory.Plain(text), Wrap(modal, onCancel, "dialogs.cancel"), Wrap(modal, onConfirm, "dialogs.confirm-click"), dontShowAgainId);
            // The picture is placed only when the modal reports that it opened.
            if (modal.Opened) ShowPicture(modal, icon);
            return true;
        }, false, _scope.Id);
    }

    public bool Info(string text, Action onClose = null, string icon = null, string dontShowAgainId = null)
    {
        if (!_scope.IsAlive) return false;
        return UiGuard.Value("dialogs.info", () =>
        {
            var modal = Find(); if (modal == null) return false;
            modal.OpenInformation(Icon(icon), GameTextFactory.Plain(text), Wrap(modal, onClose, "dialogs.close"), dontShowAgainId);
            if (modal.Opened) ShowPicture(modal, icon);
            return true;
        }, false, _scope.Id);
    }

    private Il2CppSystem.Action Wrap(ConfirmModal modal, Action action, string operation)
    {
        var managed = new Action(() =>
        {
            // Hides the warning overlay on every close, so it does not show on a later dialog
            // opened without it.
            DialogIcons.Show(modal.iconLabel, null);
            if (!_scope.IsAlive || action == null) return;
            // The callback runs after the next layout when LayoutOnce accepts the request, and
            // immediately otherwise; the scope is checked again because it may die before the
            // deferred run.
            if (!LayoutOnce.Request(() => { if (_scope.IsAlive) UiGuard.Callback(operation, action); }))
                UiGuard.Callback(operation, action);
        });
        var callback = Il2CppDelegates.ToIl2CppAction(managed);
        // Pins both the managed closure and its Il2Cpp wrapper on the modal, so both stay
        // referenced while the game may still invoke them.
        Il2CppDelegates.Hold(modal, new object[] { managed, callback });
        return callback;
    }

    private static StructuredText Icon(string icon)
    {
        // The warning id yields empty label text because that icon is drawn as a sprite; any other
        // string is shown as text.
        return string.IsNullOrEmpty(icon) || icon == WarningIcon ? StructuredText.EMPTY : GameTextFactory.Plain(icon);
    }

    private static void ShowPicture(ConfirmModal modal, string icon)
    {
        UiGuard.Run("dialogs.icon", () => DialogIcons.Show(modal.iconLabel, icon == WarningIcon ? DialogIcons.Warning : null), null);
    }

    private static ConfirmModal _found;

    private static ConfirmModal Find()
    {
        try
        {
            // Touching a destroyed native object can throw, so any failure falls through to a
            // fresh search.
            if (_found != null && _found.gameObject.scene.IsValid()) return _found;
        }
        catch
        {
        }

        _found = null;
        var all = Resources.FindObjectsOfTypeAll<ConfirmModal>();
        for (var i = 0; i < all.Count; i++)
        {
            var candidate = all[i];
            if (candidate == null) continue;
            // FindObjectsOfTypeAll also returns prefab and asset instances, and those have no
            // valid scene.
            if (!candidate.gameObject.scene.IsValid()) continue;

            _found = candidate;
            return candidate;
        }

        return null;
    }
}
