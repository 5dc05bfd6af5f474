/*
 * Maps settings pages to the game's settings-set components and back. Find turns a page into a
 * component, PageOf turns a component into its page, and IsLobby and FindLobby search StartGame
 * objects, inactive ones included, for the lobby set. Component identity is decided by Same, which
 * compares Pointer values rather than managed references.
 */
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using UnityEngine;

namespace MelsaNex.UiKit.Native
{
    internal static class SettingsPages
    {
        public static SettingSetInterface Find(SettingsPage page)
        {
            // Lobby is resolved before GameUi.FindSettings, so it is found even when no settings
            // container exists.
            if (page == SettingsPage.Lobby)
                return FindLobby();

            SettingSetsInterface sets = GameUi.FindSettings();
            if (sets == null)
                return null;

            switch (page)
            {
                case SettingsPage.Video:
                    return sets.video;
                case SettingsPage.Audio:
                    return sets.audio;
                case SettingsPage.Input:
                    return sets.input;
                case SettingsPage.Game:
                    return sets.game;
                default:
                    return null;
            }
        }

        public static SettingsPage? PageOf(SettingSetInterface set)
        {
            if (set == null)
                return null;
            // Lobby is tested first, so a lobby set reports Lobby even if it also fills one of the
            // container's slots.
            if (IsLobby(set))
                return SettingsPage.Lobby;

            SettingSetsInterface sets = set.GetComponentInParent<SettingSetsInterface>(true);
            if (sets == null)
                return null;
            if (Same(sets.video, set))
                return SettingsPage.Video;
            if (Same(sets.audio, set))
                return SettingsPage.Audio;
            if (Same(sets.input, set))
                return SettingsPage.Input;
            if (Same(sets.game, set))
                return SettingsPage.Game;
            return null;
        }

        public static bool IsLobby(SettingSetInterface set)
        {
            if (set == null)
                return false;

            StartGame host = set.GetComponentInParent<StartGame>(true);
            if (host != null && Same(host.lobbySettingsInterface, set))
                return true;

            // If the set's own StartGame ancestor does not own it, every StartGame is scanned,
            // active or not.
            foreach (StartGame s in GameObject.FindObjectsOfType<StartGame>(true))
            {
                if (s == null || s.lobbySettingsInterface == null)
                    continue;
                if (Same(s.lobbySettingsInterface, set))
                    return true;
            }

            return false;
        }

        private static SettingSetInterface FindLobby()
        {
            SettingSetInterface inactive = null;
            foreach (StartGame s in GameObject.FindObjectsOfType<StartGame>(true))
            {
                if (s == null || s.lobbySettingsInterface == null)
                    continue;
                SettingSetInterface candidate = s.lobbySettingsInterface;
                // An active candidate wins at once; otherwise the first inactive one seen is kept
                // and returned after the loop.
                if (candidate.gameObject.activeInHierarchy)
                    return candidate;
                if (inactive is null)
                    inactive = candidate;
            }

            return inactive;
        }

        private static bool Same(SettingSetInterface left, SettingSetInterface right)
        {
            // Matching by Pointer makes two managed wrappers of one native object count as the
            // same; null on either side gives false.
            return left != null && right != null && left.Pointer == right.Pointer;
        }
    }
}
