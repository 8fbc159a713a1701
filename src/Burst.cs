// One-shot world-space effects for the moments of an ejection: seat fire, canopy blow,
// separation and chute opening. Each makes its own GameObject, which removes itself once its
// effect is over.
using UnityEngine;

namespace EjectionSeats
{
    public static class Burst
    {
        // Longest sound kept alive; a clip's own length is not read.
        private const float SoundTime = 6f;

        /// <summary>
        /// A puff of count particles blown along dir: each starts 0.7 to 1.3 × size metres across,
        /// leaves at 0.5 to 1 × speed m/s and lives 0.6 to 1 × life seconds. The callers grow all
        /// three with the event, from the chute (0.15, 1, 0.6) to the canopy (0.6, 6, 2).
        /// </summary>
        public static void Smoke(Vector3 pos, Vector3 dir, int count, float size, float speed, float life, Color c)
        {
            if (count <= 0 || life <= 0f) return;
            var ps = NewSmoke("EjectionSeat_Smoke", null, life, speed, size, 3f, c, count, 30f, size * 0.5f);
            ps.transform.position = pos;
            // The cone opens along +Z; a zero direction blows straight up.
            ps.transform.rotation = Quaternion.FromToRotation(Vector3.forward,
                dir.sqrMagnitude > 1e-6f ? dir : Vector3.up);
            ps.Play();
            ps.Emit(count);
            // Gone together with its longest-lived particle.
            Object.Destroy(ps.gameObject, life);
        }

        /// <summary>
        /// A point light at pos that starts at intensity and fades linearly to dark over fade
        /// seconds, then destroys itself. Its reach grows with its brightness: 2.5 m per unit, so
        /// the canopy's 8 lights 20 m and the seat's 5 lights 12.5 m.
        /// </summary>
        public static void Flash(Vector3 pos, float intensity, float fade)
        {
            var go = new GameObject("EjectionSeat_Flash");
            go.transform.position = pos;
            var l = go.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(1f, 0.85f, 0.6f);
            l.range = 2.5f * intensity;
            l.intensity = intensity;
            var f = go.AddComponent<Fader>();
            f.lamp = l;
            f.peak = intensity;
            f.fade = fade;
        }

        /// <summary>
        /// Plays the GameDatabase clip once as a 3D sound at pos, at the ship volume × volume. An
        /// empty or unknown clip plays nothing.
        /// </summary>
        public static void Sound(string clipUrl, Vector3 pos, float volume)
        {
            // Checked the same way as the rocket sound in SeatRocketFX.
            if (string.IsNullOrEmpty(clipUrl) || !GameDatabase.Instance.ExistsAudioClip(clipUrl)) return;
            var clip = GameDatabase.Instance.GetAudioClip(clipUrl);
            if (clip == null) return;
            var go = new GameObject("EjectionSeat_Sound");
            go.transform.position = pos;
            var a = go.AddComponent<AudioSource>();
            a.clip = clip;
            a.loop = false;
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            a.dopplerLevel = 0f;
            a.minDistance = 4f;
            a.maxDistance = 600f;
            a.rolloffMode = AudioRolloffMode.Logarithmic;
            a.volume = GameSettings.SHIP_VOLUME * volume;
            a.Play();
            Object.Destroy(go, SoundTime);
        }

        /// <summary>
        /// An idle world-space smoke system (alpha-blended puff texture) emitting along its +Z:
        /// lifetimes 0.6 to 1 × life, speeds 0.5 to 1 × speed, sizes 0.7 to 1.3 × size, growing to
        /// grow × over the lifetime and fading out, slowing to 15% of speed. Shared by the
        /// canopy trail and the SRB smoke.
        /// </summary>
        internal static ParticleSystem NewSmoke(string name, Transform parent, float life, float speed,
            float size, float grow, Color c, int max, float angle, float radius)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            m.loop = true;
            m.playOnAwake = false;
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size * 1.3f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            // The second colour is 15% darker and a fifth more transparent.
            m.startColor = new ParticleSystem.MinMaxGradient(c,
                new Color(c.r * 0.85f, c.g * 0.85f, c.b * 0.85f, c.a * 0.8f));
            m.maxParticles = Mathf.Max(1, max);
            var em = ps.emission;
            em.rateOverTime = 0;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = angle;
            sh.radius = radius;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, grow));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0.6f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = speed * 0.15f;
            lim.dampen = 0.2f;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = MatLib.ParticleTex(false, MatLib.Puff);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            return ps;
        }

        private class Fader : MonoBehaviour
        {
            public Light lamp;
            public float peak, fade;
            private float age;

            void Update()
            {
                age += Time.deltaTime;
                if (lamp != null) lamp.intensity = fade > 0f ? peak * Mathf.Clamp01(1f - age / fade) : 0f;
                if (age >= fade) Destroy(gameObject);
            }
        }
    }
}
