// Stand-in for Unity (not Unity's code): UnityEvent and UnityAction (runtime listeners only). See README.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners added at runtime are not serialized, so a clone starts without them (as in Unity).
    [Serializable]
    public abstract class UnityEventBase<TAction> where TAction : Delegate
    {
        [NonSerialized] private List<TAction> m_Listeners;
        private List<TAction> Listeners => m_Listeners ??= new List<TAction>();

        public void AddListener(TAction call) => Listeners.Add(call);
        public void RemoveListener(TAction call)
        {
            int i = Listeners.FindLastIndex(l => l.Equals(call));
            if (i >= 0) Listeners.RemoveAt(i);
        }
        public void RemoveAllListeners() => Listeners.Clear();
        // A copy, so listeners may add or remove listeners while the event runs.
        protected TAction[] Snapshot() => Listeners.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase<UnityAction>
    {
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase<UnityAction<T0>>
    {
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
}
