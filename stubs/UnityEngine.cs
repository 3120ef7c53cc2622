// Stand-in for the Unity engine (UnityEngine, UnityEngine.Networking): what the plug-in calls, and
// SendMessage and Physics.Simulate, with which a host that places the objects sends the messages.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        private bool destroyed;

        public static implicit operator bool(Object o) => o != null && !o.destroyed;

        // A destroyed component leaves its GameObject.
        public static void Destroy(Object o)
        {
            // Takes effect at once, where Unity defers destruction until after the current frame.
            o.destroyed = true;
            if (o is Component component)
                component.gameObject.components.Remove(component);
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            all.Add(this);
            transform = AddComponent<Transform>();
        }

        // As the engine does, the new component's Awake runs, then its Start.
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { name = name, gameObject = this };
            components.Add(component);
            component.Call("Awake");
            // Start runs at once here; Unity calls it later, just before the component's first
            // Update.
            component.Call("Start");
            return component;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();

        public bool TryGetComponent<T>(out T component) where T : class => (component = GetComponent<T>()) != null;

        public void SendMessage(string methodName, object value)
        {
            foreach (var component in components.ToArray())
                component.Call(methodName, value);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;

        // This object first, then each parent; plain null when none has one.
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found)
                    return found;
            return null;
        }

        internal void Call(string methodName, params object[] args) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, args);
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Transform parent;
    }

    public class MonoBehaviour : Component { }

    public class Collider : Component { }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
    }

    // The engine's physics step: FixedUpdate runs on every behaviour still attached.
    public static class Physics
    {
        /// <summary>
        /// No physics runs: only FixedUpdate is called, which Unity's Physics.Simulate does not
        /// call.
        /// </summary>
        public static void Simulate()
        {
            foreach (var component in GameObject.all.SelectMany(go => go.components).ToArray())
                component.Call("FixedUpdate");
        }
    }

    public readonly record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 up => new(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public readonly record struct Vector2(float x, float y);

    public readonly record struct Rect(float x, float y, float width, float height);

    public class Texture2D(int width, int height) : Object
    {
        public int width = width, height = height;
    }

    public class Sprite : Object
    {
        public Texture2D texture;

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new() { texture = texture };
    }

    public static class ImageConversion
    {
        // Reads the size from the PNG header; no pixels are decoded. Bytes that are not PNG fail.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data.Length < 24 || BinaryPrimitives.ReadUInt64BigEndian(data) != 0x89504E470D0A1A0A)
                return false;
            tex.width = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16));
            tex.height = BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20));
            return true;
        }
    }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        public static bool active;
        public static readonly Dictionary<GameObject, Vector3> spawned = new();

        /// <summary>
        /// Unlike UNet's Spawn, this checks neither that the server is active nor that a
        /// NetworkIdentity exists.
        /// </summary>
        public static void Spawn(GameObject obj) => spawned[obj] = obj.transform.position;

        public static void UnSpawn(GameObject obj) => spawned.Remove(obj);
    }

    public class NetworkIdentity : MonoBehaviour { }

    public class NetworkTransform : MonoBehaviour { }
}
