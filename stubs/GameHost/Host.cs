// Stand-in for the game process with BepInEx: starts the game and both mods, and takes typed commands in place of mouse and keyboard.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using GameToggle = DiceKingdoms.Interface.Toggle;

namespace GameHost
{
    public sealed class Host : IDisposable
    {
        /// <summary>
        /// Frames advance only when a command runs: Boot and each command other than screen and
        /// frames run three, and frames runs the count it is given. This is unlike the real game,
        /// where the engine steps frames by itself between inputs. A quit command runs none,
        /// because _running is already false when the check follows it.
        /// </summary>
        private const int FramesPerCommand = 3;
        private static Host _current;

        private readonly StringBuilder _log = new();
        private readonly PluginLoader _loader = new();
        private TextWriter _previousOut;
        private string[] _previousArgs;
        private GameObject _hovered;
        private bool _running;

        private Host()
        {
        }

        public string Log
        {
            get { lock (_log) return _log.ToString(); }
        }

        public bool Running => _running;

        public static Host Start(string workDir, params string[] args)
        {
            _current?.Quit();
            var host = new Host();
            _current = host;
            host.Boot(Path.GetFullPath(workDir), args ?? Array.Empty<string>());
            return host;
        }

        private void Boot(string workDir, string[] args)
        {
            _running = true;
            _previousArgs = Environment.GetCommandLineArgs();
            // The mods see this process's own first argument followed by the given flags, so
            // element zero is not the game executable's path as in a real launch. If the current
            // argument array is empty, the name GameHost takes its place.
            SetCommandLineArgs(new[] { _previousArgs.FirstOrDefault() ?? "GameHost" }.Concat(args).ToArray());
            _previousOut = Console.Out;
            Console.SetOut(new LogCapture(_previousOut, _log));

            EngineLoop.Reset();
            var configDir = Path.Combine(workDir, "BepInEx", "config");
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = configDir;

            DiceKingdoms.GameStandIn.Install();
            _loader.LoadAll(typeof(MelsaNex.UiKit.Plugin).Assembly, typeof(ConfigMenu.Plugin).Assembly);
            SceneManager.LoadScene("menu");
            EngineLoop.Frames(FramesPerCommand);
        }

        public string Run(string command)
        {
            var line = (command ?? "").Trim();
            if (line.Length == 0 || line.StartsWith("#")) return "";
            if (!_running) return "not running\n";
            var space = line.IndexOf(' ');
            var verb = (space < 0 ? line : line.Substring(0, space)).ToLowerInvariant();
            var rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string output;
            try
            {
                output = verb switch
                {
                    "screen" => ScreenPrinter.Print(),
                    "click" => Click(rest),
                    "hover" => Hover(rest),
                    "drag" => Drag(rest),
                    "scroll" => Drag(rest, true),
                    "set" => Set(rest),
                    "key" => Key(rest),
                    "scene" => LoadScene(rest),
                    "open" => Open(rest),
                    "frames" => Frames(rest),
                    "quit" => QuitCommand(),
                    _ => "unknown command: " + verb + " (screen, click, hover, drag, scroll, set, key, scene, open, frames, quit)",
                };
                if (_running && verb != "screen" && verb != "frames") EngineLoop.Frames(FramesPerCommand);
            }
            catch (Exception e)
            {
                output = "error: " + e;
            }
            return output.EndsWith("\n") ? output : output + "\n";
        }

        private string Click(string target)
        {
            var go = Targets.Find(Unquote(target), true);
            if (go == null) return "no such target: " + target;
            var selectable = go.GetComponent<Selectable>();
            PointerInput.Click(go);
            return "clicked " + Targets.PathOf(go) + (selectable != null && !selectable.interactable ? " (not interactable)" : "");
        }

        private string Hover(string target)
        {
            target = Unquote(target);
            var previous = _hovered;
            _hovered = null;
            var exited = previous != null ? " (left " + Targets.PathOf(previous) + ")" : "";
            if (previous != null) PointerInput.Exit(previous);
            if (target.Length == 0 || target == "none") return "hover none" + exited;
            var go = Targets.Find(target, false);
            if (go == null) return "no such target: " + target + exited;
            PointerInput.Enter(go);
            _hovered = go;
            return "hovering " + Targets.PathOf(go) + exited;
        }

        // drag TARGET DX DY, or with wheel: scroll TARGET DX DY (the mouse wheel over TARGET).
        private string Drag(string rest, bool wheel = false)
        {
            var tokens = Tokens(rest);
            if (tokens.Count < 3 || !TryFloat(tokens[^2], out var dx) || !TryFloat(tokens[^1], out var dy))
                return wheel ? "usage: scroll TARGET DX DY" : "usage: drag TARGET DX DY";
            var target = string.Join(" ", tokens.Take(tokens.Count - 2));
            var go = Targets.Find(target, false);
            if (go == null) return "no such target: " + target;
            if (wheel) PointerInput.Scroll(go, new Vector2(dx, dy));
            else PointerInput.Drag(go, new Vector2(dx, dy));
            return $"{(wheel ? "scrolled" : "dragged")} {Targets.PathOf(go)} by {Num(dx)},{Num(dy)}";
        }

        private string Set(string rest)
        {
            var tokens = Tokens(rest);
            if (tokens.Count < 2) return "usage: set TARGET VALUE";
            // TARGET and VALUE may both hold spaces: the longest leading part that names a target wins.
            for (var split = tokens.Count - 1; split >= 1; split--)
            {
                var target = string.Join(" ", tokens.Take(split));
                var go = Targets.Find(target, false);
                if (go == null) continue;
                return SetValue(go, string.Join(" ", tokens.Skip(split)));
            }
            return "no such target: " + string.Join(" ", tokens.Take(tokens.Count - 1));
        }

        private static string SetValue(GameObject go, string value)
        {
            var control = FindControl(go);
            if (control == null) return "no control to set at " + Targets.PathOf(go);
            var path = Targets.PathOf(control.gameObject);
            switch (control)
            {
                case Slider slider:
                    if (!TryFloat(value, out var f)) return $"not a number: {value} ({path})";
                    slider.value = f;
                    return $"set slider {path} to {Num(slider.value)}";
                case Scrollbar scrollbar:
                    if (!TryFloat(value, out var s)) return $"not a number: {value} ({path})";
                    scrollbar.value = s;
                    return $"set scrollbar {path} to {Num(scrollbar.value)}";
                case Toggle toggle:
                    if (!TryBool(value, out var on)) return $"not on/off: {value} (toggle {path})";
                    toggle.isOn = on;
                    return $"set toggle {path} to {(toggle.isOn ? "on" : "off")}";
                case GameToggle gameToggle:
                    if (!TryBool(value, out var gameOn)) return $"not on/off: {value} (toggle {path})";
                    gameToggle.Value = gameOn;
                    return $"set toggle {path} to {(gameToggle.Value ? "on" : "off")}";
                case TMP_Dropdown dropdown:
                    var index = -1;
                    for (var i = 0; i < dropdown.options.Count; i++)
                        if (string.Equals(dropdown.options[i].text, value, StringComparison.OrdinalIgnoreCase)) { index = i; break; }
                    if (index < 0 && !int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index))
                        return $"no such option: {value} (dropdown {path})";
                    if (index < 0 || index >= dropdown.options.Count) return $"no such option: {value} (dropdown {path})";
                    dropdown.value = index;
                    return $"set dropdown {path} to {dropdown.value} \"{dropdown.options[dropdown.value].text}\"";
                case TMP_InputField input:
                    input.text = value;
                    input.onEndEdit.Invoke(input.text);
                    return $"set input {path} to \"{input.text}\"";
            }
            return "no control to set at " + path;
        }

        // The control on the object or below it, else one below its parent (e.g. a label's row).
        private static Component FindControl(GameObject go)
        {
            return Below(go) ?? (go.transform.parent != null ? Below(go.transform.parent.gameObject) : null);
        }

        private static Component Below(GameObject go)
        {
            var found = (Component)go.GetComponent<Slider>() ?? (Component)go.GetComponent<Toggle>() ?? (Component)go.GetComponent<GameToggle>() ??
                (Component)go.GetComponent<TMP_Dropdown>() ?? (Component)go.GetComponent<TMP_InputField>() ?? go.GetComponent<Scrollbar>();
            for (var i = 0; found == null && i < go.transform.childCount; i++)
            {
                var child = go.transform.GetChild(i).gameObject;
                if (child.activeSelf) found = Below(child);
            }
            return found;
        }

        private static string Key(string key)
        {
            key = key.Trim().ToLowerInvariant();
            if (key.Length == 0) return "usage: key escape";
            var path = key.StartsWith("<") ? key : "<Keyboard>/" + key;
            InputSystemHost.Press(path);
            return "pressed " + path;
        }

        private string LoadScene(string name)
        {
            name = name.Trim();
            if (name != "menu" && name != "match") return "usage: scene menu|match";
            _hovered = null;
            SceneManager.LoadScene(name);
            return "loaded scene " + name;
        }

        private static string Open(string screen)
        {
            screen = screen.Trim().ToLowerInvariant();
            if (screen != "settings" && screen != "rules" && screen != "scoreboard") return "usage: open settings|rules|scoreboard";
            return DiceKingdoms.GameStandIn.Open(screen) ? "opened " + screen : "no " + screen + " screen in this scene";
        }

        private static string Frames(string count)
        {
            if (!int.TryParse(count.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) || n < 0)
                return "usage: frames N";
            EngineLoop.Frames(n);
            return $"ran {n} frame(s)";
        }

        private string QuitCommand()
        {
            Quit();
            return "quit";
        }

        public void Quit()
        {
            if (!_running) return;
            _running = false;
            _hovered = null;
            try
            {
                _loader.UnloadAll();
                EngineLoop.Reset();
            }
            finally
            {
                Console.SetOut(_previousOut);
                SetCommandLineArgs(_previousArgs);
                if (_current == this) _current = null;
            }
        }

        public void Dispose() => Quit();

        // Command-line flags reach the mods through Environment.GetCommandLineArgs(), also when the host runs inside a test process.
        private static void SetCommandLineArgs(string[] args)
        {
            var field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new InvalidOperationException("cannot pass command-line flags to the mods on this runtime");
            field.SetValue(null, args);
        }

        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            var sb = new StringBuilder();
            var quoted = false;
            var any = false;
            foreach (var c in text)
            {
                if (c == '"') { quoted = !quoted; any = true; continue; }
                if (c == ' ' && !quoted)
                {
                    if (any) tokens.Add(sb.ToString());
                    sb.Clear();
                    any = false;
                    continue;
                }
                sb.Append(c);
                any = true;
            }
            if (any) tokens.Add(sb.ToString());
            return tokens;
        }

        private static string Unquote(string text)
        {
            text = text.Trim();
            return text.Length >= 2 && text[0] == '"' && text[^1] == '"' ? text.Substring(1, text.Length - 2) : text;
        }

        private static bool TryFloat(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        private static bool TryBool(string text, out bool value)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                case "on": case "true": case "1": value = true; return true;
                case "off": case "false": case "0": value = false; return true;
                default: value = false; return false;
            }
        }

        private static string Num(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
