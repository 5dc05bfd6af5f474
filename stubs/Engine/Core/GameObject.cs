// Stand-in for UnityEngine.GameObject: name, active state, components, scene membership.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelfValue = true;
        internal SceneManagement.Scene sceneValue;
        private Transform _transform;

        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t)))
        {
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public GameObject(string name, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Il2CppSystem.Type> components)
            : this(name, components?.Select(t => t.SystemType).ToArray() ?? Type.EmptyTypes) { }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            sceneValue = SceneManager.GetActiveScene();
            _transform = (Transform)Component.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            components.Add(_transform);
            SceneManager.AddRoot(this);
        }

        public Transform transform => _transform;
        internal void ReplaceTransform(Transform t) { components[components.IndexOf(_transform)] = t; _transform = t; }
        /// <summary>
        /// Any layer number and any tag string are accepted here, unlike Unity, which rejects
        /// layers outside 0 to 31 and throws when the tag is not defined.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public SceneManagement.Scene scene => sceneValue;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && (_transform.parent is null || _transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (destroyed || activeSelfValue == value) return;
            var before = _transform.SelfAndDescendants().Select(t => (t, t.gameObject.activeInHierarchy)).ToList();
            activeSelfValue = value;
            foreach (var (t, was) in before)
                Messages.ActiveChanged(t.gameObject, was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(_transform is RectTransform)) { Transform.UpgradeToRect(this); return _transform; }
                return _transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 != null && req.m_Type0 != type && GetComponent(req.m_Type0) is null) AddComponent(req.m_Type0);
            var component = Component.Create(type, this);
            components.Add(component);
            if (activeInHierarchy) Messages.Activate(component);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            _transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var result = new List<T>();
            for (var t = _transform; t is not null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) result.AddRange(t.gameObject.components.OfType<T>());
            return result.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var trimmed = name.TrimStart('/');
            var slash = trimmed.IndexOf('/');
            foreach (var root in SceneManager.LoadedRoots())
            {
                if (slash >= 0)
                {
                    if (root.name != trimmed.Substring(0, slash)) continue;
                    var found = root.transform.Find(trimmed.Substring(slash + 1));
                    if (found is not null && found.gameObject.activeInHierarchy) return found.gameObject;
                    continue;
                }
                if (name.StartsWith("/")) { if (root.name == trimmed && root.activeInHierarchy) return root; continue; }
                var hit = root.transform.SelfAndDescendants(false).FirstOrDefault(t => t.name == name);
                if (hit is not null) return hit.gameObject;
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            var parent = _transform.parent;
            var wasActive = activeInHierarchy;
            var nodes = _transform.SelfAndDescendants().ToList();
            foreach (var t in nodes)
                foreach (var c in t.gameObject.components.ToArray())
                    if (c is Behaviour b && b.enabledSent) Messages.Disable(b);
            foreach (var t in nodes)
                foreach (var c in t.gameObject.components.ToArray())
                    if (c.awoken) Messages.Send(c, "OnDestroy");
            if (parent is not null) parent.RemoveChild(_transform);
            else SceneManager.RemoveRoot(this);
            foreach (var t in nodes)
            {
                foreach (var c in t.gameObject.components) c.MarkDestroyed();
                t.gameObject.MarkDestroyed();
            }
            if (parent is not null) parent.ChildrenChanged();
        }

        internal void MarkDestroyed() { destroyed = true; Live.Remove(this); }
    }
}
