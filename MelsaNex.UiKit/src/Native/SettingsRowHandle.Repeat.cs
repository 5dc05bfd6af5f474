/*
 * Keeps one settings row's state in fields so it survives while no view is attached, and pushes
 * each change to the current SettingsRowView. Setters check the row kind, update the field, then
 * forward the change to the view through UiGuard.Run. Attach replays the text, the enabled flag
 * and visibility onto a newly attached view, and ResetView drops the view without losing state.
 * Displayed text comes from TextProvider when one is set, and from the stored Text otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MelsaNex.UiKit.Native
{
    /// <summary>
    /// Button caption plus callback; a blank caption becomes OK.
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

    public sealed class SettingsRowHandle
    {
        /// <summary>
        /// Used in every UiGuard.Run call and in the one-time log key for text-provider errors.
        /// </summary>
        private readonly string _ownerId;

        internal SettingsRowHandle(string ownerId, SettingsRowKind kind, string label)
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
        /// Together with Min at 0, a slider defaults to the range 0 to 1.
        /// </summary>
        internal float Max = 1f;
        internal bool WholeNumbers;
        internal string Format = "0.##";
        internal int Index;
        internal List<string> Options = new List<string>();
        internal string ButtonText = "Open";
        internal bool Enabled = true;
        internal bool Visible = true;
        internal string Text = string.Empty;
        internal List<SettingsButtonDefinition> Buttons = new List<SettingsButtonDefinition>();
        internal Func<string> TextProvider;
        internal Action<bool> BoolChanged;
        internal Action<float> FloatChanged;
        internal Action<int> IntChanged;
        internal Action Clicked;
        internal SettingsRowView View;

        /// <summary>
        /// Requires a view that still reports itself alive.
        /// </summary>
        public bool IsAttached => View != null && View.IsAlive;

        internal void Attach(SettingsRowView view)
        {
            View = view;
            // A null view only clears the reference.
            if (view == null)
                return;

            UiGuard.Run("settings.row.text", RefreshTextInternal, _ownerId);
            UiGuard.Run("settings.row.enabled", ApplyEnabled, _ownerId);
            // Reads the Visible field when it runs, so it reflects the latest SetVisible.
            UiGuard.Run("settings.row.visible", () =>
            {
                if (view.Go != null)
                    view.Go.SetActive(Visible);
            }, _ownerId);
        }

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
            // With no provider, the stored Text is shown directly.
            if (TextProvider == null)
                return Text;

            try
            {
                return TextProvider() ?? string.Empty;
            }
            catch (Exception ex)
            {
                // A throwing provider is logged once per owner key and the stored Text is used
                // instead. A null result becomes empty text.
                UiLog.Once("settings:text:" + _ownerId, "settings value text: " + ex.Message);
                return Text;
            }
        }

        private void RefreshTextInternal()
        {
            // Only ReadOnly and Clock rows show provider text; RefreshText does nothing for other
            // kinds.
            if (Kind != SettingsRowKind.ReadOnly && Kind != SettingsRowKind.Clock)
                return;
            string value = ReadText();
            View?.SetText(value);
        }

        public SettingsRowHandle SetValue(bool value)
        {
            if (Kind != SettingsRowKind.Toggle)
                return this;
            BoolValue = value;
            UiGuard.Run("settings.row.value", () => View?.SetBool(value), _ownerId);
            return this;
        }

        public SettingsRowHandle SetValue(float value)
        {
            if (Kind != SettingsRowKind.Slider)
                return this;
            // For finite input with Min 0 and Max 1, 1.4 becomes 1. With WholeNumbers on and Max
            // 5, 2.5 rounds to 2, because Mathf.Round rounds ties to even.
            float next = Mathf.Clamp(UiGuard.Finite(value, FloatValue), Min, Max);
            if (WholeNumbers)
                next = Mathf.Round(next);
            FloatValue = next;
            UiGuard.Run("settings.row.value", () => View?.SetFloat(FloatValue), _ownerId);
            return this;
        }

        public SettingsRowHandle SetValue(int index)
        {
            if (Kind != SettingsRowKind.Dropdown)
                return this;
            // With 4 options, 7 becomes 3. With no options, Max(0, -1) is 0, so Index is 0.
            Index = Mathf.Clamp(index, 0, Mathf.Max(0, Options.Count - 1));
            UiGuard.Run("settings.row.value", () => View?.SetIndex(Index), _ownerId);
            return this;
        }

        public SettingsRowHandle SetText(string text)
        {
            // Text is accepted only for the same two kinds that RefreshTextInternal shows.
            if (Kind != SettingsRowKind.ReadOnly && Kind != SettingsRowKind.Clock)
                return this;
            Text = text ?? string.Empty;
            UiGuard.Run("settings.row.text", () => View?.SetText(Text), _ownerId);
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
            // Captures the visible argument; the view's object is toggled only if it exists.
            UiGuard.Run("settings.row.visible", () =>
            {
                if (View?.Go != null)
                    View.Go.SetActive(visible);
            }, _ownerId);
            return this;
        }

        private void ApplyEnabled()
        {
            View?.SetEnabled(Enabled);
        }
    }
}
