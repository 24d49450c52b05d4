// Stand-in for the Unity engine (namespace UnityEngine): the few types and members that the
// plug-in and the stand-in host call, doing their work over plain objects. Not the real engine:
// there is no rendering, no gravity and no simulated physics beyond boxes, overlaps and rays.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            double half = degrees * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
        }

        // Unity turns around z first, then x, then y.
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, Vector3.forward);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v + 2w(q x v) + 2 q x (q x v)
            var u = new Vector3(q.x, q.y, q.z);
            var t = Cross(u, v) * 2f;
            return v + t * q.w + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_instanceId = ++s_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_instanceId;

        public static void Destroy(Object obj)
        {
            // Destruction happens at once, and a destroyed GameObject's child objects stay alive.
            // Unity defers destruction to the end of the frame and destroys the children too.
            if (obj is GameObject go)
            {
                foreach (var component in go.m_components.ToList()) Destroy(component);
                GameObject.s_live.Remove(go);
            }
            else if (obj is Component component && component.gameObject.m_components.Remove(component))
            {
                SendMessage(component, "OnDestroy");
            }
        }

        /// <summary>
        /// Every live component of type T on every live object.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Component =>
            GameObject.s_live.SelectMany(go => go.m_components.OfType<T>()).ToArray();

        // The engine calls Awake, Update and OnDestroy whatever their access.
        internal static void SendMessage(Component component, string method)
        {
            for (var type = component.GetType(); type != null; type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(component, null);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                return;
            }
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_live = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();

        public Transform transform { get; }
        public int layer;

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_live.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            // Only Awake is sent. OnEnable and Start never run, while Unity calls Start before a
            // component's first Update.
            SendMessage(component, "Awake");
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>(gameObject.m_components.OfType<T>());
            foreach (var child in transform.m_children) found.AddRange(child.GetComponentsInChildren<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>
    /// A real hierarchy: world position and rotation are derived from the local ones, so
    /// children move and turn with their parent.
    /// </summary>
    public class Transform : Component
    {
        private Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => m_parent;
            set
            {
                // As in the engine, the world position and rotation are kept.
                var pos = position;
                var rot = rotation;
                m_parent?.m_children.Remove(this);
                m_parent = value;
                m_parent?.m_children.Add(this);
                position = pos;
                rotation = rot;
            }
        }

        public Transform root => m_parent == null ? this : m_parent.root;

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
        public bool isKinematic;

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }
    }

    /// <summary>
    /// An axis-aligned box of the given size around its transform's position.
    /// </summary>
    public class Collider : Component
    {
        public Vector3 size = new Vector3(1f, 1f, 1f);

        /// <summary>
        /// The box never turns or scales with its transform, unlike a rotated Unity BoxCollider.
        /// </summary>
        internal Vector3 Min => transform.position - size / 2f;
        internal Vector3 Max => transform.position + size / 2f;
    }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public static class Physics
    {
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results)
        {
            int count = 0;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if (count >= results.Length) break;
                Vector3 min = collider.Min, max = collider.Max;
                var closest = new Vector3(Clamp(position.x, min.x, max.x), Clamp(position.y, min.y, max.y), Clamp(position.z, min.z, max.z));
                if (Vector3.Distance(closest, position) <= radius) results[count++] = collider;
            }
            return count;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool hit = false;
            foreach (var collider in Object.FindObjectsOfType<Collider>())
            {
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                // Slab test: the ray enters the box at the largest of the near planes.
                float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
                bool miss = false;
                Vector3 min = collider.Min, max = collider.Max;
                Slab(origin.x, direction.x, min.x, max.x, ref enter, ref exit, ref miss);
                Slab(origin.y, direction.y, min.y, max.y, ref enter, ref exit, ref miss);
                Slab(origin.z, direction.z, min.z, max.z, ref enter, ref exit, ref miss);
                // A ray that starts inside a box does not hit it, as in the engine.
                if (miss || enter > exit || enter < 0f || enter > maxDistance) continue;
                if (hit && enter >= hitInfo.distance) continue;
                hit = true;
                // The direction is not normalized, so distance and maxDistance count in multiples
                // of its length; Unity normalizes the direction first.
                hitInfo = new RaycastHit { collider = collider, point = origin + direction * enter, distance = enter };
            }
            return hit;
        }

        private static void Slab(float origin, float direction, float min, float max, ref float enter, ref float exit, ref bool miss)
        {
            if (direction == 0f)
            {
                if (origin < min || origin > max) miss = true;
                return;
            }
            float t1 = (min - origin) / direction, t2 = (max - origin) / direction;
            enter = Math.Max(enter, Math.Min(t1, t2));
            exit = Math.Min(exit, Math.Max(t1, t2));
        }

        private static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;

        // Transforms are read directly by the queries above, so there is nothing to push.
        public static void SyncTransforms()
        {
        }
    }

    public static class LayerMask
    {
        private static readonly string[] s_layers = { "Default", "static_solid", "Default_small", "piece", "terrain", "character", "vehicle" };

        public static int NameToLayer(string layerName) => Array.IndexOf(s_layers, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < s_layers.Length ? s_layers[layer] : "";

        public static int GetMask(params string[] layerNames) =>
            layerNames.Select(NameToLayer).Where(i => i >= 0).Aggregate(0, (mask, i) => mask | (1 << i));
    }

    public static class Mathf
    {
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (float)s_random.NextDouble() * (maxInclusive - minInclusive);

        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var p = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (p.x * p.x + p.y * p.y <= 1f) return p;
                }
            }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float deltaTime { get; private set; }

        /// <summary>
        /// One frame, for the host: the clocks advance, then every live and enabled
        /// MonoBehaviour's Update runs.
        /// </summary>
        public static void Step(float dt)
        {
            deltaTime = dt;
            time += dt;
            realtimeSinceStartup += dt;
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour.enabled && behaviour.gameObject.m_components.Contains(behaviour)) Object.SendMessage(behaviour, "Update");
            }
        }
    }
}
