// Stand-in for KSP (Assembly-CSharp): Part, AvailablePart, Vessel, the editor's ship, and the game's vessel spawning.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public Vessel vessel;
    public Rigidbody rb;              // in flight every part of a vessel shares its root's body
    public Part parent;
    public List<PartModule> Modules = new List<PartModule>();
    BaseEventList events;
    public BaseEventList Events { get { if (events == null || events.part != this) events = new BaseEventList { part = this }; return events; } }
    public int CrewCapacity;
    public float mass;                // dry mass from the config, tonnes (modules' IPartMassModifier add to it: KSPHost.Mass)
    public float crashTolerance = 9f;
    public double gTolerance = 50000;
    public Transform airlock;
    public uint flightID, persistentId;
    public List<ProtoCrewMember> protoModuleCrew = new List<ProtoCrewMember>();
    public List<Part> symmetryCounterparts = new List<Part>();
    public InternalModel internalModel;
    public bool packed, GroundContact, WaterContact, ShieldedFromAirstream;

    public List<T> FindModelComponents<T>() where T : Component
    {
        var m = transform.Find("model");
        return new List<T>((m != null ? m : transform).GetComponentsInChildren<T>(true));
    }

    public T FindModuleImplementing<T>() where T : class
    {
        foreach (var m in Modules) if (m && m is T t) return t;
        return null;
    }

    // Copies the interior prefab named by the part's INTERNAL config (PartLoader.GetInternalPart) and seats the crew.
    public void CreateInternalModel()
    {
        if (internalModel) return;
        var name = partInfo != null && partInfo.internalConfig != null ? partInfo.internalConfig.GetValue("name") : null;
        var proto = name == null ? null : PartLoader.GetInternalPart(name);
        if (!proto) return;
        var go = Instantiate(proto.gameObject, null);
        go.name = name;
        go.SetActive(true);
        var im = go.GetComponent<InternalModel>();
        im.part = this;
        im.seats = new List<InternalSeat>();
        foreach (var s in proto.seats)
            im.seats.Add(new InternalSeat { seatTransformName = s.seatTransformName, seatTransform = KSPHost.FindDeep(go.transform, s.seatTransformName), internalModel = im });
        internalModel = im;
        foreach (var c in protoModuleCrew) KSPHost.Seat(this, c);
    }
}

public class AvailablePart
{
    public string name, title;
    public float cost;
    public ConfigNode partConfig, internalConfig;
    public Part partPrefab;
}

public class Vessel : MonoBehaviour
{
    public enum Situations { LANDED = 1, SPLASHED = 2, PRELAUNCH = 4, FLYING = 8, SUB_ORBITAL = 16, ORBITING = 32, ESCAPING = 64, DOCKED = 128 }
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public string vesselName;
    public VesselType vesselType;
    public bool isEVA, loaded, packed, Landed, Splashed;
    public Situations situation = Situations.FLYING;
    internal Vector3 railVel;          // velocity kept while packed
    internal int packedSteps;

    public bool LandedOrSplashed => Landed || Splashed;
    Rigidbody Body => rootPart && rootPart.rb ? rootPart.rb : null;
    public Vector3d CoMD => Body ? Body.worldCenterOfMass : rootPart ? rootPart.transform.position : transform.position;
    public Vector3d srf_velocity => Body ? Body.velocity : railVel;
    public double srfSpeed => srf_velocity.magnitude;
    public double verticalSpeed => srf_velocity.y;
    /// <summary>
    /// Always +Y here. In KSP, upAxis points away from the body's center at the vessel's position,
    /// and verticalSpeed is measured along it.
    /// </summary>
    public Vector3d upAxis => new Vector3d(0, 1, 0);
    public double radarAltitude => rootPart ? KSPWorld.Lowest(rootPart.gameObject) : -1;
    public float heightFromTerrain => (float)radarAltitude;
    public CelestialBody mainBody => FlightGlobals.getMainBody(CoMD);
    public double atmDensity => mainBody ? mainBody.Density(CoMD.y) : 0;
    public Orbit orbit
    {
        // Built afresh on each read from the current position and velocity, whereas KSP keeps one
        // Orbit per vessel. The .xzy swaps Y and Z, since KSP's orbital frame has them swapped
        // relative to Unity's.
        get { var o = new Orbit(); o.UpdateFromStateVectors(CoMD.xzy, srf_velocity.xzy, mainBody, Planetarium.GetUniversalTime()); return o; }
    }

    // Unpacks: the root part gets a Rigidbody (mass of all parts, the kept velocity, gravity on) shared by every part.
    public void GoOffRails()
    {
        if (!packed || !rootPart) return;
        packed = false;
        // KSP gives each part its own Rigidbody joined by joints. Here the whole vessel is one
        // body, so its parts cannot flex or break apart.
        var rb = rootPart.GetComponent<Rigidbody>() ?? rootPart.gameObject.AddComponent<Rigidbody>();
        float m = 0f;
        foreach (var p in parts) if (p) { m += KSPHost.Mass(p); p.rb = rb; p.packed = false; }
        rb.mass = Math.Max(m, 0.001f);
        rb.velocity = railVel;
        rb.useGravity = true;
    }

    public void SetPosition(Vector3d position) { if (rootPart) rootPart.transform.position = position; }
    public void SetRotation(Quaternion rotation) { if (rootPart) rootPart.transform.rotation = rotation; }
    /// <summary>
    /// Does nothing here; in KSP the vessel skips its g-force checks for that many frames.
    /// </summary>
    public void IgnoreGForces(int framesToIgnore) { }

    public void Die()
    {
        loaded = false;
        FlightGlobals.VesselsLoaded.Remove(this);
        if (FlightGlobals.ActiveVessel == this) FlightGlobals.ForceSetActiveVessel(null);
        foreach (var p in parts) if (p) Destroy(p.gameObject);
        Destroy(gameObject);
    }
}

public class ShipConstruct
{
    public List<Part> parts = new List<Part>();
}

public static class HighLogic
{
    static HighLogic() { KSPHost.Hook(); }
    public static GameScenes LoadedScene;
    public static Game CurrentGame;
    public static bool LoadedSceneIsEditor => LoadedScene == GameScenes.EDITOR;
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;
}

public class FlightState { }

public class Game
{
    public FlightState flightState = new FlightState();

    // A loaded, packed vessel built from the node's PART nodes at the ORBIT node's position (modules loaded from
    // the MODULE nodes and started in flight); GoOffRails unpacks it. Null when none of its parts is loaded.
    public ProtoVessel AddVessel(ConfigNode node)
    {
        var parts = new List<Part>();
        foreach (var pn in node.GetNodes("PART"))
        {
            var ap = PartLoader.getPartInfoByName(pn.GetValue("name"));
            if (ap == null) { Debug.LogWarning("[Game] AddVessel: part '" + pn.GetValue("name") + "' is not loaded"); continue; }
            var p = KSPHost.MakePart(ap);
            uint id;
            if (uint.TryParse(pn.GetValue("uid"), out id)) p.flightID = id;
            if (uint.TryParse(pn.GetValue("persistentId"), out id)) p.persistentId = id;
            var seen = new Dictionary<string, int>();
            foreach (var mn in pn.GetNodes("MODULE"))
            {
                string n = mn.GetValue("name") ?? "";
                int k; seen.TryGetValue(n, out k); seen[n] = k + 1;
                var mods = p.Modules.FindAll(m => m.GetType().Name == n);
                if (k < mods.Count) mods[k].Load(mn);
            }
            parts.Add(p);
        }
        if (parts.Count == 0) return null;
        var o = node.GetNode("ORBIT");
        Vector3d pos = Vector3d.zero, vel = Vector3d.zero;
        if (o != null)
        {
            double ep = D(o.GetValue("EPH"));
            vel = V(o.GetValue("VEL"));
            pos = V(o.GetValue("POS")) + vel * (Planetarium.GetUniversalTime() - ep);
        }
        int root = Math.Min(parts.Count - 1, (int)D(node.GetValue("root")));
        parts[root].transform.position = pos.xzy;
        VesselType type;
        Enum.TryParse(node.GetValue("type") ?? "", out type);
        var v = KSPHost.MakeVessel(parts[root], parts, node.GetValue("name"), type, vel.xzy);
        Vessel.Situations sit;
        if (Enum.TryParse(node.GetValue("sit") ?? "", out sit)) v.situation = sit;
        v.Landed = node.GetValue("landed") == "True";
        var proto = new ProtoVessel { vesselRef = v };
        foreach (var p in parts) KSPHost.StartModules(p, PartModule.StartState.Flying);
        return proto;
    }

    static double D(string s) { double d; return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : 0; }
    static Vector3d V(string s)
    {
        var p = (s ?? "").Split(',');
        return p.Length == 3 ? new Vector3d(D(p[0]), D(p[1]), D(p[2])) : Vector3d.zero;
    }
    internal static string S(double d) => d.ToString("R", CultureInfo.InvariantCulture);
    internal static string S(Vector3d v) => S(v.x) + "," + S(v.y) + "," + S(v.z);
}

public class ProtoVessel
{
    public Vessel vesselRef;

    // A copy of the part's config (its values, RESOURCE and MODULE nodes) with uid = flightId and the crew's names.
    public static ConfigNode CreatePartNode(string partName, uint flightId, params ProtoCrewMember[] crew)
    {
        var ap = PartLoader.getPartInfoByName(partName);
        var n = ap != null && ap.partConfig != null ? ap.partConfig.CreateCopy() : new ConfigNode("PART");
        n.name = "PART";
        n.SetValue("name", partName, true);
        n.SetValue("uid", flightId.ToString(), true);
        n.SetValue("persistentId", flightId.ToString(), true);
        if (crew != null) foreach (var c in crew) n.AddValue("crew", c.name);
        return n;
    }

    public static ConfigNode CreateVesselNode(string vesselName, VesselType vesselType, Orbit orbit, int rootPartIndex, ConfigNode[] partNodes, params ConfigNode[] additionalNodes)
    {
        var n = new ConfigNode("VESSEL");
        n.AddValue("name", vesselName);
        n.AddValue("type", vesselType.ToString());
        n.AddValue("sit", "ORBITING");
        n.AddValue("landed", "False");
        n.AddValue("splashed", "False");
        n.AddValue("root", rootPartIndex.ToString());
        var o = n.AddNode("ORBIT");
        double ut = Planetarium.GetUniversalTime();
        o.AddValue("POS", Game.S(orbit.getRelativePositionAtUT(ut)));
        o.AddValue("VEL", Game.S(orbit.getOrbitalVelocityAtUT(ut)));
        o.AddValue("EPH", Game.S(ut));
        o.AddValue("REF", "1");
        foreach (var p in partNodes) n.AddNode(p);
        if (additionalNodes != null) foreach (var a in additionalNodes) n.AddNode(a);
        return n;
    }

    public static ConfigNode CreateDiscoveryNode(DiscoveryLevels level, UntrackedObjectClass size, double lifeTime, double maxLifetime)
    {
        var n = new ConfigNode("DISCOVERY");
        n.AddValue("state", ((int)level).ToString());
        n.AddValue("lastObservedTime", Game.S(Planetarium.GetUniversalTime()));
        n.AddValue("lifetime", Game.S(lifeTime));
        n.AddValue("refTime", Game.S(maxLifetime));
        n.AddValue("size", ((int)size).ToString());
        return n;
    }
}

public static class ShipConstruction
{
    /// <summary>
    /// The FlightState is ignored. KSP's version picks an id not already used in it, while here the
    /// id is simply the next value from KSPWorld.NextId.
    /// </summary>
    public static uint GetUniqueFlightID(FlightState data) => KSPWorld.NextId();
}

public class EditorLogic : MonoBehaviour
{
    public static EditorLogic fetch { get; internal set; }
    public ShipConstruct ship = new ShipConstruct();
}
public class EditorDriver : MonoBehaviour { public static EditorFacility editorFacility; }

public static class GameEvents
{
    public static EventData<ShipConstruct> onEditorShipModified = new EventData<ShipConstruct>("onEditorShipModified");
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    readonly List<OnEvent> handlers = new List<OnEvent>();
    public readonly string name;
    public EventData(string name) { this.name = name; }
    public void Add(OnEvent evt) { if (!handlers.Contains(evt)) handlers.Add(evt); }
    public void Remove(OnEvent evt) => handlers.Remove(evt);
    public void Fire(T data)
    {
        foreach (var h in handlers.ToArray())
            try { h(data); } catch (Exception e) { Debug.LogError("[EventData] " + name + ": " + e); }
    }
}
