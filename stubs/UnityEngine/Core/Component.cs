// Stand-in for Unity (not Unity's code): Component, Behaviour, MonoBehaviour, coroutines, messages. See README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awoken, m_Live, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        internal virtual bool EnabledSelf => true;

        // Awake the first time the object is active; OnEnable/OnDisable on every change of active-and-enabled.
        internal void UpdateState()
        {
            if (m_Destroyed) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Call(this, "Awake");
                if (m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            if (!active && this is MonoBehaviour mb) mb.StopAllCoroutines();
            bool live = active && EnabledSelf;
            if (live == m_Live) return;
            if (live) { m_Live = true; Messages.Call(this, "OnEnable"); }
            else Disable(false);
        }

        internal void Disable(bool stopCoroutines)
        {
            if (stopCoroutines && this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (!m_Live) return;
            m_Live = false;
            Messages.Call(this, "OnDisable");
        }

        internal void Teardown()
        {
            if (m_Destroyed) return;
            Disable(true);
            if (m_Awoken) Messages.Call(this, "OnDestroy");
            m_Destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;
        internal override bool EnabledSelf => m_Enabled;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; if (m_GameObject != null) UpdateState(); }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) return null;
            if (!m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            PlayerLoop.s_Coroutines.Add(c);
            c.Advance();
            return c;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.m_Done = true; }
        public void StopAllCoroutines()
        {
            foreach (var c in PlayerLoop.s_Coroutines) if (ReferenceEquals(c.m_Owner, this)) c.m_Done = true;
        }

        public void Invoke(string methodName, float time) => PlayerLoop.s_Invokes.Add((this, methodName, Time.time + time));
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSecondsRealtime(float time) { m_Seconds = time; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done;
        object m_Wait;
        float m_Until;
        int m_YieldFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }

        internal bool Ready
        {
            get
            {
                if (Time.frameCount <= m_YieldFrame) return false;
                switch (m_Wait)
                {
                    case WaitForSeconds _: return Time.time >= m_Until;
                    case WaitForSecondsRealtime _: return Time.unscaledTime >= m_Until;
                    case Coroutine other: return other.m_Done;
                    default: return true;
                }
            }
        }

        // Runs until the routine yields something to wait for, or ends.
        internal void Advance()
        {
            while (!m_Done)
            {
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_Done = true; return; }
                if (m_Done) return;
                if (!moved)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) m_Done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { m_Stack.Push(nested); continue; }
                m_Wait = y;
                m_YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) m_Until = Time.time + w.m_Seconds;
                else if (y is WaitForSecondsRealtime r) m_Until = Time.unscaledTime + r.m_Seconds;
                return;
            }
        }
    }

    // Calls Unity messages (Awake, Update, OnMouseDown...) by name, whatever their access.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_Cache = new();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_Cache.TryGetValue((type, name), out var m)) return m;
            // Only a parameterless method matches in this stub, so messages that take an argument,
            // which Unity does call (OnTriggerEnter with a Collider, for one), are not found.
            for (var t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return s_Cache[(type, name)] = m;
        }

        internal static bool Call(object target, string name)
        {
            var m = Find(target.GetType(), name);
            if (m == null) return false;
            try
            {
                var result = m.Invoke(target, null);
                // Any message that returns IEnumerator, Awake and Update included, is started as a
                // coroutine here; Unity runs only some messages, such as Start, as coroutines.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return true;
        }
    }
}
