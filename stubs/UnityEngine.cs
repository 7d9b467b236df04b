// Stand-in for the Unity engine (UnityEngine): a plain object model with no rendering. A GameObject
// holds components; AddComponent and SetActive run Awake/OnEnable/OnDisable as the engine does, and
// EngineLoop.RunFrame stands in for the engine's frame (Time, then Update on every live behaviour).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int s_nextId = 1;
        private int _id = s_nextId++;
        internal bool Destroyed;
        public string name { get; set; } = string.Empty;

        public Object() { Live.Add(this); }
        public int GetInstanceID() => _id;
        internal void Renew() { _id = s_nextId++; Destroyed = false; Live.Add(this); }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        /// <summary>
        /// Only the same reference counts as equal here, so a destroyed object's Equals(null) is
        /// false; Unity's Equals treats a destroyed object as equal to null, as its == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Destruction happens at once here; Unity's Destroy waits until after the current Update
        /// loop, and the object stays usable until then.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) go.NotifyActive(false);
                go.transform.SetParent(null, false);
                go.DestroyTree();
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                if (component is MonoBehaviour mb) { mb.SetLive(false); if (mb.Awoken) mb.Call("OnDestroy"); }
            }
            obj.Destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>Deep copy of a GameObject and its children; references inside the copied tree are remapped.</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only GameObjects can be copied in this stub; Unity's Instantiate also accepts a
            // component or another Object.
            if (!(original is GameObject source)) throw new NotSupportedException("Only GameObjects are instantiated here.");
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CopyTree(map);
            foreach (Object clone in map.Values)
                for (Type t = clone.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(clone) is Object target && map.TryGetValue(target, out Object mapped))
                            field.SetValue(clone, mapped);
            copy.name = source.name + "(Clone)";
            if (copy.activeInHierarchy) copy.NotifyActive(true);
            return (T)(Object)copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        public int layer { get; set; }
        public Transform transform { get; private set; }
        public GameObject gameObject => this;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(c => typeof(RectTransform).IsAssignableFrom(c));
            transform = (Transform)AddComponentSilently(rect ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) NotifyActive(activeInHierarchy);
        }

        internal void NotifyActive(bool active)
        {
            foreach (Component c in Components.ToArray()) if (c is MonoBehaviour mb) mb.SetLive(active);
            foreach (Transform child in transform.Children.ToArray()) if (child.gameObject._activeSelf) child.gameObject.NotifyActive(active);
        }

        private Component AddComponentSilently(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        public Component AddComponent(Type type)
        {
            Component component = AddComponentSilently(type);
            if (component is MonoBehaviour mb && activeInHierarchy) mb.SetLive(true);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => (T)(object)Components.FirstOrDefault(c => c is T && !c.Destroyed);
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
            found.AddRange(Components.OfType<T>());
            foreach (Transform child in transform.Children) child.gameObject.Collect(found, includeInactive);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) { child.gameObject.DestroyTree(); }
            foreach (Component c in Components.ToArray())
            {
                c.Destroyed = true; Live.Remove(c);
                if (c is MonoBehaviour mb && mb.Awoken) mb.Call("OnDestroy");
            }
            Destroyed = true; Live.Remove(this);
        }

        internal GameObject CopyTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            map[transform] = copy.transform;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in Components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.CloneMembers();
                clone.gameObject = copy;
                clone.Renew();
                if (clone is MonoBehaviour mb) mb.Awoken = mb.Enabled = false;
                copy.Components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in transform.Children)
            {
                GameObject childCopy = child.gameObject.CopyTree(map);
                childCopy.transform.SetParent(copy.transform, false);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal object CloneMembers() => MemberwiseClone();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Running = new List<MonoBehaviour>();
        internal bool Awoken;
        internal bool Enabled;

        internal void SetLive(bool active)
        {
            if (active)
            {
                if (!Awoken) { Awoken = true; Call("Awake"); }
                if (!Enabled && enabled && !Destroyed) { Enabled = true; Running.Add(this); Call("OnEnable"); }
            }
            else if (Enabled)
            {
                Enabled = false; Running.Remove(this); Call("OnDisable");
            }
        }

        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (info != null) { info.Invoke(this, null); return; }
            }
        }
    }

    /// <summary>Stand-in for the engine's frame: advances Time and calls Update on every live behaviour.</summary>
    public static class EngineLoop
    {
        public static void RunFrame(float deltaTime = 0.1f)
        {
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in MonoBehaviour.Running.ToArray())
                if (behaviour != null && behaviour.Enabled) behaviour.Call("Update");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new Vector3(1f, 1f, 1f);
        public Vector3 position
        {
            // Parent rotation and scale are ignored here, so the world position is the sum of the
            // local positions up the chain; Unity's Transform.position also applies each parent's
            // rotation and scale.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// Only a direct child with exactly this name is found; Unity's Transform.Find also follows
        /// a slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string childName) => Children.FirstOrDefault(c => c.gameObject.name == childName);

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays) position = world;
        }
        public int GetSiblingIndex() => parent == null ? 0 : parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (parent == null) return;
            parent.Children.Remove(this);
            parent.Children.Insert(Math.Max(0, Math.Min(index, parent.Children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public sealed class CanvasRenderer : Component { }
    public sealed class Sprite : Object { }
    public class Material : Object { }

    public static class Time
    {
        /// <summary>
        /// A writable field that EngineLoop.RunFrame advances; in Unity, Time.time is a read-only
        /// property kept by the engine.
        /// </summary>
        public static float time;
    }

    public static class Mathf
    {
        /// <summary>
        /// Only the int overload exists here; Unity's Mathf.Min also takes floats and longer
        /// argument lists.
        /// </summary>
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    /// <summary>Named by the plug-in's usings; nothing of it is called.</summary>
    public static class Debug { }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().Where(o => o != null).ToArray();
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) => (float)Math.Sqrt((a - b).sqrMagnitude);
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color Lerp(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> _listeners = new List<Action>();
        public void AddListener(Action call) => _listeners.Add(call);
        public void RemoveAllListeners() => _listeners.Clear();
        public void Invoke() { foreach (Action call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T>
    {
        private readonly List<Action<T>> _listeners = new List<Action<T>>();
        public void AddListener(Action<T> call) => _listeners.Add(call);
        public void Invoke(T value) { foreach (Action<T> call in _listeners.ToArray()) call(value); }
    }
}
