// Stand-in for Unity's message dispatch (Awake, OnEnable, Start, Update, ...): methods found by name through reflection, as Unity does.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Cache = new();

        private static MethodInfo Find(Type type, string name)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue((type, name), out var method)) return method;
                for (var t = type; t != null && t != typeof(Component) && method == null; t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Cache[(type, name)] = method;
                return method;
            }
        }

        internal static bool Has(Component c, string name) => Find(c.GetType(), name) != null;

        internal static void Send(Component c, string name)
        {
            var method = Find(c.GetType(), name);
            if (method == null) return;
            try { method.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void Activate(Component c)
        {
            if (c.destroyed) return;
            // Awake is sent here without checking activeInHierarchy, whereas Unity holds Awake
            // back until the GameObject is active; only the OnEnable step below checks it.
            if (!c.awoken)
            {
                c.awoken = true;
                Send(c, "Awake");
            }
            if (c is Behaviour b && b.enabledRaw && !b.enabledSent && !b.destroyed && b.gameObject.activeInHierarchy) Enable(b);
        }

        internal static void Enable(Behaviour b)
        {
            b.enabledSent = true;
            Send(b, "OnEnable");
        }

        internal static void Disable(Behaviour b)
        {
            b.enabledSent = false;
            Send(b, "OnDisable");
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (go.destroyed) return;
            var now = go.activeInHierarchy;
            if (now == wasActive) return;
            foreach (var c in go.components.ToArray())
            {
                if (now) Activate(c);
                else if (c is Behaviour b && b.enabledSent) Disable(b);
            }
        }
    }
}
