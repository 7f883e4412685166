// Stand-in for Unity's GameObject, Component, Behaviour and MonoBehaviour; the life cycle is run by StandIn.Engine.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine {
    public sealed class GameObject : Object {
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components) {
            m_name = name;
            m_transform = components.Any(t => t == typeof(RectTransform)) ? new RectTransform() : new Transform();
            m_transform.m_go = this;
            m_components.Add(m_transform);
            Engine.AddSceneObject(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here; Unity accepts only layers 0 to 31 and logs an error for any
        /// other value.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => m_activeSelf;

        public bool activeInHierarchy {
            get {
                if (m_destroyed) return false;
                for (var t = m_transform; t is not null; t = t.m_parent)
                    if (!t.m_go.m_activeSelf) return false;
                return true;
            }
        }

        public void SetActive(bool value) => Engine.SetActive(this, value);

        public bool CompareTag(string other) => tag == other;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) {
            foreach (var c in m_components) if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public bool TryGetComponent<T>(out T component) {
            component = GetComponent<T>();
            return component != null && !(component is Object o && o == null);
        }

        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive) {
            var found = new List<T>();
            Collect(m_transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found) {
            if (!includeInactive && !t.m_go.activeInHierarchy) return;
            found.AddRange(t.m_go.GetComponents<T>());
            foreach (var child in t.m_children.ToArray()) Collect(child, includeInactive, found);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive) {
            for (var t = m_transform; t is not null; t = t.m_parent) {
                if (!includeInactive && !t.m_go.activeInHierarchy) continue;
                var c = t.m_go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false) {
            var found = new List<T>();
            for (var t = m_transform; t is not null; t = t.m_parent)
                if (includeInactive || t.m_go.activeInHierarchy) found.AddRange(t.m_go.GetComponents<T>());
            return found.ToArray();
        }
    }

    public class Component : Object {
        internal GameObject m_go;

        public GameObject gameObject => m_go;
        public Transform transform => m_go?.m_transform;
        public string tag { get => m_go.tag; set => m_go.tag = value; }
        public bool CompareTag(string other) => m_go.CompareTag(other);
        public T GetComponent<T>() => m_go.GetComponent<T>();
        public Component GetComponent(Type type) => m_go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_go.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_go.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_go.GetComponents(results);
        public T GetComponentInChildren<T>() => m_go.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_go.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_go.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_go.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component {
        internal bool m_enabled = true;

        public bool enabled {
            get => m_enabled;
            set => Engine.SetEnabled(this, value);
        }

        public bool isActiveAndEnabled => m_enabled && m_go is not null && m_go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour {
        internal bool m_awake, m_started, m_onEnableCalled;
        internal int m_order;

        public bool useGUILayout { get; set; } = true;

        public static void print(object message) => Debug.Log(message);
    }
}
