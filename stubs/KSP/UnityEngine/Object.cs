// Stand-in for the Unity engine's object model (Object, GameObject, Component, Transform,
// MonoBehaviour and the frame loop that drives them), written from what the plug-in calls.
// It is not Unity: it keeps a real hierarchy and calls the message methods in order; it draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine {
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute {
        public readonly int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public class Object {
        private static int nextId;
        private readonly int id = ++nextId;
        internal bool destroyed, destroyPending;
        private string objectName = "";
        public HideFlags hideFlags;
        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public int GetInstanceID() { return id; }
        public override string ToString() { return name + " (" + GetType().Name + ")"; }
        public override bool Equals(object other) { return ReferenceEquals(this, other) || other == null && destroyed; }
        public override int GetHashCode() { return id; }
        private static bool Dead(Object o) { return ReferenceEquals(o, null) || o.destroyed; }
        public static bool operator ==(Object a, Object b) { return Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !Dead(o); }

        /// <summary>Destroys at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object o) {
            if (Dead(o) || o.destroyPending) return;
            o.destroyPending = true;
            EngineLoop.pendingDestroy.Add(o);
        }
        public static void DestroyImmediate(Object o) { if (!Dead(o)) o.DestroyNow(); }
        internal virtual void DestroyNow() { destroyed = true; }
        public static void DontDestroyOnLoad(Object o) {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keep = true;
        }
        public static T[] FindObjectsOfType<T>() where T : Object { return FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
        public static T FindObjectOfType<T>() where T : Object { return FindObjectsOfType<T>().FirstOrDefault(); }
        public static Object[] FindObjectsOfType(Type type) { return FindObjects(type, false); }
        /// <summary>Live objects of the type; without includeInactive, only those on active objects and enabled.</summary>
        internal static Object[] FindObjects(Type type, bool includeInactive) {
            var found = new List<Object>();
            foreach (var go in GameObject.all.ToArray()) {
                if (go.destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) found.Add(c);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate(original, parent, false); }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object { return (T)Instantiate((Object)original, parent, worldPositionStays); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object {
            // The copy is woken first and moved afterwards, so Awake and OnEnable see the
            // original's position; Unity places the copy before Awake runs.
            var copy = Instantiate(original);
            var t = (copy as GameObject)?.transform ?? (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays) { return Instantiate(original, parent, worldPositionStays, true); }
        public static Object Instantiate(Object original) { return Instantiate(original, null, true, false); }
        /// <summary>The copy is placed under its parent before it wakes, so under an inactive parent it stays asleep.</summary>
        private static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool parented) {
            if (Dead(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                CopyFields(original, copy, o => o);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var clone = go.CloneHierarchy(parented ? parent : null, worldPositionStays);
            if (original is GameObject) return clone;
            var index = go.components.IndexOf((Component)original);
            return clone.components[index];
        }

        private static readonly Dictionary<Type, FieldInfo[]> copiedFields = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Copies what an instantiated copy keeps: every field of the engine's own types, and the
        /// serialized fields (public or [SerializeField]) of a script; readonly fields keep what the
        /// copy's constructor made. References into the copied hierarchy are pointed at their
        /// copies; arrays, lists, dictionaries and [Serializable] classes are copied.
        /// </summary>
        internal static void CopyFields(object source, object target, Func<Object, Object> remap) {
            var type = source.GetType();
            if (!copiedFields.TryGetValue(type, out var fields)) {
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType) {
                    bool engine = t.Assembly == typeof(Object).Assembly;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) {
                        if (f.IsInitOnly || f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false)) list.Add(f);
                    }
                }
                copiedFields[type] = fields = list.ToArray();
            }
            foreach (var f in fields)
                f.SetValue(target, CopyValue(f.GetValue(source), remap));
        }
        private static object CopyValue(object value, Func<Object, Object> remap) {
            switch (value) {
                case null: return null;
                case Object o: return remap(o);
                case string _: return value;
                case Array array when array.Rank == 1: {
                    var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; ++i) copy.SetValue(CopyValue(array.GetValue(i), remap), i);
                    return copy;
                }
                case IList list when value.GetType().GetConstructor(Type.EmptyTypes) != null: {
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) copy.Add(CopyValue(item, remap));
                    return copy;
                }
                case object serializable when serializable.GetType().IsClass && serializable.GetType().IsSerializable && !(serializable is Delegate) && !(serializable is IEnumerable): {
                    var copy = Activator.CreateInstance(serializable.GetType(), true);
                    foreach (var f in serializable.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        if (!f.IsInitOnly && !f.IsNotSerialized) f.SetValue(copy, CopyValue(f.GetValue(serializable), remap));
                    return copy;
                }
                // Dictionaries are copied here, although Unity does not serialize them, so a Unity
                // clone keeps whatever the script's initializer made.
                case IDictionary map when value.GetType().GetConstructor(Type.EmptyTypes) != null: {
                    var copy = (IDictionary)Activator.CreateInstance(value.GetType());
                    foreach (DictionaryEntry e in map) copy[CopyValue(e.Key, remap)] = CopyValue(e.Value, remap);
                    return copy;
                }
                // Multi-dimensional arrays and classes that are not [Serializable] are shared with
                // the original here; Unity does not serialize them, so its clone does not receive
                // the original's reference.
                default: return value;
            }
        }
    }

    public sealed class GameObject : Object {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        internal bool keep;
        public int layer;
        /// <summary>
        /// Any string is accepted as a tag here; Unity throws when the tag is not defined in its
        /// tag manager.
        /// </summary>
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components) {
            this.name = name;
            all.Add(this);
            AddComponent(typeof(Transform));
            foreach (var c in components) AddComponent(c);
        }
        public GameObject gameObject { get { return this; } }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(keep ? "DontDestroyOnLoad" : SceneManagement.SceneManager.activeName); } }
        public void SetActive(bool value) {
            if (active == value || destroyed) return;
            active = value;
            foreach (var t in transform.GetComponentsInChildren<Transform>(true)) t.gameObject.Refresh();
        }
        /// <summary>Calls Awake, OnEnable and OnDisable on the behaviours whose state changed.</summary>
        internal void Refresh() { foreach (var c in components.ToArray()) if (c is Behaviour b) b.Refresh(); }

        public Component AddComponent(Type type) {
            if (type == typeof(Transform) && components.Count > 0) return transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.owner = this;
            c.name = name;
            components.Add(c);
            if (c is Behaviour b) { EngineLoop.Add(b); b.Refresh(); }
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { return transform.GetComponent<T>(); }
        public Component GetComponent(Type type) { return transform.GetComponent(type); }
        public T[] GetComponents<T>() { return transform.GetComponents<T>(); }
        public T GetComponentInChildren<T>() { return transform.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return transform.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return transform.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { transform.GetComponentsInChildren(includeInactive, result); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        internal override void DestroyNow() {
            if (destroyed) return;
            var t = transform;
            foreach (Transform child in t.children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.Detach();
            t.parent?.children.Remove(t);
            destroyed = true;
            all.Remove(this);
        }
        internal GameObject CloneHierarchy(Transform parent, bool worldPositionStays) {
            var map = new Dictionary<Object, Object>();
            var copies = new List<(Component source, Component copy)>();
            var root = CloneShell(this, map, copies);
            Func<Object, Object> remap = o => map.TryGetValue(o, out var copy) ? copy : o;
            foreach (var (source, copy) in copies) Object.CopyFields(source, copy, remap);
            root.name = name + "(Clone)";
            if (parent != null) root.transform.Attach(parent, worldPositionStays);
            // The copy starts life as Unity's does: awake once it is active, started on its first frame.
            foreach (var t in root.transform.GetComponentsInChildren<Transform>(true)) t.gameObject.Refresh();
            return root;
        }
        private static GameObject CloneShell(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> copies) {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag, active = source.active, hideFlags = source.hideFlags };
            map[source] = go;
            foreach (var c in source.components) {
                if (c.destroyed) continue;
                Component copy;
                if (c is Transform) copy = go.transform;
                else {
                    copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.owner = go;
                    copy.name = go.name;
                    go.components.Add(copy);
                    if (copy is Behaviour b) EngineLoop.Add(b);
                }
                map[c] = copy;
                copies.Add((c, copy));
            }
            foreach (Transform child in source.transform.children) {
                if (child.gameObject.destroyed) continue;
                var childCopy = CloneShell(child.gameObject, map, copies);
                childCopy.transform.parent_ = go.transform;
                go.transform.children.Add(childCopy.transform);
            }
            return go;
        }
    }

    public class Component : Object {
        internal GameObject owner;
        public GameObject gameObject { get { return owner; } }
        public Transform transform { get { return owner?.transform; } }
        public override string name { get { return owner != null ? owner.name : base.name; } set { if (owner != null) owner.name = value; else base.name = value; } }
        public string tag { get { return owner.tag; } set { owner.tag = value; } }
        public T GetComponent<T>() { var c = GetComponent(typeof(T)); return c == null ? default : (T)(object)c; }
        public Component GetComponent(Type type) { foreach (var c in owner.components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() { return owner.components.Where(c => !c.destroyed).OfType<T>().ToArray(); }
        public T GetComponentInChildren<T>() { return GetComponentsInChildren<T>(false).FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(List<T> result) { GetComponentsInChildren(false, result); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) {
            result.Clear();
            Collect(transform, includeInactive, result);
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> result) {
            if (t.gameObject.destroyed || !includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (var c in t.gameObject.components) if (!c.destroyed && c is T match) result.Add(match);
            foreach (var child in t.children) Collect(child, includeInactive, result);
        }
        public T GetComponentInParent<T>() {
            for (var t = transform; t != null; t = t.parent) {
                if (!t.gameObject.activeInHierarchy) continue;
                var c = t.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }
        internal override void DestroyNow() {
            if (destroyed) return;
            if (this is Transform) { owner.DestroyNow(); return; }
            Detach();
            owner.components.Remove(this);
        }
        internal virtual void Detach() {
            if (this is Behaviour b) b.Shutdown();
            destroyed = true;
        }
    }

    public class Behaviour : Component {
        private bool enabledFlag = true;
        internal bool awoken, started, onEnabled;
        public bool enabled { get { return enabledFlag; } set { if (enabledFlag == value) return; enabledFlag = value; Refresh(); } }
        public bool isActiveAndEnabled { get { return enabledFlag && gameObject != null && gameObject.activeInHierarchy; } }
        internal bool Live { get { return !destroyed && !destroyPending && isActiveAndEnabled; } }
        internal void Refresh() {
            if (destroyed) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !awoken) { awoken = true; EngineLoop.Call(this, "Awake"); }
            if (destroyed) return;
            // As in Unity, a deactivated object's coroutines end.
            if (!active && this is MonoBehaviour m) m.StopAllCoroutines();
            bool on = active && enabledFlag;
            if (on == onEnabled) return;
            onEnabled = on;
            EngineLoop.Call(this, on ? "OnEnable" : "OnDisable");
        }
        internal void Shutdown() {
            if (onEnabled) { onEnabled = false; EngineLoop.Call(this, "OnDisable"); }
            if (awoken) EngineLoop.Call(this, "OnDestroy");
            if (this is MonoBehaviour m) m.StopAllCoroutines();
            EngineLoop.behaviours.Remove(this);
        }
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal Coroutine waitingFor;
        internal float resumeAt;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; this.routine = routine; }
    }
    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }

    public class MonoBehaviour : Behaviour {
        public Coroutine StartCoroutine(IEnumerator routine) {
            // Nothing checks for an inactive object. Unity refuses to start a coroutine on an
            // inactive game object and logs an error, while this stub adds and steps the coroutine
            // anyway.
            var c = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(c);
            EngineLoop.Step(c);
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineLoop.coroutines) if (c.routine == routine) c.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.coroutines) if (c.owner == this) c.done = true; }
        public void Invoke(string method, float delay) { EngineLoop.invokes.Add((this, method, Time.time + delay)); }
    }
}
