// VFX catalogue:
//   1. BDArmory KSPParticleEmitter plume at the nozzle (primary)
//   2. Layered camera-facing flame sheets: heat-shimmer glow -> luminous body -> white-hot core
//   3. SRB smoke + optional per-nozzle ember spray
//   4. Muzzle light + thrust audio
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EjectionSeats
{
    /// <summary>
    /// Camera used to orient the flame sheets; UpdateFlame checks this first, then the flight
    /// camera, then Camera.main, and skips the frame if all are null.
    /// </summary>
    public class SeatRocketFX : MonoBehaviour
    {
        public static Camera ViewCameraOverride;

        /// <summary>
        /// Smoke level pushed into every SrbSmoke each Update: held at 1 while thrusting, then
        /// eased to 0 over about 1.6 seconds after cutoff so smoke tails off instead of stopping
        /// dead.
        /// </summary>
        private float smokePower;
        /// <summary>
        /// Kept only so Update can read its lightIntensity; if it is null the light multiplier
        /// falls back to 1.
        /// </summary>
        private PlumeConfig plume;

        /// <summary>
        /// Builds every effect for each nozzle up front in an idle state (emitters off, systems
        /// stopped, lights at 0) and returns the component; nothing shows until SetThrust(true) is
        /// called, and Update/LateUpdate then animate it from the shared power value.
        /// </summary>
        public static SeatRocketFX Create(GameObject seatRoot, List<Transform> nozzles, EjectionSettings s,
            SeatVariant variant = null)
        {
            var fx = seatRoot.AddComponent<SeatRocketFX>();
            // With no variant given, the first entry of SeatVariant.All is used.
            if (variant == null) variant = SeatVariant.All[0];
            var plume = PlumeConfig.For(variant, s);
            fx.plume = plume;

            foreach (var nozzle in nozzles)
            {
                // The one PlumeConfig is shared by all nozzles; FitNozzle runs before each
                // nozzle's effects are built, so whatever it adjusts is in place when the calls
                // below read it.
                plume.FitNozzle(nozzle);
                bool done = false;
                // The prefab plume is tried only when enabled, named and present in the database;
                // if it is skipped or AttachBDA returns false, the built-in particle plume is used
                // instead.
                if (s.useBDAPlumes && !string.IsNullOrEmpty(s.plumePrefab)
                    && GameDatabase.Instance.ExistsModel(s.plumePrefab))
                    done = fx.AttachBDA(nozzle, s);
                if (!done) fx.AttachBuiltIn(nozzle, s);
                if (s.enhancedFlames) fx.AttachFlame(nozzle, s, plume);
                // The smoke start offset is derived from the flame length, e.g. smokeStart 0.5 *
                // flameLength 2 * flameScale 1 gives 1.0, so smoke begins about where the flame
                // ends.
                if (s.srbSmoke) fx.smokes.Add(SrbSmoke.Create(nozzle, s,
                    plume.smokeStart * plume.flameLength * s.flameScale, plume));

                var lightGo = new GameObject("rocketLight");
                lightGo.transform.SetParent(nozzle, false);
                // Placed 0.65 units along the nozzle's local +Z, the same forward axis the flame
                // sheets extend along.
                lightGo.transform.localPosition = new Vector3(0, 0, 0.65f);
                var light = lightGo.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = plume.flameColor;
                light.range = plume.lightRange;
                // Starts dark; Update ramps intensity toward a flickering target proportional to
                // power.
                light.intensity = 0;
                fx.lights.Add(light);
            }

            // Audio is optional: if the clip name is empty or unknown, audioSrc stays null and
            // SetThrust skips sound.
            AudioClip clip = null;
            if (!string.IsNullOrEmpty(s.rocketSound)
                && GameDatabase.Instance.ExistsAudioClip(s.rocketSound))
                clip = GameDatabase.Instance.GetAudioClip(s.rocketSound);
            if (clip != null)
            {
                fx.audioSrc = seatRoot.AddComponent<AudioSource>();
                fx.audioSrc.clip = clip;
                fx.audioSrc.loop = true;
                fx.audioSrc.playOnAwake = false;
                // Fully 3D sound with logarithmic falloff between 4 and 600 units.
                fx.audioSrc.spatialBlend = 1f;
                fx.audioSrc.dopplerLevel = 0f;   // the rocket follows the seat - no Doppler
                fx.audioSrc.minDistance = 4f;
                fx.audioSrc.maxDistance = 600f;
                fx.audioSrc.rolloffMode = AudioRolloffMode.Logarithmic;
                // Volume is taken from the game's ship volume once, at creation.
                fx.audioSrc.volume = GameSettings.SHIP_VOLUME;
            }
            return fx;
        }

        // ------------------------------------------------------------- BDA plume
        private bool AttachBDA(Transform nozzle, EjectionSettings s)
        {
            // Any exception while adapting the prefab is logged and reported as false, so the
            // caller falls back to the built-in plume.
            try
            {
                var pc = GameDatabase.Instance.GetModel(s.plumePrefab);
                if (pc == null) return false;
                pc.SetActive(true);
                pc.AddComponent<EjectionGenerated>();

                // The true argument includes inactive children, so emitters under disabled objects
                // are also found and classified.
                var all = pc.GetComponentsInChildren<KSPParticleEmitter>(true);
                var keep = new List<KSPParticleEmitter>();
                foreach (var em in all)
                {
                    var rend = em.GetComponent<Renderer>();
                    // The emitter's own material is preferred, then its renderer's shared
                    // material; with neither, the texture name is empty and the layer counts as
                    // flame.
                    var m = (em.material != null) ? em.material
                        : (rend != null) ? rend.sharedMaterial : null;
                    string tex = (m != null && m.mainTexture != null) ? m.mainTexture.name.ToLowerInvariant() : "";
                    Log.Dbg("BDA plume emitter '" + em.name + "' texture '" + tex + "'");
                    bool smokeLayer = tex.Contains("smoke");
                    // Layers that this class draws itself are muted and left in place: flame
                    // layers when enhanced flames are on, smoke layers when SRB smoke is on.
                    if ((s.enhancedFlames && !smokeLayer) || (s.srbSmoke && smokeLayer))
                    {
                        em.emit = false;
                        if (rend != null) rend.enabled = false;
                        continue;
                    }
                    keep.Add(em);
                }
                // If every layer was muted there is nothing to show, so the instance is destroyed
                // and false makes the caller build the built-in plume.
                if (keep.Count == 0)
                {
                    UnityEngine.Object.Destroy(pc);
                    return false;
                }

                // Estimates the prefab's firing direction in its root space by summing the
                // normalised velocity direction of each kept emitter; emitters with near-zero
                // local velocity add nothing.
                Vector3 dir = Vector3.zero;
                foreach (var em in keep)
                {
                    var lv = em.localVelocity;
                    if (lv.sqrMagnitude < 1e-6f) continue;
                    var wv = em.transform.TransformDirection(lv);
                    dir += pc.transform.InverseTransformDirection(wv).normalized;
                }
                pc.transform.SetParent(nozzle, false);
                pc.transform.localPosition = Vector3.zero;
                // Rotates the summed direction onto +Z, the nozzle's forward, e.g. a prefab firing
                // along +Y is turned 90 degrees to fire along +Z; if the directions cancel or none
                // were found, no correction is applied. The configured Euler rotation is applied
                // on top.
                var aim = dir.sqrMagnitude > 1e-4f ? Quaternion.FromToRotation(dir.normalized, Vector3.forward)
                    : Quaternion.identity;
                pc.transform.localRotation = Quaternion.Euler(s.plumeRotation) * aim;
                pc.transform.localScale = Vector3.one * s.plumeScale;
                foreach (var em in keep)
                {
                    // Particle sizes and velocities are multiplied by the same factor as the
                    // transform scale.
                    em.minSize *= s.plumeScale;
                    em.maxSize *= s.plumeScale;
                    em.localVelocity *= s.plumeScale;
                    em.worldVelocity *= s.plumeScale;
                    // Held off until SetThrust switches all kept emitters on together.
                    em.emit = false;

                    // With enhanced flames, the kept prefab layers are recoloured to a grey ramp
                    // at 55% of their alpha. k runs from 0.82 at the first key to 0.70 at the
                    // last, e.g. 5 keys give 0.76 at i = 2; a single key gets 0.82 because the
                    // divisor is at least 1.
                    if (s.enhancedFlames && em.colorAnimation != null)
                        for (int i = 0; i < em.colorAnimation.Length; i++)
                        {
                            float k = 0.82f - 0.12f * i / Mathf.Max(1, em.colorAnimation.Length - 1);
                            em.colorAnimation[i] = new Color(k, k, k * 0.98f,
                                em.colorAnimation[i].a * 0.55f);
                        }

                    // Registered with EffectBehaviour; OnDestroy unregisters every emitter in
                    // kspEmitters.
                    EffectBehaviour.AddParticleEmitter(em);
                    kspEmitters.Add(em);
                }
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("BDArmory plume failed, using built-in plume: " + e.Message);
                return false;
            }
        }

        // ------------------------------------------------------------- built-in
        private void AttachBuiltIn(Transform nozzle, EjectionSettings s)
        {
            // The short, fast flame core is always created, then removed from systems and
            // destroyed when enhanced flames replace it, so SetThrust never touches a destroyed
            // system.
            var flame = NewSystem(nozzle, "flame", true, false);
            var fm = flame.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.11f);
            fm.startSpeed = new ParticleSystem.MinMaxCurve(14f, 20f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.28f);
            fm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.95f, 0.75f, 1f), new Color(1f, 0.6f, 0.2f, 1f));
            fm.maxParticles = 400;
            var femit = flame.emission;
            femit.rateOverTime = 320;
            var fshape = flame.shape;
            fshape.shapeType = ParticleSystemShapeType.Cone;
            fshape.angle = 4f;
            fshape.radius = 0.02f;
            var fsol = flame.sizeOverLifetime;
            fsol.enabled = true;
            fsol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.Linear(0f, 1f, 1f, 0.3f));
            var fcol = flame.colorOverLifetime;
            fcol.enabled = true;
            // Grad fades the flame from full alpha to 0 while it shifts from pale yellow to deep
            // orange.
            fcol.color = Grad(new Color(1f, 0.9f, 0.6f), 1f, new Color(1f, 0.35f, 0.05f), 0f);
            if (s.enhancedFlames)
            {
                systems.Remove(flame);
                UnityEngine.Object.Destroy(flame.gameObject);
            }

            // SRB smoke replaces this smoke entirely, so nothing more is built.
            if (s.srbSmoke) return;
            // World-space simulation leaves puffs behind in the air as the seat moves away.
            var smoke = NewSystem(nozzle, "smoke", false, true);
            fm = smoke.main;
            fm.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.2f);
            fm.startSpeed = new ParticleSystem.MinMaxCurve(5f, 8f);
            fm.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.4f);
            fm.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
            fm.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.78f, 0.77f, 0.74f, 0.34f), new Color(0.62f, 0.61f, 0.58f, 0.24f));
            fm.maxParticles = 500;
            femit = smoke.emission;
            // Emission drops from 140 to 55 per second when enhanced flames are on.
            femit.rateOverTime = s.enhancedFlames ? 55 : 140;
            fshape = smoke.shape;
            fshape.shapeType = ParticleSystemShapeType.Cone;
            fshape.angle = 7f;
            fshape.radius = 0.03f;
            fsol = smoke.sizeOverLifetime;
            fsol.enabled = true;
            fsol.size = new ParticleSystem.MinMaxCurve(1f,
                AnimationCurve.EaseInOut(0f, 1f, 1f, 9f));
            fcol = smoke.colorOverLifetime;
            fcol.enabled = true;
            // Colour goes from warm to grey by 35% of life; alpha fades in to 0.85 at 16%, falls
            // to 0.45 at 55% and reaches 0 at the end, so puffs neither pop in nor vanish
            // abruptly.
            var grad = new Gradient();
            grad.SetKeys(new[]
                {
                    new GradientColorKey(new Color(0.95f, 0.88f, 0.76f), 0f),
                    new GradientColorKey(new Color(0.78f, 0.78f, 0.78f), 0.35f),
                },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(0.85f, 0.16f),
                    new GradientAlphaKey(0.45f, 0.55f),
                    new GradientAlphaKey(0f, 1f),
                });
            fcol.color = grad;

            // Caps particle speed at 1.5 with dampening, so smoke quickly slows and hangs near the
            // launch path.
            var lim = smoke.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = 1.5f;
            lim.dampen = 0.15f;
        }

        // -------------------------------------------------------- flame sheets
        private class FlameSheet
        {
            public Transform t;
            public Mesh mesh;
            public Color tint;
            public float length, width, flickerRate, seed;
            public Transform nozzle;
            public bool glow;
            public Color32[] colors = new Color32[4];
        }

        /// <summary>
        /// These lists let SetThrust start and stop everything together and let OnDestroy release
        /// emitters and meshes.
        /// </summary>
        private readonly List<KSPParticleEmitter> kspEmitters = new List<KSPParticleEmitter>();
        private readonly List<ParticleSystem> systems = new List<ParticleSystem>();
        private readonly List<Light> lights = new List<Light>();
        private readonly List<SrbSmoke> smokes = new List<SrbSmoke>();
        private readonly List<FlameSheet> sheets = new List<FlameSheet>();
        /// <summary>
        /// Current on/off state; SetThrust ignores calls that do not change it.
        /// </summary>
        private bool thrusting;
        /// <summary>
        /// Smoothed thrust level, 0 when off and up to about 1.45 during the ignition kick; drives
        /// sheet size and colour and light intensity.
        /// </summary>
        private float power;
        /// <summary>
        /// Seconds since the last ignition; reset by SetThrust(true) and used by Update to decay
        /// the kick.
        /// </summary>
        private float thrustAge;
        private AudioSource audioSrc;

        private void AttachFlame(Transform nozzle, EjectionSettings s, PlumeConfig p)
        {
            // Base sheet sizes in nozzle units, e.g. flameLength 1 and flameScale 1 give a
            // 1.2-long, 0.42-wide body before per-layer factors.
            float yscale = 1.2f * p.flameLength * s.flameScale;     // world length per unit
            float xscale = 0.42f * p.flameWidth * s.flameScale;

            Color coreC = p.coreColor, bodyC = p.flameColor, hazeC = p.edgeColor;
            // Flicker is floored at 0.05 so no sheet's noise freezes.
            float flick = Mathf.Max(0.05f, p.flicker);

            // Layers go from the widest, faintest haze to the narrow core, each with its own
            // flicker speed (23, 31, 39, 47 times flick) so they do not pulse together.
            AddSheet(nozzle, MatLib.FlameBody, hazeC * p.outerOpacity,
                yscale * 1.15f, xscale * 1.55f, 23f * flick, false);            // heat shimmer
            AddSheet(nozzle, MatLib.FlameBody, bodyC * p.bodyOpacity,
                yscale, xscale * 1.1f, 31f * flick, false);                      // luminous cone
            // The halo is the core enlarged by 0.25 in both factors, e.g. coreLength 0.5 gives a
            // halo 0.75 * yscale long around a 0.5 * yscale core.
            AddSheet(nozzle, MatLib.FlameCore, bodyC * 0.9f,
                yscale * (p.coreLength + 0.25f), xscale * (p.coreWidth + 0.25f), 39f * flick, false);  // tint halo
            AddSheet(nozzle, MatLib.FlameCore, coreC,
                yscale * p.coreLength, xscale * p.coreWidth, 47f * flick, false); // white-hot core

            // A square bloom sized xscale * glowSize, skipped for glow sizes of 0.01 or less.
            if (p.glowSize > 0.01f)
                AddSheet(nozzle, MatLib.SoftDot, bodyC * p.glowBrightness,
                    xscale * p.glowSize, xscale * p.glowSize, 29f * flick, true); // muzzle bloom

            // Optional flame puffs, built only for a positive fire rate.
            if (p.fireRate > 0f)
            {
                var fire = NewSystem(nozzle, "srbFire", true, false);
                fire.GetComponent<ParticleSystemRenderer>().sharedMaterial
                    = MatLib.ParticleTex(true, MatLib.Puff);
                var fm = fire.main;
                fm.startLifetime = new ParticleSystem.MinMaxCurve(0.10f * p.fireLife, 0.20f * p.fireLife);
                // Speed scales with yscale so puffs cover about the same fraction of a longer or
                // shorter flame.
                fm.startSpeed = new ParticleSystem.MinMaxCurve(5f * yscale * p.fireSpeed,
                    8f * yscale * p.fireSpeed);
                fm.startSize = new ParticleSystem.MinMaxCurve(xscale * 0.45f * p.fireSize,
                    xscale * 0.75f * p.fireSize);
                fm.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
                fm.startColor = new ParticleSystem.MinMaxGradient(coreC, bodyC);
                // The cap is rate times 0.26 s of life (just above the 0.20 maximum lifetime) plus
                // 20 headroom, clamped to 50–2000; e.g. fireRate 200 and fireLife 1 give 52 + 20 =
                // 72.
                fm.maxParticles = Mathf.Clamp(Mathf.CeilToInt(p.fireRate * 0.26f * p.fireLife) + 20, 50, 2000);
                var em = fire.emission;
                em.rateOverTime = p.fireRate;
                var sh = fire.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = p.fireSpread;
                sh.radius = 0.03f;
                var sol = fire.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f,
                    AnimationCurve.EaseInOut(0f, 0.7f, 1f, 2.10f));
                var rot = fire.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
                var col = fire.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                grad.SetKeys(new[] {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(bodyC, 0.35f),
                        new GradientColorKey(hazeC, 1f) },
                    new[] {
                        new GradientAlphaKey(0.9f, 0f),
                        new GradientAlphaKey(0.75f, 0.45f),
                        new GradientAlphaKey(0f, 1f) });
                col.color = grad;
            }

            if (p.sparkRate > 0f)
            {
                // Optional embers, additive and simulated in world space so they trail behind the
                // moving seat.
                var sparks = NewSystem(nozzle, "embers", true, true);
                var sm = sparks.main;
                sm.startLifetime = new ParticleSystem.MinMaxCurve(0.25f * p.sparkLife, 0.70f * p.sparkLife);
                sm.startSpeed = new ParticleSystem.MinMaxCurve(5f * yscale * p.sparkSpeed,
                    13f * yscale * p.sparkSpeed);
                sm.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.04f);
                sm.startColor = new ParticleSystem.MinMaxGradient(coreC, bodyC);
                // Same sizing as the fire cap, with 0.91 just above the 0.70 maximum life factor;
                // e.g. sparkRate 100 and sparkLife 1 give 91 + 20 = 111.
                sm.maxParticles = Mathf.Clamp(Mathf.CeilToInt(p.sparkRate * 0.91f * p.sparkLife) + 20, 50, 3000);
                var em = sparks.emission;
                em.rateOverTime = p.sparkRate;
                var sh = sparks.shape;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = p.sparkSpread;
                sh.radius = 0.03f;
                var col = sparks.colorOverLifetime;
                col.enabled = true;
                col.color = Grad(Color.white, 1f, hazeC, 0f);
                var r = sparks.GetComponent<ParticleSystemRenderer>();
                // Stretched by velocity so each ember draws as a short streak along its motion.
                r.renderMode = ParticleSystemRenderMode.Stretch;
                r.velocityScale = 0.02f;
                r.lengthScale = 1.3f;
            }
        }

        /// <summary>
        /// Builds a unit quad in the local XZ plane and leaves sizing to UpdateFlame through
        /// localScale (x = width, z = length); a flame sheet spans z 0..1 so it starts at the
        /// nozzle, while a glow is centred on it.
        /// </summary>
        private void AddSheet(Transform nozzle, Texture2D tex, Color tint,
            float length, float width, float flicker, bool glow)
        {
            var go = new GameObject(glow ? "flameGlow" : "flameSheet");
            go.transform.SetParent(nozzle, false);
            var mesh = new Mesh { name = "EjectionSeat_FlameSheet" };
            float y0 = glow ? -0.5f : 0f, y1 = glow ? 0.5f : 1f;
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, 0, y0), new Vector3(0.5f, 0, y0),
                new Vector3(-0.5f, 0, y1), new Vector3(0.5f, 0, y1),
            };
            mesh.uv = new[]
            {
                new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1)
            };
            // The two triangles cover the quad using its four corners.
            mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            // Bounds are set to a 4-unit cube around the origin, larger than the quad itself.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 4f);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = MatLib.ParticleTex(true, tex);
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            sheets.Add(new FlameSheet
            {
                t = go.transform, mesh = mesh, tint = tint,
                length = length, width = width, flickerRate = flicker,
                seed = UnityEngine.Random.value * 100f, nozzle = nozzle, glow = glow
            });
        }

        /// <summary>
        /// Runs after Update has set power for the frame.
        /// </summary>
        void LateUpdate()
        {
            UpdateFlame();
        }

        /// <summary>
        /// Re-aims, sizes and colours every sheet from the current power and camera.
        /// </summary>
        public void UpdateFlame()
        {
            if (sheets.Count == 0) return;
            var cam = ViewCameraOverride;
            if (cam == null && FlightCamera.fetch != null) cam = FlightCamera.fetch.mainCamera;
            if (cam == null) cam = Camera.main;
            if (cam == null) return;

            float t = Time.time;
            foreach (var s in sheets)
            {
                if (s.t == null || s.nozzle == null) continue;
                // Sheets are deactivated while power is 0.01 or less and reactivated when it rises
                // again.
                bool on = power > 0.01f;
                if (s.t.gameObject.activeSelf != on) s.t.gameObject.SetActive(on);
                if (!on) continue;

                var axis = s.nozzle.forward;
                var toCam = (cam.transform.position - s.nozzle.position);
                // Two noise samples per sheet: n2 uses an offset seed and 0.63 times the rate, so
                // width and length do not flicker in step.
                float n1 = Mathf.PerlinNoise(s.seed, t * s.flickerRate);
                float n2 = Mathf.PerlinNoise(s.seed + 7f, t * s.flickerRate * 0.63f);
                // Facing is 1 when the camera looks straight along the flame axis and 0 when it
                // sees it side-on.
                float facing = Mathf.Abs(Vector3.Dot(axis, toCam.normalized));

                if (s.glow)
                {
                    // Local Z follows camera up and local Y points back at the camera, so the XZ
                    // quad faces the viewer squarely.
                    s.t.rotation = Quaternion.LookRotation(cam.transform.up, -cam.transform.forward);
                    // The bloom grows as the view turns end-on and with the square root of power,
                    // e.g. facing 1, n1 0.5 and power 1 give 1.2 * width.
                    float g = s.width * (0.75f + 0.50f * n1) * (0.6f + 0.6f * facing) * Mathf.Sqrt(power);
                    s.t.localScale = new Vector3(g, 1, g);
                    // Brightness rises from 0.35 side-on to 1 end-on and is capped at power 1;
                    // alpha is forced to 1 because the effect is carried by the scaled RGB.
                    var gc = s.tint * Mathf.Clamp01((0.35f + 0.65f * facing) * (0.75f + 0.25f * n2) * Mathf.Min(1f, power));
                    gc.a = 1f;
                    s.colors[0] = s.colors[1] = s.colors[2] = s.colors[3] = (Color32)gc;
                    s.mesh.colors32 = s.colors;
                    continue;
                }

                // The camera direction is flattened onto the plane perpendicular to the flame so
                // the sheet only spins about its axis to face the viewer; looking straight down
                // the axis leaves nothing to project, so nozzle up is used.
                var up = Vector3.ProjectOnPlane(toCam, axis);
                if (up.sqrMagnitude < 1e-5f) up = s.nozzle.up;
                // Local Z runs along the flame and local Y toward the camera, so the XZ quad shows
                // its face.
                s.t.rotation = Quaternion.LookRotation(axis, up);
                float side = s.width * (0.86f + 0.28f * n1);
                float len = s.length * (0.90f + 0.18f * n2);
                // Length follows power linearly and width by its square root, so at the 1.45 kick
                // the flame is 1.45x longer but only about 1.2x wider.
                s.t.localScale = new Vector3(
                    side * Mathf.Sqrt(power), 1, len * power);

                // Brightness wobbles between 0.78 and 1.08 and is clamped after scaling, with
                // power capped at 1, so the kick lengthens the flame without overbrightening it.
                float bright = (0.78f + 0.30f * n2);
                var c = s.tint * Mathf.Clamp01(bright * Mathf.Min(1f, power));
                c.a = 1f;
                var c32 = (Color32)c;
                for (int i = 0; i < 4; i++) s.colors[i] = c32;
                s.mesh.colors32 = s.colors;
            }
        }

        // --------------------------------------------------------------- plumbing
        private ParticleSystem NewSystem(Transform parent, string name, bool additive, bool world)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 1f;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = world ? ParticleSystemSimulationSpace.World
                : ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = MatLib.Particle(additive);
            r.renderMode = ParticleSystemRenderMode.Billboard;
            systems.Add(ps);
            return ps;
        }

        /// <summary>
        /// Two-colour gradient whose alpha starts at aa, holds 80% of it at 30% of life, then
        /// reaches ba, e.g. aa 1 and ba 0 give 1, 0.8, 0.
        /// </summary>
        private static Gradient Grad(Color a, float aa, Color b, float ba)
        {
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0), new GradientColorKey(b, 1) },
                new[]
                {
                    new GradientAlphaKey(aa, 0),
                    new GradientAlphaKey(aa * 0.8f, 0.3f),
                    new GradientAlphaKey(ba, 1)
                });
            return g;
        }

        /// <summary>
        /// Only a change of state does anything. Ignition resets the kick clock and bursts smoke;
        /// cutoff stops emitting but lets live particles finish, while sheets and lights fade as
        /// Update lowers power.
        /// </summary>
        public void SetThrust(bool on)
        {
            if (on == thrusting) return;
            thrusting = on;
            if (on)
            {
                thrustAge = 0f;
                foreach (var sm in smokes)
                    if (sm != null) sm.Puff(30);   // massive smoke burst on ignition
            }
            foreach (var em in kspEmitters) if (em != null) em.emit = on;
            foreach (var ps in systems)
                if (ps != null)
                {
                    if (on) ps.Play();
                    else ps.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                }
            if (audioSrc != null)
            {
                if (on) audioSrc.Play(); else audioSrc.Stop();
            }
        }

        void Update()
        {
            // Target is 1.45 at ignition, about 1.15 after 0.1 s and about 1.0 by 0.4 s; power
            // climbs at 16 per second, so it reaches the peak in under 0.1 s, and falls at 6 per
            // second after cutoff.
            thrustAge += Time.deltaTime;
            // brief higher-thrust "kick" right at ignition
            float target = thrusting ? (1f + 0.45f * Mathf.Exp(-thrustAge * 11f)) : 0f;
            power = Mathf.MoveTowards(power, target, Time.deltaTime * (thrusting ? 16f : 6f));
            // Light target flickers randomly between 1.1 and 1.6 times power, scaled by the
            // plume's light intensity; each light moves toward it at 40 per second.
            float li = power * (1.1f + UnityEngine.Random.value * 0.5f)
                * (plume != null ? plume.lightIntensity : 1f);
            foreach (var l in lights) if (l != null) l.intensity = Mathf.MoveTowards(l.intensity, li, Time.deltaTime * 40f);

            smokePower = thrusting ? 1f : Mathf.MoveTowards(smokePower, 0f, Time.deltaTime / 1.6f);
            foreach (var sm in smokes) if (sm != null) sm.power = smokePower;
        }

        /// <summary>
        /// Unregisters the emitters added in AttachBDA and destroys the meshes created in AddSheet,
        /// since the objects they belong to do not own them.
        /// </summary>
        void OnDestroy()
        {
            foreach (var em in kspEmitters)
                if (em != null) EffectBehaviour.RemoveParticleEmitter(em);
            foreach (var fs in sheets)
                if (fs.mesh != null) UnityEngine.Object.Destroy(fs.mesh);
        }
    }
}
