// Stand-in for the Unity engine's object model (UnityEngine): objects, game objects, components,
// transforms, behaviours and the frame loop. Not Unity: a plain host that lets the plug-in's code run.
// AddComponent runs Awake and OnEnable; EngineLoop.Step runs Start, Update, LateUpdate, OnGUI and
// coroutines, and advances Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61, DontSaveInEditor = 4, DontSaveInBuild = 16 }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        internal bool _destroyed;
        public virtual string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        internal void Renew() { _id = ++_nextId; _destroyed = false; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override string ToString() => name;

        internal static bool Alive(Object o) => (object)o != null && !o._destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            if (!Alive(a) && !Alive(b)) return (object)a == null || (object)b == null || ReferenceEquals(a, b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (t <= 0f) EngineLoop.PendingDestroy.Add(obj);
            else EngineLoop.DelayedDestroy.Add((Time.time + t, obj));
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);
        /// <summary>
        /// The body is empty in this stub. In Unity this keeps the root object alive when a new
        /// scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored: the copy always takes the original's local position,
        /// rotation and scale under the new parent. Unity does that only when the flag is false.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent);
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
        public static Object Instantiate(Object original) => EngineLoop.Clone(original, null);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            EngineLoop.AllObjects<T>().Where(o => includeInactive || !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static Object[] FindObjectsOfType(Type type) =>
            EngineLoop.AllObjects<Object>().Where(type.IsInstanceOfType).ToArray();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is made with new, so it is never registered with EngineLoop and gets no
        /// Awake or OnEnable. Unity's CreateInstance runs both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
    public class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public Transform transform { get; }
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;
        public SceneManagement.Scene scene => SceneManagement.SceneManager.GetActiveScene();

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform { _gameObject = this };
            transform.name = name;
            _components.Add(transform);
            EngineLoop.Register(this);
            foreach (Type type in components) AddComponent(type);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            if (wasActive != activeInHierarchy) EngineLoop.ActiveChanged(this, !wasActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // As in Unity, a particle system comes with its renderer.
            if (type == typeof(ParticleSystem) && GetComponent<ParticleSystemRenderer>() == null) AddComponent<ParticleSystemRenderer>();
            // Unity also adds the components named by RequireComponent and refuses a second
            // DisallowMultipleComponent; this stub handles only the particle system case.
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            EngineLoop.Register(c);
            if (c is Behaviour b && activeInHierarchy) { EngineLoop.Awake(b); if (b.enabled && activeInHierarchy) EngineLoop.Send(b, "OnEnable"); }
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => Alive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => Alive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !Alive(o)); }
        public T[] GetComponents<T>() => _components.Where(c => Alive(c) && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>();
        public bool CompareTag(string t) => tag == t;
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            // options is ignored and a missing receiver is skipped silently. In Unity,
            // RequireReceiver logs an error when no component has the method.
            foreach (var b in _components.OfType<MonoBehaviour>().ToList()) EngineLoop.Send(b, methodName, value);
        }

        /// <summary>
        /// Only the name is matched, so a path with slashes finds nothing; Unity's GameObject.Find
        /// also accepts a hierarchy path.
        /// </summary>
        public static GameObject Find(string name) => EngineLoop.AllObjects<GameObject>().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        public static GameObject FindWithTag(string tag) => EngineLoop.AllObjects<GameObject>().FirstOrDefault(g => g.tag == tag && g.activeInHierarchy);
        public static GameObject[] FindGameObjectsWithTag(string tag) => EngineLoop.AllObjects<GameObject>().Where(g => g.tag == tag && g.activeInHierarchy).ToArray();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>().material = new Material(Shader.Find("Standard"));
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                // Cylinder, Plane and Quad all get a BoxCollider here. Unity gives a Cylinder a
                // CapsuleCollider and a Plane or Quad a MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum Space { World, Self }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        /// <summary>As in Unity, a component's name is its GameObject's.</summary>
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t._children.ToList()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>().FirstOrDefault(c => includeInactive || (c as Component).gameObject.activeInHierarchy);
        /// <summary>
        /// Components on inactive parents are included too, unlike Unity's parameterless
        /// GetComponentsInParent, which skips them.
        /// </summary>
        public T[] GetComponentsInParent<T>()
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }
        public bool CompareTag(string t) => _gameObject.tag == t;
        public void SendMessage(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => _gameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject != null && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal object Waiting;
        internal bool Done;
        internal string Method;
    }

    public class YieldInstruction { }
    public class WaitForSeconds : YieldInstruction { internal float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public class WaitForSecondsRealtime : WaitForSeconds { public WaitForSecondsRealtime(float time) : base(time) { } }
    public class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForFixedUpdate : YieldInstruction { }
    public class WaitUntil : IEnumerator
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => !_predicate();
        public void Reset() { }
    }
    public class WaitWhile : IEnumerator
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public object Current => null;
        public bool MoveNext() => _predicate();
        public void Reset() { }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            MethodInfo m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineLoop.Coroutines.Where(c => c.Owner == this && c.Frames.Contains(routine))) c.Done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineLoop.Coroutines.Where(c => c.Owner == this)) c.Done = true; }
        public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time)).Method = methodName;
        /// <summary>
        /// This stops every coroutine of the behaviour, including those started with
        /// StartCoroutine. Unity's CancelInvoke cancels only pending Invoke calls.
        /// </summary>
        public void CancelInvoke() => StopAllCoroutines();
        public void CancelInvoke(string methodName) { foreach (var c in EngineLoop.Coroutines.Where(c => c.Owner == this && c.Method == methodName)) c.Done = true; }
        /// <summary>
        /// methodName is ignored: the result is true while the behaviour has any running coroutine.
        /// Unity checks only for a pending Invoke of that name.
        /// </summary>
        public bool IsInvoking(string methodName) => EngineLoop.Coroutines.Any(c => c.Owner == this && !c.Done);
        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            EngineLoop.Send(this, methodName);
        }
        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>
    /// The stand-in's frame loop, in place of the engine's player loop. Step advances Time and runs
    /// the messages of every live behaviour in Unity's order.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Object> Objects = new List<Object>();
        private static readonly HashSet<Behaviour> Awoken = new HashSet<Behaviour>();
        private static readonly HashSet<Behaviour> Started = new HashSet<Behaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        internal static readonly List<(float, Object)> DelayedDestroy = new List<(float, Object)>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Frames run in this order: a message's errors are logged and the loop goes on.</summary>
        public static event Action<Exception> OnError = e => Console.Error.WriteLine(e);

        internal static void Register(Object o) { lock (Objects) Objects.Add(o); }
        /// <summary>Any live object of the type, asset or scene object, as FindObjectsOfTypeAll sees them.</summary>
        public static IEnumerable<T> AllObjects<T>() where T : Object
        {
            lock (Objects) return Objects.OfType<T>().Where(Object.Alive).ToList();
        }

        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name);
            return Methods[(type, name)] = m;
        }

        internal static void Send(Behaviour b, string message, object arg = null)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return;
            try
            {
                object result = m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg });
                if (result is IEnumerator routine && b is MonoBehaviour mb) StartCoroutine(mb, routine);
            }
            catch (TargetInvocationException e) { OnError(e.InnerException); }
        }

        internal static void Awake(Behaviour b)
        {
            if (!Awoken.Add(b)) return;
            Send(b, "Awake");
        }

        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            foreach (Behaviour b in go.GetComponentsInChildren<Behaviour>(true))
            {
                if (nowActive) { Awake(b); if (b.enabled && b.gameObject.activeInHierarchy) Send(b, "OnEnable"); }
                else if (b.enabled && Awoken.Contains(b)) Send(b, "OnDisable");
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner };
            c.Frames.Push(routine);
            Coroutines.Add(c);
            Advance(c);
            return c;
        }

        private static bool Ready(Coroutine c)
        {
            switch (c.Waiting)
            {
                case null: return true;
                case float until: return Time.time >= until;
                case Coroutine other: return other.Done;
                default: return true;
            }
        }

        private static void Advance(Coroutine c)
        {
            try
            {
                while (!c.Done && c.Frames.Count > 0)
                {
                    IEnumerator top = c.Frames.Peek();
                    if (!top.MoveNext()) { c.Frames.Pop(); continue; }
                    object y = top.Current;
                    switch (y)
                    {
                        case WaitForSecondsRealtime w: c.Waiting = Time.realtimeSinceStartup + w.Seconds; break;
                        case WaitForSeconds w: c.Waiting = Time.time + w.Seconds; break;
                        case Coroutine other: c.Waiting = other; break;
                        case IEnumerator nested: c.Frames.Push(nested); continue;
                        // Any other yield, WaitForEndOfFrame and WaitForFixedUpdate included,
                        // resumes in the next Step after Update. Unity resumes WaitForEndOfFrame
                        // after rendering in the same frame and WaitForFixedUpdate after the next
                        // FixedUpdate.
                        default: c.Waiting = null; break;
                    }
                    return;
                }
            }
            catch (Exception e) { OnError(e); }
            c.Done = true;
        }

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            List<Behaviour> live = AllObjects<Behaviour>().Where(b => b.isActiveAndEnabled).ToList();
            foreach (Behaviour b in live) if (Started.Add(b)) Send(b, "Start");
            // FixedUpdate and the physics step run exactly once per Step with its deltaTime. Unity
            // runs them zero or more times per frame at a fixed timestep.
            foreach (Behaviour b in live) if (b.isActiveAndEnabled) Send(b, "FixedUpdate");
            Physics.Simulate(deltaTime);
            foreach (Behaviour b in live) if (b.isActiveAndEnabled) Send(b, "Update");
            foreach (Coroutine c in Coroutines.ToList())
            {
                if (c.Done || !Object.Alive(c.Owner) || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; continue; }
                if (Ready(c)) Advance(c);
            }
            Coroutines.RemoveAll(c => c.Done);
            foreach (Behaviour b in live) if (b.isActiveAndEnabled) Send(b, "LateUpdate");
            // OnGUI is sent once per frame with no event. Unity calls it at least twice per frame,
            // once for layout and once for each GUI event such as repaint.
            foreach (Behaviour b in live) if (b.isActiveAndEnabled) Send(b, "OnGUI");
            foreach (var d in DelayedDestroy.Where(d => d.Item1 <= Time.time).ToList()) { DelayedDestroy.Remove(d); PendingDestroy.Add(d.Item2); }
            foreach (Object o in PendingDestroy.ToList()) DestroyNow(o);
            PendingDestroy.Clear();
        }

        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToList()) DestroyNow(child.gameObject);
                foreach (Component c in go._components.ToList()) DestroyNow(c);
                go.transform.SetParent(null);
            }
            else if (o is Behaviour b)
            {
                if (b.enabled && b.gameObject.activeInHierarchy && Awoken.Contains(b)) Send(b, "OnDisable");
                if (Awoken.Contains(b)) Send(b, "OnDestroy");
            }
            o._destroyed = true;
            lock (Objects) Objects.Remove(o);
        }

        /// <summary>Destroys every object: a fresh scene, as between tests.</summary>
        public static void Reset()
        {
            foreach (GameObject go in AllObjects<GameObject>().Where(g => g.transform.parent == null)) DestroyNow(go);
            Coroutines.Clear();
        }

        internal static Object Clone(Object original, Transform parent)
        {
            if (original is Component comp) return ((GameObject)Clone(comp.gameObject, parent)).GetComponent(comp.GetType());
            if (!(original is GameObject source))
            {
                var copy = (Object)typeof(Object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(original, null);
                copy.Renew();
                copy.name = original.name + "(Clone)";
                Register(copy);
                return copy;
            }
            GameObject clone = CopyTree(source, parent);
            clone.name = source.name + "(Clone)";
            return clone;
        }

        private static GameObject CopyTree(GameObject source, Transform parent)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (Component c in source._components.Where(c => !(c is Transform) && Object.Alive(c)))
            {
                // MemberwiseClone copies fields as they are, so references to objects inside the
                // source hierarchy still point at the originals. Unity's Instantiate remaps them
                // to the copies.
                var copy = (Component)clone.Invoke(c, null);
                copy.Renew();
                copy._gameObject = go;
                go._components.Add(copy);
                Register(copy);
            }
            foreach (Transform child in source.transform._children.ToList()) CopyTree(child.gameObject, go.transform);
            if (source.activeSelf) go.SetActive(true);
            return go;
        }
    }
}
