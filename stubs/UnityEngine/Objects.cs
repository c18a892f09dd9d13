// Stand-in for the engine's objects and components: Instantiate clones a prefab and wakes it (Awake),
// AddComponent wakes a component on an active object, Destroy calls OnDestroy, and a destroyed object
// compares equal to null, as in the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool m_destroyed;
        public virtual string name { get; set; }
        private static bool Gone(Object o) => o is null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Gone(a) && Gone(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Compares references only, so a destroyed object's Equals(null) is false here, while
        /// Unity's Equals treats it as == does.
        /// </summary>
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject from = original as GameObject ?? (original as Component).gameObject;
            GameObject go = new GameObject(from.name + "(Clone)", false);
            go.transform.position = position; go.transform.rotation = rotation; go.transform.localScale = from.transform.localScale;
            // Every field is copied shallowly, so lists and arrays are shared with the prefab;
            // Unity copies only serialized fields and gives them new instances.
            foreach (Component c in from.m_components)
                if (!(c is Transform)) { Component copy = (Component)c.MemberwiseClone(); copy.m_gameObject = go; copy.m_woken = false; go.m_components.Add(copy); }
            // The clone is always activated, even from an inactive prefab, whereas Unity's clone
            // keeps the original's active state.
            go.SetActive(true);
            return original is GameObject ? go as T : go.GetComponent(original.GetType()) as T;
        }
        /// <summary>
        /// Destruction happens at once here; Unity delays Destroy until the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Gone(obj)) return;
            // The transform stays with its object, so a stale reference still reads its last place.
            if (obj is GameObject go) { foreach (Component c in go.m_components.ToArray()) if (!(c is Transform)) Destroy(c); go.m_destroyed = true; return; }
            obj.m_destroyed = true;
            Component comp = (Component)obj;
            comp.m_gameObject.m_components.Remove(comp);
            if (comp.m_woken) Message(comp, "OnDestroy");
        }
        // Calls the engine message (Awake, OnDestroy) that the component's class or a base class declares.
        internal static void Message(Component c, string message)
        {
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(c, null); return; }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        private bool m_active;
        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool active) { this.name = name; m_components.Add(new Transform { m_gameObject = this }); m_active = active; }
        public Transform transform => (Transform)m_components[0];
        // A prefab is built inactive; activating it calls each component's Awake once, in order.
        public void SetActive(bool value)
        {
            m_active = value;
            if (value) foreach (Component c in m_components.ToArray()) Wake(c);
        }
        private static void Wake(Component c) { if (!c.m_woken) { c.m_woken = true; Message(c, "Awake"); } }
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { m_gameObject = this };
            m_components.Add(c);
            if (m_active) Wake(c);
            return c;
        }
        public Component GetComponent(Type type) => m_components.Find(type.IsInstanceOfType);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        /// <summary>
        /// Searches only the object's own components, unlike Unity, which also searches children.
        /// </summary>
        public T GetComponentInChildren<T>() => GetComponent<T>();
        public T[] GetComponentsInChildren<T>() { List<T> all = new List<T>(); foreach (Component c in m_components) if (c is T t) all.Add(t); return all.ToArray(); }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_woken;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
    }

    public static class Time
    {
        public static float time, deltaTime;
        public static int frameCount;
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    public static class Debug { }

    // The game's own rolls, seeded, so a run repeats.
    public static class Random
    {
        /// <summary>
        /// Seeded with 0 unless InitState is called, whereas Unity seeds differently on each
        /// launch.
        /// </summary>
        private static System.Random s_random = new System.Random(0);
        public static void InitState(int seed) => s_random = new System.Random(seed);
        /// <summary>
        /// Lies in [0, 1) here; Unity's Random.value includes 1, and its float Range includes max.
        /// </summary>
        public static float value => (float)s_random.NextDouble();
        public static float Range(float min, float max) => min + (max - min) * value;
    }

    public sealed class AnimationEvent { public string functionName; public float time; }

    public sealed class AnimationClip : Object { public float length; public AnimationEvent[] events = new AnimationEvent[0]; }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }

    public sealed class Animator : Behaviour { public float speed = 1f; public RuntimeAnimatorController runtimeAnimatorController; }

    public class Renderer : Component { public Bounds bounds; }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    // A live collider blocks Physics.Linecast across its bounds (world space).
    public class Collider : Component
    {
        internal static readonly List<Collider> s_live = new List<Collider>();
        public Bounds bounds;
        private void Awake() => s_live.Add(this);
        private void OnDestroy() => s_live.Remove(this);
    }

    public static class Physics
    {
        // The stand-in has no layers: every live collider blocks.
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask) => Collider.s_live.Exists(c => c.bounds.Crosses(start, end));
    }
}
