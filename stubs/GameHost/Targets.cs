// Stand-in for the player's mouse aim: finds the active object a typed TARGET (path, path suffix or shown text) means.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace GameHost
{
    /// <summary>
    /// Matches a target by exact slash-joined path, then by path suffix, then by enabled TMP text,
    /// exact before case-insensitive. A text match for a click climbs to the nearest ancestor that
    /// takes pointer input. ActiveObjects yields active objects in ScreenPrinter's depth-first
    /// order.
    /// </summary>
    internal static class Targets
    {
        public static string PathOf(GameObject go)
        {
            var parts = new List<string>();
            for (var t = go.transform; t != null; t = t.parent) parts.Add(t.gameObject.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        public static IEnumerable<GameObject> ActiveObjects()
        {
            var stack = new Stack<GameObject>();
            foreach (var root in EngineLoop.AllRoots().Reverse())
                if (root != null && root.activeSelf) stack.Push(root);
            while (stack.Count > 0)
            {
                var go = stack.Pop();
                yield return go;
                var t = go.transform;
                for (var i = t.childCount - 1; i >= 0; i--)
                {
                    var child = t.GetChild(i).gameObject;
                    if (child.activeSelf) stack.Push(child);
                }
            }
        }

        // Path or path suffix first, then an object showing that text; null when nothing matches.
        public static GameObject Find(string target, bool forClick)
        {
            target = target.Trim().Trim('/');
            if (target.Length == 0) return null;
            var all = ActiveObjects().ToList();
            var byPath = all.FirstOrDefault(go => PathOf(go) == target)
                ?? all.FirstOrDefault(go => PathOf(go).EndsWith("/" + target, StringComparison.Ordinal));
            if (byPath != null) return byPath;
            var byText = all.FirstOrDefault(go => ShownText(go) == target)
                ?? all.FirstOrDefault(go => string.Equals(ShownText(go), target, StringComparison.OrdinalIgnoreCase));
            if (byText == null) return null;
            return forClick ? ClickableParent(byText) : byText;
        }

        private static string ShownText(GameObject go)
        {
            var text = go.GetComponent<TMP_Text>();
            return text != null && text.enabled ? text.text?.Trim() : null;
        }

        private static GameObject ClickableParent(GameObject go)
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var candidate = t.gameObject;
                if (candidate.GetComponent<Selectable>() != null || candidate.GetComponent<EventTrigger>() != null ||
                    candidate.GetComponent<IPointerClickHandler>() != null || candidate.GetComponent<IPointerDownHandler>() != null)
                    return candidate;
            }
            return go;
        }
    }
}
