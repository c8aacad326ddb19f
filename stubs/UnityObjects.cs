// Stand-in for the Unity engine's scene objects (UnityEngine.CoreModule and PhysicsModule): Time,
// Object with Unity's destroyed-equals-null rule, GameObject, Component, Transform, Rigidbody,
// box colliders and the Physics queries over them, and Resources.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    /// <summary>
    /// Game time; the host advances it every frame.
    /// </summary>
    public static class Time
    {
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
        public static float unscaledDeltaTime { get; set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32
    }

    public class Object
    {
        private static int _nextId = 1;
        private static readonly List<Object> Live = new List<Object>();
        private readonly int _id = _nextId++;
        private float _destroyAt = float.PositiveInfinity;

        public Object()
        {
            Live.Add(this);
        }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        /// <summary>
        /// True once the destroy time has come; such an object compares equal to null.
        /// </summary>
        private bool IsDestroyed => Time.time >= _destroyAt;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float delay)
        {
            if ((object)obj == null) return;
            // With no delay the object counts as destroyed at once, in the same frame, because
            // IsDestroyed compares against Time.time. Unity defers destruction until after the
            // current update.
            obj._destroyAt = Math.Min(obj._destroyAt, Time.time + Math.Max(0f, delay));
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components) c._destroyAt = obj._destroyAt;
                foreach (Transform child in go.transform.Children) Destroy(child.gameObject, delay);
            }
        }

        /// <summary>
        /// Every object that is not destroyed; dropping the destroyed ones on the way.
        /// </summary>
        internal static IEnumerable<T> LiveObjects<T>() where T : Object
        {
            Live.RemoveAll(o => o.IsDestroyed);
            return Live.OfType<T>().ToList();
        }

        /// <summary>
        /// Unloads the scene: every object is gone at once (the host calls it for a new world).
        /// </summary>
        public static void ClearScene()
        {
            foreach (Object o in Live) o._destroyAt = float.NegativeInfinity;
            Live.Clear();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.IsDestroyed;
            bool bNull = (object)b == null || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && this == null;

        public override int GetHashCode() => _id;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        private void Attach(Component c)
        {
            c.gameObject = this;
            c.name = name;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            Attach(c);
            c.OnAdded();
            return c;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : Component => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal virtual void OnAdded()
        {
        }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : Component
        {
            for (Transform t = transform; (object)t != null; t = t.parent)
            {
                T c = t.GetComponent<T>();
                if ((object)c != null) return c;
            }
            return null;
        }
    }

    /// <summary>
    /// Position in a parent hierarchy (children move with their parent) and a facing; rotation is
    /// kept only as the forward direction.
    /// </summary>
    public class Transform : Component
    {
        private Transform _parent;
        private Vector3 _local;
        private Vector3 _forward = Vector3.forward;
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent
        {
            get => _parent;
            set
            {
                Vector3 world = position;
                _parent?.Children.Remove(this);
                _parent = value;
                _parent?.Children.Add(this);
                position = world;
            }
        }

        public Vector3 position
        {
            // The world position is the parent's position plus the local offset, with no parent
            // rotation or scale applied as Unity would.
            get => (object)_parent == null ? _local : _parent.position + _local;
            set => _local = (object)_parent == null ? value : value - _parent.position;
        }

        public Vector3 forward
        {
            get => _forward;
            set => _forward = value.normalized;
        }

        public Vector3 right => Vector3.Cross(Vector3.up, _forward).normalized;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; (object)t != null; t = t._parent)
            {
                if (ReferenceEquals(t, other)) return true;
            }
            return false;
        }
    }

    public enum ForceMode
    {
        Force,
        Acceleration,
        Impulse,
        VelocityChange
    }

    /// <summary>
    /// A body whose velocity forces change; the velocity is kept, not applied: nothing moves it.
    /// </summary>
    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        /// <summary>
        /// Always the object's own position; Unity derives the centre of mass from the attached
        /// colliders unless it is set explicitly.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        public void AddForce(Vector3 force, ForceMode mode) => velocity += Change(force, mode);

        /// <summary>
        /// Torque is divided by mass like a force; Unity uses the body's inertia tensor instead.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode) => angularVelocity += Change(torque, mode);

        private Vector3 Change(Vector3 f, ForceMode mode)
        {
            if (isKinematic) return Vector3.zero;
            switch (mode)
            {
                case ForceMode.Force: return f * (Time.fixedDeltaTime / mass);
                case ForceMode.Acceleration: return f * Time.fixedDeltaTime;
                case ForceMode.Impulse: return f / mass;
                default: return f;
            }
        }

        public void WakeUp()
        {
        }
    }

    public class Collider : Component
    {
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    }

    /// <summary>
    /// An axis-aligned box of the given size around the object's position plus center.
    /// </summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = new Vector3(1f, 1f, 1f);

        internal Vector3 Min => transform.position + center - size * 0.5f;
        internal Vector3 Max => transform.position + center + size * 0.5f;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public float distance { get; internal set; }
        public Vector3 point { get; internal set; }
    }

    public static class Physics
    {
        /// <summary>
        /// Every box the ray enters within maxDistance, by the slab test.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 d = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.LiveObjects<BoxCollider>())
            {
                // tMin starts at 0, so a box that contains the origin is hit at distance 0;
                // Unity's raycasts skip colliders the ray starts inside.
                float tMin = 0f, tMax = maxDistance;
                if (Slab(origin.x, d.x, box.Min.x, box.Max.x, ref tMin, ref tMax)
                    && Slab(origin.y, d.y, box.Min.y, box.Max.y, ref tMin, ref tMax)
                    && Slab(origin.z, d.z, box.Min.z, box.Max.z, ref tMin, ref tMax))
                {
                    hits.Add(new RaycastHit { collider = box, distance = tMin, point = origin + d * tMin });
                }
            }
            return hits.ToArray();
        }

        private static bool Slab(float o, float d, float min, float max, ref float tMin, ref float tMax)
        {
            if (Math.Abs(d) < 1e-8f) return o >= min && o <= max;
            float t1 = (min - o) / d, t2 = (max - o) / d;
            tMin = Math.Max(tMin, Math.Min(t1, t2));
            tMax = Math.Min(tMax, Math.Max(t1, t2));
            return tMin <= tMax;
        }

        /// <summary>
        /// Every box within radius of the centre: the box's nearest point is inside the sphere.
        /// </summary>
        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 center, float radius)
        {
            List<Collider> found = new List<Collider>();
            foreach (BoxCollider box in Object.LiveObjects<BoxCollider>())
            {
                Vector3 min = box.Min, max = box.Max;
                Vector3 nearest = new Vector3(Mathf.Clamp(center.x, min.x, max.x), Mathf.Clamp(center.y, min.y, max.y), Mathf.Clamp(center.z, min.z, max.z));
                if ((nearest - center).sqrMagnitude <= radius * radius) found.Add(box);
            }
            return found.ToArray();
        }
    }

    public static class Resources
    {
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
        {
            return new Il2CppReferenceArray<T>(Object.LiveObjects<T>().ToArray());
        }
    }
}
