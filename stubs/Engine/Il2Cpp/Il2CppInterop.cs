// Stand-in for Il2CppInterop's runtime (object base, delegate conversion, type lookup, class injection): no IL2CPP here.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer = 0x1000;
        private IntPtr _pointer;

        public Il2CppObjectBase() { }

        public IntPtr Pointer
        {
            get
            {
                // The value is a counter handed out in steps of 16 on first read, not the address
                // of a native IL2CPP object as in Il2CppInterop, and it points at nothing.
                if (_pointer == IntPtr.Zero) _pointer = new IntPtr(Interlocked.Add(ref _nextPointer, 16));
                return _pointer;
            }
        }

        internal void ResetPointer() => _pointer = IntPtr.Zero;

        internal virtual object CastSource => this;

        public T TryCast<T>() where T : class => CastSource as T;

        public T Cast<T>() where T : class =>
            CastSource as T ?? throw new InvalidCastException($"Can't cast {GetType().Name} to {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate
        {
            if (@delegate == null) return null;
            if (@delegate is T same) return same;
            Delegate result = null;
            foreach (var part in @delegate.GetInvocationList())
                result = Delegate.Combine(result, Delegate.CreateDelegate(typeof(T), part.Target, part.Method));
            return (T)result;
        }
    }

    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.Wrap(typeof(T));
        public static Il2CppSystem.Type From(Type type) => Il2CppSystem.Type.Wrap(type);
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        private static readonly HashSet<Type> Registered = new();

        /// <summary>
        /// Only a set of types is recorded, whereas Il2CppInterop creates an IL2CPP class for the
        /// type.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
        public static bool IsTypeRegisteredInIl2Cpp(Type type) => Registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.Attributes
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Field | AttributeTargets.Event | AttributeTargets.Class)]
    public sealed class HideFromIl2CppAttribute : Attribute { }
}
