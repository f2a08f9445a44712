// Stands in for Unity's object model: Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject, Transform and RectTransform, and the inspector and script attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        // As in Unity, a destroyed object tests false like null.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        /// <summary>
        /// The object tests false at once here, whereas Unity delays the actual destruction until
        /// after the current Update loop.
        /// </summary>
        public static void Destroy(Object o) => o?.OnDestroyed();
        internal virtual void OnDestroyed() => destroyed = true;
        public static T FindFirstObjectByType<T>() where T : Object =>
            UnityPlayer.objects.Where(g => g && g.activeInHierarchy)
                .SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public class ScriptableObject : Object { }

    public struct Scene
    {
        public int buildIndex { get; internal set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public Scene scene { get; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            scene = new Scene { buildIndex = UnityPlayer.sceneIndex };
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            UnityPlayer.objects.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>
        /// Deactivating sends no OnDisable here, unlike Unity. Only a change to active sends
        /// messages, through WakeHierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            if (!was && activeInHierarchy) MonoBehaviour.WakeHierarchy(transform);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // [RequireComponent] brings its components first, as in Unity.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in rc.types)
                    if (GetComponent(need) == null) AddComponent(need);
            // UI objects are made with typeof(RectTransform), so their transform is one already.
            if (typeof(Transform).IsAssignableFrom(type))
                return type.IsInstanceOfType(transform) ? transform
                    : throw new NotSupportedException($"{name}: make it with typeof({type.Name})");
            var c = (Component)Activator.CreateInstance(type);
            c.Attach(this);
            components.Add(c);
            // While a pending list exists, Awake and OnEnable are put off here; Unity runs them
            // inside AddComponent on an active object.
            if (UnityPlayer.pendingAwake != null) UnityPlayer.pendingAwake.Add(c);   // the scene is still being built
            else MonoBehaviour.Wake(c);
            return c;
        }

        public T GetComponent<T>() where T : class => GetComponent(typeof(T)) as T;
        public Component GetComponent(Type type) =>
            type.IsInstanceOfType(transform) ? transform : components.FirstOrDefault(type.IsInstanceOfType);

        /// <summary>
        /// The transform is not in components, so GetComponents leaves it out here, while Unity's
        /// GetComponents&lt;Component&gt;() includes it.
        /// </summary>
        public T[] GetComponents<T>() where T : class => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() where T : class
        {
            if (!activeInHierarchy) return null;
            if (GetComponent<T>() is T own) return own;
            for (int i = 0; i < transform.childCount; i++)
                if (transform.GetChild(i).gameObject.GetComponentInChildren<T>() is T found) return found;
            return null;
        }

        /// <summary>
        /// No OnDestroy message is sent here and child objects are left untouched. Unity calls
        /// OnDestroy and destroys the children along with their parent.
        /// </summary>
        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            transform.destroyed = true;
            foreach (var c in components) c.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal void Attach(GameObject go) => gameObject = go;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                // Setting enabled to false sends no OnDisable here, while Unity sends it.
                if (value && this is MonoBehaviour mb && mb.awake && gameObject.activeInHierarchy) mb.Send("OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;

        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        // Messages are private methods found by name, as Unity finds them.
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                             BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            m?.Invoke(this, null);
        }

        // Awake, then OnEnable, once the object is active.
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour mb || mb.awake || !mb || !mb.gameObject.activeInHierarchy) return;
            mb.awake = true;
            mb.Send("Awake");
            if (mb.enabled) mb.Send("OnEnable");
        }

        internal static void WakeHierarchy(Transform root)
        {
            foreach (var c in root.gameObject.components.ToArray())
                if (c is MonoBehaviour mb && mb.awake) { if (mb.enabled) mb.Send("OnEnable"); }
                else Wake(c);
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).gameObject.activeSelf) WakeHierarchy(root.GetChild(i));
        }
    }

    /// <summary>A real hierarchy: world values are composed from the local ones up the parent chain.</summary>
    public class Transform : Component
    {
        Transform parentT;
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 wp = position; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only world position and rotation are kept here; Unity also adjusts localScale so the
            // world scale stays the same.
            if (worldPositionStays) { position = wp; rotation = wr; }
        }

        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public bool IsChildOf(Transform p)
        {
            for (var t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }

        public Vector3 position
        {
            get => parentT != null ? parentT.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentT != null ? parentT.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentT != null ? parentT.rotation * localRotation : localRotation;
            set => localRotation = parentT != null ? Quaternion.Inverse(parentT.rotation) * value : value;
        }
        public Vector3 lossyScale => parentT != null ? Vector3.Scale(parentT.lossyScale, localScale) : localScale;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }

        static Vector3 Unscale(Vector3 v, Vector3 s) => new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 v = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT != null ? parentT.TransformPoint(v) : v;
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            Vector3 v = parentT != null ? parentT.InverseTransformPoint(w) : w;
            return Unscale(Quaternion.Inverse(localRotation) * (v - localPosition), localScale);
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 InverseTransformVector(Vector3 v)
        {
            Vector3 u = parentT != null ? parentT.InverseTransformVector(v) : v;
            return Unscale(Quaternion.Inverse(localRotation) * u, localScale);
        }
    }

    /// <summary>
    /// Both are plain stored values here: setting anchoredPosition does not move localPosition and
    /// no layout is computed, unlike Unity.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;
        public RequireComponent(Type type) { types = new[] { type }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }
}
