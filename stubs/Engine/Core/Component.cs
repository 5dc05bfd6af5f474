// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (components attached to a GameObject).
using System;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] private static GameObject _constructingFor;
        private GameObject _gameObject;
        internal bool awoken;

        public Component() { _gameObject = _constructingFor; }
        public Component(IntPtr pointer) : base(pointer) { _gameObject = _constructingFor; }

        internal static Component Create(Type type, GameObject owner)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException($"Can't add component of type {type}");
            var previous = _constructingFor;
            _constructingFor = owner;
            try
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                // Under Il2CppInterop an injected class's IntPtr constructor receives the native
                // object's pointer; here it always gets IntPtr.Zero, and a type without one is
                // built parameterless.
                var withPointer = type.GetConstructor(flags, null, new[] { typeof(IntPtr) }, null);
                var component = withPointer != null
                    ? (Component)withPointer.Invoke(new object[] { IntPtr.Zero })
                    : (Component)Activator.CreateInstance(type, true);
                component._gameObject = owner;
                return component;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally { _constructingFor = previous; }
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? string.Empty; set { if (_gameObject is not null) _gameObject.name = value; } }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            if (this is Behaviour b && b.enabledSent) Messages.Disable(b);
            if (awoken) Messages.Send(this, "OnDestroy");
            _gameObject.components.Remove(this);
            MarkDestroyed();
        }

        internal void MarkDestroyed()
        {
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool enabledSent;
        internal bool started;

        public Behaviour() { }
        public Behaviour(IntPtr pointer) : base(pointer) { }

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (destroyed || gameObject is null || !gameObject.activeInHierarchy || !awoken) return;
                if (value) Messages.Enable(this);
                else if (enabledSent) Messages.Disable(this);
            }
        }

        internal bool enabledRaw { get => _enabled; set => _enabled = value; }
        public bool isActiveAndEnabled => !destroyed && _enabled && gameObject is not null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    }
}
