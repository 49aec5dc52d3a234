// Stand-in for the Unity engine (UnityEngine.dll), which can't be had here: only the types and
// members that the plugin and the stand-in game call, plus the least player loop a host needs.
// AddComponent runs Awake, PlayerLoop.Frame runs Start, Update, OnGUI and coroutines, Destroy runs
// OnDestroy and takes a GameObject's children with it, and a destroyed object compares equal to
// null. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        internal bool destroyed;
        public string name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destruction here is immediate: children, components and OnDestroy all run inside this
        /// call, and the object equals null as soon as it returns. Unity delays the actual
        /// destruction until after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in Live.OfType<Transform>().Where(t => t.parent == go.transform).ToArray()) Destroy(child.gameObject);
                foreach (Component part in go.components.ToArray()) Destroy(part);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour behaviour) PlayerLoop.Call(behaviour, "OnDestroy");
            }
            obj.destroyed = true;
            Live.Remove(obj);
        }

        /// <summary>
        /// Only a GameObject can be cloned here, and anything else throws NotSupportedException,
        /// while Unity also clones a component together with its GameObject. The clone leaves out
        /// child objects, and each component is copied shallowly with MemberwiseClone, so its
        /// reference fields point to the same objects as the original's.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject source = original as GameObject ?? throw new NotSupportedException("Only GameObjects are instantiated.");
            GameObject clone = new GameObject(source.name + "(Clone)");
            clone.transform.position = source.transform.position;
            List<Component> copies = new List<Component>();
            foreach (Component part in source.components)
            {
                if (part is Transform) continue;
                Component copy = (Component)part.MemberwiseClone();
                copy.gameObject = clone;
                clone.components.Add(copy);
                Live.Add(copy);
                copies.Add(copy);
            }
            foreach (Component copy in copies)
                if (copy is MonoBehaviour behaviour) PlayerLoop.Call(behaviour, "Awake");
            return clone as T;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
            => Live.OfType<T>().ToArray();
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Live.Add(transform);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T part = new T { gameObject = this };
            components.Add(part);
            Live.Add(part);
            if (part is MonoBehaviour behaviour) PlayerLoop.Call(behaviour, "Awake");
            return part;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal Transform parent;
        /// <summary>
        /// SetParent only records the parent and keeps the position as it is, and TransformPoint
        /// only adds the position. Unity keeps the world position by default and applies rotation
        /// and scale.
        /// </summary>
        public void SetParent(Transform parent) => this.parent = parent;
        public Vector3 TransformPoint(Vector3 point) => position + point;
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        internal readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        public bool useGUILayout = true;
        public void StartCoroutine(IEnumerator routine) => coroutines.Add(routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T { name = typeof(T).Name };
    }

    /// <summary>The host's side of the engine: one call runs one frame of the player loop.</summary>
    public static class PlayerLoop
    {
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
            {
                if (behaviour == null) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                Call(behaviour, "Update");
                Call(behaviour, "OnGUI");
                foreach (IEnumerator routine in behaviour.coroutines.ToArray())
                    if (behaviour != null && !Run(() => routine.MoveNext())) behaviour.coroutines.Remove(routine);
            }
            GUI.clicks.Clear();
        }

        internal static void Call(MonoBehaviour behaviour, string message)
        {
            for (Type type = behaviour.GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                Run(() => { method.Invoke(behaviour, null); return true; });
                return;
            }
        }

        // Like the engine, an exception in one message is logged and the loop goes on.
        private static bool Run(Func<bool> step)
        {
            try { return step(); }
            catch (Exception error)
            {
                Console.WriteLine("[Unity] " + (error is TargetInvocationException ? error.InnerException : error));
                return false;
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Mathf
    {
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    }

    public class Awaitable<T>
    {
        internal bool completed;
        internal T result;
        public T GetResult() => completed ? result : throw new InvalidOperationException("Awaitable not completed.");
    }

    public class AwaitableCompletionSource<T>
    {
        public Awaitable<T> Awaitable { get; } = new Awaitable<T>();
        public void SetResult(T value) { Awaitable.result = value; Awaitable.completed = true; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    /// <summary>
    /// Immediate-mode GUI with no screen: a control is drawn by being called in OnGUI, and a click
    /// that the host queued with Click(text) reaches the control of that text in the next frame.
    /// </summary>
    public static class GUI
    {
        internal static readonly List<string> clicks = new List<string>();
        public static void Click(string text) => clicks.Add(text);
        public static bool Toggle(Rect position, bool value, string text) => clicks.Remove(text) ? !value : value;
    }
}
