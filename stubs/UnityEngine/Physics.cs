// Stand-in for Unity (UnityEngine): Rigidbody (semi-implicit Euler, no collisions), colliders, ray casts, ignore pairs.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        public float mass = 1f, drag, angularDrag = 0.05f;
        public bool useGravity = true, isKinematic;
        public Vector3 velocity, angularVelocity;
        /// <summary>
        /// Stored only; nothing here reads interpolation or collisionDetectionMode. Unity uses them
        /// to smooth the transform between steps and to choose continuous collision checks.
        /// </summary>
        public RigidbodyInterpolation interpolation;
        public CollisionDetectionMode collisionDetectionMode;
        internal Vector3 accel, angAccel;   // accumulated until the next fixed step

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Always the transform position. Unity derives it from the colliders or from centerOfMass.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        // Force divides by mass; Acceleration ignores it. Torque in Force mode also divides by mass (no inertia tensor).
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => accel += mode == ForceMode.Force ? force / M : force;
        /// <summary>
        /// Any mode other than Force, including Impulse and VelocityChange, is added to the
        /// acceleration and then scaled by dt at the next step. Unity applies those two modes to
        /// the velocity at once, Impulse divided by mass.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => angAccel += mode == ForceMode.Force ? torque / M : torque;
        float M => mass > 0f ? mass : 1f;

        public Vector3 GetPointVelocity(Vector3 worldPoint) => velocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        public override Bounds bounds => transform.WorldBox(center, Abs(size) * 0.5f);
        internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    }

    /// <summary>
    /// Has no members. Unity's Joint exposes connectedBody, breakForce and more, and it constrains
    /// bodies, which nothing here does.
    /// </summary>
    public class Joint : Component { }
    public sealed class Cloth : Component { }

    public struct RaycastHit
    {
        internal Collider c;
        internal float d;
        internal Vector3 p;
        public Collider collider => c;
        public float distance => d;
        public Vector3 point => p;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly HashSet<long> ignored = new HashSet<long>();

        static long Key(Collider a, Collider b)
        {
            long x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x << 32) | (uint)y : (y << 32) | (uint)x;
        }
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (!collider1 || !collider2) return;
            if (ignore) ignored.Add(Key(collider1, collider2)); else ignored.Remove(Key(collider1, collider2));
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, true).Count > 0;

        // Unordered, as in Unity.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
            => Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction, false).ToArray();

        // A ray that starts inside a collider does not hit it (as in Unity). Boxes are tested as oriented boxes, other colliders by their AABB.
        static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float max, int mask, QueryTriggerInteraction q, bool first)
        {
            var hits = new List<RaycastHit>();
            dir = dir.normalized;
            if (dir.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Engine.cols.ToArray())
            {
                if (c.dead || !c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore) || (mask & (1 << c.go.layer)) == 0 || !c.go.activeInHierarchy) continue;
                Vector3 lo = o, ld = dir, mid, ext;
                var box = c as BoxCollider;
                if (box != null)
                {
                    lo = c.transform.InverseTransformPoint(o); ld = c.transform.InverseTransformVector(dir);
                    mid = box.center; ext = BoxCollider.Abs(box.size) * 0.5f;
                }
                else { var b = c.bounds; mid = b.center; ext = b.extents; }
                float t0 = float.NegativeInfinity, t1 = float.PositiveInfinity;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float lo_i = mid[i] - ext[i], hi_i = mid[i] + ext[i];
                    if (Math.Abs(ld[i]) < 1e-12f) { miss = lo[i] < lo_i || lo[i] > hi_i; continue; }
                    float a = (lo_i - lo[i]) / ld[i], z = (hi_i - lo[i]) / ld[i];
                    if (a > z) { var s = a; a = z; z = s; }
                    t0 = Math.Max(t0, a); t1 = Math.Min(t1, z);
                    miss = !(t0 <= t1);
                }
                if (miss || !(t0 >= 0f) || t0 > max) continue;
                hits.Add(new RaycastHit { c = c, d = t0, p = o + dir * t0 });
                if (first) break;
            }
            return hits;
        }

        // One fixed step for every active, non-kinematic rigidbody that has no rigidbody above it in the hierarchy.
        internal static void Integrate(float dt)
        {
            foreach (var rb in Engine.rbs.ToArray())
            {
                if (rb.dead) continue;
                Vector3 a = rb.accel, w = rb.angAccel;
                rb.accel = rb.angAccel = Vector3.zero;
                if (rb.isKinematic || !rb.go.activeInHierarchy || UnderBody(rb)) continue;
                if (rb.useGravity) a += gravity;
                rb.velocity = (rb.velocity + a * dt) * Math.Max(0f, 1f - rb.drag * dt);
                // Angular speed is not capped. Unity clamps it to Rigidbody.maxAngularVelocity.
                rb.angularVelocity = (rb.angularVelocity + w * dt) * Math.Max(0f, 1f - rb.angularDrag * dt);
                var t = rb.transform;
                t.position = t.position + rb.velocity * dt;
                float om = rb.angularVelocity.magnitude;
                if (om > 1e-9f) t.rotation = Quaternion.AngleAxis(om * dt * (float)(180.0 / Math.PI), rb.angularVelocity / om) * t.rotation;
            }
        }

        /// <summary>
        /// Non-kinematic bodies nested under another Rigidbody are skipped. Unity still simulates
        /// each of them.
        /// </summary>
        static bool UnderBody(Rigidbody rb)
        {
            for (var p = rb.transform.par; p != null; p = p.par) if (p.go.GetComponent<Rigidbody>() != null) return true;
            return false;
        }
    }
}
