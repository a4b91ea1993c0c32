// Stand-in for the Unity engine's physics (UnityEngine): rigidbodies integrated each fixed step, box colliders,
// ray casts and capsule overlaps against box colliders. Contacts are not resolved.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Each Simulate step drops destroyed bodies and colliders, then moves every active,
    /// non-kinematic body by its summed forces and gravity; ray casts and overlaps read the same
    /// collider list.
    /// </summary>
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezePosition = 14,
        FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezeRotation = 112, FreezeAll = 126
    }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public sealed class Rigidbody : Component
    {
        Vector3 acceleration;
        public Vector3 linearVelocity, angularVelocity, centerOfMass;
        public float mass = 1;
        public bool isKinematic, useGravity = true;
        public RigidbodyConstraints constraints;
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        public Rigidbody() => Physics.bodies.Add(this);
        // The body's pose is its transform's.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) acceleration += force / mass;
            else if (mode == ForceMode.Acceleration) acceleration += force;
            else if (mode == ForceMode.Impulse) linearVelocity += force / mass;
            else linearVelocity += force;
        }
        /// <summary>
        /// The pose changes at once; Unity's MovePosition and MoveRotation move the body during the
        /// next physics step.
        /// </summary>
        public void MovePosition(Vector3 p) => position = p;
        public void MoveRotation(Quaternion q) => rotation = q;

        internal void Integrate(float dt)
        {
            if (isKinematic || !gameObject.activeInHierarchy) { acceleration = Vector3.zero; return; }
            if (useGravity) acceleration += Physics.gravity;
            Vector3 v = linearVelocity + acceleration * dt;
            acceleration = Vector3.zero;
            if ((constraints & RigidbodyConstraints.FreezePositionX) != 0) v.x = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionY) != 0) v.y = 0;
            if ((constraints & RigidbodyConstraints.FreezePositionZ) != 0) v.z = 0;
            linearVelocity = v;
            position += v * dt;
            // Any one rotation freeze flag stops all spin here; Unity freezes each rotation axis
            // on its own.
            if ((constraints & RigidbodyConstraints.FreezeRotation) == 0 && angularVelocity.sqrMagnitude > 0)
                rotation = Quaternion.AngleAxis(angularVelocity.magnitude * dt * Mathf.Rad2Deg, angularVelocity) * rotation;
        }
    }

    public struct RaycastHit
    {
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger;
        public Collider() => Physics.colliders.Add(this);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        Vector3 Half => size * .5f;
        public override Bounds bounds
        {
            get
            {
                var b = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(transform.TransformPoint(center + Vector3.Scale(Half, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, (i & 4) / 2 - 1))));
                return b;
            }
        }

        // Slab test in the box's own space; a ray that starts inside the box does not hit it.
        internal bool Raycast(Ray ray, out float distance)
        {
            distance = 0;
            Vector3 o = transform.InverseTransformPoint(ray.origin) - center;
            Vector3 d = transform.InverseTransformPoint(ray.origin + ray.direction) - center - o;
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            for (int axis = 0; axis < 3; axis++)
            {
                float h = Half[axis];
                if (Mathf.Abs(d[axis]) < 1e-8f) { if (Mathf.Abs(o[axis]) > h) return false; continue; }
                float t1 = (-h - o[axis]) / d[axis], t2 = (h - o[axis]) / d[axis];
                near = Mathf.Max(near, Mathf.Min(t1, t2)); far = Mathf.Min(far, Mathf.Max(t1, t2));
            }
            distance = near;
            return near <= far && near >= 0;
        }

        internal float Distance(Vector3 p)
        {
            Vector3 q = transform.InverseTransformPoint(p) - center, h = Half;
            var closest = new Vector3(Mathf.Clamp(q.x, -h.x, h.x), Mathf.Clamp(q.y, -h.y, h.y), Mathf.Clamp(q.z, -h.z, h.z));
            return Vector3.Distance(p, transform.TransformPoint(center + closest));
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh;
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4, DefaultRaycastLayers = ~IgnoreRaycastLayer, AllLayers = ~0;
        public static Vector3 gravity = new Vector3(0, -9.81f, 0);
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Collider> colliders = new List<Collider>();

        /// <summary>
        /// UseGlobal leaves triggers out here just as Ignore does; Unity's UseGlobal follows
        /// Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(int layerMask, QueryTriggerInteraction triggers) => colliders.OfType<BoxCollider>()
            .Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 &&
                (!c.isTrigger || triggers == QueryTriggerInteraction.Collide));

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            float best = maxDistance;
            foreach (var box in Boxes(layerMask, queryTriggerInteraction))
                if (box.Raycast(ray, out float d) && d <= best)
                {
                    best = d;
                    hitInfo = new RaycastHit { collider = box, distance = d };
                }
            return hitInfo.collider;
        }

        // The capsule's segment is sampled finely enough that no box thicker than the radius slips between samples.
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int samples = 2 + (int)(Vector3.Distance(point0, point1) / (radius * .25f));
            return Boxes(layerMask, queryTriggerInteraction)
                .Where(box => Enumerable.Range(0, samples + 1).Any(i => box.Distance(Vector3.Lerp(point0, point1, i / (float)samples)) <= radius))
                .ToArray<Collider>();
        }

        // Transforms and bodies share one pose here, so they are always in step.
        public static void SyncTransforms() { }

        internal static void Simulate(float dt)
        {
            bodies.RemoveAll(b => !b);
            colliders.RemoveAll(c => !c);
            foreach (var body in bodies.ToArray()) body.Integrate(dt);
        }
        internal static void Reset() { bodies.Clear(); colliders.Clear(); }
    }
}
