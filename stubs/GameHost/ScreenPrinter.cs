// Stand-in for the game's drawn screen: the active UI tree printed as text (names, texts, values, states).
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using GameToggle = DiceKingdoms.Interface.Toggle;
using GameButton = DiceKingdoms.Interface.BaseButton;

namespace GameHost
{
    /// <summary>
    /// Prints each active root and its active descendants depth-first, one line per object indented
    /// two spaces per level. Each line holds the name, then Describe's notes: quoted text, control
    /// values, disabled state and sprite name. A game button adds disabled only when no Selectable
    /// has already reported it. Numbers print in invariant culture with at most three decimals.
    /// </summary>
    internal static class ScreenPrinter
    {
        public static string Print()
        {
            var sb = new StringBuilder();
            foreach (var root in EngineLoop.AllRoots())
                if (root != null && root.activeSelf) Append(sb, root, 0);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, GameObject go, int depth)
        {
            sb.Append(' ', depth * 2).Append(go.name);
            foreach (var note in Describe(go)) sb.Append("  ").Append(note);
            sb.Append('\n');
            var t = go.transform;
            for (var i = 0; i < t.childCount; i++)
            {
                var child = t.GetChild(i).gameObject;
                if (child.activeSelf) Append(sb, child, depth + 1);
            }
        }

        public static IEnumerable<string> Describe(GameObject go)
        {
            var canvas = go.GetComponent<Canvas>();
            if (canvas != null && !canvas.enabled) yield return "hidden (canvas off)";
            var text = go.GetComponent<TMP_Text>();
            if (text != null && text.enabled) yield return Quote(text.text);
            var toggle = go.GetComponent<Toggle>();
            if (toggle != null) yield return "toggle=" + (toggle.isOn ? "on" : "off");
            var gameToggle = go.GetComponent<GameToggle>();
            if (gameToggle != null)
            {
                yield return "toggle=" + (gameToggle.Value ? "on" : "off");
                if (!gameToggle.Interactable) yield return "disabled";
            }
            var slider = go.GetComponent<Slider>();
            if (slider != null) yield return $"slider={Num(slider.value)} ({Num(slider.minValue)}..{Num(slider.maxValue)})";
            var scrollbar = go.GetComponent<Scrollbar>();
            if (scrollbar != null) yield return "scrollbar=" + Num(scrollbar.value);
            var dropdown = go.GetComponent<TMP_Dropdown>();
            if (dropdown != null)
            {
                var shown = dropdown.value >= 0 && dropdown.value < dropdown.options.Count ? dropdown.options[dropdown.value].text : "";
                yield return $"dropdown={dropdown.value} {Quote(shown)} of {dropdown.options.Count}";
            }
            var input = go.GetComponent<TMP_InputField>();
            if (input != null) yield return "input=" + Quote(input.text);
            var button = go.GetComponent<Button>();
            if (button != null) yield return "button";
            var selectable = go.GetComponent<Selectable>();
            if (selectable != null && !selectable.interactable) yield return "disabled";
            var gameButton = go.GetComponent<GameButton>();
            if (gameButton != null && !gameButton.Interactable && (selectable == null || selectable.interactable)) yield return "disabled";
            var image = go.GetComponent<Image>();
            if (image != null && image.sprite != null) yield return "sprite=" + image.sprite.name;
        }

        private static string Quote(string s) => "\"" + (s ?? "").Replace("\n", "\\n") + "\"";

        private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
