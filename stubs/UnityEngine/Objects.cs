/*
 * Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, Transform and
 * MonoBehaviour). Not Unity: a plain list of live objects that the Find calls search, and a frame
 * call (Frames.Run) that runs Update on every active MonoBehaviour, as Unity's player loop does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool Destroyed;

        public string name { get; set; }

        public Object()
        {
            Live.Add(this);
        }

        /// <summary>
        /// Unlike Unity, which delays destruction until after the current Update loop, this stub
        /// destroys at once. The object leaves Live and compares equal to null right away, along
        /// with its components and child objects.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.Destroyed = true;
            Live.Remove(obj);
            GameObject go = obj as GameObject;
            if (go == null) return;
            foreach (Component c in go.Components.ToArray()) Destroy(c);
            foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
        }

        /// <summary>
        /// An empty body in this stub, where Unity keeps the object alive through scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            return Live.OfType<T>().Where(IsFindable).ToArray();
        }

        public static T FindFirstObjectByType<T>() where T : Object
        {
            return (T)FindFirstObjectByType(typeof(T));
        }

        public static Object FindFirstObjectByType(Type type)
        {
            return Live.Where(o => type.IsInstanceOfType(o) && IsFindable(o)).FirstOrDefault();
        }

        // Unity's Find calls skip components on inactive game objects.
        static bool IsFindable(Object o)
        {
            Component c = o as Component;
            return c == null || c.gameObject.activeInHierarchy;
        }

        // Unity compares a destroyed object equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return o != null; }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        Transform _transform;
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
        }

        public Transform transform { get { return _transform; } }

        public bool activeSelf { get { return _active; } }

        public bool activeInHierarchy
        {
            get { return _active && !Destroyed && (_transform.Parent == null || _transform.Parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only sets the flag in this stub; Unity also calls OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) { _active = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Transform t = c as Transform;
            if (t != null)
            {
                // A RectTransform takes the place of the plain Transform, as in Unity.
                t.Parent = _transform.Parent;
                Components.Remove(_transform);
                Live.Remove(_transform);
                _transform = t;
            }
            Attach(c);
            MethodInfo awake = typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        void Attach(Component c)
        {
            c.Owner = this;
            Components.Add(c);
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject { get { return Owner; } }

        public Transform transform { get { return Owner.transform; } }

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; t != null; t = t.Parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal Transform Parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position { get; set; }

        public Vector3 localEulerAngles { get; set; }

        /// <summary>
        /// worldPositionStays is ignored here and position is a plain stored value, whereas Unity
        /// keeps or recomputes the world position against the new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (Parent != null) Parent.Children.Remove(this);
            Parent = parent;
            if (parent != null) parent.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    /// <summary>
    /// The host's part of the stand-in: Run plays one frame, Press holds a key down for the next
    /// frame only, and Reset empties the scene.
    /// </summary>
    public static class Frames
    {
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        public static void Press(KeyCode key)
        {
            Pressed.Add(key);
        }

        public static void Run()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
            foreach (MonoBehaviour b in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (b.Destroyed || !b.gameObject.activeInHierarchy) continue;
                MethodInfo update = b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (update != null) update.Invoke(b, null);
            }
        }

        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray()) Object.Destroy(o);
            Down.Clear();
            Pressed.Clear();
        }
    }
}
