/*
 * Reads the ejection seat's tuning values from a config file under GameData and serves them as one
 * cached object. Get returns the cached instance for up to 2 seconds of real time. After that it
 * compares the file's last write time and reloads only when the time has changed, so edits to the
 * file take effect during play without a reread on every call. Load starts from the field
 * initializers and overrides each key found, using small per-type helpers that keep the existing
 * value when a key is missing or does not parse. Log adds a fixed prefix to messages and sends
 * debug output only when the debug setting is on.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace EjectionSeats
{
    public class EjectionSettings
    {
        public static string FilePath
        { get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/EjectionSeats/Settings.cfg"); } }

        /// <summary>
        /// A reload replaces this with a new object, so a caller that kept an older reference keeps
        /// the old values.
        /// </summary>
        static EjectionSettings cached;
        static float lastLoad = -100f;
        static DateTime loadedStamp;

        public static EjectionSettings Get()
        {
            // lastLoad is reset before the file check, so the timestamp is read at most once per
            // 2-second window; calls at 10.0 s and 11.5 s share one result, and a call at 12.1 s
            // checks the file again.
            if (cached != null && Time.realtimeSinceStartup - lastLoad <= 2f) return cached;
            lastLoad = Time.realtimeSinceStartup;

            // A missing or unreadable file leaves stamp at DateTime.MinValue, which is also
            // loadedStamp's default. A missing file therefore loads defaults only on the first
            // call, and deleting the file later causes one reload back to defaults.
            DateTime stamp = DateTime.MinValue;
            try { if (File.Exists(FilePath)) stamp = File.GetLastWriteTimeUtc(FilePath); } catch { }
            // A null cache always forces a load, whatever the stamp.
            if (cached == null || stamp != loadedStamp) { cached = Load(); loadedStamp = stamp; }
            return cached;
        }

        /// <summary>
        /// Read and parse errors are caught and logged, never thrown. If an error occurs partway
        /// through, the keys read before it keep their file values and the rest keep their
        /// defaults.
        /// </summary>
        static EjectionSettings Load()
        {
            var s = new EjectionSettings();
            try
            {
                if (!File.Exists(FilePath)) return s;
                var file = ConfigNode.Load(FilePath);
                if (file == null) return s;

                // Keys may sit inside an EJECTION_SEAT_SETTINGS node or directly at the top level
                // of the file.
                ConfigNode n = file.GetNode("EJECTION_SEAT_SETTINGS") ?? file;

                F(n, "seatMassPerCrew",        ref s.seatMassPerCrew);
                F(n, "seatCostPerCrew",        ref s.seatCostPerCrew);
                F(n, "hatchRadius",            ref s.hatchRadius);
                F(n, "hatchStartHeight",       ref s.hatchStartHeight);
                F(n, "subdivideEdge",          ref s.subdivideEdge);
                F(n, "canopyMinScore",         ref s.canopyMinScore);
                L(n, "strongCanopyWords",      ref s.strongCanopyWords);
                L(n, "weakCanopyWords",        ref s.weakCanopyWords);
                L(n, "ignoreCanopyWords",      ref s.ignoreCanopyWords);
                F(n, "cutMinFacing",           ref s.cutMinFacing);
                F(n, "interiorGlow",           ref s.interiorGlow);
                S(n, "chutePart",              ref s.chutePart);
                F(n, "handoverAltitude",       ref s.handoverAltitude);
                F(n, "kerbalCrashTolerance",   ref s.kerbalCrashTolerance);
                F(n, "canopyEjectSpeed",       ref s.canopyEjectSpeed);
                F(n, "canopyBackSpeed",        ref s.canopyBackSpeed);
                F(n, "canopySpin",             ref s.canopySpin);
                B(n, "preferVehicleUp",        ref s.preferVehicleUp);
                F(n, "vehicleUpWeight",        ref s.vehicleUpWeight);
                F(n, "prepTime",               ref s.prepTime);
                F(n, "sitDownTime",            ref s.sitDownTime);
                F(n, "sequenceInterval",       ref s.sequenceInterval);
                F(n, "railExtraLength",        ref s.railExtraLength);
                F(n, "separationDelay",        ref s.separationDelay);
                F(n, "seatMaxRecline",         ref s.seatMaxRecline);
                F(n, "seatDragArea",           ref s.seatDragArea);
                F(n, "kerbalDragArea",         ref s.kerbalDragArea);
                F(n, "seatMass",               ref s.seatMass);
                B(n, "kerbalsFeelGForce",      ref s.kerbalsFeelGForce);
                V(n, "ivaToEvaOffset",         ref s.ivaToEvaOffset);
                B(n, "autoFitKerbal",          ref s.autoFitKerbal);
                V(n, "kerbalFitAdjust",        ref s.kerbalFitAdjust);
                F(n, "pelvisAboveCushion",     ref s.pelvisAboveCushion);
                F(n, "packHalfDepth",          ref s.packHalfDepth);
                F(n, "canopyDrag",             ref s.canopyDrag);
                F(n, "canopyMass",             ref s.canopyMass);
                F(n, "canopyTrailTime",        ref s.canopyTrailTime);
                F(n, "seatScale",              ref s.seatScale);
                F(n, "chuteSemiFraction",      ref s.chuteSemiFraction);
                V(n, "kerbalSeatOffset",       ref s.kerbalSeatOffset);
                V(n, "kerbalSeatRotation",     ref s.kerbalSeatRotation);
                V(n, "internalRotation",       ref s.internalRotation);
                S(n, "animBrace",              ref s.animBrace);
                S(n, "animSeated",             ref s.animSeated);
                S(n, "animFreefall",           ref s.animFreefall);
                S(n, "animChute",              ref s.animChute);
                S(n, "animLanded",             ref s.animLanded);
                F(n, "chuteDiameter",          ref s.chuteDiameter);
                F(n, "chuteDescentRate",       ref s.chuteDescentRate);
                F(n, "chuteMaxG",              ref s.chuteMaxG);
                F(n, "chuteMinDensity",        ref s.chuteMinDensity);
                V(n, "chuteRiserPoint",        ref s.chuteRiserPoint);
                S(n, "seatTheme",              ref s.seatTheme);
                B(n, "enhancedFlames",         ref s.enhancedFlames);
                B(n, "srbSmoke",               ref s.srbSmoke);
                F(n, "srbSmokeAmount",         ref s.srbSmokeAmount);
                F(n, "srbSmokeLifetime",       ref s.srbSmokeLifetime);
                B(n, "seatAsPart",             ref s.seatAsPart);
                B(n, "kerbalPoses",            ref s.kerbalPoses);
                F(n, "flameScale",             ref s.flameScale);
                B(n, "useBDAPlumes",           ref s.useBDAPlumes);
                S(n, "plumePrefab",            ref s.plumePrefab);
                F(n, "plumeScale",             ref s.plumeScale);
                V(n, "plumeRotation",          ref s.plumeRotation);
                S(n, "rocketSound",            ref s.rocketSound);
                S(n, "canopySound",            ref s.canopySound);
                B(n, "focusEjectedKerbal",     ref s.focusEjectedKerbal);
                B(n, "ivaHelmetRespawn",       ref s.ivaHelmetRespawn);
                F(n, "restoreCollisionsAfter", ref s.restoreCollisionsAfter);
                F(n, "debrisLifetime",         ref s.debrisLifetime);
                F(n, "seatLifetime",           ref s.seatLifetime);
                // None of the helpers F, B, S, V and L handles integers, so this key is parsed
                // inline. mir is only copied back on success, so a bad value leaves the previous
                // count in place.
                int mir = s.maxInteriorRenderers;
                if (n.HasValue("maxInteriorRenderers") &&
                    int.TryParse(n.GetValue("maxInteriorRenderers"), out mir)) s.maxInteriorRenderers = mir;
                B(n, "debug",                  ref s.debug);
            }
            catch (Exception e)
            {
                Log.Warn("Failed to read settings: " + e.Message);
            }
            return s;
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" works on any system locale, while "0,5"
        /// fails and keeps the default.
        /// </summary>
        static void F(ConfigNode n, string k, ref float v)
        { float x; if (n.HasValue(k) && float.TryParse(n.GetValue(k), NumberStyles.Float, CultureInfo.InvariantCulture, out x)) v = x; }
        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any letter case; values such as "1" or "yes"
        /// leave the field unchanged.
        /// </summary>
        static void B(ConfigNode n, string k, ref bool v)
        { bool x; if (n.HasValue(k) && bool.TryParse(n.GetValue(k), out x)) v = x; }
        /// <summary>
        /// Any present value is taken without checking; only the surrounding whitespace is trimmed.
        /// </summary>
        static void S(ConfigNode n, string k, ref string v)
        { if (n.HasValue(k)) v = n.GetValue(k).Trim(); }
        /// <summary>
        /// A value that ParseVector3 rejects by throwing is ignored, and the field keeps its
        /// previous vector.
        /// </summary>
        static void V(ConfigNode n, string k, ref Vector3 v)
        { if (!n.HasValue(k)) return; try { v = ConfigNode.ParseVector3(n.GetValue(k)); } catch { } }
        /// <summary>
        /// Example: "Canopy; Bubble,glass" becomes { "canopy", "bubble", "glass" }. The parsed list
        /// replaces the defaults entirely rather than adding to them.
        /// </summary>
        static void L(ConfigNode n, string k, ref string[] v)
        {
            if (!n.HasValue(k)) return;
            var parts = n.GetValue(k).Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim().ToLowerInvariant();
            v = parts;
        }

        /// <summary>
        /// These three have no initializer, so they stay false unless the file sets them to true.
        /// </summary>
        public bool   preferVehicleUp;
        public bool   kerbalsFeelGForce;
        public bool   debug;

        public float  seatMassPerCrew        = 0.08f;
        public float  seatCostPerCrew        = 450f;

        public float hatchRadius       = 0.48f;
        public float hatchStartHeight  = 0.5f;
        public float subdivideEdge     = 0.20f;
        public float canopyMinScore    = 6f;
        /// <summary>
        /// The matching code elsewhere can compare these directly with lowercased text, because L
        /// stores every word from the file in lowercase.
        /// </summary>
        public string[] strongCanopyWords  = { "canopy", "bubble" };
        public string[] weakCanopyWords    = { "glass", "window", "windshield", "windscreen", "hatch", "door", "lid", "visor" };
        public string[] ignoreCanopyWords  = { "flag", "decal", "light", "lamp", "emissive", "beacon" };
        public float cutMinFacing      = 0.35f;
        public float interiorGlow      = 0.30f;
        public float canopyDrag        = 0.08f;
        public float canopyMass        = 0.08f;
        public float canopyTrailTime   = 1.4f;
        public float canopyEjectSpeed  = 14f;
        public float canopyBackSpeed   = 4f;
        public float canopySpin        = 3f;
        public float vehicleUpWeight   = 0.35f;

        public float prepTime          = 0.30f;
        public float sitDownTime       = 0.45f;
        public float sequenceInterval  = 0.35f;
        public float railExtraLength   = 0.8f;
        public float separationDelay   = 0.9f;
        public float seatMaxRecline    = 55f;
        public float seatDragArea      = 0.25f;
        public float kerbalDragArea    = 0.30f;
        public float seatMass          = 0.06f;
        public Vector3 ivaToEvaOffset  = new Vector3(0f, 0.08f, 0f);
        public bool  autoFitKerbal     = true;
        public Vector3 kerbalFitAdjust = Vector3.zero;
        public float pelvisAboveCushion = 0.06f;
        public float packHalfDepth      = 0.06f;
        /// <summary>
        /// ModuleEjectionSeatPart multiplies both its model size and its box collider by this
        /// value.
        /// </summary>
        public float seatScale         = 0.68f;
        public Vector3 kerbalSeatOffset   = new Vector3(0f, -0.40f, -0.05f);
        public Vector3 kerbalSeatRotation = Vector3.zero;
        public Vector3 internalRotation   = new Vector3(90f, 180f, 0f);
        public string animBrace           = "idle";
        public string animSeated          = "seatIdle";
        public string animFreefall        = "swimIdle";
        public string animChute           = "chuteIdle";
        public string animLanded          = "idle";
        public string chutePart        = "";
        public float handoverAltitude  = 25f;
        public float kerbalCrashTolerance = 50f;
        public float chuteDiameter     = 6f;
        public float chuteDescentRate  = 7f;
        public float chuteMaxG         = 12f;
        public float chuteMinDensity   = 0.002f;
        public Vector3 chuteRiserPoint = new Vector3(0f, 0.05f, -0.26f);
        public float chuteSemiFraction = 0.45f;
        public string seatTheme        = "auto";
        public bool enhancedFlames     = true;
        public bool srbSmoke           = true;
        public float srbSmokeAmount    = 1f;
        public float srbSmokeLifetime  = 9f;
        /// <summary>
        /// When false, SeatPartHandoff.Begin returns at once and no seat part vessel is created.
        /// </summary>
        public bool seatAsPart         = true;
        public bool kerbalPoses        = true;
        public float flameScale        = 1f;
        public bool useBDAPlumes       = true;
        public string plumePrefab      = "BDArmory/Models/exhaust/smallExhaust";
        public float plumeScale        = 0.45f;
        public Vector3 plumeRotation   = Vector3.zero;
        public string rocketSound      = "Squad/Sounds/sound_rocket_mini";
        public string canopySound      = "Squad/Sounds/sound_decoupler_fire";
        public bool focusEjectedKerbal = true;
        public bool ivaHelmetRespawn   = true;
        public float restoreCollisionsAfter = 4f;
        public float debrisLifetime    = 45f;
        public float seatLifetime      = 60f;
        public int   maxInteriorRenderers = 1500;
    }

    /// <summary>
    /// Info, Warn and Error always write to the Unity log. Dbg and DebugOn call
    /// EjectionSettings.Get, so they can trigger the timestamp check and a reload.
    /// </summary>
    public static class Log
    {
        public static void Info(string m)  { Debug.Log("[EjectionSeats] " + m); }
        public static void Warn(string m)  { Debug.LogWarning("[EjectionSeats] " + m); }
        public static void Error(string m) { Debug.LogError("[EjectionSeats] " + m); }
        /// <summary>
        /// The message string is built by the caller before this check, so a concatenated message
        /// costs the same even when debug output is off.
        /// </summary>
        public static void Dbg(string m)   { if (EjectionSettings.Get().debug) Debug.Log("[EjectionSeats:dbg] " + m); }
        public static bool DebugOn { get { return EjectionSettings.Get().debug; } }
    }

    public class EjectionGenerated : MonoBehaviour { }
}
