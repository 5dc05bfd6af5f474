// Stand-in for UnityEngine.SceneManagement (Scene, SceneManager, LoadSceneMode): scenes are named sets of root objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene : IEquatable<Scene>
    {
        internal int handleValue;
        internal Scene(int handle) { handleValue = handle; }
        private SceneManager.SceneData Data => SceneManager.DataOf(handleValue);
        public string name => SceneManager.NameOf(handleValue);
        public bool IsValid() => Data != null;
        public static bool operator ==(Scene a, Scene b) => a.handleValue == b.handleValue;
        public static bool operator !=(Scene a, Scene b) => a.handleValue != b.handleValue;
        public bool Equals(Scene other) => handleValue == other.handleValue;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handleValue;
        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        internal sealed class SceneData
        {
            public int Handle;
            public string Name;
            public int BuildIndex;
            public readonly List<GameObject> Roots = new();
        }

        private static readonly List<SceneData> Loaded = new();
        private static readonly Dictionary<int, string> Names = new();
        internal static readonly Dictionary<string, Action> Builders = new();
        private static readonly List<string> BuildOrder = new();
        private static SceneData _active;
        private static SceneData _dontDestroy;
        private static int _nextHandle;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData DataOf(int handle) =>
            handle == 0 ? null : _dontDestroy?.Handle == handle ? _dontDestroy : Loaded.FirstOrDefault(s => s.Handle == handle);

        internal static string NameOf(int handle) => Names.TryGetValue(handle, out var name) ? name : null;

        private static SceneData NewScene(string name)
        {
            var data = new SceneData { Handle = ++_nextHandle, Name = name, BuildIndex = BuildOrder.IndexOf(name) };
            Names[data.Handle] = name;
            return data;
        }

        private static SceneData Active
        {
            get
            {
                if (_active == null) { _active = NewScene("Boot"); Loaded.Add(_active); }
                return _active;
            }
        }

        internal static Scene DontDestroyScene
        {
            get
            {
                _dontDestroy ??= NewScene("DontDestroyOnLoad");
                return new Scene(_dontDestroy.Handle);
            }
        }

        public static Scene GetActiveScene() => new(Active.Handle);

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (sceneName == null || !Builders.TryGetValue(sceneName, out var build))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            // The scene is built, made active and announced before LoadScene returns, whereas
            // Unity finishes a LoadScene call in the next frame.
            var previous = Active;
            if (mode == LoadSceneMode.Single)
                foreach (var old in Loaded.ToList())
                {
                    foreach (var root in old.Roots.ToList()) Object.DestroyImmediate(root);
                    Loaded.Remove(old);
                    Raise(sceneUnloaded, h => h(new Scene(old.Handle)));
                }
            var data = NewScene(sceneName);
            Loaded.Add(data);
            if (mode == LoadSceneMode.Single) _active = data;
            build?.Invoke();
            if (mode == LoadSceneMode.Single) Raise(activeSceneChanged, h => h(new Scene(previous.Handle), new Scene(data.Handle)));
            Raise(sceneLoaded, h => h(new Scene(data.Handle), mode));
        }

        internal static void MoveToScene(GameObject root, Scene scene)
        {
            var target = DataOf(scene.handleValue);
            if (target == null || root.transform.parentValue is not null) return;
            RemoveRoot(root);
            foreach (var t in root.transform.SelfAndDescendants()) t.gameObject.sceneValue = scene;
            target.Roots.Add(root);
        }

        internal static void AddRoot(GameObject go)
        {
            var data = DataOf(go.sceneValue.handleValue) ?? Active;
            go.sceneValue = new Scene(data.Handle);
            if (!data.Roots.Contains(go)) data.Roots.Add(go);
        }

        internal static void RemoveRoot(GameObject go) => DataOf(go.sceneValue.handleValue)?.Roots.Remove(go);

        internal static int RootIndex(GameObject go) => DataOf(go.sceneValue.handleValue)?.Roots.IndexOf(go) ?? 0;

        internal static void SetRootIndex(GameObject go, int index)
        {
            var roots = DataOf(go.sceneValue.handleValue)?.Roots;
            if (roots == null || !roots.Remove(go)) return;
            roots.Insert(Math.Clamp(index, 0, roots.Count), go);
        }

        internal static IEnumerable<GameObject> LoadedRoots()
        {
            var all = Loaded.SelectMany(s => s.Roots).ToList();
            if (_dontDestroy != null) all.AddRange(_dontDestroy.Roots);
            return all;
        }

        internal static void Register(string name, Action build)
        {
            Builders[name] = build;
            if (!BuildOrder.Contains(name)) BuildOrder.Add(name);
        }

        private static void Raise<T>(T handlers, Action<T> call) where T : Delegate
        {
            if (handlers == null) return;
            foreach (var d in handlers.GetInvocationList())
            {
                try { call((T)d); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Reset()
        {
            foreach (var root in LoadedRoots().ToList()) Object.DestroyImmediate(root);
            Loaded.Clear();
            Names.Clear();
            Builders.Clear();
            BuildOrder.Clear();
            _active = null;
            _dontDestroy = null;
            sceneLoaded = EngineLoop.KeepEngineHandlers(sceneLoaded);
            sceneUnloaded = EngineLoop.KeepEngineHandlers(sceneUnloaded);
            activeSceneChanged = EngineLoop.KeepEngineHandlers(activeSceneChanged);
        }
    }
}
