// Stand-in for UnityEngine.Object: identity, destroyed-as-null, Instantiate, Destroy, object lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        internal static readonly List<Object> Live = new();
        internal bool destroyed;
        internal bool destroyPending;
        private int _id;
        private string _name = string.Empty;

        public Object() { _id = --_nextId; Live.Add(this); }
        public Object(IntPtr pointer) : this() { }

        public virtual string name { get => _name; set => _name = value ?? string.Empty; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override string ToString() => destroyed ? "null" : $"{name} ({GetType().FullName})";

        internal Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._id = --_nextId;
            copy.ResetPointer();
            copy.destroyPending = false;
            copy.name = name + "(Clone)";
            Live.Add(copy);
            return copy;
        }

        internal static bool IsAlive(Object o) => o is not null && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            var aliveA = IsAlive(a);
            var aliveB = IsAlive(b);
            if (!aliveA || !aliveB) return aliveA == aliveB;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        /// <summary>
        /// The delay t is ignored: the object is only queued in EngineLoop.PendingDestroy, whereas
        /// Unity waits t seconds before destroying it.
        /// </summary>
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj) || obj.destroyPending) return;
            obj.destroyPending = true;
            EngineLoop.PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored, so an asset is destroyed like any other object,
        /// whereas Unity refuses to destroy an asset unless this is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow()
        {
            destroyed = true;
            Live.Remove(this);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!IsAlive(go)) return;
            var root = go.transform.root.gameObject;
            SceneManagement.SceneManager.MoveToScene(root, SceneManagement.SceneManager.DontDestroyScene);
        }

        internal static IEnumerable<Component> AllComponents(bool includeInactive)
        {
            foreach (var root in SceneManagement.SceneManager.LoadedRoots().ToList())
                foreach (var c in root.GetComponentsInChildren<Component>(includeInactive))
                    yield return c;
        }

        internal static Object[] FindByType(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
                return SceneManagement.SceneManager.LoadedRoots().SelectMany(r => r.transform.SelfAndDescendants())
                    .Where(t => includeInactive || t.gameObject.activeInHierarchy).Select(t => (Object)t.gameObject).ToArray();
            return AllComponents(includeInactive)
                .Where(c => type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)).Cast<Object>().ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object => FindByType(typeof(T), false).OfType<T>().FirstOrDefault();
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>() where T : Object => FindByType(typeof(T), false).OfType<T>().ToArray();
        public static Il2CppReferenceArray<T> FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            FindByType(typeof(T), includeInactive).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
