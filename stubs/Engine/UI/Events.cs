// Stand-in for UnityEngine.Events (UnityEvent, UnityAction); Unity is not available here.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Listeners = new();

        protected void AddDelegate(Delegate d) { if (d != null) Listeners.Add(d); }

        /// <summary>
        /// Only the last matching copy is removed here; Unity's RemoveListener removes every
        /// registered copy of the delegate.
        /// </summary>
        protected void RemoveDelegate(Delegate d)
        {
            int i = Listeners.LastIndexOf(d);
            if (i >= 0) Listeners.RemoveAt(i);
        }

        // Listeners run in the order added; as in Unity, an exception propagates to the caller.
        internal void ForEach<TD>(Action<TD> call) where TD : Delegate
        {
            foreach (Delegate d in Listeners.ToArray()) call((TD)d);
        }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddDelegate(call);
        public void RemoveListener(UnityAction call) => RemoveDelegate(call);
        public void Invoke() => ForEach<UnityAction>(a => a());
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddDelegate(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);
        public void Invoke(T0 arg0) => ForEach<UnityAction<T0>>(a => a(arg0));
    }
}
