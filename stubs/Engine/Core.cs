// Stand-in for the Unity engine's object model (UnityEngine: Object, GameObject, Component,
// Behaviour, MonoBehaviour, Transform, coroutines). Written from the plug-in's calls; the engine
// itself cannot be had here. EngineLoop is the stand-in's own frame loop, driven by the example.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().Name + ")";

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = (T)EngineLoop.Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            T copy = Instantiate(original, position, rotation);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t) { if (!(obj is null)) EngineLoop.ScheduleDestroy(obj, t); }
        /// <summary>
        /// Does nothing in this stub, which has no scene loading; Unity instead marks the object so
        /// that it survives when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Find(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => EngineLoop.Find(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => EngineLoop.Find(type, false).ToArray();
    }

    /// <summary>An asset object; the stand-in keeps every one made, for Resources.FindObjectsOfTypeAll.</summary>
    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> All = new List<ScriptableObject>();
        public ScriptableObject() { All.Add(this); }
        /// <summary>
        /// No Awake or OnEnable is sent to the new asset in this stub, unlike Unity, which calls
        /// both when CreateInstance makes a ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; EngineLoop.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => _enabled && _gameObject != null && _gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float Until;
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; Until = -1f; }
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Starts the routine even when the GameObject is inactive; Unity refuses there, logs an
        /// error and starts nothing.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        /// <summary>A prefab is kept out of the scene: never found, woken or updated; Instantiate copies it in.</summary>
        internal bool isPrefab;

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform._gameObject = this;
            components.Add(transform);
            EngineLoop.Register(this);
        }
        /// <summary>Makes an empty prefab, outside the scene; objects parented under it are prefab parts too.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name);
            go.isPrefab = true;
            EngineLoop.Objects.Remove(go);
            return go;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.ActiveChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            components.Add(c);
            EngineLoop.ComponentAdded(c);
            return c;
        }

        private IEnumerable<Component> Live => components.Where(c => !c.destroyed);
        public T GetComponent<T>() => Live.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => Live.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public Component GetComponentInChildren(Type type) => GetComponentsInChildren<Component>(false).FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var result = new List<T>();
            Collect(transform, includeInactive, result);
            return result.ToArray();
        }
        private static void Collect<T>(Transform t, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            result.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.children.ToArray()) Collect(child, includeInactive, result);
        }
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>()
        {
            var result = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) result.AddRange(t.gameObject.GetComponents<T>());
            return result.ToArray();
        }

        /// <summary>
        /// An undefined tag gives an empty array in this stub, unlike Unity, which throws
        /// UnityException for a tag that is not set up in the project.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineLoop.Objects.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        /// <summary>
        /// Every primitive gets a BoxCollider in this stub; Unity gives a Sphere a SphereCollider,
        /// a Capsule or Cylinder a CapsuleCollider and a Plane or Quad a MeshCollider, and keeps
        /// BoxCollider for Cube only.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;

        /// <summary>
        /// With worldPositionStays true, only world position and rotation are kept and local scale
        /// is left unchanged; Unity also adjusts the local scale so that the world scale stays the
        /// same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (p != null && p.gameObject.isPrefab && !gameObject.isPrefab)
            {
                gameObject.isPrefab = true;
                EngineLoop.Objects.Remove(gameObject);
            }
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : local.x / s.x, s.y == 0 ? 0 : local.y / s.y, s.z == 0 ? 0 : local.z / s.z);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    /// <summary>
    /// The stand-in's own frame loop: keeps every GameObject, sends Unity's messages (Awake,
    /// OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy) by reflection, runs
    /// coroutines and deferred destroys, and advances Time.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Behaviour> _started = new List<Behaviour>();
        private static readonly HashSet<Behaviour> _startDone = new HashSet<Behaviour>();
        private static readonly HashSet<Behaviour> _awoken = new HashSet<Behaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Called after each frame's Update and LateUpdate; the example pumps the network here.</summary>
        public static event Action AfterUpdate;

        internal static void Register(GameObject go) => Objects.Add(go);

        /// <summary>Sends a message to one component, as Unity does: any access level, no arguments.</summary>
        public static void Send(Component c, string message)
        {
            Type type = c.GetType();
            if (!_methods.TryGetValue((type, message), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, message)] = m;
            }
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static void ComponentAdded(Component c)
        {
            if (c is Behaviour b && !c.gameObject.isPrefab && c.gameObject.activeInHierarchy) Wake(b);
        }

        private static void Wake(Behaviour b)
        {
            if (_awoken.Add(b))
            {
                Send(b, "Awake");
                if (b.destroyed) return;
                _started.Add(b);
            }
            if (b.enabled && !b.destroyed) Send(b, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy) return;
            if (!_awoken.Contains(b)) { Wake(b); return; }
            Send(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        internal static void ActiveChanged(GameObject go)
        {
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (go.activeInHierarchy) { if (!_awoken.Contains(b)) Wake(b); else if (b.enabled) Send(b, "OnEnable"); }
                else if (_awoken.Contains(b) && b.enabled) Send(b, "OnDisable");
            }
        }

        internal static IEnumerable<Object> Find(Type type, bool includeInactive)
        {
            if (includeInactive)
                foreach (ScriptableObject so in ScriptableObject.All.ToArray())
                    if (!so.destroyed && type.IsInstanceOfType(so)) yield return so;
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && type.IsInstanceOfType(c)) yield return c;
            }
        }

        internal static Object Clone(Object original, Transform parent)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (Object)CloneFields(original, (Object)Activator.CreateInstance(original.GetType(), true));
            var map = new Dictionary<object, object>();
            GameObject copy = CloneTree(source, map);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var pair in map)
                if (pair.Value is Component c && !(c is Transform)) FixReferences(pair.Key, c, map);
            foreach (var pair in map)
                if (pair.Value is Behaviour b && b.gameObject.activeInHierarchy) Wake(b);
            return original is GameObject ? copy : (Object)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            // A name that already ends in "(Clone)" is kept as it is here, while Unity appends
            // "(Clone)" again on each copy, giving for example "Enemy(Clone)(Clone)".
            var copy = new GameObject(source.name.EndsWith("(Clone)") ? source.name : source.name + "(Clone)") { tag = source.tag, layer = source.layer };
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc._gameObject = copy;
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in source.transform.children.ToArray())
            {
                GameObject childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            if (!source.activeSelf) copy.SetActive(false);
            return copy;
        }

        private static void FixReferences(object source, Component target, Dictionary<object, object> map)
        {
            // Copies every instance field, private and non-serialized ones included, and remaps
            // references into the copied tree; Unity copies only serialized fields, so other
            // fields on a clone keep the values the new instance starts with.
            for (Type t = source.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(source);
                    f.SetValue(target, v != null && map.TryGetValue(v, out object mapped) ? mapped : v);
                }
        }

        private static object CloneFields(object source, object target)
        {
            for (Type t = source.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(target, f.GetValue(source));
            return target;
        }

        internal static void ScheduleDestroy(Object obj, float delay) => _pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyNow(c);
                go.transform.SetParent(null, true);
                go.destroyed = true;
                Objects.Remove(go);
                return;
            }
            if (obj is Behaviour b && _awoken.Contains(b))
            {
                if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnDisable");
                Send(b, "OnDestroy");
            }
            obj.destroyed = true;
            if (obj is Component comp && comp.gameObject != null && !(comp is Transform)) comp.gameObject.components.Remove(comp);
            if (obj is MonoBehaviour mb) StopCoroutines(mb);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            _coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in _coroutines) if (co.Owner == (object)owner) co.Done = true;
        }

        private static bool Waiting(Coroutine co)
        {
            switch (co.Waiting)
            {
                case WaitForSeconds w: return Time.time < w.Until;
                case Coroutine inner: return !inner.Done;
                default: return false;
            }
        }

        private static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                if (co.Owner is null || co.Owner.destroyed) { co.Done = true; return; }
                IEnumerator top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.Done = true; return; }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) { co.Done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is WaitForSeconds w) { w.Until = Time.time + w.Seconds; co.Waiting = w; return; }
                if (y is IEnumerator nested) { co.Stack.Push(nested); continue; }
                co.Waiting = y;
                return;
            }
        }

        /// <summary>Runs one frame: Start for new behaviours, Update, coroutines, LateUpdate, destroys.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            foreach (Behaviour b in _started.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled || _startDone.Contains(b)) continue;
                _startDone.Add(b);
                _started.Remove(b);
                Send(b, "Start");
            }
            foreach (Behaviour b in Live()) if (_startDone.Contains(b)) Send(b, "Update");
            foreach (Coroutine co in _coroutines.ToArray())
            {
                // A coroutine whose GameObject is inactive is only paused here and resumes when
                // the object is reactivated; Unity stops a MonoBehaviour's coroutines for good
                // when its GameObject is deactivated.
                if (co.Done || (co.Owner is Behaviour ob && !ob.gameObject.activeInHierarchy) || Waiting(co)) continue;
                co.Waiting = null;
                Step(co);
            }
            _coroutines.RemoveAll(c => c.Done);
            foreach (Behaviour b in Live()) if (_startDone.Contains(b)) Send(b, "LateUpdate");
            AfterUpdate?.Invoke();
            foreach (var pending in _pendingDestroy.ToArray())
            {
                if (pending.at > Time.time) continue;
                _pendingDestroy.Remove(pending);
                DestroyNow(pending.obj);
            }
        }

        /// <summary>Sends OnGUI to every live behaviour, as the engine does once per repaint.</summary>
        public static void RunGui()
        {
            GUI.BeginFrame();
            foreach (Behaviour b in Live()) if (_startDone.Contains(b)) Send(b, "OnGUI");
            GUI.EndFrame();
        }

        private static IEnumerable<Behaviour> Live()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.destroyed || !go.activeInHierarchy) continue;
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b && !b.destroyed && b.enabled) yield return b;
            }
        }
    }
}
