// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Transform, Behaviour, MonoBehaviour, Collider, Resources, SerializeField): only the members
// that src/ calls, plus what the frame loop in Runtime.cs needs to run a scene built in code.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>Copies a GameObject with fresh components of the same types.</summary>
        public static Object Instantiate(Object original)
        {
            GameObject source = (GameObject)original;
            GameObject copy = new GameObject(source.name + "(Clone)");
            foreach (Component component in source.components)
            {
                if (!(component is Transform))
                    copy.AddComponent(component.GetType());
            }
            return copy;
        }

        /// <summary>
        /// An empty body here; Unity marks the object to survive scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            FrameLoop.Register(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Runs Awake, then OnEnable, as Unity does when a component is added.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            FrameLoop.Send(component, "Awake");
            if (component is Behaviour behaviour && behaviour.enabled)
                FrameLoop.Send(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T found)
                    return found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform m_parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;

        public Transform parent
        {
            get { return m_parent; }
            set { SetParent(value); }
        }

        public void SetParent(Transform newParent)
        {
            if (m_parent != null)
                m_parent.children.Remove(this);
            m_parent = newParent;
            if (newParent != null)
                newParent.children.Add(this);
        }

        /// <summary>
        /// Only a direct child with the exact name matches here; Unity's Find also takes a
        /// slash-separated path to deeper children.
        /// </summary>
        public Transform Find(string childName)
        {
            return children.Find(child => child.gameObject.name == childName);
        }
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;

        /// <summary>Turning a behaviour on or off runs its OnEnable or OnDisable.</summary>
        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value)
                    return;
                m_enabled = value;
                FrameLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> s_registered = new Dictionary<string, Object>();

        /// <summary>The host registers each prefab that a scene loads by name.</summary>
        public static void Register(string path, Object asset)
        {
            s_registered[path] = asset;
        }

        public static Object Load(string path)
        {
            Object asset;
            s_registered.TryGetValue(path, out asset);
            return asset;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
