using System.Collections.Generic;
using UnityEngine;

// An ejected seat must not collide with the parts it leaves behind. Its colliders are switched off
// for a short interval and put back afterwards.
namespace EjectionSeats
{
    public class SeatNoCollide : MonoBehaviour
    {
        const float KerbalClearance = 1.5f;  // EVA kerbal centres closer than this keep collisions off
        const float MaxExtra        = 3f;    // never keep it off longer than this
        const float GroundClearance = 4f;    // close to a surface, collisions come straight back on

        public float until;
        float nextScan;
        readonly List<Collider> off = new List<Collider>();
        readonly List<Collider> all = new List<Collider>();

        /// <summary>
        /// Reuses an existing component and only ever pushes the deadline later, so a shorter,
        /// later call cannot cut an earlier window short.
        /// </summary>
        public static SeatNoCollide Apply(GameObject go, float until)
        {
            if (go == null) return null;
            var c = go.GetComponent<SeatNoCollide>() ?? go.AddComponent<SeatNoCollide>();
            c.until = Mathf.Max(c.until, until);
            c.Hold();
            return c;
        }

        void Hold()
        {
            // The child collider list is refreshed when empty or at most once per unscaled second,
            // so colliders added later are caught on the next rescan.
            if (all.Count == 0 || Time.unscaledTime >= nextScan)
            {
                GetComponentsInChildren(true, all);
                nextScan = Time.unscaledTime + 1f;
            }
            foreach (var col in all)
            {
                // Triggers and colliders that are already off are left alone, so they are never
                // switched back on afterwards.
                if (col == null || col.isTrigger || !col.enabled) continue;
                col.enabled = false;
                if (!off.Contains(col)) off.Add(col);
            }
        }

        void Release()
        {
            foreach (var col in off) if (col != null) col.enabled = true;
            off.Clear();
            Destroy(this);
        }

        bool NearGround()
        {
            var from = transform.position;
            var up   = (Vector3)FlightGlobals.getUpAxis(from);
            // The ray starts half a metre above the seat and reaches GroundClearance below it,
            // against layer 15 only.
            return Physics.Raycast(from + up * 0.5f, -up, GroundClearance + 0.5f, 1 << 15,
                                   QueryTriggerInteraction.Ignore);
        }

        // Collisions stay off while an EVA kerbal is this close to the seat.
        bool KerbalNear()
        {
            var p = transform.position;
            foreach (var v in FlightGlobals.VesselsLoaded)
                if (v != null && v.isEVA && (v.CoMD - (Vector3d)p).sqrMagnitude < KerbalClearance * KerbalClearance)
                    return true;
            return false;
        }

        void FixedUpdate()
        {
            float now = Time.time;
            // Release on ground contact at once, at until + MaxExtra at the latest, and from until
            // onward as soon as no EVA kerbal is near. With until 10, that is between 10 and 13.
            if (NearGround() || now > until + MaxExtra || (now >= until && !KerbalNear()))
            { Release(); return; }
            Hold();
        }

        void LateUpdate()
        {
            // Runs again after the frame's other updates, in case something re-enabled a collider
            // meanwhile.
            if (off.Count > 0 || Time.time < until) Hold();
        }

        void OnDestroy()
        {
            // Only ever restores OUR switch-offs.
            foreach (var col in off) if (col != null) col.enabled = true;
        }
    }
}
