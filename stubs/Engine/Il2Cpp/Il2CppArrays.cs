// Stand-in for Il2CppInterop's array wrappers (Il2CppArrayBase, Il2CppReferenceArray, Il2CppStructArray, Il2CppStringArray).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public interface IIl2CppArrayClone
    {
        Array Items { get; }
        object CloneWith(Func<object, object> map);
    }

    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>, IIl2CppArrayClone
    {
        protected readonly T[] Values;

        protected Il2CppArrayBase(T[] values) { Values = values ?? Array.Empty<T>(); }

        public int Length => Values.Length;
        public int Count => Values.Length;
        public T this[int index] { get => Values[index]; set => Values[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Values).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Values.GetEnumerator();
        public T[] ToArray() => (T[])Values.Clone();
        Array IIl2CppArrayClone.Items => Values;

        object IIl2CppArrayClone.CloneWith(Func<object, object> map)
        {
            var copy = new T[Values.Length];
            for (var i = 0; i < copy.Length; i++) copy[i] = (T)map(Values[i]);
            return Activator.CreateInstance(GetType(), new object[] { copy });
        }

        public static implicit operator T[](Il2CppArrayBase<T> array) => array?.Values;
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] values) : base((T[])values?.Clone()) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] values) => values == null ? null : new Il2CppReferenceArray<T>(values);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] values) : base((T[])values?.Clone()) { }
        public static implicit operator Il2CppStructArray<T>(T[] values) => values == null ? null : new Il2CppStructArray<T>(values);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(long size) : base(new string[size]) { }
        public Il2CppStringArray(string[] values) : base((string[])values?.Clone()) { }
        public static implicit operator Il2CppStringArray(string[] values) => values == null ? null : new Il2CppStringArray(values);
    }
}
