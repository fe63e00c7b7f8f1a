// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.SceneManagement).
// Plain objects that hold state: a GameObject/Component/Transform hierarchy, MonoBehaviour
// coroutines, time, PlayerPrefs and the math types the plug-in calls. StandInEngine is the frame
// loop a host drives. Nothing is drawn; rotation is kept but not applied to points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name { get { return _name; } set { _name = value; } }

        internal static bool IsNull(Object o)
        {
            return ReferenceEquals(o, null) || o.Destroyed;
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = IsNull(a), bNull = IsNull(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && Destroyed; }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }

        public static void Destroy(Object target)
        {
            if (!IsNull(target)) StandInEngine.PendingDestroy.Add(target);
        }

        /// <summary>Keeps a root object alive through StandInEngine.UnloadScene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is Component c ? c.gameObject : target as GameObject;
            if (go != null) go.KeptOnLoad = true;
        }

        /// <summary>
        /// Unity can instantiate any Object, such as a material or ScriptableObject, but this stub
        /// throws ArgumentException for anything that is not a GameObject or a component. The copy
        /// also keeps the original's name, where Unity adds "(Clone)" to the root.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)GameObject.Clone(go);
            if (original is Component c)
            {
                GameObject copy = GameObject.Clone(c.gameObject);
                return (T)(Object)copy.GetComponent(c.GetType());
            }
            throw new ArgumentException("Only GameObjects and components can be instantiated.");
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        }

        public static Object[] FindObjectsOfType(Type type)
        {
            return StandInEngine.AllObjects(type, false).ToArray();
        }
    }

    public static class Resources
    {
        /// <summary>
        /// In Unity this also returns assets, prefabs and hidden objects that are not in a scene.
        /// In this stub it returns only the objects registered in StandInEngine.GameObjects and
        /// their components, now including inactive ones.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return StandInEngine.AllObjects(typeof(T), true).Cast<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptOnLoad;
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            StandInEngine.GameObjects.Add(this);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject { get { return this; } }
        public int layer { get; set; }
        public SceneManagement.Scene scene { get { return new SceneManagement.Scene(!Destroyed); } }
        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (Destroyed) return false;
                for (Transform t = transform; t != null; t = t.parent)
                    if (!t.gameObject._activeSelf) return false;
                return true;
            }
        }

        /// <summary>
        /// Unity also calls OnEnable and OnDisable on the behaviours when their object becomes
        /// active or inactive. This stub calls only Awake, and only on behaviours that have not
        /// been woken yet.
        /// </summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value && activeInHierarchy)
                foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour.gameObject.activeInHierarchy) behaviour.WakeUp();
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            Components.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            // Unity calls OnEnable after Awake on a new component of an active object. This stub
            // never calls OnEnable.
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.WakeUp();
            return component;
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return Components.FirstOrDefault(c => !IsNull(c) && type.IsInstanceOfType(c)); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }

        internal static GameObject Clone(GameObject original)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, null, map);
            // Object references inside the copied hierarchy point at their copies, as Unity does.
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Value is Component component) || component is Transform) continue;
                for (Type type = component.GetType(); type != typeof(Component); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(component) is Object value && map.TryGetValue(value, out Object mapped))
                            field.SetValue(component, mapped);
                    }
                }
            }
            copy.transform.position = original.transform.position;
            foreach (MonoBehaviour behaviour in copy.GetComponentsInChildren<MonoBehaviour>(true))
                if (behaviour.gameObject.activeInHierarchy) behaviour.WakeUp();
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name);
            copy._activeSelf = original._activeSelf;
            copy.layer = original.layer;
            map[original] = copy;
            map[original.transform] = copy.transform;
            copy.transform.CopyLocal(original.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component component in original.Components)
            {
                if (component is Transform || IsNull(component)) continue;
                // MemberwiseClone copies every field shallowly. Unity's Instantiate copies only
                // serialized fields.
                Component cloned = component.CloneForInstantiate();
                copy.Attach(cloned);
                map[component] = cloned;
            }
            foreach (Transform child in original.transform.Children.ToArray())
                CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Unity also accepts a path with '/' separators. This stub only compares the whole name
        /// with each active object's name.
        /// </summary>
        public static GameObject Find(string name)
        {
            return StandInEngine.GameObjects.FirstOrDefault(g => !IsNull(g) && g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return transform.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return transform.GetComponentInParent<T>(); }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { return transform.GetComponentsInParent<T>(includeInactive); }

        internal virtual Component CloneForInstantiate()
        {
            return (Component)MemberwiseClone();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// In Unity, enabled is a property whose setter calls OnEnable or OnDisable. Here it is a
        /// plain field, and only Update checks it.
        /// </summary>
        public bool enabled = true;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Vector3 _localScale = Vector3.one;

        public Transform parent { get; private set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public int childCount { get { return Children.Count; } }
        public Transform GetChild(int index) { return Children[index]; }
        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }

        public Vector3 lossyScale
        {
            get { return parent == null ? _localScale : Vector3.Scale(parent.lossyScale, _localScale); }
        }

        public Vector3 position
        {
            get { return parent == null ? _localPosition : parent.TransformPoint(_localPosition); }
            set { _localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        internal void CopyLocal(Transform other)
        {
            _localPosition = other._localPosition;
            _localScale = other._localScale;
            rotation = other.rotation;
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            Vector3 scale = lossyScale;
            if (parent != null) parent.Children.Remove(this);
            parent = newParent;
            if (parent != null) parent.Children.Add(this);
            if (!worldPositionStays) return;
            position = world;
            Vector3 parentScale = parent != null ? parent.lossyScale : Vector3.one;
            _localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y, scale.z / parentScale.z);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            return position + Vector3.Scale(lossyScale, point);
        }

        public Vector3 TransformPoint(Vector2 point) { return TransformPoint((Vector3)point); }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 s = lossyScale;
            Vector3 d = point - position;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parent)
                if (t == other) return true;
            return false;
        }

        internal IEnumerable<Transform> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in Children.ToArray())
                foreach (Transform t in child.SelfAndDescendants())
                    yield return t;
        }

        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            return SelfAndDescendants()
                .Where(t => includeInactive || t.gameObject.activeInHierarchy)
                .SelectMany(t => t.gameObject.Components)
                .Where(c => !IsNull(c) && c is T)
                .Cast<T>()
                .ToArray();
        }

        public new T GetComponentInParent<T>()
        {
            return GetComponentsInParent<T>(false).FirstOrDefault();
        }

        public new T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = this; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.Components.Where(c => !IsNull(c) && c is T).Cast<T>());
            return found.ToArray();
        }

        internal override Component CloneForInstantiate()
        {
            throw new InvalidOperationException("Transforms are cloned with their GameObject.");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;

        internal void WakeUp()
        {
            if (Awoken) return;
            Awoken = true;
            StandInEngine.Invoke(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            StandInEngine.Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine != null) coroutine.Done = true;
        }

        internal override Component CloneForInstantiate()
        {
            MonoBehaviour copy = (MonoBehaviour)base.CloneForInstantiate();
            copy.Awoken = false;
            copy.Started = false;
            return copy;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSecondsRealtime(float seconds) { Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private readonly MonoBehaviour _owner;
        private Func<bool> _waiting;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            _owner = owner;
            _stack.Push(routine);
        }

        internal void Step()
        {
            if (Done) return;
            if (Object.IsNull(_owner) || !_owner.gameObject.activeInHierarchy)
            {
                Done = true;
                return;
            }
            if (_waiting != null && !_waiting()) return;
            _waiting = null;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext())
                {
                    _stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    _stack.Push(nested);
                    continue;
                }
                if (current is WaitForSeconds seconds)
                {
                    float until = Time.time + seconds.Seconds;
                    _waiting = () => Time.time >= until;
                }
                else if (current is WaitForSecondsRealtime realtime)
                {
                    float until = Time.realtimeSinceStartup + realtime.Seconds;
                    _waiting = () => Time.realtimeSinceStartup >= until;
                }
                else if (current is Coroutine other)
                {
                    _waiting = () => other.Done;
                    if (other.Done) _waiting = null;
                }
                else
                {
                    _waiting = () => true;
                }
                return;
            }
            Done = true;
        }
    }

    /// <summary>
    /// The frame loop the host drives: time advance, Start and Update on live behaviours,
    /// coroutine steps and the end-of-frame destroys.
    /// </summary>
    public static class StandInEngine
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        internal static IEnumerable<Object> AllObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in GameObjects.ToArray())
            {
                if (Object.IsNull(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) yield return go;
                foreach (Component c in go.Components.ToArray())
                    if (!Object.IsNull(c) && type.IsInstanceOfType(c))
                        yield return c;
            }
        }

        internal static void Invoke(MonoBehaviour behaviour, string method)
        {
            MethodInfo info = null;
            for (Type type = behaviour.GetType(); info == null && type != null; type = type.BaseType)
                info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            if (info == null) return;
            try
            {
                object result = info.Invoke(behaviour, null);
                if (result is IEnumerator routine) behaviour.StartCoroutine(routine);
            }
            catch (TargetInvocationException ex)
            {
                Console.WriteLine("[Unity] Exception in " + behaviour.GetType().Name + "." + method + ": " + ex.InnerException);
            }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            // Only Start, Update, coroutine steps and destroys run here. FixedUpdate, LateUpdate,
            // OnEnable and OnDisable, which Unity calls, are never invoked.
            Time.deltaTime = dt * Time.timeScale;
            Time.time += dt * Time.timeScale;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                // Unity calls Start only on enabled behaviours. This check ignores enabled, so a
                // disabled behaviour still gets Start on its first frame.
                if (behaviour.Started || Object.IsNull(behaviour) || !behaviour.gameObject.activeInHierarchy) continue;
                behaviour.Started = true;
                Invoke(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in LiveBehaviours())
                if (!Object.IsNull(behaviour) && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    Invoke(behaviour, "Update");
            foreach (Coroutine coroutine in Coroutines.ToArray())
                coroutine.Step();
            Coroutines.RemoveAll(c => c.Done);
            FlushDestroys();
        }

        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0f; t < seconds; t += dt) Step(dt);
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            return GameObjects.Where(g => !Object.IsNull(g) && g.activeInHierarchy)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
        }

        public static void FlushDestroys()
        {
            Object[] pending = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object target in pending)
            {
                if (target is GameObject go) DestroyNow(go);
                else if (target is Component c && !Object.IsNull(c))
                {
                    if (c is MonoBehaviour mb && mb.Awoken) Invoke(mb, "OnDestroy");
                    c.Destroyed = true;
                    c.gameObject.Components.Remove(c);
                }
            }
        }

        private static void DestroyNow(GameObject go)
        {
            if (Object.IsNull(go)) return;
            foreach (Transform t in go.transform.SelfAndDescendants().Reverse().ToList())
            {
                foreach (Component c in t.gameObject.Components)
                {
                    if (c is MonoBehaviour mb && mb.Awoken && !c.Destroyed) Invoke(mb, "OnDestroy");
                    c.Destroyed = true;
                }
                t.gameObject.Destroyed = true;
                GameObjects.Remove(t.gameObject);
            }
            if (go.transform.parent != null) go.transform.parent.Children.Remove(go.transform);
        }

        /// <summary>Destroys the scene's objects, as loading another scene does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObjects.Where(g => g.transform.parent == null && !g.KeptOnLoad).ToList())
                Object.Destroy(go);
            FlushDestroys();
        }

        /// <summary>Destroys every object and coroutine, as quitting the game does.</summary>
        public static void UnloadAll()
        {
            foreach (GameObject go in GameObjects.Where(g => g.transform.parent == null).ToList())
                Object.Destroy(go);
            FlushDestroys();
            Coroutines.Clear();
            Time.timeScale = 1f;
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
        public static float unscaledTime;
        public static float realtimeSinceStartup;
        public static float timeScale = 1f;
    }

    public static class PlayerPrefs
    {
        internal static readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        /// <summary>
        /// Values live only in this in-memory dictionary and are lost when the process ends. Save
        /// does nothing, whereas Unity writes preferences to disk.
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0) { return Values.TryGetValue(key, out object v) && v is int i ? i : defaultValue; }
        public static void SetInt(string key, int value) { Values[key] = value; }
        public static bool HasKey(string key) { return Values.ContainsKey(key); }
        public static void DeleteKey(string key) { Values.Remove(key); }
        public static void DeleteAll() { Values.Clear(); }
        public static void Save() { }
    }

    public static class Physics2D
    {
        /// <summary>
        /// This is empty because the stub has no physics world. Collider bounds are computed on
        /// demand from the transform instead.
        /// </summary>
        public static void SyncTransforms() { }
    }

    public static class Mathf
    {
        public static float Abs(float f) { return Math.Abs(f); }
        public static int Abs(int i) { return Math.Abs(i); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : v > max ? max : v; }
        public static int Clamp(int v, int min, int max) { return v < min ? min : v > max ? max : v; }
        public static int RoundToInt(float f) { return (int)Math.Round(f, MidpointRounding.ToEven); }
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static float Sign(float f) { return f >= 0f ? 1f : -1f; }
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with 1 at startup, so every run gives the same sequence unless InitState is
        /// called. Unity seeds differently on each run.
        /// </summary>
        private static System.Random _random = new System.Random(1);
        public static void InitState(int seed) { _random = new System.Random(seed); }
        public static int Range(int min, int max) { return max <= min ? min : _random.Next(min, max); }
        /// <summary>
        /// Unity's float Range includes max. NextDouble is below 1, so this stub never returns max
        /// exactly.
        /// </summary>
        public static float Range(float min, float max) { return min + (float)_random.NextDouble() * (max - min); }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public float sqrMagnitude { get { return x * x + y * y; } }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static implicit operator Vector3(Vector2 v) { return new Vector3(v.x, v.y, 0f); }
        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
        public override string ToString() { return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }
        public static bool operator ==(Vector3 a, Vector3 b) { return (a - b).sqrMagnitude < 1e-10f; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Vector3 v && this == v; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
        public override string ToString() { return "(" + x.ToString("0.00") + ", " + y.ToString("0.00") + ", " + z.ToString("0.00") + ")"; }
    }

    public struct Vector2Int : IEquatable<Vector2Int>
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public bool Equals(Vector2Int other) { return x == other.x && y == other.y; }
        public override bool Equals(object obj) { return obj is Vector2Int v && Equals(v); }
        public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
        public static bool operator ==(Vector2Int a, Vector2Int b) { return a.Equals(b); }
        public static bool operator !=(Vector2Int a, Vector2Int b) { return !a.Equals(b); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }
    }

    public struct Bounds
    {
        private Vector3 _center;
        private Vector3 _extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            _center = center;
            _extents = size * 0.5f;
        }

        public Vector3 center { get { return _center; } set { _center = value; } }
        public Vector3 size { get { return _extents * 2f; } }
        public Vector3 extents { get { return _extents; } }
        public Vector3 min { get { return _center - _extents; } }
        public Vector3 max { get { return _center + _extents; } }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = new Vector3(Math.Min(min.x, point.x), Math.Min(min.y, point.y), Math.Min(min.z, point.z));
            Vector3 hi = new Vector3(Math.Max(max.x, point.x), Math.Max(max.y, point.y), Math.Max(max.z, point.z));
            _center = (lo + hi) * 0.5f;
            _extents = (hi - lo) * 0.5f;
        }

        public void Encapsulate(Bounds other)
        {
            Encapsulate(other.min);
            Encapsulate(other.max);
        }

        public void Expand(Vector3 amount) { _extents = _extents + amount * 0.5f; }

        public bool Contains(Vector3 p)
        {
            return p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
        }

        public bool Intersects(Bounds b)
        {
            return min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
        }

        public override string ToString() { return "Center: " + _center + ", Extents: " + _extents; }
    }

    public class Collider2D : Behaviour
    {
        public bool isTrigger;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public sealed class PolygonCollider2D : Collider2D
    {
        private List<Vector2[]> _paths = new List<Vector2[]> { new Vector2[0] };

        public int pathCount
        {
            get { return _paths.Count; }
            set
            {
                while (_paths.Count < value) _paths.Add(new Vector2[0]);
                if (_paths.Count > value) _paths.RemoveRange(value, _paths.Count - value);
            }
        }

        public Vector2[] GetPath(int index) { return (Vector2[])_paths[index].Clone(); }

        public void SetPath(int index, Vector2[] points)
        {
            if (index >= _paths.Count) throw new ArgumentOutOfRangeException(nameof(index));
            _paths[index] = (Vector2[])points.Clone();
        }

        public override Bounds bounds
        {
            get
            {
                bool seeded = false;
                Bounds result = new Bounds(transform.position, Vector3.zero);
                foreach (Vector2[] path in _paths)
                    foreach (Vector2 p in path)
                    {
                        Vector3 world = transform.TransformPoint(p);
                        if (!seeded) { result = new Bounds(world, Vector3.zero); seeded = true; }
                        else result.Encapsulate(world);
                    }
                return result;
            }
        }

        internal override Component CloneForInstantiate()
        {
            PolygonCollider2D copy = (PolygonCollider2D)base.CloneForInstantiate();
            copy._paths = _paths.Select(p => (Vector2[])p.Clone()).ToList();
            return copy;
        }
    }

    public class Material
    {
        public Material(Shader shader) { }
    }

    public class Shader
    {
        /// <summary>
        /// Unity returns null when no shader has the name. This stub always returns a new Shader.
        /// </summary>
        public static Shader Find(string name) { return new Shader(); }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
        public int sortingLayerID;
        public string sortingLayerName = "Default";
        public int sortingOrder;
        /// <summary>
        /// In Unity this is read-only and set by cameras. Here it is a plain field that stays false
        /// unless the caller sets it.
        /// </summary>
        public bool isVisible;
        public virtual Bounds bounds { get { return new Bounds(transform.position, Vector3.zero); } }
    }

    public enum SpriteDrawMode { Simple, Sliced, Tiled }
    public enum SpriteMeshType { FullRect, Tight }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX, flipY;
        public SpriteDrawMode drawMode;
        public Vector2 size;

        public override Bounds bounds
        {
            get
            {
                if (sprite == null) return new Bounds(transform.position, Vector3.zero);
                Vector2 unscaled = drawMode == SpriteDrawMode.Simple ? sprite.WorldSize : size;
                Vector3 scale = transform.lossyScale;
                Vector3 worldSize = new Vector3(Math.Abs(unscaled.x * scale.x), Math.Abs(unscaled.y * scale.y), 0f);
                // The pivot is a fraction of the sprite; the centre sits half a size away from it.
                Vector3 centre = transform.position + new Vector3((0.5f - sprite.pivotFraction.x) * worldSize.x, (0.5f - sprite.pivotFraction.y) * worldSize.y, 0f);
                return new Bounds(centre, worldSize);
            }
        }
    }

    public sealed class Texture2D : Object
    {
        public readonly int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
        private Color[] _pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void SetPixels(Color[] pixels) { _pixels = pixels; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Rect rect { get; private set; }
        public float pixelsPerUnit { get; private set; }
        internal Vector2 pivotFraction;
        internal Vector2 WorldSize { get { return new Vector2(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit); } }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight)
        {
            return new Sprite { rect = rect, pivotFraction = pivot, pixelsPerUnit = pixelsPerUnit };
        }
    }

    public sealed class LineRenderer : Renderer
    {
        public bool useWorldSpace, loop;
        public float startWidth, endWidth;
        public int numCapVertices, numCornerVertices;
        public Color startColor, endColor;
        private Vector3[] _positions = new Vector3[0];
        public int positionCount { get { return _positions.Length; } set { Array.Resize(ref _positions, value); } }
        public void SetPosition(int index, Vector3 position) { _positions[index] = position; }
    }

    public static class Graphics
    {
        public static void ExecuteCommandBuffer(Rendering.CommandBuffer buffer) { }
    }
}

namespace UnityEngine.Rendering
{
    public sealed class CommandBuffer
    {
        public string name;
        public void GetTemporaryRT(int id, int width, int height, int depth) { }
        public void SetRenderTarget(int id) { }
        public void DrawRenderer(Renderer renderer, Material material) { }
        public void ReleaseTemporaryRT(int id) { }
        public void Release() { }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public Scene(bool loaded) { isLoaded = loaded; }
        public bool isLoaded { get; }
        /// <summary>
        /// Unity compares scenes by handle. Here only isLoaded is compared, so the scenes of any
        /// two live objects are equal, and so are those of any two destroyed ones.
        /// </summary>
        public static bool operator ==(Scene a, Scene b) { return a.isLoaded == b.isLoaded; }
        public static bool operator !=(Scene a, Scene b) { return !(a == b); }
        public override bool Equals(object obj) { return obj is Scene s && s == this; }
        public override int GetHashCode() { return isLoaded ? 1 : 0; }
    }
}

namespace UnityEngine.U2D
{
    public enum ShapeTangentMode { Linear, Continuous, Broken }

    public sealed class Spline
    {
        private sealed class Point
        {
            internal Vector3 Position, LeftTangent, RightTangent;
            internal ShapeTangentMode Mode;
            internal float Height = 1f;
            internal int SpriteIndex;
            internal bool Corner;
            internal Point Copy() { return (Point)MemberwiseClone(); }
        }

        private List<Point> _points = new List<Point>();
        public bool isOpenEnded;

        public void Clear() { _points.Clear(); }
        public int GetPointCount() { return _points.Count; }
        public void InsertPointAt(int index, Vector3 position) { _points.Insert(index, new Point { Position = position }); }
        public Vector3 GetPosition(int index) { return _points[index].Position; }
        public Vector3 GetLeftTangent(int index) { return _points[index].LeftTangent; }
        public Vector3 GetRightTangent(int index) { return _points[index].RightTangent; }
        public ShapeTangentMode GetTangentMode(int index) { return _points[index].Mode; }
        public float GetHeight(int index) { return _points[index].Height; }
        public int GetSpriteIndex(int index) { return _points[index].SpriteIndex; }
        public bool GetCorner(int index) { return _points[index].Corner; }
        public void SetLeftTangent(int index, Vector3 tangent) { _points[index].LeftTangent = tangent; }
        public void SetRightTangent(int index, Vector3 tangent) { _points[index].RightTangent = tangent; }
        public void SetTangentMode(int index, ShapeTangentMode mode) { _points[index].Mode = mode; }
        public void SetHeight(int index, float height) { _points[index].Height = height; }
        public void SetSpriteIndex(int index, int spriteIndex) { _points[index].SpriteIndex = spriteIndex; }
        public void SetCorner(int index, bool corner) { _points[index].Corner = corner; }

        internal Spline Copy()
        {
            Spline copy = new Spline { isOpenEnded = isOpenEnded };
            copy._points = _points.Select(p => p.Copy()).ToList();
            return copy;
        }
    }

    public sealed class SpriteShapeController : MonoBehaviour
    {
        public Spline spline = new Spline();
        public void RefreshSpriteShape() { }
        public void BakeMesh() { }

        internal override Component CloneForInstantiate()
        {
            SpriteShapeController copy = (SpriteShapeController)base.CloneForInstantiate();
            copy.spline = spline.Copy();
            return copy;
        }
    }

    /// <summary>Its bounds are those of the controller's spline points on the same object.</summary>
    public sealed class SpriteShapeRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                SpriteShapeController controller = GetComponent<SpriteShapeController>();
                if (controller == null || controller.spline.GetPointCount() == 0) return base.bounds;
                Bounds result = new Bounds(controller.transform.TransformPoint(controller.spline.GetPosition(0)), Vector3.zero);
                for (int i = 1; i < controller.spline.GetPointCount(); i++)
                    result.Encapsulate(controller.transform.TransformPoint(controller.spline.GetPosition(i)));
                return result;
            }
        }
    }
}
