/*
 * Finds the game's settings-set components by page, and keeps each settings row's state in a
 * handle that can outlive the view showing it. SettingsPages turns a page into its component and
 * back, using StartGame objects for the lobby and the SettingSetsInterface slots for the other
 * pages. SettingsRowHandle keeps values, text and the enabled and visible flags in fields. Each
 * public setter checks the row kind, writes the field and pushes it to the attached
 * SettingsRowView through UiGuard.Run, so changes made before Attach are kept and shown once a
 * view attaches. Setters return the handle, so calls can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using DiceKingdoms.Interface;
using DiceKingdoms.Meta;
using MelsaNex.UiKit;
using MelsaNex.UiKit.Native;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;
using UnityEngine.UI;

namespace MelsaNex.UiKit.Native
{
    internal static class SettingsPages
    {
        public static SettingSetInterface Find(SettingsPage page)
        {
            // The lobby set hangs off StartGame rather than the settings container, so it is
            // looked up without calling GameUi.FindSettings.
            if (page == SettingsPage.Lobby)
            {
                return FindLobby();
            }

            SettingSetsInterface sets = GameUi.FindSettings();
            if (sets == null)
            {
                return null;
            }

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
                    // Pages other than the four container slots yield null.
                    return null;
            }
        }

        public static SettingsPage? PageOf(SettingSetInterface set)
        {
            if (set == null)
            {
                return null;
            }

            // Checked before the container lookup, so a lobby set is reported as Lobby whatever
            // container it sits under.
            if (IsLobby(set))
            {
                return SettingsPage.Lobby;
            }

            // Inactive ancestors are included, so a hidden settings panel still resolves its page.
            SettingSetsInterface sets = set.GetComponentInParent<SettingSetsInterface>(true);
            if (sets == null)
            {
                return null;
            }

            if (Same(sets.video, set))
            {
                return SettingsPage.Video;
            }

            if (Same(sets.audio, set))
            {
                return SettingsPage.Audio;
            }

            if (Same(sets.input, set))
            {
                return SettingsPage.Input;
            }

            if (Same(sets.game, set))
            {
                return SettingsPage.Game;
            }

            return null;
        }

        public static bool IsLobby(SettingSetInterface set)
        {
            if (set == null)
            {
                return false;
            }

            // Fast path: the StartGame among the set's ancestors, inactive ones included.
            StartGame owner = set.GetComponentInParent<StartGame>(true);
            if (owner != null && Same(owner.lobbySettingsInterface, set))
            {
                return true;
            }

            // Otherwise every StartGame in the scene is scanned, inactive ones included, for one
            // whose lobby set matches.
            foreach (StartGame game in UnityEngine.Object.FindObjectsOfType<StartGame>(true))
            {
                if (game != null && game.lobbySettingsInterface != null && Same(game.lobbySettingsInterface, set))
                {
                    return true;
                }
            }

            return false;
        }

        private static SettingSetInterface FindLobby()
        {
            // Holds the first inactive lobby set seen; it is returned only when no active one
            // exists.
            SettingSetInterface fallback = null;
            foreach (StartGame game in UnityEngine.Object.FindObjectsOfType<StartGame>(true))
            {
                if (game == null || game.lobbySettingsInterface == null)
                {
                    continue;
                }

                SettingSetInterface set = game.lobbySettingsInterface;
                // activeInHierarchy is true only when the object and all its parents are active,
                // so a lobby set that is currently shown is preferred.
                if (set.gameObject.activeInHierarchy)
                {
                    return set;
                }

                fallback ??= set;
            }

            return fallback;
        }

        private static bool Same(SettingSetInterface left, SettingSetInterface right)
        {
            // Matching by Pointer makes separate managed wrappers of one native object compare
            // equal; a null, or a destroyed Unity object, on either side gives false.
            return left != null && right != null && left.Pointer == right.Pointer;
        }
    }

    /// <summary>
    /// Caption and callback for one button in a multi-button row. A null, empty or whitespace
    /// caption becomes OK, and because the struct is readonly, a new caption needs a new value.
    /// </summary>
    internal readonly struct SettingsButtonDefinition
    {
        public SettingsButtonDefinition(string text, Action clicked)
        {
            Text = string.IsNullOrWhiteSpace(text) ? "OK" : text;
            Clicked = clicked;
        }

        public string Text { get; }
        public Action Clicked { get; }
    }

    /// <summary>
    /// One settings row's state. The handle keeps its fields while views come and go: Attach swaps
    /// the view in and ResetView clears it.
    /// </summary>
    public sealed class SettingsRowHandle
    {
        /// <summary>
        /// Passed to every UiGuard.Run call and used in the UiLog.Once key for this row.
        /// </summary>
        private readonly string _ownerId;

        internal SettingsRowHandle(
            string ownerId,
            SettingsRowKind kind,
            string label)
        {
            _ownerId = ownerId;
            Kind = kind;
            Label = label ?? string.Empty;
        }

        internal SettingsRowKind Kind { get; }
        internal string Label { get; }
        internal bool BoolValue;
        internal float FloatValue;
        internal float Min;
        /// <summary>
        /// With Min at 0, a slider defaults to the range 0 to 1 until Max is set.
        /// </summary>
        internal float Max = 1f;
        internal bool WholeNumbers;
        internal string Format = "0.##";
        /// <summary>
        /// Dropdown choices; SetValue(int) clamps Index against their count.
        /// </summary>
        internal List<string> Options = new();
        internal int Index;
        internal string ButtonText = "Open";
        internal bool Enabled = true;
        internal bool Visible = true;
        internal string Text = string.Empty;
        internal Func<string> TextProvider;
        internal List<SettingsButtonDefinition> Buttons = new();
        internal Action<bool> BoolChanged;
        internal Action<float> FloatChanged;
        internal Action<int> IntChanged;
        internal Action Clicked;
        internal SettingsRowView View;

        /// <summary>
        /// False when no view is attached, or when the attached view reports it is no longer alive.
        /// </summary>
        public bool IsAttached => View != null && View.IsAlive;

        /// <summary>
        /// Replays the stored text, the enabled flag and Visible onto the new view, so changes made
        /// while detached take effect. A null view only detaches.
        /// </summary>
        internal void Attach(SettingsRowView view)
        {
            View = view;
            if (view == null)
            {
                return;
            }

            UiGuard.Run("settings.row.text", RefreshTextInternal, _ownerId);
            UiGuard.Run("settings.row.enabled", ApplyEnabled, _ownerId);
            UiGuard.Run("settings.row.visible", () => { if (view.Go != null) view.Go.SetActive(Visible); }, _ownerId);
        }

        /// <summary>
        /// Drops the view reference but keeps all stored state for the next Attach.
        /// </summary>
        internal void ResetView()
        {
            View = null;
        }

        internal void RefreshText()
        {
            UiGuard.Run("settings.row.text", RefreshTextInternal, _ownerId);
        }

        internal string ReadText()
        {
            // Without a provider, the stored Text is shown.
            if (TextProvider == null)
            {
                return Text;
            }

            try
            {
                // A provider that returns null shows as empty text. One that throws is logged once
                // under a per-owner key, and the row falls back to Text.
                return TextProvider() ?? string.Empty;
            }
            catch (Exception ex)
            {
                UiLog.Once("settings:text:" + _ownerId, $"settings value text: {ex.Message}");
                return Text;
            }
        }

        private void RefreshTextInternal()
        {
            // Only Text, Button, Info and Stepper rows show refreshed text; refresh requests do
            // nothing for other kinds.
            if (Kind != SettingsRowKind.Text && Kind != SettingsRowKind.Button && Kind != SettingsRowKind.Info && Kind != SettingsRowKind.Stepper)
            {
                return;
            }

            string value = ReadText();
            View?.SetText(value);
        }

        public SettingsRowHandle SetValue(bool value)
        {
            // Each SetValue overload ignores rows of the wrong kind and returns the handle
            // unchanged.
            if (Kind != SettingsRowKind.Toggle)
            {
                return this;
            }

            BoolValue = value;
            UiGuard.Run("settings.row.value", () => View?.SetBool(value), _ownerId);
            return this;
        }

        public SettingsRowHandle SetValue(float value)
        {
            if (Kind != SettingsRowKind.Slider)
            {
                return this;
            }

            // For finite input with Min 0, Max 10 and WholeNumbers on: 12.6 clamps to 10, and 3.6
            // rounds to 4. Mathf.Round rounds ties to even, so 2.5 becomes 2. The view receives
            // the adjusted FloatValue.
            float clamped = Mathf.Clamp(UiGuard.Finite(value, FloatValue), Min, Max);
            if (WholeNumbers)
            {
                clamped = Mathf.Round(clamped);
            }

            FloatValue = clamped;
            UiGuard.Run("settings.row.value", () => View?.SetFloat(FloatValue), _ownerId);
            return this;
        }

        public SettingsRowHandle SetValue(int index)
        {
            if (Kind != SettingsRowKind.Dropdown)
            {
                return this;
            }

            // Clamps to a valid option index. With 3 options, 5 becomes 2 and -1 becomes 0. With
            // no options the upper bound is Max(0, -1) = 0, so Index is 0.
            Index = Mathf.Clamp(index, 0, Mathf.Max(0, Options.Count - 1));
            UiGuard.Run("settings.row.value", () => View?.SetIndex(Index), _ownerId);
            return this;
        }

        public SettingsRowHandle SetText(string text)
        {
            // The kinds accepted here differ from those RefreshTextInternal shows: Buttons is
            // accepted only here, and Stepper only there.
            if (Kind != SettingsRowKind.Text && Kind != SettingsRowKind.Button && Kind != SettingsRowKind.Buttons && Kind != SettingsRowKind.Info)
            {
                return this;
            }

            Text = text ?? string.Empty;
            UiGuard.Run("settings.row.text", () => View?.SetText(Text), _ownerId);
            return this;
        }

        public SettingsRowHandle SetButtonText(string text, int index = 0)
        {
            // Blank captions become OK, the same rule SettingsButtonDefinition applies.
            string caption = string.IsNullOrWhiteSpace(text) ? "OK" : text;
            if (Kind == SettingsRowKind.Button)
            {
                ButtonText = caption;
                UiGuard.Run("settings.row.button", () => View?.Button?.SetText(caption), _ownerId);
            }
            else if (Kind == SettingsRowKind.Buttons && index >= 0 && index < Buttons.Count)
            {
                // The entry is replaced with a new definition that keeps the existing Clicked
                // callback. An index outside Buttons leaves everything unchanged.
                Buttons[index] = new SettingsButtonDefinition(caption, Buttons[index].Clicked);
                UiGuard.Run("settings.row.button", () =>
                {
                    // The view may hold fewer buttons than the handle, so the index is also
                    // checked against View.Buttons.
                    if (View != null && index < View.Buttons.Count)
                    {
                        View.Buttons[index].SetText(caption);
                    }
                }, _ownerId);
            }

            return this;
        }

        public SettingsRowHandle SetEnabled(bool enabled = true)
        {
            Enabled = enabled;
            UiGuard.Run("settings.row.enabled", ApplyEnabled, _ownerId);
            return this;
        }

        public SettingsRowHandle SetVisible(bool visible = true)
        {
            Visible = visible;
            // Uses the visible argument captured at call time, while Attach reads the Visible
            // field.
            UiGuard.Run("settings.row.visible", () => { if (View?.Go != null) View.Go.SetActive(visible); }, _ownerId);
            return this;
        }

        private void ApplyEnabled()
        {
            View?.SetEnabled(Enabled);
        }
    }
}
