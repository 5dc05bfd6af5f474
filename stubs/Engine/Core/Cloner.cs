// Stand-in for Unity's Object.Instantiate: deep clone of a GameObject tree, references into the tree remapped to the clones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly object Keep = new();
        private const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly HashSet<Type> EngineBases = new()
        {
            typeof(Il2CppObjectBase), typeof(Il2CppSystem.Object), typeof(Object), typeof(Component), typeof(Behaviour),
            typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(GameObject),
        };
        private static readonly Dictionary<Type, bool> StructNeedsMapping = new();

        public static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo is null) return original.CloneAsset();

            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component source, Component clone)>();
            var root = BuildTree(sourceGo.transform, null, map, pairs);
            root.gameObject.name = sourceGo.name + "(Clone)";
            foreach (var (source, clone) in pairs)
            {
                // Field values are copied only for component types not registered in Il2Cpp, so
                // registered ones keep their freshly constructed values; Unity copies the
                // serialized fields of every script component.
                if (source is Behaviour sb) ((Behaviour)clone).enabledRaw = sb.enabledRaw;
                if (!ClassInjector.IsTypeRegisteredInIl2Cpp(source.GetType())) CopyFields(source, clone, map, 0);
            }
            var worldPos = sourceGo.transform.position;
            if (parent is not null) root.AttachRaw(parent);
            if (parent is null ? sourceGo.transform.parentValue is not null : worldPositionStays) root.position = worldPos;
            foreach (var t in root.SelfAndDescendants(false))
                foreach (var c in t.gameObject.components.ToArray())
                    Messages.Activate(c);
            return (Object)map[original];
        }

        private static Transform BuildTree(Transform source, Transform parent, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(source.gameObject.name, source is RectTransform);
            go.activeSelfValue = source.gameObject.activeSelfValue;
            go.layer = source.gameObject.layer;
            go.tag = source.gameObject.tag;
            go.hideFlags = source.gameObject.hideFlags;
            var t = go.transform;
            if (parent is not null) t.AttachRaw(parent);
            CopyTransform(source, t);
            map[source.gameObject] = go;
            map[source] = t;
            foreach (var c in source.gameObject.components)
            {
                if (c is Transform) continue;
                var clone = Component.Create(c.GetType(), go);
                go.components.Add(clone);
                map[c] = clone;
                pairs.Add((c, clone));
            }
            foreach (var child in source.children) BuildTree(child, t, map, pairs);
            return t;
        }

        /// <summary>
        /// Only local position and scale (plus the RectTransform layout values) are copied, so the
        /// clone keeps a default rotation, unlike Unity, which also copies the source's rotation.
        /// </summary>
        private static void CopyTransform(Transform source, Transform target)
        {
            target.localPositionValue = source.localPositionValue;
            target.localScaleValue = source.localScaleValue;
            if (source is RectTransform s && target is RectTransform r)
            {
                r.anchorMinValue = s.anchorMinValue;
                r.anchorMaxValue = s.anchorMaxValue;
                r.pivotValue = s.pivotValue;
                r.sizeDeltaValue = s.sizeDeltaValue;
                r.anchoredPositionValue = s.anchoredPositionValue;
            }
        }

        private static void CopyFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (var type = source.GetType(); type != null && !EngineBases.Contains(type) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(FieldFlags))
                {
                    if (field.IsNotSerialized || typeof(Delegate).IsAssignableFrom(field.FieldType)) continue;
                    var value = Map(field.GetValue(source), map, depth + 1);
                    if (!ReferenceEquals(value, Keep)) field.SetValue(target, value);
                }
        }

        private static bool IsUnityEvent(Type type)
        {
            for (var t = type; t != null; t = t.BaseType) if (t.Name == "UnityEventBase") return true;
            return false;
        }

        private static object Map(object value, Dictionary<object, object> map, int depth)
        {
            if (value == null) return null;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal) return value;
            if (value is Object unityObject) return map.TryGetValue(unityObject, out var mapped) ? mapped : unityObject;
            if (value is Delegate) return Keep;
            if (depth > 16) return value;
            if (type.IsValueType) return MapStruct(value, type, map, depth);
            if (map.TryGetValue(value, out var seen)) return seen;
            // UnityEvent fields get a new, empty event, so persistent listeners set on the
            // original are lost; Unity copies those persistent calls to the clone.
            if (IsUnityEvent(type)) return Activator.CreateInstance(type, true);
            if (value is Il2CppSystem.String || value is Il2CppSystem.Type || value is Il2CppSystem.Boxed) return value;
            if (value is IIl2CppArrayClone il2cppArray) return map[value] = il2cppArray.CloneWith(v => Unkept(Map(v, map, depth + 1)));
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (var i = 0; i < array.Length; i++) copy.SetValue(Unkept(Map(array.GetValue(i), map, depth + 1)), i);
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                map[value] = list;
                foreach (var item in (IList)value) list.Add(Unkept(Map(item, map, depth + 1)));
                return list;
            }
            var serializable = type.IsSerializable && !(type.Namespace ?? string.Empty).StartsWith("System");
            if (serializable || value is Il2CppSystem.Object)
            {
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                map[value] = copy;
                CopyAllFields(value, copy, map, depth);
                return copy;
            }
            return Keep;
        }

        private static object Unkept(object value) => ReferenceEquals(value, Keep) ? null : value;

        private static void CopyAllFields(object source, object target, Dictionary<object, object> map, int depth)
        {
            for (var type = source.GetType(); type != null && type != typeof(object) && type != typeof(ValueType); type = type.BaseType)
                foreach (var field in type.GetFields(FieldFlags))
                {
                    var value = Map(field.GetValue(source), map, depth + 1);
                    field.SetValue(target, ReferenceEquals(value, Keep) ? field.GetValue(source) : value);
                }
        }

        private static object MapStruct(object value, Type type, Dictionary<object, object> map, int depth)
        {
            if (!NeedsMapping(type)) return value;
            var copy = RuntimeHelpers.GetUninitializedObject(type);
            CopyAllFields(value, copy, map, depth);
            return copy;
        }

        private static bool NeedsMapping(Type type)
        {
            lock (StructNeedsMapping)
            {
                if (StructNeedsMapping.TryGetValue(type, out var needs)) return needs;
                StructNeedsMapping[type] = false;
                needs = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Any(f => !f.FieldType.IsPrimitive && !f.FieldType.IsEnum && (!f.FieldType.IsValueType || NeedsMapping(f.FieldType)));
                return StructNeedsMapping[type] = needs;
            }
        }
    }
}
