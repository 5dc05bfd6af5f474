// Stand-in for Il2CppInterop's array wrappers (Il2CppArrayBase, Il2CppReferenceArray, Il2CppStructArray).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public interface IIl2CppArrayClone
    {
        object CloneWith(Func<object, object> map);
    }

    public abstract class Il2CppArrayBase<T> : Il2CppSystem.Object, IEnumerable<T>, IIl2CppArrayClone
    {
        /// <summary>
        /// Elements sit in a plain managed array here, while the real wrappers point at an IL2CPP
        /// array and marshal each element on access.
        /// </summary>
        protected readonly T[] Values;

        protected Il2CppArrayBase(T[] values) { Values = values ?? Array.Empty<T>(); }

        public int Length => Values.Length;
        public int Count => Values.Length;
        public T this[int index] { get => Values[index]; set => Values[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Values).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Values.GetEnumerator();
        public T[] ToArray() => (T[])Values.Clone();

        object IIl2CppArrayClone.CloneWith(Func<object, object> map)
        {
            var copy = new T[Values.Length];
            for (var i = 0; i < copy.Length; i++) copy[i] = (T)map(Values[i]);
            return Activator.CreateInstance(GetType(), new object[] { copy });
        }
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
    }
}
