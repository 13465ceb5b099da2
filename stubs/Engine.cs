// Stand-in for the game engine: objects with names, components and a transform tree, and the
// UI text and button types. There is no rendering and no main loop.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // Destroying a component calls its OnDestroy, as the engine does.
        public static void Destroy(Object obj)
        {
            var destroyed = (Component)obj;
            destroyed.gameObject.m_components.Remove(destroyed);
            Message(destroyed, "OnDestroy");
        }

        // The engine calls these by name, whatever their access.
        internal static void Message(Component component, string method)
            => component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        // Every transform here is a RectTransform, as on the UI's objects.
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<RectTransform>();
        }

        // Adding a component calls its Awake.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            m_components.Add(component);
            Message(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
    }

    public class Transform : Component
    {
        private readonly List<Transform> m_children = new List<Transform>();

        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        public Transform Find(string n) => m_children.FirstOrDefault(child => child.name == n);

        public void SetParent(Transform parent) => parent.m_children.Add(this);
    }

    public class RectTransform : Transform
    {
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public bool interactable = true;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
    }
}
