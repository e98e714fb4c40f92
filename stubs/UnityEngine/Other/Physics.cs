// Stand-in for UnityEngine's physics (engine not available here): colliders as plain boxes, ray and sphere
// queries against their bounds, and rigidbodies that move by their velocity and fall under gravity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force, Acceleration, Impulse, VelocityChange }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public Vector3 normal;
        public float distance;
        public Collider collider;
        public Transform transform => collider ? collider.transform : null;
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        internal static readonly List<Collider> all = new List<Collider>();
        public Collider() { all.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);
        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        internal bool Live(int layerMask, QueryTriggerInteraction query) =>
            this && enabled && gameObject.activeInHierarchy && (layerMask & (1 << gameObject.layer)) != 0
            && !(isTrigger && query == QueryTriggerInteraction.Ignore);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        /// <summary>
        /// Spheres and capsules are boxes in this stub, so ray and overlap queries can hit their
        /// corners, where Unity's round shapes would be missed.
        /// </summary>
        internal override Bounds LocalBounds => new Bounds(center, Vector3.one * radius * 2f);
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3 size = Vector3.one * radius * 2f;
                size[direction] = Mathf.Max(height, radius * 2f);
                return new Bounds(center, size);
            }
        }
    }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> all = new List<Rigidbody>();
        static Rigidbody() { StandInLoop.fixedStep += Step; }
        public Rigidbody() { all.Add(this); }

        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public RigidbodyInterpolation interpolation { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (mode == ForceMode.Force) force *= Time.fixedDeltaTime / mass;
            else if (mode == ForceMode.Acceleration) force *= Time.fixedDeltaTime;
            else if (mode == ForceMode.Impulse) force /= mass;
            // Velocity changes at once in this stub, whereas Unity holds added forces until the
            // next physics step.
            velocity += force;
        }

        // One physics step: targets are worked out first, then placed parents first, so a body under
        // another moving body ends where its own motion takes it.
        private static void Step()
        {
            all.RemoveAll(r => r.destroyed);
            var moves = new List<(Rigidbody body, Vector3 to, int depth)>();
            // Bodies pass straight through colliders in this stub, since nothing here tests for
            // contacts; Unity resolves collisions.
            foreach (Rigidbody r in all)
            {
                if (r.isKinematic || !r.gameObject.activeInHierarchy) continue;
                if (r.useGravity) r.velocity += Physics.gravity * Time.fixedDeltaTime;
                int depth = 0;
                for (Transform t = r.transform.parent; t; t = t.parent) depth++;
                moves.Add((r, r.transform.position + r.velocity * Time.fixedDeltaTime, depth));
            }
            moves.Sort((a, b) => a.depth.CompareTo(b.depth));
            foreach (var m in moves) m.body.transform.position = m.to;
        }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    /// <summary>
    /// Joints in this stub keep their settings but never constrain any body, unlike Unity's.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public bool enableProjection { get; set; }
    }

    public class CharacterJoint : Joint
    {
        public SoftJointLimit lowTwistLimit { get; set; }
        public SoftJointLimit highTwistLimit { get; set; }
        public SoftJointLimit swing1Limit { get; set; }
        public SoftJointLimit swing2Limit { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(new Ray(origin, direction), 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] hits = SphereCastAll(ray, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Length > 0 ? hits[0] : default;
            return hits.Length > 0;
        }

        // Every collider whose bounds, grown by the radius, the ray enters within maxDistance, nearest first;
        // the hit point is where the sphere there touches the collider's bounds.
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
            {
                Bounds touched = c.bounds, b = touched;
                b.extents += Vector3.one * radius;
                float enter = 0f, exit = maxDistance;
                int axis = -1;
                bool missed = false;
                for (int i = 0; i < 3 && !missed; i++)
                {
                    float o = ray.origin[i], d = ray.direction[i], lo = b.min[i], hi = b.max[i];
                    if (Mathf.Abs(d) < 1e-8f) { missed = o < lo || o > hi; continue; }
                    float t0 = (lo - o) / d, t1 = (hi - o) / d;
                    if (t0 > t1) { float s = t0; t0 = t1; t1 = s; }
                    if (t0 > enter) { enter = t0; axis = i; }
                    exit = Mathf.Min(exit, t1);
                    missed = enter > exit;
                }
                // a ray that starts inside a collider does not hit it
                if (missed || axis < 0) continue;
                Vector3 normal = Vector3.zero;
                normal[axis] = ray.direction[axis] > 0f ? -1f : 1f;
                hits.Add(new RaycastHit { point = touched.ClosestPoint(ray.GetPoint(enter)), normal = normal, distance = enter, collider = c });
            }
            // Unity's SphereCastAll returns hits in no set order; this stub sorts them nearest
            // first.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits.ToArray();
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var found = new List<Collider>();
            foreach (Collider c in Live(layerMask, queryTriggerInteraction))
                if ((c.bounds.ClosestPoint(position) - position).sqrMagnitude <= radius * radius) found.Add(c);
            return found.ToArray();
        }

        private static List<Collider> Live(int layerMask, QueryTriggerInteraction query)
        {
            Collider.all.RemoveAll(c => c.destroyed);
            return Collider.all.FindAll(c => c.Live(layerMask, query));
        }
    }
}
