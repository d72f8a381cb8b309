// Stand-in for UnityEngine's object model (Object, GameObject, Component, Transform, MonoBehaviour), Time and coroutines, and Engine: the frame loop the example and tests call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;
        public override bool Equals(object o) => o is Object ob ? ReferenceEquals(this, ob) : o == null && destroyed;
        public override int GetHashCode() => _id;
        public static bool operator ==(Object a, Object b)
        {
            bool an = a is null || a.destroyed, bn = b is null || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object o) => Engine.Destroy(o, 0);
        public static void Destroy(Object o, float t) => Engine.Destroy(o, t);
        public static void DestroyImmediate(Object o) => Engine.DestroyNow(o);
        /// <summary>
        /// Unity applies this only to root objects or components on roots and warns otherwise; this
        /// stub marks the root of whatever object it is given.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go != null) go.transform.root.gameObject.dontDestroy = true; }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            Engine.Objects.Where(g => !g.destroyed && (includeInactive || g.activeInHierarchy))
                .SelectMany(g => g.components).Where(c => !c.destroyed).OfType<T>().ToArray();
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity, parent, false);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot) where T : Object => Instantiate(original, pos, rot, null, true);
        public static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent) where T : Object => Instantiate(original, pos, rot, parent, true);
        private static T Instantiate<T>(T original, Vector3 pos, Quaternion rot, Transform parent, bool place) where T : Object
        {
            var srcGo = original as GameObject ?? (original as Component).gameObject;
            var copy = GameObject.Clone(srcGo, parent, place, pos, rot);
            if (original is GameObject) return copy as T;
            var idx = srcGo.components.IndexOf(original as Component);
            return copy.components[idx] as T;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool activeSelf_ = true;
        internal bool dontDestroy;
        internal int scene;
        /// <summary>Set on a prefab: it is kept out of the live scene and its components' messages don't run.</summary>
        internal bool isPrefab;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            var rect = types != null && Array.IndexOf(types, typeof(RectTransform)) >= 0;
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Register(this);
            if (types != null) foreach (var t in types) if (t != typeof(RectTransform)) AddComponent(t);
        }
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => !destroyed && activeSelf_ && !isPrefab && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool v)
        {
            if (activeSelf_ == v) return;
            activeSelf_ = v;
            // Only activation sends messages here; when a hierarchy is deactivated, Unity also
            // calls OnDisable on its enabled behaviours, which this stub never does.
            if (v) foreach (var c in transform.Walk().SelectMany(t => t.gameObject.components).ToList()) Engine.Activated(c);
        }
        /// <summary>
        /// Unity throws for a tag that is not defined in its tag list; this stub just compares the
        /// strings.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        internal void Attach(Component c) { c.gameObject_ = this; c.name = name; components.Add(c); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            Engine.Added(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => !c.destroyed && c is T);
        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T c) { c = GetComponent<T>(); return c != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// Unity treats a '/' in the name as a path through the hierarchy; this stub only compares
        /// whole names.
        /// </summary>
        public static GameObject Find(string n) => Engine.Objects.FirstOrDefault(g => !g.destroyed && g.activeInHierarchy && g.name == n);

        /// <summary>Instantiate with a step run on the copy before its components wake (Photon's InstantiationData).</summary>
        public static GameObject InstantiateWith(GameObject prefab, Vector3 pos, Quaternion rot, Action<GameObject> beforeAwake) => Clone(prefab, null, true, pos, rot, beforeAwake);

        internal static GameObject Clone(GameObject src, Transform parent, bool place, Vector3 pos, Quaternion rot, Action<GameObject> beforeAwake = null)
        {
            var map = new Dictionary<object, object>();
            var copy = CloneTree(src, parent, map);
            copy.isPrefab = false;
            if (place) { copy.transform.position = pos; copy.transform.rotation = rot; }
            else { copy.transform.localPosition = src.transform.localPosition; copy.transform.localRotation = src.transform.localRotation; }
            // References between the copied objects point at the copies, as the engine's instantiate does.
            foreach (var kv in map)
                if (kv.Key is Component oc)
                    foreach (var f in AllFields(oc.GetType()))
                    {
                        var v = f.GetValue(kv.Value);
                        if (v != null && map.TryGetValue(v, out var nv)) f.SetValue(kv.Value, nv);
                        else if (v is IList l && !(v is Array)) for (int i = 0; i < l.Count; i++) if (l[i] != null && map.TryGetValue(l[i], out var ne)) l[i] = ne;
                    }
            beforeAwake?.Invoke(copy);
            foreach (var t in copy.transform.Walk().ToList())
                foreach (var c in t.gameObject.components.ToList()) Engine.Added(c);
            return copy;
        }

        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<object, object> map)
        {
            // Unity names an instantiated copy with a "(Clone)" suffix; this stub gives the copy
            // the source's name unchanged.
            var g = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : null) { layer = src.layer, tag = src.tag, activeSelf_ = src.activeSelf_ };
            map[src] = g; map[src.transform] = g.transform;
            if (parent != null) g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (var f in AllFields(c.GetType()))
                {
                    if (f.DeclaringType == typeof(Object) || f.DeclaringType == typeof(Component)) continue;
                    var v = f.GetValue(c);
                    if (v is IList l && !(v is Array) && v.GetType().IsGenericType) v = Activator.CreateInstance(v.GetType(), l);
                    else if (v is Array a) v = a.Clone();
                    f.SetValue(nc, v);
                }
                g.Attach(nc);
                map[c] = nc;
            }
            foreach (var child in src.transform.children.ToList()) CloneTree(child.gameObject, g.transform, map);
            return g;
        }

        internal static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly || f.FieldType.IsValueType) yield return f;
        }
    }

    public class Component : Object
    {
        internal GameObject gameObject_;
        internal bool started;
        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject_.transform;
        public string tag { get => gameObject_.tag; set => gameObject_.tag = value; }
        public bool CompareTag(string t) => gameObject_.tag == t;
        public T GetComponent<T>() => gameObject_.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject_.GetComponent(t);
        public bool TryGetComponent<T>(out T c) => gameObject_.TryGetComponent(out c);
        public T[] GetComponents<T>() => gameObject_.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        /// <summary>
        /// Setting false sends no OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; if (value) Engine.Activated(this); } }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine c) { if (c != null) c.stopped = true; }
        public void StopAllCoroutines() => Engine.StopCoroutines(this);
        public void Invoke(string method, float delay) => Engine.StartCoroutine(this, InvokeLater(method, delay));
        private IEnumerator InvokeLater(string method, float delay)
        {
            yield return new WaitForSeconds(delay);
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
        public static void print(object o) => Debug.Log(o);
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new();
        private Transform _parent;
        private Vector3 _lp, _ls = Vector3.one;
        private Quaternion _lr = Quaternion.identity;
        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            // Unity also adjusts the local scale so the world scale stays; this stub keeps only
            // the world position and rotation, and the local scale is left as it was.
            if (worldPositionStays) { position = wp; rotation = wr; }
        }
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public Transform Find(string n)
        {
            var parts = n.Split('/'); var t = this;
            foreach (var p in parts) { t = t.children.FirstOrDefault(c => c.name == p && !c.destroyed); if (t == null) return null; }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.Walk()) yield return d; }
        public Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 position
        {
            get => _parent == null ? _lp : _parent.TransformPoint(_lp);
            set => _lp = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => _lr.eulerAngles; set => _lr = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : l.x / s.x, s.y == 0 ? 0 : l.y / s.y, s.z == 0 ? 0 : l.z / s.z);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void LookAt(Vector3 p) { if ((p - position).sqrMagnitude > 1e-8f) rotation = Quaternion.LookRotation(p - position); }
        public void Rotate(float x, float y, float z) => rotation = rotation * Quaternion.Euler(x, y, z);
        /// <summary>
        /// Unity's Translate moves along the object's own axes by default; this stub adds the
        /// vector in world space.
        /// </summary>
        public void Translate(Vector3 d) => position += d;
        internal T GetComponentInChildren<T>(bool inactive) => Walk().Where(t => inactive || t.gameObject.activeInHierarchy || t.gameObject.isPrefab).Select(t => t.gameObject.GetComponent<T>()).FirstOrDefault(c => c != null);
        internal T[] GetComponentsInChildren<T>(bool inactive) => Walk().Where(t => inactive || t.gameObject.activeInHierarchy || t.gameObject.isPrefab).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        internal T GetComponentInParent<T>() { for (var t = this; t != null; t = t._parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        internal T[] GetComponentsInParent<T>() { var l = new List<T>(); for (var t = this; t != null; t = t._parent) l.AddRange(t.gameObject.GetComponents<T>()); return l.ToArray(); }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Unity measures real elapsed time here; this stub returns game time, so it advances only
        /// as Frame runs.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        /// <summary>
        /// Frame never reads this scale: Time.time, deltaTime and WaitForSeconds advance at full
        /// rate whatever it is set to, while Unity scales them by it.
        /// </summary>
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static float timeSinceLevelLoad => time - Engine.LevelLoadedAt;
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : YieldInstruction, IEnumerator
    {
        public virtual bool keepWaiting => false;
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed class WaitForSeconds : YieldInstruction { internal float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> _f; public WaitUntil(Func<bool> f) { _f = f; } public override bool keepWaiting => !_f(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> _f; public WaitWhile(Func<bool> f) { _f = f; } public override bool keepWaiting => _f(); }
    /// <summary>
    /// Unity reports fractional progress while loading; this stub gives only 0 or 1.
    /// </summary>
    public class AsyncOperation : YieldInstruction { public virtual bool isDone { get; internal set; } public float progress => isDone ? 1 : 0; }
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner; internal Stack<IEnumerator> stack = new(); internal float waitUntil; internal object waitOn; internal bool stopped, done;
    }

    /// <summary>
    /// The frame loop of this stand-in engine: FixedUpdate at 50 Hz, Update, coroutines, LateUpdate, then
    /// the destroys of the frame. The example and tests call Frame / Run.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new();
        private static readonly List<Coroutine> Routines = new();
        private static readonly List<(Object o, float at)> Doomed = new();
        private static readonly List<Component> ToAwake = new();
        public static float LevelLoadedAt { get; internal set; }
        private static float _fixedAcc;
        /// <summary>Runs at the end of each frame, after LateUpdate (GUI and game bookkeeping).</summary>
        public static event Action EndOfFrame;

        internal static void Register(GameObject g) => Objects.Add(g);
        internal static bool Live(Component c) => !c.destroyed && c.gameObject != null && !c.gameObject.destroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled);

        internal static void Added(Component c)
        {
            if (c.gameObject.isPrefab) return;
            if (c.gameObject.activeInHierarchy) { Call(c, "Awake"); awoken.Add(c); if (Live(c)) Call(c, "OnEnable"); }
        }
        private static readonly HashSet<Component> awoken = new();
        internal static void Activated(Component c)
        {
            if (c.destroyed || c.gameObject.isPrefab || !c.gameObject.activeInHierarchy) return;
            if (awoken.Add(c)) Call(c, "Awake");
            if (Live(c)) Call(c, "OnEnable");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        internal static MethodInfo Find(Type t, string m)
        {
            if (Methods.TryGetValue((t, m), out var mi)) return mi;
            for (var x = t; x != null && mi == null; x = x.BaseType)
                mi = x.GetMethod(m, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(t, m)] = mi;
        }
        internal static void Call(Component c, string m)
        {
            var mi = Find(c.GetType(), m);
            if (mi == null) return;
            try
            {
                var r = mi.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        public static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Routines.Add(co);
            Step(co);
            return co;
        }
        internal static void StopCoroutines(MonoBehaviour mb) { foreach (var c in Routines) if (c.owner == mb) c.stopped = true; }

        private static bool Waiting(Coroutine co)
        {
            switch (co.waitOn)
            {
                case null: return false;
                case WaitForSeconds _: case WaitForSecondsRealtime _: return Time.time < co.waitUntil;
                case IEnumerator e when e is CustomYieldInstruction cy: return cy.keepWaiting;
                case AsyncOperation a: return !a.isDone;
                case Coroutine other: return !other.done;
                // WaitForFixedUpdate and WaitForEndOfFrame fall here, so the routine resumes at
                // the next frame's coroutine step; Unity resumes them after the next FixedUpdate
                // and at the end of the current frame.
                default: return false;
            }
        }

        private static void Step(Coroutine co)
        {
            if (co.stopped || co.done) return;
            if (co.owner == null || co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) { co.stopped = true; return; }
            if (Waiting(co)) return;
            co.waitOn = null;
            while (co.stack.Count > 0)
            {
                var e = co.stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                var y = e.Current;
                if (y is IEnumerator inner && !(y is CustomYieldInstruction)) { co.stack.Push(inner); continue; }
                if (y is WaitForSeconds w) co.waitUntil = Time.time + w.seconds;
                if (y is WaitForSecondsRealtime wr) co.waitUntil = Time.time + wr.seconds;
                co.waitOn = y;
                if (y is CustomYieldInstruction c && !c.keepWaiting) co.waitOn = null;
                return;
            }
            co.done = true;
        }

        internal static void Destroy(Object o, float t) { if (o != null) Doomed.Add((o, Time.time + t)); }
        internal static void DestroyNow(Object o)
        {
            if (o == null) return;
            if (o is GameObject g)
            {
                foreach (var t in g.transform.Walk().Reverse().ToList())
                {
                    // Unity sends OnDisable to enabled behaviours before OnDestroy; this stub
                    // sends only OnDestroy, and only to components that got Awake.
                    foreach (var c in t.gameObject.components.ToList()) { if (awoken.Contains(c)) Call(c, "OnDestroy"); c.destroyed = true; awoken.Remove(c); }
                    t.gameObject.destroyed = true;
                    Objects.Remove(t.gameObject);
                }
                g.transform.parent?.children.Remove(g.transform);
            }
            else if (o is Component c && !(c is Transform))
            {
                if (awoken.Contains(c)) Call(c, "OnDestroy");
                c.destroyed = true; awoken.Remove(c);
                c.gameObject.components.Remove(c);
            }
            else o.destroyed = true;
        }

        private static IEnumerable<Component> LiveComponents() =>
            Objects.ToList().Where(g => !g.destroyed && g.activeInHierarchy).SelectMany(g => g.components.ToList()).Where(c => !(c is Transform));

        private static void Run(string m)
        {
            foreach (var c in LiveComponents())
            {
                if (!Live(c)) continue;
                if (!c.started) { c.started = true; if (!awoken.Contains(c)) { awoken.Add(c); Call(c, "Awake"); } Call(c, "Start"); if (!Live(c)) continue; }
                Call(c, m);
            }
        }

        /// <summary>One frame of the given length.</summary>
        public static void Frame(float dt = 1f / 60f)
        {
            Time.deltaTime = dt;
            _fixedAcc += dt;
            while (_fixedAcc >= Time.fixedDeltaTime)
            {
                _fixedAcc -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                var saved = Time.deltaTime; Time.deltaTime = Time.fixedDeltaTime;
                Run("FixedUpdate");
                Physics.Simulate();
                Time.deltaTime = saved;
            }
            Time.time += dt;
            Time.frameCount++;
            Run("Update");
            foreach (var co in Routines.ToList()) Step(co);
            Routines.RemoveAll(c => c.done || c.stopped);
            Run("LateUpdate");
            Run("OnGUI");
            EndOfFrame?.Invoke();
            GUI.EndFrame();
            foreach (var d in Doomed.Where(d => d.at <= Time.time).ToList()) { Doomed.Remove(d); DestroyNow(d.o); }
            Input.EndFrame();
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            var end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Frame(dt);
        }

        /// <summary>Unloads the scene: everything not kept by DontDestroyOnLoad is destroyed.</summary>
        public static void UnloadScene()
        {
            foreach (var g in Objects.ToList()) if (!g.destroyed && g.transform.parent == null && !g.dontDestroy && !g.isPrefab) DestroyNow(g);
            Doomed.Clear();
            LevelLoadedAt = Time.time;
        }
    }
}
