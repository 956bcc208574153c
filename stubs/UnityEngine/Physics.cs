// Stand-in for the Unity engine's physics (UnityEngine.PhysicsModule): sphere, capsule and box
// colliders placed by their transforms, the queries the plug-in calls answered from those shapes,
// and rigidbodies moved by their velocity each fixed step.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider { get; internal set; }
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        [SerializeField] private bool m_Enabled = true;
        public bool isTrigger;
        protected Collider() { all.Add(this); }
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        /// <summary>Distance from a point to the shape: 0 inside.</summary>
        internal abstract float Distance(Vector3 point);
        public abstract Vector3 ClosestPoint(Vector3 position);
        public abstract Bounds bounds { get; }

        internal float Scale(params int[] axes)
        {
            Vector3 scale = transform.lossyScale;
            return axes.Max(a => Mathf.Abs(scale[a]));
        }
    }

    /// <summary>Spheres and capsules: every point within radius of a segment.</summary>
    public abstract class RoundCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        internal abstract void Segment(out Vector3 a, out Vector3 b, out float r);

        internal override float Distance(Vector3 point)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            return Mathf.Max(0f, (point - Nearest(a, b, point)).magnitude - r);
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Segment(out Vector3 a, out Vector3 b, out float r);
            Vector3 core = Nearest(a, b, position), offset = position - core;
            return offset.magnitude <= r ? position : core + offset.normalized * r;
        }
        public override Bounds bounds
        {
            get
            {
                Segment(out Vector3 a, out Vector3 b, out float r);
                var result = new Bounds(a, Vector3.one * 2f * r);
                result.Encapsulate(b + Vector3.one * r);
                result.Encapsulate(b - Vector3.one * r);
                return result;
            }
        }
        internal static Vector3 Nearest(Vector3 a, Vector3 b, Vector3 point)
        {
            Vector3 ab = b - a;
            float length = ab.sqrMagnitude;
            return length < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(point - a, ab) / length);
        }
    }

    public class SphereCollider : RoundCollider
    {
        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            a = b = transform.TransformPoint(center);
            r = radius * Scale(0, 1, 2);
        }
    }

    public class CapsuleCollider : RoundCollider
    {
        public float height = 2f;
        /// <summary>The axis the capsule runs along: 0 x, 1 y, 2 z.</summary>
        public int direction = 1;
        internal override void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            r = radius * Scale((direction + 1) % 3, (direction + 2) % 3);
            Vector3 axis = Vector3.zero;
            axis[direction] = 1f;
            Vector3 world = transform.TransformPoint(center);
            Vector3 along = transform.TransformDirection(axis);
            float half = Mathf.Max(0f, height * Scale(direction) * 0.5f - r);
            a = world - along * half;
            b = world + along * half;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        private Vector3 Local(Vector3 point, out Vector3 extents)
        {
            Vector3 scale = transform.lossyScale;
            extents = new Vector3(Mathf.Abs(size.x * scale.x), Mathf.Abs(size.y * scale.y), Mathf.Abs(size.z * scale.z)) * 0.5f;
            return Quaternion.Inverse(transform.rotation) * (point - transform.TransformPoint(center));
        }
        public override Vector3 ClosestPoint(Vector3 position)
        {
            Vector3 local = Local(position, out Vector3 e);
            var clamped = new Vector3(Mathf.Clamp(local.x, -e.x, e.x), Mathf.Clamp(local.y, -e.y, e.y), Mathf.Clamp(local.z, -e.z, e.z));
            return transform.TransformPoint(center) + transform.rotation * clamped;
        }
        internal override float Distance(Vector3 point) => (ClosestPoint(point) - point).magnitude;
        public override Bounds bounds
        {
            get
            {
                Local(Vector3.zero, out Vector3 e);
                Quaternion rotation = transform.rotation;
                var result = new Bounds(transform.TransformPoint(center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                    result.Encapsulate(result.center + rotation * new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z));
                return result;
            }
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        public Vector3 velocity;
        public bool useGravity = true;
        public bool isKinematic;
        public Rigidbody() { all.Add(this); }
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        private const float Contact = 1e-4f;

        /// <summary>Moves every free rigidbody in the scene by its velocity for one fixed step.</summary>
        internal static void Simulate(float dt)
        {
            Rigidbody.all.RemoveAll(b => !b);
            foreach (Rigidbody body in Rigidbody.all.ToArray())
                if (body && !body.isKinematic && body.gameObject.inScene && body.gameObject.activeInHierarchy)
                {
                    if (body.useGravity) body.velocity += gravity * dt;
                    // Gravity and velocity are the only things that move a body here, so it passes
                    // straight through colliders. Unity's solver stops it at contacts.
                    body.transform.position += body.velocity * dt;
                }
        }

        private static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            Collider.all.RemoveAll(c => !c);
            // UseGlobal acts as Collide in this stub, so triggers are hit. Unity instead follows
            // Physics.queriesHitTriggers, which is true by default.
            return Collider.all.Where(c => c.enabled && c.gameObject.inScene && c.gameObject.activeInHierarchy &&
                (layerMask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore)).ToArray();
        }

        /// <summary>Smallest distance from the shape to the segment a–b (a convex problem, so a ternary search).</summary>
        private static float SegmentDistance(Collider collider, Vector3 a, Vector3 b)
        {
            float low = 0f, high = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = low + (high - low) / 3f, m2 = high - (high - low) / 3f;
                if (collider.Distance(Vector3.Lerp(a, b, m1)) <= collider.Distance(Vector3.Lerp(a, b, m2))) high = m2; else low = m1;
            }
            return collider.Distance(Vector3.Lerp(a, b, (low + high) * 0.5f));
        }

        /// <summary>
        /// Sweeps a sphere along the ray by conservative advancement. A shape that already holds the
        /// sphere at the start gives distance 0 when startOverlaps, and no hit otherwise.
        /// </summary>
        private static bool Sweep(Collider collider, Vector3 origin, Vector3 direction, float radius, float maxDistance, bool startOverlaps, out RaycastHit hit)
        {
            hit = default;
            if (collider.Distance(origin) - radius <= 0f)
            {
                if (!startOverlaps) return false;
                hit = new RaycastHit { collider = collider, distance = 0f, point = Vector3.zero, normal = -direction };
                return true;
            }
            float t = 0f;
            // The advance gives up after 200 steps, so a ray that slides close along a surface can
            // report no hit within maxDistance. A hit's distance is only within the Contact
            // tolerance of the surface, where Unity's casts are exact.
            for (int i = 0; i < 200 && t <= maxDistance; i++)
            {
                Vector3 at = origin + direction * t;
                float gap = collider.Distance(at) - radius;
                if (gap <= Contact)
                {
                    Vector3 point = collider.ClosestPoint(at);
                    hit = new RaycastHit { collider = collider, distance = t, point = point, normal = (at - point).normalized };
                    return true;
                }
                t += gap;
            }
            return false;
        }

        private static RaycastHit[] SweepAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers, bool startOverlaps)
        {
            direction = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Candidates(layerMask, triggers))
                if (Sweep(collider, origin, direction, radius, maxDistance, startOverlaps, out RaycastHit hit)) hits.Add(hit);
            return hits.ToArray();
        }

        private static bool Nearest(RaycastHit[] hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Where(c => c.Distance(position) <= radius).ToArray();

        public static bool CheckSphere(Vector3 position, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Candidates(layerMask, queryTriggerInteraction).Any(c => SegmentDistance(c, start, end) <= radius);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(SweepAll(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Nearest(SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            SweepAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction, true);
    }
}
