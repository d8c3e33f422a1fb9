/*
 * Stand-in for the Unity engine's objects and services (Object, GameObject, Component, Transform,
 * MonoBehaviour, Rigidbody, Collider, Texture2D, Debug, Time, Screen), written from the plug-in's
 * calls. There is no engine loop: a host creates the objects, sets their state, calls the
 * plug-in's messages through SendMessage and reads back the forces a Rigidbody was given.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = Interlocked.Increment(ref lastId);

        public int GetInstanceID() => id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject() { transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());

        public Component AddComponent(Type type) => Add((Component)Activator.CreateInstance(type));

        Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        /// <summary>The components of type T on this object and on all its children, depth first.</summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            if (gameObject != null) transform.Collect(found);
            return found.ToArray();
        }

        /// <summary>Calls the method of that name, public or not, as the engine calls its messages.</summary>
        public void SendMessage(string methodName)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
        }
    }

    /// <summary>World rotation and position only; children are kept for GetComponentsInChildren.</summary>
    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        readonly List<Transform> children = new List<Transform>();

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetParent(Transform parent) { parent.children.Add(this); }

        internal void Collect<T>(List<T> found)
        {
            foreach (Component c in gameObject.components)
                if (c is T match) found.Add(match);
            foreach (Transform child in children) child.Collect(found);
        }
    }

    public class MonoBehaviour : Component
    {
    }

    public enum ForceMode { Force }

    /// <summary>
    /// Holds the state a host sets. The Add calls sum the force and the torque about the centre of
    /// mass given since the host last called ClearForces.
    /// </summary>
    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 worldCenterOfMass, inertiaTensor = new Vector3(1f, 1f, 1f), angularVelocity;
        public Quaternion rotation = Quaternion.identity, inertiaTensorRotation = Quaternion.identity;

        public Vector3 force, torque;

        public void ClearForces() { force = Vector3.zero; torque = Vector3.zero; }

        public void AddForce(Vector3 f, ForceMode mode) { force += f; }

        public void AddTorque(Vector3 t, ForceMode mode) { torque += t; }

        public void AddForceAtPosition(Vector3 f, Vector3 position, ForceMode mode)
        {
            force += f;
            torque += Vector3.Cross(position - worldCenterOfMass, f);
        }
    }

    /// <summary>The host sets the world bounds of the collider's shape.</summary>
    public class Collider : Component
    {
        public Bounds bounds;
        public bool isTrigger;
        public bool enabled = true;
    }

    public class WheelCollider : Collider
    {
    }

    public enum TextureFormat { ARGB32 }

    public class Texture2D : Object
    {
        public readonly int width, height;
        Color32[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
    }

    /// <summary>The game sends these lines to its log file; here they go to the console.</summary>
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine(message); }
        public static void LogError(object message) { Console.WriteLine(message); }
    }

    public static class Time
    {
        public static float fixedDeltaTime = 0.02f;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }
}
