// Stand-in for UnityEngine (not served by any registry): objects, components and a frame loop
// (Engine.Step) that runs Awake, Start, Update, LateUpdate, OnGUI and OnDestroy. No rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, Minus = 45, Equals = 61, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282 }

    public class Object
    {
        internal static readonly List<Object> live = new();
        private static int nextId;
        internal bool destroyed;
        internal bool persistent;
        private int id = ++nextId;
        private string ownName = "";
        // A component's name is its GameObject's, as in Unity.
        public string name
        {
            get => this is Component { gameObject: { } owner } ? owner.name : ownName;
            set { if (this is Component { gameObject: { } owner }) owner.name = value; else ownName = value; }
        }
        public HideFlags hideFlags { get; set; }

        protected Object() => live.Add(this);

        // A memberwise copy becomes an object of its own.
        internal Object Registered()
        {
            id = ++nextId;
            live.Add(this);
            return this;
        }

        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);

        private static bool Alive(Object o) => o is not null && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        /// <summary>
        /// Two distinct objects that are both destroyed compare equal here. Unity compares them by
        /// instance ID, so they are unequal there.
        /// </summary>
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here, with no wait until the end of the frame as in
        /// Unity. DestroyImmediate is the same call, so code that reads an object right after
        /// Destroy sees it gone sooner than it would in Unity.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is Component c && c is not Transform) { c.gameObject.Remove(c); return; }
            if (o is GameObject g) { g.DestroyNow(); return; }
            o.destroyed = true;
            live.Remove(o);
        }

        public static void DestroyImmediate(Object o) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? o).persistent = true;

        public static T Instantiate<T>(T original) where T : Object => (T)GameObject.CloneAny(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)GameObject.CloneAny(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)GameObject.CloneAny(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)GameObject.CloneAny(original, null, false);
            GameObject.Of(copy).transform.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = (T)GameObject.CloneAny(original, parent, false);
            GameObject.Of(copy).transform.SetPositionAndRotation(position, rotation);
            return copy;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object =>
            live.OfType<T>().Where(o => o && (inactive == FindObjectsInactive.Include || o is not Component c || c.gameObject.activeInHierarchy)).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new();
        private bool activeSelf_ = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        // A RectTransform among the types takes the Transform's place, as in Unity.
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in types.Where(type => type != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => !destroyed && activeSelf_ && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Activate runs Awake and OnEnable only once per behaviour, so reactivating a GameObject
        /// calls no OnEnable again. Deactivating it calls no OnDisable, unlike Unity.
        /// </summary>
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            if (activeInHierarchy)
                foreach (var b in GetComponentsInChildren<MonoBehaviour>(true).ToList())
                    if (b.gameObject.activeInHierarchy) b.Activate();
        }

        internal static GameObject Of(Object o) => o as GameObject ?? ((Component)o).gameObject;

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        internal void Remove(Component c)
        {
            // OnDestroy is called here even on a behaviour that never woke, and OnDisable is never
            // called. Unity calls OnDisable first and OnDestroy only for behaviours that were
            // awakened.
            if (c is MonoBehaviour b) b.Call("OnDestroy");
            components.Remove(c);
            c.destroyed = true;
            live.Remove(c);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (var child in transform.children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList()) if (c is not Transform) Remove(c);
            transform.SetParent(null);
            destroyed = true;
            transform.destroyed = true;
            live.Remove(this);
            live.Remove(transform);
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && c);
        public Component GetComponent(Type type) => components.FirstOrDefault(c => type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is { } c && !(c is Object o && !o)) return c;
            return default;
        }

        // Copies a GameObject tree as Instantiate does, pointing references within the tree at the copies.
        internal static Object CloneAny(Object original, Transform parent, bool worldPositionStays)
        {
            var source = Of(original);
            var map = new Dictionary<Object, Object>();
            var copy = source.CloneTree(map);
            copy.name = source.name + "(Clone)";
            foreach (var pair in map.ToList()) Remap(pair.Value, map);
            if (parent is not null) copy.transform.SetParent(parent, worldPositionStays);
            if (copy.activeInHierarchy)
                foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>().ToList()) b.Activate();
            return map[original];
        }

        private GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { activeSelf_ = activeSelf_, layer = layer, tag = tag };
            map[this] = copy;
            var t = copy.transform;
            t.localPosition = transform.localPosition;
            t.localRotation = transform.localRotation;
            t.localScale = transform.localScale;
            map[transform] = t;
            if (transform is RectTransform rect) { copy.components[0] = rect.CopyRect(copy); map[transform] = copy.components[0]; }
            foreach (var c in components.Skip(1))
            {
                // MemberwiseClone copies every field, private and non-serialized ones included.
                // Unity's Instantiate copies only serialized fields and leaves the rest at their
                // initializers.
                var clone = c.Copy();
                copy.Attach(clone);
                clone.name = c.name;
                map[c] = clone;
            }
            foreach (var child in transform.children) child.gameObject.CloneTree(map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void Remap(Object target, Dictionary<Object, Object> map)
        {
            if (target is GameObject || target is Transform) return;
            for (var type = target.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(target);
                    if (value is Object o && map.TryGetValue(o, out var mapped)) field.SetValue(target, mapped);
                    else if (value is Events.UnityEvent) field.SetValue(target, new Events.UnityEvent());
                    else if (value is IList list && field.FieldType.IsGenericType && !field.IsInitOnly)
                    {
                        var fresh = (IList)Activator.CreateInstance(field.FieldType);
                        foreach (var item in list) fresh.Add(item is Object io && map.TryGetValue(io, out var m) ? m : item);
                        field.SetValue(target, fresh);
                    }
                }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        internal virtual Component Copy() => (Component)((Object)MemberwiseClone()).Registered();
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool awoken, started;
        private readonly List<IEnumerator> routines = new();
        public bool useGUILayout = true;

        protected MonoBehaviour() { }

        internal override Component Copy()
        {
            var copy = (MonoBehaviour)base.Copy();
            copy.awoken = copy.started = false;
            typeof(MonoBehaviour).GetField(nameof(routines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<IEnumerator>());
            return copy;
        }

        /// <summary>
        /// The routine is not run until the next Update step, and a yielded value never delays it.
        /// Unity runs a coroutine up to its first yield inside StartCoroutine and honours waits
        /// such as WaitForSeconds.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            routines.Add(routine);
            return new Coroutine();
        }
        public void StopAllCoroutines() => routines.Clear();

        internal void Activate()
        {
            if (awoken) return;
            awoken = true;
            Call("Awake");
            // OnEnable is called here even when enabled is false. Unity calls it only for a
            // behaviour that is enabled.
            if (gameObject && this) Call("OnEnable");
        }

        internal void Frame(string step)
        {
            if (!this || !enabled || !gameObject.activeInHierarchy) return;
            if (!awoken) Activate();
            if (step == "Update")
            {
                if (!started) { started = true; Call("Start"); }
                // Coroutines advance just before this behaviour's own Update. Unity resumes
                // coroutines yielding null after all Update calls in the frame.
                foreach (var routine in routines.ToList())
                    if (!routine.MoveNext()) routines.Remove(routine);
            }
            if (this) Call(step);
        }

        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        internal void Call(string method)
        {
            var key = (GetType(), method);
            if (!methods.TryGetValue(key, out var info))
            {
                for (var type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                methods[key] = info;
            }
            info?.Invoke(this, null);
        }
    }

    public class Coroutine { }

    // The frame loop that the engine would run; this stand-in's own entry.
    public static class Engine
    {
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            var behaviours = Object.live.OfType<MonoBehaviour>().ToList();
            foreach (var step in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var b in behaviours) b.Frame(step);
            Input.down.Clear();
        }

        // Unloads the scene: every object not kept by DontDestroyOnLoad goes.
        public static void LoadScene()
        {
            foreach (var g in Object.live.OfType<GameObject>().Where(g => g.transform.root.gameObject is { persistent: false }).ToList())
                g.DestroyNow();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        private Transform parent_;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => parent_; set => SetParent(value); }
        public Transform root => parent_ is null ? this : parent_.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// Only position and rotation are kept when worldPositionStays is true. Unity also adjusts
        /// localScale so the world scale stays the same.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var position = this.position;
            var rotation = this.rotation;
            parent_?.children.Remove(this);
            parent_ = parent;
            parent?.children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(position, rotation);
        }

        public Vector3 lossyScale => parent_ is null ? localScale : Vector3.Scale(parent_.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parent_ is null ? localRotation : parent_.rotation * localRotation;
            set => localRotation = parent_ is null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 position
        {
            get => parent_ is null ? localPosition : parent_.position + parent_.rotation * Vector3.Scale(parent_.lossyScale, localPosition);
            set => localPosition = parent_ is null ? value : Vector3.Divide(Quaternion.Inverse(parent_.rotation) * (value - parent_.position), parent_.lossyScale);
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.rotation = rotation;
            this.position = position;
        }

        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.gameObject.name == part)) is null) return null;
            return t;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
        /// <summary>
        /// Here the rect always starts at (0, 0). Unity offsets it by the pivot, so x is -pivot.x
        /// times width; for a width of 100 and a pivot of 0.5, x is -50 there.
        /// </summary>
        public Rect rect => new(0, 0, sizeDelta.x, sizeDelta.y);
        internal Component CopyRect(GameObject owner)
        {
            var copy = new RectTransform { anchorMin = anchorMin, anchorMax = anchorMax, pivot = pivot, anchoredPosition = anchoredPosition, sizeDelta = sizeDelta, localPosition = localPosition, localRotation = localRotation, localScale = localScale };
            copy.gameObject = owner;
            copy.name = owner.name;
            return copy;
        }
    }

    public static class Time
    {
        public static float deltaTime = 1f / 60f;
        public static float time;
        public static float realtimeSinceStartup;
        public static int frameCount;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Application
    {
        public static string persistentDataPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "HostEssentials-data");
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new();
        internal static readonly HashSet<KeyCode> held = new();
        // Presses a key for the coming frame: GetKeyDown is true until the frame has run.
        public static void Press(KeyCode key) => down.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => down.Contains(key) || held.Contains(key);
    }

    public static class Random
    {
        public static System.Random source = new();
        public static float value => (float)source.NextDouble();
        public static float Range(float min, float max) => min + (float)source.NextDouble() * (max - min);
        public static int Range(int min, int max) => max <= min ? min : source.Next(min, max);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Max(params float[] values) => values.Max();
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
        public static bool Approximately(float a, float b) => Math.Abs(a - b) < Math.Max(1E-06f * Math.Max(Math.Abs(a), Math.Abs(b)), 1E-45f * 8f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Abs(float value) => Math.Abs(value);
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public bool Equals(Vector2 other) => this == other;
        public override bool Equals(object obj) => obj is Vector2 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);
        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1E-05f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        internal static Vector3 Divide(Vector3 a, Vector3 b) => new(a.x / b.x, a.y / b.y, a.z / b.z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
        public float this[int i] { get => i == 0 ? x : i == 1 ? y : z; set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; } }
        public bool Equals(Vector3 other) => this == other;
        public override bool Equals(object obj) => obj is Vector3 v && this == v;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);

        // Yaw, pitch and roll in degrees, applied in Unity's order (z, x, y).
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(Vector3 axis, float degrees)
            {
                var half = degrees * Mathf.Deg2Rad / 2f;
                var s = (float)Math.Sin(half);
                return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
            }
            return Axis(Vector3.up, y) * Axis(Vector3.right, x) * Axis(Vector3.forward, z);
        }

        public Vector3 eulerAngles
        {
            get
            {
                var yaw = Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y)) * Mathf.Rad2Deg;
                // Only the yaw about the y axis is recovered, and x and z always come back as 0.
                // Unity returns all three angles.
                return new Vector3(0, (float)((yaw + 360) % 360), 0);
            }
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var r = q * new Quaternion(v.x, v.y, v.z, 0) * Inverse(q);
            return new Vector3(r.x, r.y, r.z);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color grey => new(0.5f, 0.5f, 0.5f);
        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
        public override string ToString() => $"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})";
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color> named = new(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = new Color(1, 0, 0), ["cyan"] = new Color(0, 1, 1), ["blue"] = new Color(0, 0, 1),
            ["darkblue"] = new Color(0, 0, 160 / 255f), ["lightblue"] = new Color(173 / 255f, 216 / 255f, 230 / 255f),
            ["purple"] = new Color(128 / 255f, 0, 128 / 255f), ["yellow"] = new Color(1, 1, 0), ["lime"] = new Color(0, 1, 0),
            ["fuchsia"] = new Color(1, 0, 1), ["white"] = Color.white, ["silver"] = new Color(192 / 255f, 192 / 255f, 192 / 255f),
            ["grey"] = new Color(128 / 255f, 128 / 255f, 128 / 255f), ["black"] = Color.black, ["orange"] = new Color(1, 165 / 255f, 0),
            ["brown"] = new Color(165 / 255f, 42 / 255f, 42 / 255f), ["maroon"] = new Color(128 / 255f, 0, 0),
            ["green"] = new Color(0, 128 / 255f, 0), ["olive"] = new Color(128 / 255f, 128 / 255f, 0),
            ["navy"] = new Color(0, 0, 128 / 255f), ["teal"] = new Color(0, 128 / 255f, 128 / 255f),
            ["aqua"] = new Color(0, 1, 1), ["magenta"] = new Color(1, 0, 1),
        };

        // A colour name or #RGB, #RRGGBB or #RRGGBBAA.
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(text)) return false;
            if (named.TryGetValue(text, out color)) return true;
            if (text[0] != '#') return false;
            var hex = text.Substring(1);
            // Four-digit #RGBA strings fail here because only 3, 6 or 8 hex digits are accepted.
            // Unity also accepts #RGBA.
            if (hex.Length == 3) hex = string.Concat(hex.Select(c => $"{c}{c}"));
            if ((hex.Length != 6 && hex.Length != 8) || !uint.TryParse(hex, System.Globalization.NumberStyles.HexNumber, null, out var v)) return false;
            if (hex.Length == 6) v = (v << 8) | 0xFF;
            color = new Color((v >> 24 & 0xFF) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
        public void Expand(float amount) => extents += Vector3.one * (amount / 2f);
        public void Encapsulate(Bounds other)
        {
            var lo = Vector3.Min(min, other.min);
            var hi = Vector3.Max(max, other.max);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
        public bool Intersects(Bounds other) =>
            min.x <= other.max.x && max.x >= other.min.x && min.y <= other.max.y && max.y >= other.min.y && min.z <= other.max.z && max.z >= other.min.z;

        // Slab test of a ray against the box.
        public bool IntersectRay(Ray ray, out float distance)
        {
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            for (var i = 0; i < 3; i++)
            {
                if (Math.Abs(ray.direction[i]) < 1E-06f)
                {
                    if (ray.origin[i] < min[i] || ray.origin[i] > max[i]) return false;
                    continue;
                }
                var a = (min[i] - ray.origin[i]) / ray.direction[i];
                var b = (max[i] - ray.origin[i]) / ray.direction[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer numbers are positions in this fixed list rather than the layers set in a project,
        /// so each name maps to its index from 0 to 7.
        /// </summary>
        private static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "RoomVolume", "Water", "UI", "PhysGrabObject", "Player" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
        public static int GetMask(params string[] layers) => layers.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (m, i) => m | 1 << i);
    }

    public class AnimationCurve
    {
        // Linear from (0,0) to (1,1) unless keys are given as (time, value) pairs.
        public float[] keys = { 0f, 0f, 1f, 1f };
        /// <summary>
        /// Keys are joined by straight lines here. Unity's curves interpolate with key tangents, so
        /// values between keys differ except on straight segments.
        /// </summary>
        public float Evaluate(float time)
        {
            for (var i = 2; i < keys.Length; i += 2)
                if (time <= keys[i]) return Mathf.Lerp(keys[i - 1], keys[i + 1], (time - keys[i - 2]) / (keys[i] - keys[i - 2]));
            return keys[^1];
        }
    }

    public class Mesh : Object { }
    public class Texture : Object { }
    public class RenderTexture : Texture { }

    public class Material : Object
    {
        public readonly Dictionary<int, Color> colors = new();
        public void SetColor(int id, Color color) => colors[id] = color;
    }

    public static class Shader
    {
        private static readonly List<string> ids = new();
        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name);
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material = new();
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Vector3 size = Vector3.one;
        /// <summary>
        /// Bounds come from the size field and the transform, ignore rotation, and are never
        /// computed from a mesh as Unity's are.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.Scale(size, transform.lossyScale));
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Light : Behaviour { }
    public class Rigidbody : Component { public bool isKinematic; }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public Bounds bounds => new(transform.position + center, Vector3.Scale(size, transform.lossyScale));
    }

    public class BoxCollider : Collider { }

    public static class Physics
    {
        private static IEnumerable<Collider> Hits(Bounds box, int mask, QueryTriggerInteraction triggers) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                .Where(c => c.enabled && (mask & 1 << c.gameObject.layer) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore) && c.bounds.Intersects(box));

        /// <summary>
        /// The sphere is tested as its bounding cube against axis-aligned collider boxes, so corner
        /// hits count here that Unity's sphere test would miss.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius, int mask) =>
            Hits(new Bounds(position, Vector3.one * radius * 2f), mask, QueryTriggerInteraction.Collide).ToArray();

        // The box is treated as axis-aligned.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction triggers)
        {
            var count = 0;
            foreach (var hit in Hits(new Bounds(center, halfExtents * 2f), mask, triggers))
                if (count < results.Length) results[count++] = hit;
            return count;
        }

        /// <summary>
        /// A collider that contains the ray's origin counts as a hit at distance 0. Unity's Raycast
        /// does not report colliders the ray starts inside.
        /// </summary>
        public static bool Raycast(Ray ray, float maxDistance, int mask, QueryTriggerInteraction triggers) =>
            Hits(new Bounds(ray.origin, Vector3.one * float.MaxValue), mask, triggers)
                .Any(c => c.bounds.IntersectRay(ray, out var d) && d <= maxDistance);
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 10f;
        public RenderTexture targetTexture;
        public RenderTexture activeTexture;
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.tag == "MainCamera");
    }

    public class CanvasGroup : Component { public bool interactable = true; }

    public static class GUI
    {
        public static Color color = Color.white;
        // What DrawTexture drew this frame and where, with the colour it was tinted.
        public static readonly List<(Rect rect, Texture texture, Color color)> drawn = new();
        /// <summary>
        /// Nothing is drawn; the call only records the rectangle, the texture and the current
        /// GUI.color in drawn.
        /// </summary>
        public static void DrawTexture(Rect rect, Texture texture, ScaleMode mode, bool alphaBlend) => drawn.Add((rect, texture, color));
    }

    public static class Resources
    {
        public static readonly Dictionary<string, List<Object>> folders = new();
        public static T[] LoadAll<T>(string path) where T : Object =>
            folders.TryGetValue(path, out var found) ? found.OfType<T>().ToArray() : Array.Empty<T>();
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new();
        public void AddListener(UnityAction action) => listeners.Add(action);
        public void RemoveListener(UnityAction action) => listeners.Remove(action);
        public void Invoke()
        {
            foreach (var listener in listeners.ToList()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public Events.UnityEvent onClick = new();
    }
}

namespace UnityEngine.Localization
{
    public class LocalizedString : Object
    {
        public string value;
        /// <summary>
        /// The string is returned as stored, with no table lookup by locale as in Unity's
        /// Localization package.
        /// </summary>
        public string GetLocalizedString() => value;
    }
}
