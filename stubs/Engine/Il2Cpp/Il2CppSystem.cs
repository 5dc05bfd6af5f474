// Stand-in for the IL2CPP mirror of the base class library (Il2CppSystem.*): plain managed equivalents.
using System;
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }

        public Type GetIl2CppType() => Type.Wrap(CastSource.GetType());
        public T Unbox<T>() where T : struct => CastSource is T value ? value : (T)Convert.ChangeType(CastSource, typeof(T));
    }

    public sealed class Boxed : Object
    {
        public readonly object Value;
        public Boxed(object value) { Value = value; }
        internal override object CastSource => Value;
        public override string ToString() => Value?.ToString() ?? string.Empty;
        public override bool Equals(object obj) => obj is Boxed other ? Equals(Value, other.Value) : Equals(Value, obj);
        public override int GetHashCode() => Value?.GetHashCode() ?? 0;
    }

    public sealed class String : Object
    {
        public readonly string Value;
        public String(string value) { Value = value ?? string.Empty; }
        internal override object CastSource => Value;
        public override string ToString() => Value;
        public static implicit operator String(string value) => value == null ? null : new String(value);
    }

    public sealed class Type : Object
    {
        private static readonly Dictionary<System.Type, Type> Cache = new();
        public readonly System.Type SystemType;
        private Type(System.Type type) { SystemType = type; }
        internal static Type Wrap(System.Type type)
        {
            if (type == null) return null;
            lock (Cache)
            {
                if (!Cache.TryGetValue(type, out var wrapped)) Cache[type] = wrapped = new Type(type);
                return wrapped;
            }
        }
        public string Name => SystemType.Name;
        public override string ToString() => SystemType.ToString();
    }

    public static class Enum
    {
        public static Object ToObject(Type enumType, int value) => new Boxed(System.Enum.ToObject(enumType.SystemType, value));
    }

    public sealed class Delegate : Object
    {
        public readonly System.Delegate Value;
        private Delegate(System.Delegate value) { Value = value; }
        internal override object CastSource => Value;
        public static Delegate Combine(System.Delegate a, System.Delegate b)
        {
            var combined = System.Delegate.Combine(a, b);
            return combined == null ? null : new Delegate(combined);
        }
    }

    public delegate void Action();
    public delegate void Action<in T>(T obj);
    public delegate void Action<in T1, in T2>(T1 arg1, T2 arg2);

    public sealed class FormattableString : Object
    {
        public readonly string Format;
        public readonly object[] Arguments;
        public FormattableString(string format, object[] arguments) { Format = format; Arguments = arguments ?? System.Array.Empty<object>(); }
        /// <summary>
        /// Formats with the invariant culture, whereas .NET's FormattableString.ToString() uses the
        /// current culture.
        /// </summary>
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, Format, Arguments);
    }
}

namespace Il2CppSystem.Runtime.CompilerServices
{
    public static class FormattableStringFactory
    {
        public static FormattableString Create(string format, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Object> arguments)
        {
            var values = new object[arguments?.Length ?? 0];
            for (var i = 0; i < values.Length; i++) values[i] = arguments[i];
            return new FormattableString(format, values);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>
    /// This list has no Add, Count or indexer, unlike Il2CppSystem's List, so nothing can fill it
    /// and it always enumerates as empty.
    /// </summary>
    public class List<T> : Object, IEnumerable<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>
    /// This dictionary offers only the indexer, TryGetValue, Clear and enumeration, with no Add,
    /// ContainsKey, Remove or Count as Il2CppSystem's Dictionary has.
    /// </summary>
    public class Dictionary<TKey, TValue> : Object, IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();
        public TValue this[TKey key] { get => _items[key]; set => _items[key] = value; }
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Clear() => _items.Clear();
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
