// Stand-in for Unity's UnityEvent and UnityAction: listeners run in order on Invoke; an instantiated copy gets fresh events.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events {
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Holds only runtime listeners; Unity's UnityEventBase also keeps inspector-set persistent
    /// calls and runs them on Invoke, unlike this stub.
    /// </summary>
    public abstract class UnityEventBase : StandIn.ICopiedOnInstantiate {
        internal readonly List<Delegate> m_listeners = new List<Delegate>();

        public void RemoveAllListeners() => m_listeners.Clear();

        internal void Add(Delegate call) { if (call != null) m_listeners.Add(call); }

        internal void Remove(Delegate call) => m_listeners.RemoveAll(d => d.Equals(call));

        internal IEnumerable<T> Calls<T>() where T : Delegate {
            foreach (var call in m_listeners.ToArray()) yield return (T)call;
        }

        object StandIn.ICopiedOnInstantiate.CopyForInstantiate() => Activator.CreateInstance(GetType(), true);
    }

    public class UnityEvent : UnityEventBase {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (var call in Calls<UnityAction>()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (var call in Calls<UnityAction<T0>>()) call(arg0); }
    }
}
