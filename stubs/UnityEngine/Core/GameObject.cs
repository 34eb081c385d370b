// Stand-in for Unity (not Unity's code): GameObject (components, activation, hierarchy). See README.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true, m_KeepOnLoad;
        Transform m_Transform;

        public GameObject(string name) : this(name, typeof(Transform)) { }
        public GameObject(string name, params Type[] components) : this(name, typeof(Transform))
        {
            foreach (var t in components) AddComponent(t);
        }
        internal GameObject(string name, Type transformType)
        {
            this.name = name;
            AttachRaw((Transform)CreateRaw(transformType));
            PlayerLoop.s_Objects.Add(this);
        }

        public Transform transform => m_Transform;
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any string is accepted as a tag here, so an unknown tag simply compares unequal; Unity
        /// reports an error for a tag that isn't defined in its tag list.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new Scene(m_KeepOnLoad ? -1 : SceneManager.GetActiveScene().buildIndex, !m_Destroyed);

        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent) if (!t.gameObject.m_ActiveSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            m_ActiveSelf = value;
            RefreshState();
        }

        // Sends Awake/OnEnable/OnDisable down the tree after an activation change.
        internal void RefreshState()
        {
            if (m_Destroyed) return;
            foreach (var c in m_Components.ToArray()) c.UpdateState();
            foreach (Transform child in m_Transform) child.gameObject.RefreshState();
        }

        internal void AttachRaw(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t) { m_Transform = t; m_Components.Insert(0, t); }
            else m_Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(m_Transform is RectTransform)) m_Transform.ReplaceWith(new RectTransform());
                return m_Transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (req.m_Type0 is Type r && !r.IsAbstract && GetComponent(r) == null) AddComponent(r);
            // DisallowMultipleComponent is not checked in this stub, so a second copy of such a
            // component is added; Unity refuses to add it.
            var c = (Component)CreateRaw(type);
            AttachRaw(c);
            c.UpdateState();
            return c;
        }

        internal void RemoveComponentNow(Component c)
        {
            c.Teardown();
            m_Components.Remove(c);
        }

        internal void DestroyTree()
        {
            var all = new List<GameObject>();
            Collect(this, all);
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray()) c.Disable(true);
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray()) c.Teardown();
            foreach (var go in all) { go.m_Destroyed = true; PlayerLoop.s_Objects.Remove(go); }
            m_Transform.m_Parent?.m_Children.Remove(m_Transform);
        }

        static void Collect(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var t in go.m_Transform.m_Children) Collect(t.gameObject, into);
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>()
        {
            foreach (var c in m_Components) if (c is T t) return t;
            return default;
        }
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>()
        {
            var r = new List<T>();
            foreach (var c in m_Components) if (c is T t) r.Add(t);
            return r.ToArray();
        }
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var r = new List<T>();
            Gather(this, includeInactive, r);
            return r.ToArray();
        }
        static void Gather<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.m_Components) if (c is T t) into.Add(t);
            foreach (var child in go.m_Transform.m_Children) Gather(child.gameObject, includeInactive, into);
        }
    }
}
