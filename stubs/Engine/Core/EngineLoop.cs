// Stand-in for Unity's player loop (stand-in-only API): runs frames, loads registered scenes, resets the engine between runs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<Object> PendingDestroy = new();
        internal static event Action BeforeUpdate;

        public static void Frames(int n)
        {
            for (var i = 0; i < n; i++) Frame();
        }

        public static void Frame()
        {
            Time.Advance();
            Canvas.DriveRoots();
            BeforeUpdate?.Invoke();
            var behaviours = Behaviours();
            for (var pass = 0; pass < 8; pass++)
            {
                var toStart = behaviours.Where(b => !b.started).ToList();
                if (toStart.Count == 0) break;
                foreach (var b in toStart)
                {
                    if (b.started || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    Messages.Send(b, "Start");
                }
                behaviours = Behaviours();
            }
            foreach (var b in behaviours)
                if (b.started && Messages.Has(b, "Update") && b.isActiveAndEnabled) Messages.Send(b, "Update");
            foreach (var b in behaviours)
                if (b.started && Messages.Has(b, "LateUpdate") && b.isActiveAndEnabled) Messages.Send(b, "LateUpdate");
            Canvas.DriveRoots();
            Canvas.RaiseWillRender();
            CheckRectSizes();
            FlushDestroy();
        }

        private static List<MonoBehaviour> Behaviours() =>
            Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();

        internal static void FlushDestroy()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var o in batch)
                    if (!o.destroyed) o.DestroyNow();
            }
        }

        private static void CheckRectSizes()
        {
            foreach (var root in SceneManager.LoadedRoots().ToList()) CheckRectSizes(root.transform, Vector2.zero);
        }

        private static void CheckRectSizes(Transform t, Vector2 parentSize)
        {
            if (t.destroyed || !t.gameObject.activeSelfValue) return;
            var size = parentSize;
            if (t is RectTransform rt)
            {
                size = Vector2.Scale(parentSize, rt.anchorMaxValue - rt.anchorMinValue) + rt.sizeDeltaValue;
                var last = rt.lastSize;
                rt.lastSize = size;
                if (last != null && last.Value != size)
                    foreach (var c in t.gameObject.components.ToArray())
                        if (c is Behaviour b && b.enabledSent) Messages.Send(c, "OnRectTransformDimensionsChange");
            }
            else size = Vector2.zero;
            foreach (var child in t.children.ToArray()) CheckRectSizes(child, size);
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.widthValue = width;
            Screen.heightValue = height;
            Canvas.DriveRoots();
        }

        public static void RegisterScene(string name, Action build) => SceneManager.Register(name, build);

        public static GameObject[] AllRoots() => SceneManager.LoadedRoots().Where(Object.IsAlive).ToArray();

        public static void Reset()
        {
            SceneManager.Reset();
            foreach (var o in Object.Live.ToList()) o.destroyed = true;
            Object.Live.Clear();
            PendingDestroy.Clear();
            Canvas.ResetStatics();
            Application.ResetStatics();
            Time.Reset();
            Screen.widthValue = 1920;
            Screen.heightValue = 1080;
        }

        internal static T KeepEngineHandlers<T>(T handlers) where T : Delegate
        {
            if (handlers == null) return null;
            var engine = typeof(EngineLoop).Assembly;
            return (T)Delegate.Combine(handlers.GetInvocationList().Where(d => d.Method.DeclaringType?.Assembly == engine).ToArray());
        }
    }

    public static class Time
    {
        private const float Step = 1f / 60f;
        public static int frameCount { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static float timeScale { get; set; } = 1f;

        /// <summary>
        /// Each frame adds a fixed 1/60 s whatever timeScale is, and unscaledTime and
        /// realtimeSinceStartup return the same value; in Unity, Time.time is scaled by timeScale
        /// and realtimeSinceStartup follows the real clock.
        /// </summary>
        internal static void Advance() { frameCount++; time += Step; }
        internal static void Reset() { frameCount = 0; time = 0; timeScale = 1f; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is a fixed 1920 by 1080 unless EngineLoop.SetScreenSize changes it, while Unity
        /// reports the actual window or display size.
        /// </summary>
        internal static int widthValue = 1920;
        internal static int heightValue = 1080;
        public static int width => widthValue;
        public static int height => heightValue;
    }
}
