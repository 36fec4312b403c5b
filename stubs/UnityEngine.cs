// Stand-in for UnityEngine, the game engine (a host): plain objects in one world list, with no
// rendering and no physics engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static void DestroyImmediate(Object obj) => obj.Destroy();

        internal virtual void Destroy() { }

        // Copies the object, its children and their components, then wakes the copy as Unity does.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Copy(null);
            copy.name += "(Clone)";
            copy.transform.position = position;
            foreach (Component component in copy.GetComponentsInChildren<Component>(true)) component.Wake();
            return copy;
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> World = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
            World.Add(this);
        }

        public Transform transform => (Transform)components[0];

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            components.Add(component);
            component.Wake();
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>()
            .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();

        internal GameObject Copy(Transform parent)
        {
            GameObject copy = new GameObject(name);
            copy.transform.position = transform.position;
            copy.transform.parent = parent;
            foreach (Component component in components.Skip(1)) copy.components.Add(component.CopyTo(copy));
            foreach (Transform child in transform.children) child.gameObject.Copy(copy.transform);
            return copy;
        }

        internal override void Destroy()
        {
            World.Remove(this);
            foreach (Transform child in transform.children) child.gameObject.Destroy();
            foreach (Component component in components.ToArray()) component.Call("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        internal Component CopyTo(GameObject owner)
        {
            // This is a shallow copy, so reference fields still point at the original's objects.
            Component copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }

        internal void Wake() => Call("Awake", "OnEnable");

        // As Unity does, private or public.
        internal void Call(params string[] methods)
        {
            foreach (string method in methods) GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }

        internal override void Destroy()
        {
            gameObject.components.Remove(this);
            Call("OnDestroy");
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position { get; set; }
        /// <summary>
        /// Setting a new parent does not remove the transform from its old parent's children,
        /// unlike Unity.
        /// </summary>
        public Transform parent { get; set => (field = value)?.children.Add(this); }
        public Transform root => parent == null ? this : parent.root;
    }

    public class MonoBehaviour : Component { }

    public class Collider : Component { }

    public class Sprite : Object { }

    /// <summary>
    /// This gives all four components as zero, while Unity's identity has w = 1.
    /// </summary>
    public struct Quaternion { public static Quaternion identity => default; }

    public record struct Vector3(float x, float y, float z)
    {
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt(MathF.Pow(a.x - b.x, 2) + MathF.Pow(a.y - b.y, 2) + MathF.Pow(a.z - b.z, 2));
    }

    /// <summary>
    /// Only a collider's object position is tested against the sphere, while Unity tests the
    /// collider's shape.
    /// </summary>
    public static class Physics
    {
        // The colliders of the objects in the world whose position lies within the radius.
        public static Collider[] OverlapSphere(Vector3 position, float radius) => GameObject.World
            .SelectMany(g => g.components.OfType<Collider>())
            .Where(c => Vector3.Distance(c.transform.position, position) <= radius).ToArray();
    }
}
