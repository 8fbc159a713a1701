// Stand-in for KSP (Assembly-CSharp): the flight world - one flat body (ground y = 0, +Y up), its air, gravity, time and orbits.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;
    public Vector3d(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3d zero => new Vector3d();
    public double sqrMagnitude => x * x + y * y + z * z;
    public double magnitude => Math.Sqrt(sqrMagnitude);
    public Vector3d xzy => new Vector3d(x, z, y);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3d operator -(Vector3d a) => new Vector3d(-a.x, -a.y, -a.z);
    public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.x * d, a.y * d, a.z * d);
    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);
    public static implicit operator Vector3(Vector3d v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
    public override string ToString() => "[" + x.ToString("F3") + ", " + y.ToString("F3") + ", " + z.ToString("F3") + "]";
}

// Pressure p = 101.325 exp(-h/5600) kPa up to atmosphereDepth, 288.15 K, ideal-gas density (1.225 kg/m³ at the ground).
public class CelestialBody : MonoBehaviour
{
    public bool atmosphere = true;
    public double atmosphereDepth = 70000;
    public double GetAltitude(Vector3d position) => position.y;
    public double GetPressure(double altitude) => altitude >= atmosphereDepth ? 0 : 101.325 * Math.Exp(-Math.Max(0, altitude) / 5600);
    /// <summary>
    /// In KSP temperature changes with altitude and position on the body, but here it is fixed.
    /// </summary>
    public double GetTemperature(double altitude) => 288.15;
    public double GetDensity(double pressure, double temperature) => temperature > 0 ? pressure * 1000 / (287.053 * temperature) : 0;
    /// <summary>
    /// This is always zero, as if the body did not spin, whereas KSP gives the velocity of the
    /// rotating surface at that position.
    /// </summary>
    public Vector3d getRFrmVel(Vector3d position) => Vector3d.zero;
    internal double Density(double altitude) => GetDensity(GetPressure(altitude), GetTemperature(altitude));
}

public static class FlightGlobals
{
    static FlightGlobals() { KSPHost.Hook(); }
    static Vessel active;
    static readonly List<Vessel> loaded = new List<Vessel>();
    internal static CelestialBody body;
    public static bool ready;
    public static Vessel ActiveVessel => active ? active : null;
    public static List<Vessel> VesselsLoaded { get { loaded.RemoveAll(v => v == null); return loaded; } }
    public static bool ForceSetActiveVessel(Vessel v) { active = v; return true; }
    /// <summary>
    /// refPos is ignored and the single body is returned, whereas KSP picks the body whose sphere
    /// of influence holds the position.
    /// </summary>
    public static CelestialBody getMainBody(Vector3d refPos) => body ? body : null;
    /// <summary>
    /// This is a fixed 9.81 m/s² straight down at any height, whereas KSP's gravity points at the
    /// body's centre and weakens with distance.
    /// </summary>
    public static Vector3d getGeeForceAtPosition(Vector3d pos, CelestialBody mainBody) => new Vector3d(0, -9.81, 0);
    /// <summary>
    /// The up axis is always +Y because the ground here is flat, whereas KSP's up axis points away
    /// from the body's centre.
    /// </summary>
    public static Vector3d getUpAxis(Vector3d position) => new Vector3d(0, 1, 0);
    internal static void Clear() { active = null; loaded.Clear(); body = null; ready = false; }
}

/// <summary>
/// Universal time here is only Unity's scaled game time, whereas KSP keeps a universal time of its
/// own.
/// </summary>
public class Planetarium : MonoBehaviour { public static double GetUniversalTime() => Time.time; }
public class Krakensbane : MonoBehaviour { public static Vector3d GetFrameVelocity() => Vector3d.zero; }

// State vectors only (the mod swaps axes xzy); positions run on in a straight line from the epoch.
public class Orbit
{
    internal Vector3d pos, vel;
    internal double epoch;
    public void UpdateFromStateVectors(Vector3d pos, Vector3d vel, CelestialBody refBody, double UT)
    { this.pos = pos; this.vel = vel; epoch = UT; }
    public Vector3d getRelativePositionAtUT(double UT) => pos + vel * (UT - epoch);
    public Vector3d getOrbitalVelocityAtUT(double UT) => vel;
}

public class TimeWarp : MonoBehaviour
{
    public enum Modes { HIGH, LOW }
    static readonly float[] high = { 1, 5, 10, 50, 100, 1000, 10000, 100000 }, low = { 1, 2, 3, 4 };
    public static Modes WarpMode = Modes.HIGH;
    public static int CurrentRateIndex;
    public static float CurrentRate => (WarpMode == Modes.HIGH ? high : low)[CurrentRateIndex];
    // Only physics (LOW) warp scales Time; HIGH warp just keeps the rate.
    public static void SetRate(int rateIndex, bool instant, bool postScreenMessage = true)
    {
        CurrentRateIndex = Mathf.Clamp(rateIndex, 0, (WarpMode == Modes.HIGH ? high : low).Length - 1);
        // instant and postScreenMessage are ignored, so the rate changes at once and no message
        // appears, whereas KSP can ramp the rate and announce it on screen.
        Time.timeScale = WarpMode == Modes.LOW ? CurrentRate : 1f;
    }
}

public class ScreenMessage
{
    public string message;
    public float duration;
    public ScreenMessageStyle style;
}

public class ScreenMessages : MonoBehaviour
{
    public static ScreenMessage PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Console.WriteLine("[ScreenMessage] " + message);
        KSPHost.Messages.Add(message);
        return new ScreenMessage { message = message, duration = duration, style = style };
    }
    public static ScreenMessage PostScreenMessage(string message, float duration = 3f) => PostScreenMessage(message, duration, ScreenMessageStyle.UPPER_CENTER);
}

/// <summary>
/// The body is empty, whereas KSP redraws the part's right-click window.
/// </summary>
public static class MonoUtilities { public static void RefreshPartContextWindow(Part part) { } }
public class GameSettings { public static float SHIP_VOLUME = 1f; }
public static class KSPUtil { public static string ApplicationRootPath { get; internal set; } = ""; }

public class CameraManager : MonoBehaviour
{
    public enum CameraMode { Flight, Map, External, IVA, Internal }
    public static CameraManager Instance { get; internal set; }
    public CameraMode currentCameraMode;
}
// Follows the active vessel from 15 m behind and 4 m above, looking at it.
public class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch { get; internal set; }
    public Camera mainCamera;
    void LateUpdate()
    {
        var v = FlightGlobals.ActiveVessel;
        if (!v || !mainCamera) return;
        Vector3 c = v.CoMD;
        mainCamera.transform.position = c + new Vector3(0f, 4f, -15f);
        mainCamera.transform.LookAt(c);
    }
}

// Leaves a Rigidbody on the object (velocity taken from the part at that point) and returns it as .rb.
public class physicalObject : MonoBehaviour
{
    public Rigidbody rb;
    public float maxDistance = 2500f;
    public static physicalObject ConvertToPhysicalObject(Part part, GameObject obj)
    {
        var po = obj.GetComponent<physicalObject>() ?? obj.AddComponent<physicalObject>();
        po.rb = obj.GetComponent<Rigidbody>() ?? obj.AddComponent<Rigidbody>();
        if (part != null && part.rb != null) po.rb.velocity = part.rb.GetPointVelocity(obj.transform.position);
        return po;
    }
}

public class KSPParticleEmitter : MonoBehaviour
{
    public bool emit = true;
    public float minSize = 1f, maxSize = 1f;
    public Vector3 localVelocity, worldVelocity;
    public Color[] colorAnimation = { Color.white, Color.white, Color.white, Color.white, Color.white };
    public Material material;
}
public class EffectBehaviour : MonoBehaviour
{
    internal static readonly List<KSPParticleEmitter> emitters = new List<KSPParticleEmitter>();
    public static void AddParticleEmitter(KSPParticleEmitter emitter) { if (!emitters.Contains(emitter)) emitters.Add(emitter); }
    public static void RemoveParticleEmitter(KSPParticleEmitter emitter) => emitters.Remove(emitter);
}

// Ground contact, landing and going off rails, once per physics step (Engine.FixedStepped).
static class KSPWorld
{
    internal static uint lastId;
    internal static uint NextId() => ++lastId;

    // The lowest point of an object's (non-trigger) colliders, or its position when it has none.
    internal static float Lowest(GameObject g)
    {
        float low = float.PositiveInfinity;
        foreach (var c in g.GetComponentsInChildren<Collider>(true)) if (c && !c.isTrigger) low = Math.Min(low, c.bounds.min.y);
        return float.IsInfinity(low) ? g.transform.position.y : low;
    }

    // A body at or below the ground is put on it and stops; true when it touches the ground.
    static bool Clamp(Rigidbody rb, out float impact)
    {
        impact = 0f;
        float low = Lowest(rb.gameObject);
        if (low > 0.02f) return false;
        impact = Math.Max(0f, -rb.velocity.y);
        if (low < 0f) rb.position = rb.position + new Vector3(0f, -low, 0f);
        if (rb.velocity.y < 0f) { rb.velocity = Vector3.zero; rb.angularVelocity = Vector3.zero; }
        return true;
    }

    internal static void Step()
    {
        if (!HighLogic.LoadedSceneIsFlight) return;
        var done = new HashSet<Rigidbody>();
        foreach (var v in FlightGlobals.VesselsLoaded.ToArray())
        {
            if (!v || !v.rootPart) continue;
            if (v.packed && ++v.packedSteps >= 10) v.GoOffRails();
            var rb = v.rootPart.rb;
            float impact = 0f;
            bool ground = rb ? Clamp(rb, out impact) : v.packed ? v.Landed : Lowest(v.rootPart.gameObject) <= 0.02f;
            if (rb) done.Add(rb);
            v.Landed = ground;
            v.situation = ground ? Vessel.Situations.LANDED : v.CoMD.y < 70000 ? Vessel.Situations.FLYING : Vessel.Situations.SUB_ORBITAL;
            foreach (var p in v.parts) if (p) p.GroundContact = ground;
            var eva = v.isEVA ? v.rootPart.FindModuleImplementing<KerbalEVA>() : null;
            if (eva && !v.packed) eva.Step(ground, impact);
        }
        foreach (var rb in Engine.Live<Rigidbody>())
        {
            if (done.Contains(rb) || rb.isKinematic || !rb.gameObject.activeInHierarchy) continue;
            bool nested = false;
            for (var t = rb.transform.parent; t != null && !nested; t = t.parent) nested = t.GetComponent<Rigidbody>() != null;
            if (!nested) Clamp(rb, out _);
        }
    }
}
