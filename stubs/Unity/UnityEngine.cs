// Stand-in for Unity's engine core (UnityEngine): objects, components, frames, coroutines, input.
// Not Unity: only the members the plug-in and its hosts' stand-ins name, and a frame runner (Frames).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        public static implicit operator bool(Object value) => value is object && !value.destroyed;
        public static bool operator ==(Object a, Object b) => !a || !b ? !a && !b : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object value)
        {
            // This stub destroys the object at once. Unity defers destruction to the end of the
            // frame, so the object stays usable until then.
            if (value) value.DestroyNow();
        }

        internal virtual void DestroyNow() => destroyed = true;
    }

    public sealed class Sprite : Object { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            // Every object here gets a RectTransform, unlike Unity, where a new GameObject gets a
            // plain Transform.
            transform = (Transform)Attach(new RectTransform());
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>
        /// This stub includes inactive children, unlike Unity, whose GetComponentsInChildren skips
        /// them unless told otherwise.
        /// </summary>
        public IEnumerable<T> GetComponentsInChildren<T>()
        {
            foreach (T found in components.OfType<T>()) yield return found;
            foreach (Transform child in transform.children.ToArray())
                foreach (T found in child.gameObject.GetComponentsInChildren<T>()) yield return found;
        }

        private Component Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frames.Register(behaviour);
            return component;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            destroyed = true;
            transform.SetParent(null);
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyNow();
            foreach (Component component in Enumerable.Reverse(components.ToArray())) component.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

        internal override void DestroyNow()
        {
            if (destroyed) return;
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public int childCount => children.Count;

        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = value;
            value?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        /// <summary>
        /// Only sizeDelta sets the size in this stub. Unity also derives it from the anchors and
        /// the parent's rect.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x, sizeDelta.y);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal IEnumerator Routine;
        internal MonoBehaviour Owner;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { Routine = routine, Owner = this };
            Frames.Start(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine) => Frames.Stop(coroutine);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            Frames.Call(this, "OnDestroy");
            base.DestroyNow();
        }
    }

    /// <summary>The stand-in's player loop: a frame runs Update on active behaviours, then steps each coroutine.</summary>
    public static class Frames
    {
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();

        internal static void Register(MonoBehaviour behaviour)
        {
            behaviours.Add(behaviour);
            // Here Awake runs even on an inactive object, and OnEnable and Start are never called,
            // unlike Unity.
            Call(behaviour, "Awake");
        }

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo found = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { found?.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }

        internal static void Start(Coroutine coroutine)
        {
            coroutines.Add(coroutine);
            Step(coroutine);
        }

        internal static void Stop(Coroutine coroutine) => coroutines.Remove(coroutine);

        private static void Step(Coroutine coroutine)
        {
            // Whatever the routine yields is ignored, so each yield waits exactly one frame. In
            // Unity, WaitForSeconds waits for time and a yielded coroutine waits until it ends. In
            // this stub only the owner's destruction stops the routine, not deactivation.
            if (!coroutine.Owner || !coroutine.Routine.MoveNext()) coroutines.Remove(coroutine);
        }

        /// <summary>Runs frames; the keys given are down in the first of them.</summary>
        public static void Run(int count = 1, params KeyCode[] keys)
        {
            for (int i = 0; i < count; i++)
            {
                Time.frameCount++;
                Time.unscaledTime += 1f / 60f;
                Input.down.Clear();
                if (i == 0) Input.down.UnionWith(keys);
                behaviours.RemoveAll(b => !b);
                foreach (MonoBehaviour behaviour in behaviours.ToArray())
                    if (behaviour && behaviour.isActiveAndEnabled) Call(behaviour, "Update");
                foreach (Coroutine coroutine in coroutines.ToArray())
                    if (coroutines.Contains(coroutine)) Step(coroutine);
                Input.down.Clear();
            }
        }

        /// <summary>Destroys every object the frames know of and starts the clock again.</summary>
        public static void Reset()
        {
            foreach (MonoBehaviour behaviour in behaviours.ToArray()) Object.Destroy(behaviour.gameObject);
            behaviours.Clear();
            coroutines.Clear();
            Input.down.Clear();
            Time.frameCount = 0;
            Time.unscaledTime = 0;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None = 0, Escape = 27 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Debug { }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static bool operator ==(Vector2 a, Vector2 b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public override bool Equals(object other) => other is Vector2 v && v == this;
        public override int GetHashCode() => (x, y).GetHashCode();
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : MonoBehaviour { }
}
