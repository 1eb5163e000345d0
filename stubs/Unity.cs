// Stand-in for Unity, the engine that hosts the game: game objects and their components, the
// messages that Unity sends to a MonoBehaviour, the value types the code reads and the server flag.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        // As in Unity, an object reads as false when it is null.
        public static implicit operator bool(Object exists) => (object) exists != null;

        public static void Destroy(Object obj)
        {
            var gameObject = (GameObject) obj;
            gameObject.SetActive(false);
            gameObject.Send("OnDestroy");
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        private bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => GetComponent<Transform>();

        public T AddComponent<T>() where T : Component => (T) AddComponent(typeof(T));

        // Awake and OnEnable run at once, as for a component added to an active object.
        public Component AddComponent(Type componentType)
        {
            var component = (Component) Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            Send(component, "Awake");
            Send(component, "OnEnable");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (value != activeSelf)
            {
                activeSelf = value;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }

        internal void Send(string message) => components.ForEach(component => Send(component, message));

        // Unity finds a message in the component's class or a class it derives from, private or not.
        private static void Send(Component component, string message)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                if (type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly) is { } method)
                {
                    method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    return;
                }
            }
        }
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

    public class Transform : Component
    {
        public Vector3 position;
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Set by the host: true where this process runs the game's server.
        public static bool active;
    }
}
