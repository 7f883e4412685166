// Stand-in for Unity's player loop: the MonoBehaviour life cycle, destruction, Instantiate and the frame order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn {
    public static class Engine {
        /// <summary>Root transforms of the scene, in order.</summary>
        internal static readonly List<Transform> Roots = new List<Transform>();
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by the plug-in's or the game's callbacks, logged and kept.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        public const float FrameSeconds = 1f / 60f;
        internal static float Now, UnscaledNow;
        internal static int FrameCount;
        internal static float TimeScale = 1f;
        internal static bool BatchMode;
        internal static string PersistentDataPath = "";

        /// <summary>Sets what Application reports: batch mode (a dedicated server) and the game folder.</summary>
        public static void Configure(bool batchMode, string gameFolder) {
            BatchMode = batchMode;
            PersistentDataPath = System.IO.Path.Combine(gameFolder, "persistent");
            System.IO.Directory.CreateDirectory(PersistentDataPath);
        }

        /// <summary>Runs one frame: Start, Update, LateUpdate, canvases, OnGUI, then end of frame.</summary>
        public static void Frame() {
            FrameCount++;
            // Game time advances by exactly FrameSeconds times the time scale each frame, and
            // unscaled time by FrameSeconds, however much real time passes. Unity measures real
            // elapsed time instead, and this frame never calls FixedUpdate.
            Now += FrameSeconds * TimeScale;
            UnscaledNow += FrameSeconds;
            foreach (var b in Live()) if (!b.m_started && b.isActiveAndEnabled) { b.m_started = true; Invoke(b, "Start"); }
            foreach (var b in Live()) if (b.m_started && b.isActiveAndEnabled) Invoke(b, "Update");
            FlushDestroy();
            foreach (var b in Live()) if (b.m_started && b.isActiveAndEnabled) Invoke(b, "LateUpdate");
            FlushDestroy();
            Guard(UiDriver.Frame);
            FlushDestroy();
            var gui = new List<(MonoBehaviour, Action)>();
            foreach (var b in Live()) {
                if (!b.m_started || !b.isActiveAndEnabled) continue;
                var method = Find(b.GetType(), "OnGUI");
                if (method != null) { var owner = b; gui.Add((owner, () => Invoke(owner, "OnGUI"))); }
            }
            Guard(() => GuiDriver.Frame(gui));
            FlushDestroy();
            InputState.EndFrame();
        }

        public static void Frames(int count) { for (var i = 0; i < count; i++) Frame(); }

        /// <summary>Destroys every scene object now, as unloading the scene does.</summary>
        public static void Reset() {
            foreach (var root in Roots.ToArray()) DestroyNow(root.gameObject);
            FlushDestroy();
            Roots.Clear();
            Behaviours.Clear();
            InputState.Clear();
        }

        static List<MonoBehaviour> Live() {
            Behaviours.RemoveAll(b => b.m_destroyed);
            return Behaviours.ToList();
        }

        static void Guard(Action action) {
            try { action(); }
            catch (Exception e) { Report(e); }
        }

        internal static void Report(Exception e) {
            if (e is TargetInvocationException { InnerException: not null } t) e = t.InnerException;
            Errors.Add(e);
            System.Console.WriteLine($"[Error  : Unity Log] {e}");
        }

        static MethodInfo Find(Type type, string name) {
            lock (Methods) {
                if (Methods.TryGetValue((type, name), out var cached)) return cached;
                MethodInfo found = null;
                for (var t = type; t != null && t != typeof(object) && found == null; t = t.BaseType)
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                return Methods[(type, name)] = found;
            }
        }

        /// <summary>Calls a life-cycle message (Awake, Update, ...) if the object's class has one; an exception is logged.</summary>
        internal static void Invoke(object target, string message) {
            // A message declared as an IEnumerator, such as Start, is only called here, and the
            // returned enumerator is dropped, so its body never runs. Unity runs an IEnumerator
            // Start as a coroutine.
            var method = Find(target.GetType(), message);
            if (method == null) return;
            try { method.Invoke(target, null); }
            catch (Exception e) { Report(e); }
        }

        internal static void AddSceneObject(GameObject go) => Roots.Add(go.m_transform);

        /// <summary>Every live GameObject, depth first in hierarchy order; with activeOnly, those active in the hierarchy (not descending under an inactive one).</summary>
        internal static IEnumerable<GameObject> SceneObjects(bool activeOnly = false) {
            var stack = new Stack<Transform>();
            for (var i = Roots.Count - 1; i >= 0; i--) stack.Push(Roots[i]);
            var result = new List<GameObject>();
            while (stack.Count > 0) {
                var t = stack.Pop();
                if (t.m_destroyed || t.m_go.m_destroyed || (activeOnly && !t.m_go.m_activeSelf)) continue;
                result.Add(t.m_go);
                for (var i = t.m_children.Count - 1; i >= 0; i--) stack.Push(t.m_children[i]);
            }
            return result;
        }

        static IEnumerable<GameObject> Subtree(GameObject go) {
            yield return go;
            foreach (var child in go.m_transform.m_children.ToArray())
                foreach (var g in Subtree(child.m_go)) yield return g;
        }

        internal static Component AddComponent(GameObject go, Type type) {
            if (go.m_destroyed) throw new InvalidOperationException("The object has been destroyed.");
            if (type == typeof(RectTransform)) return ToRectTransform(go);
            if (type == typeof(Transform)) return go.m_transform;
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var t in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t);
            if (type.IsAbstract) throw new ArgumentException($"Cannot add the abstract component {type.Name}.");
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_go = go;
            go.m_components.Add(component);
            if (component is MonoBehaviour b) {
                b.m_order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                Register(b);
                if (go.activeInHierarchy) Activate(b);
            }
            return component;
        }

        /// <summary>Puts a behaviour in the frame order: after every behaviour of the same or a lower execution order.</summary>
        static void Register(MonoBehaviour b) {
            // Behaviours with equal execution order run in the order they were added, where Unity
            // leaves that order undefined.
            var index = Behaviours.FindLastIndex(x => x.m_order <= b.m_order);
            Behaviours.Insert(index + 1, b);
        }

        static RectTransform ToRectTransform(GameObject go) {
            if (go.m_transform is RectTransform existing) return existing;
            var old = go.m_transform;
            var rt = new RectTransform { m_go = go };
            rt.CopyFrom(old);
            rt.m_parent = old.m_parent;
            var siblings = old.m_parent is null ? Roots : old.m_parent.m_children;
            var index = siblings.IndexOf(old);
            if (index >= 0) siblings[index] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (var child in rt.m_children) child.m_parent = rt;
            go.m_components[go.m_components.IndexOf(old)] = rt;
            go.m_transform = rt;
            old.m_destroyed = true;
            return rt;
        }

        static void Activate(MonoBehaviour b) {
            if (!b.m_awake) { b.m_awake = true; Invoke(b, "Awake"); }
            if (b.m_enabled && !b.m_onEnableCalled && !b.m_destroyed && b.m_go.activeInHierarchy) {
                b.m_onEnableCalled = true;
                Invoke(b, "OnEnable");
            }
        }

        static void Deactivate(MonoBehaviour b) {
            if (!b.m_onEnableCalled) return;
            b.m_onEnableCalled = false;
            Invoke(b, "OnDisable");
        }

        internal static void SetActive(GameObject go, bool value) {
            if (go.m_activeSelf == value) return;
            var wasActive = go.activeInHierarchy;
            go.m_activeSelf = value;
            HierarchyChanged(go, wasActive);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to a subtree whose active state in the hierarchy changed.</summary>
        internal static void HierarchyChanged(GameObject go, bool wasActive) {
            var isActive = go.activeInHierarchy;
            if (wasActive != isActive) Propagate(go, isActive);
        }

        /// <summary>Activates or deactivates the object's behaviours, then its children's; the change stops at an inactive child.</summary>
        static void Propagate(GameObject go, bool active) {
            var children = go.m_transform.m_children.ToArray();
            foreach (var c in go.m_components.ToArray())
                if (c is MonoBehaviour b && !b.m_destroyed) {
                    if (active) Activate(b); else Deactivate(b);
                }
            foreach (var child in children)
                if (child.m_go.m_activeSelf) Propagate(child.m_go, active);
        }

        internal static void SetEnabled(Behaviour behaviour, bool value) {
            if (behaviour.m_enabled == value) return;
            behaviour.m_enabled = value;
            if (behaviour is MonoBehaviour b && b.m_awake && b.m_go != null && b.m_go.activeInHierarchy) {
                if (value) Activate(b); else Deactivate(b);
            }
        }

        internal static void QueueDestroy(Object obj) {
            if (obj is null || obj.m_destroyed) return;
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        static void FlushDestroy() {
            while (PendingDestroy.Count > 0) {
                var batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (var obj in batch) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj) {
            if (obj is null || obj.m_destroyed) return;
            switch (obj) {
                case GameObject go:
                    var all = Subtree(go).ToList();
                    foreach (var g in all)
                        foreach (var c in g.m_components.ToArray()) if (c is MonoBehaviour b) Deactivate(b);
                    foreach (var g in all)
                        foreach (var c in g.m_components.ToArray())
                            if (c is MonoBehaviour b && b.m_awake && !b.m_destroyed) Invoke(b, "OnDestroy");
                    var t = go.m_transform;
                    if (t.m_parent is null) Roots.Remove(t); else t.m_parent.m_children.Remove(t);
                    foreach (var g in all) {
                        foreach (var c in g.m_components) c.m_destroyed = true;
                        g.m_destroyed = true;
                    }
                    break;
                case Transform transform:
                    // Destroying a Transform here destroys its whole GameObject. Unity refuses to
                    // destroy a Transform and logs an error instead.
                    DestroyNow(transform.m_go);
                    break;
                case Component component:
                    if (component is MonoBehaviour mb) {
                        Deactivate(mb);
                        if (mb.m_awake) Invoke(mb, "OnDestroy");
                    }
                    component.m_go?.m_components.Remove(component);
                    component.m_destroyed = true;
                    break;
                default:
                    Invoke(obj, "OnDestroy");
                    obj.m_destroyed = true;
                    break;
            }
        }

        /// <summary>Instantiate: a copy of the hierarchy whose references inside it point at the copies.</summary>
        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldPositionStays) {
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            copy.m_name = original.m_name + "(Clone)";
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) Remap(c, map);
            var root = copy.m_transform;
            if (parent != null) {
                Roots.Remove(root);
                root.m_parent = parent;
                parent.m_children.Add(root);
                // With worldPositionStays, only the world position is carried over to the copy.
                // Unity also keeps the copy's world rotation.
                if (worldPositionStays) root.position = original.m_transform.position;
            }
            HierarchyChanged(copy, false);
            return copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map) {
            var go = new GameObject(source.m_name, source.m_transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_activeSelf = source.m_activeSelf;
            go.layer = source.layer;
            go.tag = source.tag;
            go.m_transform.CopyFrom(source.m_transform);
            map[source] = go;
            map[source.m_transform] = go.m_transform;
            foreach (var c in source.m_components) {
                if (c is Transform || c.m_destroyed) continue;
                var clone = (Component)c.CopyAsset();
                clone.m_go = go;
                if (clone is MonoBehaviour b) { b.m_awake = false; b.m_started = false; b.m_onEnableCalled = false; Register(b); }
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (var child in source.m_transform.m_children) {
                if (child.m_destroyed) continue;
                var childCopy = CopyTree(child.m_go, map);
                Roots.Remove(childCopy.m_transform);
                childCopy.m_transform.m_parent = go.m_transform;
                go.m_transform.m_children.Add(childCopy.m_transform);
            }
            return go;
        }

        /// <summary>Points a copied component's fields at the copies; lists and arrays get their own copy.</summary>
        static void Remap(Component c, Dictionary<Object, Object> map) {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType) {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                    if (field.IsInitOnly && field.DeclaringType.Namespace == "UnityEngine" && field.FieldType.IsValueType) continue;
                    var value = field.GetValue(c);
                    // Only references held directly in a field, an array or a List<T> are
                    // remapped. References inside nested serializable objects still point into the
                    // original hierarchy, whereas Unity remaps those as well.
                    switch (value) {
                        case Object o when map.TryGetValue(o, out var mapped):
                            field.SetValue(c, mapped);
                            break;
                        case ICopiedOnInstantiate copied:
                            field.SetValue(c, copied.CopyForInstantiate());
                            break;
                        // Arrays of value types and collections other than List<T> match no case,
                        // so the copy keeps the original's instance and both share it. Unity gives
                        // the copy its own deserialized arrays.
                        case Array array when !field.FieldType.GetElementType().IsValueType:
                            var newArray = (Array)array.Clone();
                            for (var i = 0; i < newArray.Length; i++)
                                if (newArray.GetValue(i) is Object e && map.TryGetValue(e, out var m)) newArray.SetValue(m, i);
                            field.SetValue(c, newArray);
                            break;
                        case System.Collections.IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                            var newList = (System.Collections.IList)Activator.CreateInstance(value.GetType());
                            foreach (var item in list) newList.Add(item is Object e && map.TryGetValue(e, out var m) ? m : item);
                            field.SetValue(c, newList);
                            break;
                    }
                }
            }
        }
    }

    /// <summary>A field value that Instantiate gives the copy its own instance of (UnityEvents, meshes).</summary>
    internal interface ICopiedOnInstantiate {
        object CopyForInstantiate();
    }
}
