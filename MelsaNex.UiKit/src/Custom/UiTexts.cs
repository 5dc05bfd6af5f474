/*
 * Holds a small built-in table of display words by key and language code, and Get picks the entry
 * for the current Unity Localization locale, falling back to English.
 */
using System.Collections.Generic;
using UnityEngine.Localization;
using UnityEngine.Localization.Settings;

namespace MelsaNex.UiKit.Custom
{
    /// <summary>Small shared display strings for built-in UiKit controls.</summary>
    internal static class UiTexts
    {
        static readonly Dictionary<string, Dictionary<string, string>> Words =
            new Dictionary<string, Dictionary<string, string>>
            {
                ["fullscreen"] = new Dictionary<string, string>
                {
                    ["en"] = "Full screen", ["de"] = "Vollbild", ["fr"] = "Plein écran",
                    ["ru"] = "Во весь экран", ["uk"] = "На весь екран", ["zh"] = "全屏"
                },
                ["window"] = new Dictionary<string, string>
                {
                    ["en"] = "Window", ["de"] = "Fenster", ["fr"] = "Fenêtre",
                    ["ru"] = "Окно", ["uk"] = "Вікно", ["zh"] = "窗口"
                }
            };

        internal static string Get(string key)
        {
            // An unknown key is returned unchanged as its own display text.
            if (!Words.TryGetValue(key, out var translations)) return key;
            var language = Language();
            // A regional code such as "de-AT", which has no entry of its own, is tried again as
            // "de".
            var dash = language.IndexOf('-');
            if (translations.TryGetValue(language, out var value) ||
                (dash > 0 && translations.TryGetValue(language.Substring(0, dash), out value)))
                return value;
            return translations["en"];
        }

        static string Language()
        {
            try
            {
                // Gives "en" until localization has finished starting up, when no locale is
                // selected, or if the settings throw.
                if (!LocalizationSettings.InitializationOperation.IsDone) return "en";
                return LocalizationSettings.SelectedLocale?.Identifier.Code ?? "en";
            }
            catch (System.Exception) { return "en"; }
        }
    }
}
