using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// Where every bit of the exhaust comes from - the mesh, the fire, the
    /// sparks, the smoke and the light. Built from the seat variant's defaults,
    /// then overridden from cfg files in
    ///   GameData/EjectionSeats/Plumes/*.cfg
    /// keyed by the seat variant (or "all").
    ///
    /// Coordinates in that file are in the nozzle's own space: +z forward, so
    /// positive z is further up the flame, +x/+y push it sideways.
    /// </summary>
    public class PlumeConfig
    {
        public Vector3 nozzleOffset = Vector3.zero;   // pushes the nozzle model out (x mirrored on the left side)

        // ---- the flame itself
        // nozzlePitch/nozzleSplay are a CORRECTIVE tilt (degrees), zero by
        // default. Pitch tilts the nozzle toward its own forward axis; splay fans
        // each one outward toward ITS OWN side, so the pair resolves correctly
        // on either side.
        public float nozzlePitch = 0;
        public float nozzleSplay = 0;
        public float flameLength = 1f;          // overall stretch of the flame
        public float flameWidth = 1f;
        public float coreLength = 0.55f;        // how much of it is the core
        public float coreWidth = 0.55f;
        public Color coreColor;
        public Color flameColor;
        public Color edgeColor;
        public float bodyOpacity = 0.7f;
        public float outerOpacity = 0.4f;
        public float flicker = 1f;              // how much it breathes
        public float glowSize = 1.7f;           // the additive glow that sits on top of it
        public float glowBrightness = 0.55f;
        public float lightRange = 7f;
        public float lightIntensity = 1f;

        // ---- particles (amount at full throttle)
        public float fireRate = 260f;
        public float fireSize = 1f;
        public float fireSpeed = 1f;
        public float fireLife = 1f;
        public float fireSpread = 9f;           // a tight cone along the nozzle centreline

        // bursty sparks, like SRB sparking
        public float sparkRate = 160f;
        public float sparkSpeed = 1f;
        public float sparkLife = 1f;
        public float sparkSpread = 18f;

        // ---- the smoke
        public float smokeAmount = 1f;
        public float smokeLife = 9f;
        public float smokeSize = 1f;
        public float smokeStart = 0.45f;
        public float smokeOpacity = 1f;
        public Color smokeColor = new Color(0.96f, 0.95f, 0.93f);

        public string name = "";

        #region Loading

        public static string Folder => Path.Combine(KSPUtil.ApplicationRootPath, "GameData/EjectionSeats/Plumes");

        // seat variant -> cfg node, re-read from the folder at most every couple of seconds.
        private static Dictionary<string, ConfigNode> nodes = new Dictionary<string, ConfigNode>();
        /// <summary>
        /// Starting far in the past makes the first call always read the folder.
        /// </summary>
        private static float lastLoad = -100f;

        /// <summary>
        /// The built-in plume for a seat variant, before any cfg is applied.
        /// </summary>
        public static PlumeConfig Defaults(SeatVariant v, EjectionSettings s)
        {
            // sparkRate scales with flame length: a length of 1.5 gives 240.
            return new PlumeConfig
            {
                flameLength = v.flameLength,
                flameWidth = v.flameWidth,
                coreColor = Color.Lerp(v.flameCore, Color.white, 0.45f),
                flameColor = Color.Lerp(v.flameMid, v.flameCore, 0.55f),
                edgeColor = Color.Lerp(v.flameOuter, v.flameMid, 0.5f),
                sparkRate = Mathf.Round(160f * v.flameLength),
                smokeLife = s.srbSmokeLifetime,
            };
        }

        public static PlumeConfig For(SeatVariant v, EjectionSettings s)
        {
            // Each call returns a fresh instance, so cfg overrides never touch another caller's
            // config.
            // A null variant takes the first entry's defaults, as SeatRocketFX does.
            var c = Defaults(v ?? SeatVariant.All[0], s);
            Reload();
            if (v != null)
            {
                // An exact seat id wins over "all"; with neither, the built-in defaults are
                // returned unchanged.
                if (nodes.TryGetValue(v.id, out var n) || nodes.TryGetValue("all", out n))
                {
                    // Apply sets fields in order, so a failure part-way keeps the keys already
                    // applied.
                    try { c.Apply(n); Log.Dbg("plume '" + c.name + "' applied to " + v.id); }
                    catch (System.Exception e) { Log.Warn("plume config for " + v.id + " is broken: " + e.Message); }
                }
            }
            return c;
        }

        private static void Reload()
        {
            // Real time keeps the throttle working while game time is paused.
            if (Time.realtimeSinceStartup - lastLoad < 2f) return;   // watch the folder occasionally, not every frame
            lastLoad = Time.realtimeSinceStartup;
            // Each reload replaces the whole table, so removed files or nodes drop out.
            var fresh = new Dictionary<string, ConfigNode>();
            try
            {
                if (Directory.Exists(Folder))
                {
                    var files = Directory.GetFiles(Folder, "*.cfg");
                    // Sorting makes precedence repeatable: for the same key, "b.cfg" overrides
                    // "a.cfg", and a later node overrides an earlier one in the same file.
                    System.Array.Sort(files, System.StringComparer.OrdinalIgnoreCase);
                    foreach (var f in files)
                    {
                        var root = ConfigNode.Load(f);
                        if (root == null) continue;
                        foreach (var n in root.GetNodes("EJECTION_PLUME"))
                        {
                            // A node without a seat value applies to "all"; the lookup is
                            // case-sensitive.
                            string key = (n.GetValue("seat") ?? "all").Trim();
                            fresh[key] = n;   // a later file takes precedence
                        }
                    }
                }
            }
            catch (System.Exception e) { Log.Warn("Failed to read plume configs: " + e.Message); }
            nodes = fresh;
        }

        private void Apply(ConfigNode n)
        {
            if (n.HasValue("name")) name = n.GetValue("name").Trim();
            V(n, "nozzleOffset", ref nozzleOffset);
            F(n, "nozzlePitch", ref nozzlePitch);
            F(n, "nozzleSplay", ref nozzleSplay);
            F(n, "flameLength", ref flameLength);
            F(n, "flameWidth", ref flameWidth);
            F(n, "coreLength", ref coreLength);
            F(n, "coreWidth", ref coreWidth);
            C(n, "coreColor", ref coreColor);
            C(n, "flameColor", ref flameColor);
            C(n, "edgeColor", ref edgeColor);
            F(n, "bodyOpacity", ref bodyOpacity);
            F(n, "outerOpacity", ref outerOpacity);
            F(n, "flicker", ref flicker);
            F(n, "glowSize", ref glowSize);
            F(n, "glowBrightness", ref glowBrightness);
            F(n, "lightRange", ref lightRange);
            F(n, "lightIntensity", ref lightIntensity);
            F(n, "fireRate", ref fireRate);
            F(n, "fireSize", ref fireSize);
            F(n, "fireSpeed", ref fireSpeed);
            F(n, "fireLife", ref fireLife);
            F(n, "fireSpread", ref fireSpread);
            F(n, "sparkRate", ref sparkRate);
            F(n, "sparkSpeed", ref sparkSpeed);
            F(n, "sparkLife", ref sparkLife);
            F(n, "sparkSpread", ref sparkSpread);
            F(n, "smokeAmount", ref smokeAmount);
            F(n, "smokeLife", ref smokeLife);
            F(n, "smokeSize", ref smokeSize);
            F(n, "smokeStart", ref smokeStart);
            F(n, "smokeOpacity", ref smokeOpacity);
            C(n, "smokeColor", ref smokeColor);
        }

        // ---- parsing ------------------------------------------------------------
        // Culture-independent, with any trailing "//" comment stripped. A key that
        // won't parse (or parses to NaN/infinity) keeps its built-in default.

        private static void F(ConfigNode n, string k, ref float v)
        {
            if (!n.HasValue(k)) return;
            if (float.TryParse(Strip(n.GetValue(k)), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                && !float.IsNaN(f) && !float.IsInfinity(f)) v = f;
        }

        /// <summary>
        /// Any part that fails to parse rejects the whole value.
        /// </summary>
        private static float[] Nums(string s)
        {
            var parts = Strip(s).Split(',');
            var r = new float[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out r[i])) return null;
            return r;
        }

        private static void V(ConfigNode n, string k, ref Vector3 v)
        {
            if (!n.HasValue(k)) return;
            var a = Nums(n.GetValue(k));
            // Components past the third are ignored; fewer than three keep the default.
            if (a != null && a.Length >= 3) v = new Vector3(a[0], a[1], a[2]);
        }

        private static void C(ConfigNode n, string k, ref Color c)
        {
            if (!n.HasValue(k)) return;
            var a = Nums(n.GetValue(k));
            // Each channel is clamped to 0–1 and alpha is always 1: "1.2, 0.5, -0.1" gives (1,
            // 0.5, 0).
            if (a != null && a.Length >= 3) c = new Color(Mathf.Clamp01(a[0]), Mathf.Clamp01(a[1]), Mathf.Clamp01(a[2]));
        }

        private static string Strip(string s)
        {
            // "0.5 // note" becomes "0.5".
            int i = s.IndexOf("//");
            return (i >= 0 ? s.Substring(0, i) : s).Trim();
        }

        #endregion

        // ---- fitting the cfg's nozzle pose onto the nozzle itself ---------------
        public void FitNozzle(Transform n)
        {
            if (n == null) return;
            // The offset is written for the right-hand nozzle; a nozzle on the
            // left side gets its x mirrored.
            float s = n.localPosition.x < -0.005f ? -1f : 1f;
            n.localPosition += new Vector3(nozzleOffset.x * s, nozzleOffset.y, nozzleOffset.z);

            // corrective tilt each way, in the nozzle's parent space. The side
            // (left/right) is taken from the nozzle's own x.
            if (Mathf.Abs(nozzlePitch) < 0.0001f && Mathf.Abs(nozzleSplay) < 0.0001f) return;
            Vector3 d = n.localRotation * Vector3.forward;
            if (Mathf.Abs(nozzlePitch) > 0.0001f)
                d = Vector3.RotateTowards(d, Vector3.forward, nozzlePitch * Mathf.Deg2Rad, 0f);
            if (Mathf.Abs(nozzleSplay) > 0.0001f)
                d = Vector3.RotateTowards(d, Vector3.right * s, nozzleSplay * Mathf.Deg2Rad, 0f);
            // The roll is rebuilt with local +z as the up hint, replacing any roll the nozzle had.
            n.localRotation = Quaternion.LookRotation(d, Vector3.forward);
        }
    }
}
