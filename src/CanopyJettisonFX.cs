using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// The smoke trail of a blown canopy. It sits on the flying canopy, streams smoke from the
    /// debris' extent into the airstream for trailTime seconds, thinning to nothing, and then
    /// stops. It adds no collider; the emitter is a child of the canopy and goes with it.
    /// </summary>
    public class CanopyJettisonFX : MonoBehaviour
    {
        // Particles per second at the blow, per metre of the debris' largest half-extent.
        private const float RatePerMetre = 40f;
        private const float Life = 1.6f;

        private ParticleSystem ps;
        private Quaternion aim;
        private float rate, trailTime, age;

        public static CanopyJettisonFX Attach(GameObject canopy, Bounds combined, Vector3 blowDir,
            Vector3 vehicleFwd, float trailTime)
        {
            if (canopy == null || trailTime <= 0f) return null;
            var fx = canopy.AddComponent<CanopyJettisonFX>();
            // The largest half-extent of the debris, held to 0.2..3 m, sizes the emitter: for a
            // 1.2 × 0.4 × 0.8 m canopy it is 0.6 m.
            var e = combined.extents;
            float ext = Mathf.Clamp(Mathf.Max(e.x, Mathf.Max(e.y, e.z)), 0.2f, 3f);
            fx.rate = RatePerMetre * ext;
            fx.trailTime = trailTime;
            // Smoke streams back along the vehicle's airstream; with no forward it streams back
            // down the blow instead.
            var back = vehicleFwd.sqrMagnitude > 1e-6f ? -vehicleFwd : -blowDir;
            fx.aim = Quaternion.FromToRotation(Vector3.forward, back.sqrMagnitude > 1e-6f ? back : Vector3.down);
            fx.ps = Burst.NewSmoke("canopyTrail", canopy.transform, Life, 2f, ext * 0.8f, 3f,
                new Color(0.78f, 0.78f, 0.76f, 0.6f), Mathf.CeilToInt(fx.rate * Life) + 10, 40f, ext);
            fx.ps.transform.position = combined.center;
            fx.ps.transform.rotation = fx.aim;
            var em = fx.ps.emission;
            em.rateOverTime = fx.rate;
            fx.ps.Play();
            return fx;
        }

        void Update()
        {
            if (ps == null) { Destroy(this); return; }
            age += Time.deltaTime;
            if (age >= trailTime)
            {
                // The last puffs fade out, then the emitter goes; the canopy keeps flying.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                Destroy(ps.gameObject, Life);
                Destroy(this);
                return;
            }
            // The emission thins linearly to nothing at trailTime.
            var em = ps.emission;
            em.rateOverTime = rate * (1f - age / trailTime);
        }

        void LateUpdate()
        {
            // The canopy tumbles; the emitter keeps its world aim into the airstream.
            if (ps != null) ps.transform.rotation = aim;
        }
    }
}
