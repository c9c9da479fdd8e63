// Stand-in for UnityEngine's object model (the engine can't be had here): GameObjects with a component
// list and parent/child transforms, Awake when a component is added to an active object, OnDestroy on
// Destroy, and a frame loop (EngineLoop) that the host drives to call each live behaviour's Update.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;

        public string name { get => _name; set => _name = value ?? ""; }

        /// <summary>
        /// Destruction takes effect at once here, and OnDestroy is sent during this call. Unity
        /// instead defers destroying the object until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                go.DestroyAll();
            }
            else if (obj is Component component && !component.m_destroyed)
            {
                component.gameObject.Remove(component);
            }
        }

        /// <summary>Clones a GameObject's components (fields copied as they are); Awake runs if the copy is active.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            // Only the original's own components are copied; its children are not. Unity's
            // Instantiate clones the whole hierarchy below the object.
            foreach (var component in original.Components)
            {
                if (!(component is Transform))
                {
                    copy.Attach(component.CloneFor(copy));
                }
            }
            copy.SetActive(original.activeSelf);
            return copy;
        }

        /// <summary>Every awake behaviour of the type still in the world.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object => EngineLoop.Live<T>();

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public GameObject(string name = "")
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal IReadOnlyList<Component> Components => _components;

        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy)
            {
                AwakeAll();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy)
            {
                component.RunAwake();
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in _components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return null;
        }

        /// <summary>Searches this object, then its active children depth first.</summary>
        public T GetComponentInChildren<T>() where T : Component
        {
            T own = GetComponent<T>();
            if (own != null)
            {
                return own;
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                T found = child.activeSelf ? child.GetComponentInChildren<T>() : null;
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
        }

        internal void Remove(Component component)
        {
            _components.Remove(component);
            component.m_destroyed = true;
            EngineLoop.Unregister(component);
            if (component.m_awoken)
            {
                EngineLoop.SendMessage(component, "OnDestroy");
            }
        }

        private void AwakeAll()
        {
            foreach (var component in _components.ToArray())
            {
                if (!component.m_awoken && !component.m_destroyed)
                {
                    component.RunAwake();
                }
            }
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (child.activeSelf)
                {
                    child.AwakeAll();
                }
            }
        }

        internal void DestroyAll()
        {
            if (m_destroyed)
            {
                return;
            }
            while (transform.childCount > 0)
            {
                transform.GetChild(transform.childCount - 1).gameObject.DestroyAll();
            }
            foreach (var component in _components.ToArray())
            {
                Remove(component);
            }
            transform.SetParent(null, false);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal bool m_awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();

        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.m_awoken = false;
            copy.gameObject = owner;
            return copy;
        }

        internal void RunAwake()
        {
            m_awoken = true;
            // Only behaviours are registered, so FindObjectsOfType never returns a Transform or
            // other plain component, and a behaviour stays in its result after its object is
            // deactivated. Unity's FindObjectsOfType finds any component type and skips inactive
            // objects.
            if (this is Behaviour)
            {
                EngineLoop.Register(this);
            }
            EngineLoop.SendMessage(this, "Awake");
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Transform parent { get; private set; }
        public int childCount => _children.Count;

        public Transform GetChild(int index) => _children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position is never relative to the parent, so
            // moving a parent does not move its children, unlike Unity.
            parent?._children.Remove(this);
            parent = newParent;
            newParent?._children.Add(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    /// <summary>
    /// The engine's frame: the host calls RunFrame, which advances Time and calls Update on every
    /// awake, enabled behaviour whose object is active, in the order they woke.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<Component> s_live = new List<Component>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // Only Update is sent each frame. The Start, LateUpdate, OnEnable and OnDisable
            // messages that Unity also sends are never raised here.
            foreach (var component in s_live.ToArray())
            {
                if (!component.m_destroyed && component is Behaviour behaviour && behaviour.enabled && component.gameObject.activeInHierarchy)
                {
                    SendMessage(component, "Update");
                }
            }
            Input.EndFrame();
        }

        internal static T[] Live<T>() where T : Object => s_live.OfType<T>().ToArray();

        internal static void Register(Component component) => s_live.Add(component);

        internal static void Unregister(Component component) => s_live.Remove(component);

        internal static void SendMessage(Component component, string message)
        {
            var key = (component.GetType(), message);
            if (!s_messages.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_messages[key] = method;
            }
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                // Like the engine, an exception in a message is logged and the frame goes on.
                Console.WriteLine($"[Error  : Unity Log] {e.InnerException}");
            }
        }
    }
}
