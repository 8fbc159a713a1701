using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// The thick solid-rocket smoke of one nozzle. It lives on its own world-space object that
    /// follows a point startDistance along the nozzle's +Z, so the trail stays where it was laid.
    /// When the seat (and with it the nozzle) is gone it stops emitting and is removed shortly
    /// after, taking its remaining smoke with it.
    /// </summary>
    public class SrbSmoke : MonoBehaviour
    {
        // Particles per second at full power and amounts of 1.
        private const float BaseRate = 60f;
        // How long the smoke is left after its nozzle is destroyed.
        private const float Linger = 2f;

        private ParticleSystem ps;
        private Transform nozzle;
        private float startDistance, rate, amount;

        public static SrbSmoke Create(Transform nozzle, EjectionSettings s, float startDistance, PlumeConfig plume)
        {
            if (nozzle == null || plume == null) return null;
            // The plume's amount and the global setting multiply; either at 0 gives no smoke.
            float amount = Mathf.Max(0f, plume.smokeAmount * s.srbSmokeAmount);
            float life = Mathf.Max(0.5f, plume.smokeLife);
            float rate = BaseRate * amount;
            // Each colour is the plume's smoke colour, its alpha the plume's opacity at 55%
            // (clamped to 0..1); NewSmoke makes the second one darker and thinner.
            var c = plume.smokeColor;
            c.a = Mathf.Clamp01(0.55f * plume.smokeOpacity);
            // The cap is rate × the longest lifetime plus 60 for the ignition puff: rate 60 at
            // life 9 gives 600, clamped to 50..5000.
            int max = Mathf.Clamp(Mathf.CeilToInt(rate * life) + 60, 50, 5000);
            // Puffs leave at up to 7 m/s, start 0.3 to 0.65 m across (× smokeSize) and swell 7×.
            var ps = Burst.NewSmoke("EjectionSeat_SrbSmoke", null, life, 7f, 0.5f * plume.smokeSize, 7f,
                c, max, 8f, 0.05f);
            var sm = ps.gameObject.AddComponent<SrbSmoke>();
            sm.ps = ps;
            sm.nozzle = nozzle;
            sm.startDistance = startDistance;
            sm.rate = rate;
            sm.amount = amount;
            sm.Follow();
            // Playing from the start with no emission; power and Puff bring the smoke.
            ps.Play();
            return sm;
        }

        /// <summary>0..1, set every frame by SeatRocketFX; scales the emission rate.</summary>
        public float power
        {
            set
            {
                if (ps == null) return;
                var em = ps.emission;
                em.rateOverTime = rate * Mathf.Clamp01(value);
            }
        }

        /// <summary>A burst of count particles (× the smoke amounts), at ignition.</summary>
        public void Puff(int count)
        {
            int n = Mathf.CeilToInt(count * amount);
            if (ps != null && n > 0) ps.Emit(n);
        }

        private void Follow()
        {
            transform.position = nozzle.TransformPoint(new Vector3(0f, 0f, startDistance));
            transform.rotation = nozzle.rotation;
        }

        void LateUpdate()
        {
            if (nozzle != null) { Follow(); return; }
            // The seat is gone: no more smoke, and the trail soon goes too.
            if (ps != null) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            Destroy(gameObject, Linger);
            enabled = false;
        }
    }
}
