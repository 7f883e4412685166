// Stand-in for Unity's Object, ScriptableObject and Resources: null rules of destroyed objects, Destroy, Instantiate, Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using StandIn;

namespace UnityEngine {
    [Flags]
    public enum HideFlags {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class Object {
        static int _nextId;
        static readonly List<WeakReference<Object>> AllObjects = new List<WeakReference<Object>>();
        int _id = ++_nextId;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object() {
            lock (AllObjects) AllObjects.Add(new WeakReference<Object>(this));
        }

        /// <summary>A component's name is its GameObject's name, as in Unity.</summary>
        public string name {
            get => this is Component c && c.m_go is not null ? c.m_go.m_name : m_name;
            set { if (this is Component c && c.m_go is not null) c.m_go.m_name = value; else m_name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;

        public override int GetHashCode() => _id;

        public static implicit operator bool(Object exists) => exists is not null && !exists.m_destroyed;

        public static bool operator ==(Object x, Object y) {
            var xNull = x is null || x.m_destroyed;
            var yNull = y is null || y.m_destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj) => Engine.QueueDestroy(obj);

        /// <summary>
        /// The delay t is ignored here, and the object is queued for destruction as if no delay
        /// were given. Unity destroys it only after t seconds.
        /// </summary>
        public static void Destroy(Object obj, float t) => Engine.QueueDestroy(obj);

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) => Engine.DestroyNow(obj);

        /// <summary>
        /// An empty body in this stub. Unity moves the target to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            var copy = Instantiate(original, null, false);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)Engine.CloneHierarchy(go, parent, worldPositionStays);
            if (original is Component component) {
                var index = component.m_go.m_components.IndexOf(component);
                var clone = Engine.CloneHierarchy(component.m_go, parent, worldPositionStays);
                return (T)(Object)clone.m_components[index];
            }
            var copy = (T)original.CopyAsset();
            copy.m_name = original.m_name + "(Clone)";
            return copy;
        }

        public static Object Instantiate(Object original) => Instantiate<Object>(original);

        /// <summary>A copy of an asset (not a scene object): its fields, with its own object id.</summary>
        internal virtual Object CopyAsset() {
            var copy = (Object)MemberwiseClone();
            copy._id = ++_nextId;
            lock (AllObjects) AllObjects.Add(new WeakReference<Object>(copy));
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object {
            var found = new List<T>();
            foreach (var go in Engine.SceneObjects(activeOnly: findObjectsInactive == FindObjectsInactive.Exclude)) {
                if (go is T self) found.Add(self);
                foreach (var c in go.m_components) if (c is T t && !c.m_destroyed) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        /// <summary>Every live object of the type, scene objects and assets, active or not.</summary>
        internal static List<T> AllOfType<T>() where T : class {
            var found = new List<T>();
            lock (AllObjects) {
                AllObjects.RemoveAll(w => !w.TryGetTarget(out var o) || o.m_destroyed);
                foreach (var w in AllObjects) if (w.TryGetTarget(out var o) && o is T t) found.Add(t);
            }
            return found;
        }
    }

    public class ScriptableObject : Object {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Invoke(so, "Awake");
            Engine.Invoke(so, "OnEnable");
            return so;
        }
    }

    public static class Resources {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOfType<T>().ToArray();

        public static Object[] FindObjectsOfTypeAll(Type type) =>
            Object.AllOfType<Object>().Where(type.IsInstanceOfType).ToArray();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute {
        public readonly Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) {
            m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
