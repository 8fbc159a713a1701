// Stand-in for KSP (Assembly-CSharp): crew, interiors (IVA), EVA kerbals with their FSM and chute, and parachutes.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ProtoCrewMember
{
    public enum KerbalSuit { Default, Vintage, Future, Slim }
    public string name;
    public int seatIdx = -1;
    public KerbalSuit suit;
    public bool hasHelmetOn = true, hasNeckRingOn = true;
    public Kerbal KerbalRef;          // the IVA kerbal while seated
    public InternalSeat seat;
    public ProtoCrewMember(string name) { this.name = name; }
}

public class Kerbal : MonoBehaviour
{
    public ProtoCrewMember protoCrewMember;
    public Transform helmetTransform;
    public bool showHelmet;
}

// Lives in internal space: its local frame maps to the part's by KSPHost.InternalRotation.
public class InternalModel : MonoBehaviour
{
    public Part part;
    public List<InternalSeat> seats = new List<InternalSeat>();
}

public class InternalSeat
{
    public string seatTransformName;
    public Transform seatTransform;
    public InternalModel internalModel;
    public ProtoCrewMember crew;
    public Kerbal kerbalRef;
    public bool allowCrewHelmet = true;

    // (Re)spawns the seat's crew member as an IVA Kerbal at the seat, wearing a helmet when allowCrewHelmet.
    public void SpawnCrew()
    {
        if (crew == null || seatTransform == null) return;
        if (kerbalRef) UnityEngine.Object.Destroy(kerbalRef.gameObject);
        var go = new GameObject(crew.name) { layer = 16 };
        go.transform.SetParent(seatTransform, false);
        Transform helmet, pack, chute;
        KerbalBody.Build(go.transform, allowCrewHelmet, false, out helmet, out pack, out chute);
        var k = go.AddComponent<Kerbal>();
        k.protoCrewMember = crew; k.helmetTransform = helmet; k.showHelmet = helmet != null;
        kerbalRef = k; crew.KerbalRef = k; crew.seat = this;
    }
}

public class KFSMState { public readonly string name; public KFSMState(string name) { this.name = name; } }
public class KFSMEvent
{
    public readonly string name;
    public KFSMState GoToStateOnEvent;
    public KFSMEvent(string name) { this.name = name; }
}
public class KerbalFSM
{
    public KFSMState CurrentState { get; private set; }
    /// <summary>
    /// KSP's KerbalFSM runs an event only when it belongs to the current state, and it calls the
    /// states' enter and leave handlers. Here any event with a target state switches to that state
    /// directly, and StartFSM likewise just sets the state.
    /// </summary>
    public void StartFSM(KFSMState state) => CurrentState = state;
    public void RunEvent(KFSMEvent evt) { if (evt != null && evt.GoToStateOnEvent != null) CurrentState = evt.GoToStateOnEvent; }
}

public class KerbalAnimationState
{
    public string animationName;
    public string GetAnimationString() => animationName;
}
// One public field per animation setting the mod looks up by name.
public class KerbalAnimationManager { public KerbalAnimationState idle, seatIdle, swimIdle, chuteIdle; }

public class KerbalEVA : PartModule
{
    public KerbalFSM fsm = new KerbalFSM();
    public KFSMState st_idle_gr = new KFSMState("Idle (Grounded)"), st_ragdoll = new KFSMState("Ragdoll");
    readonly KFSMState st_idle_fl = new KFSMState("Idle (Floating)");
    public KFSMEvent On_recover_start = new KFSMEvent("Recover Start");
    public bool Ready;                // set a few physics steps after it went off rails
    public float stumbleThreshold = 10f;   // landing speed (m/s) above which the kerbal ragdolls
    public bool HasParachute = true;
    public Transform ChuteContainerTransform, JetpackTransform;
    public KerbalAnimationManager Animations;
    public bool isRagdoll => fsm.CurrentState == st_ragdoll;
    int steps;
    float downFor;

    internal void Init()
    {
        On_recover_start.GoToStateOnEvent = st_idle_gr;
        fsm.StartFSM(st_idle_fl);
    }

    /// <summary>
    /// forceUpdate and playSound are ignored here, and the neck ring is only recorded on the crew
    /// member. Only a transform named helmet is shown or hidden, while KSP also updates the neck
    /// ring model.
    /// </summary>
    public void ToggleHelmetAndNeckRing(bool helmet, bool neckRing, bool forceUpdate = false, bool playSound = false)
    {
        var pcm = part != null && part.protoModuleCrew.Count > 0 ? part.protoModuleCrew[0] : null;
        if (pcm != null) { pcm.hasHelmetOn = helmet; pcm.hasNeckRingOn = neckRing; }
        var h = KSPHost.FindDeep(transform, "helmet");
        if (h) h.gameObject.SetActive(helmet);
    }

    // Once per physics step while unpacked: readiness, landing (idle, or ragdoll above stumbleThreshold; a ragdoll
    // gets up again after 3 s on the ground), and standing upright while idle on the ground.
    internal void Step(bool ground, float impact)
    {
        if (++steps >= 3) Ready = true;
        var s = fsm.CurrentState;
        if (!ground) { downFor = 0f; if (s == st_idle_gr) fsm.StartFSM(st_idle_fl); return; }
        if (s == st_ragdoll) { if ((downFor += Time.fixedDeltaTime) > 3f) fsm.StartFSM(st_idle_gr); return; }
        if (impact > stumbleThreshold) { fsm.StartFSM(st_ragdoll); downFor = 0f; return; }
        fsm.StartFSM(st_idle_gr);
        var f = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (enabled) transform.rotation = Quaternion.LookRotation(f.sqrMagnitude > 1e-6f ? f : Vector3.forward, Vector3.up);
    }
}

// Opens when deployed and the air allows it (semi-deployed, then fully after 2 s); its drag settles a sea-level
// descent near 5 m/s; cut on landing.
public class ModuleParachute : PartModule
{
    public enum deploymentStates { STOWED, ACTIVE, SEMIDEPLOYED, DEPLOYED, CUT }
    [KSPField(isPersistant = true)] public int automateSafeDeploy = 1;
    [KSPField] public float minAirPressureToOpen = 0.04f, deployAltitude = 1000f;
    [KSPField] public string canopyName = "canopy", semiDeployedAnimation = "semiDeploy", fullyDeployedAnimation = "fullyDeploy";
    [KSPField(isPersistant = true)] public deploymentStates deploymentState;
    float openedAt;

    [KSPEvent(guiActive = true, guiName = "Deploy Chute")]
    public void Deploy() { if (deploymentState == deploymentStates.STOWED) deploymentState = deploymentStates.ACTIVE; }

    void FixedUpdate()
    {
        var v = vessel;
        if (v == null || part.rb == null || !v.mainBody) return;
        var st = deploymentState;
        if (st == deploymentStates.ACTIVE && v.mainBody.GetPressure(v.CoMD.y) / 101.325 >= minAirPressureToOpen
            && v.heightFromTerrain <= deployAltitude && (automateSafeDeploy == 0 || v.srfSpeed < 250))
        { deploymentState = deploymentStates.SEMIDEPLOYED; openedAt = Time.time; }
        if (st == deploymentStates.SEMIDEPLOYED && Time.time - openedAt > 2f) deploymentState = deploymentStates.DEPLOYED;
        if (st != deploymentStates.SEMIDEPLOYED && st != deploymentStates.DEPLOYED) return;
        if (v.LandedOrSplashed) { deploymentState = deploymentStates.CUT; return; }
        Vector3 vel = v.srf_velocity;
        float speed = vel.magnitude;
        if (speed < 0.01f) return;
        // KSP derives parachute drag from the part's drag data; here the area makes drag equal
        // weight at 5 m/s in air of density 1.225. For a 0.094 t kerbal the area is
        // 2·9.81·1000·0.094/(1.225·25) ≈ 60.2, and 0.5·1.225·25·60.2/1000 ≈ 0.92, which matches
        // 0.094·9.81. While semi-deployed the area is a tenth of that.
        double area = 2 * 9.81 * 1000 * part.rb.mass / (1.225 * 25) * (st == deploymentStates.DEPLOYED ? 1 : 0.1);
        part.rb.AddForce(-vel / speed * (float)(0.5 * v.atmDensity * speed * speed * area / 1000), ForceMode.Force);
    }
}

public class ModuleEvaChute : ModuleParachute
{
    public bool CanCrewMemberUseParachute() { var e = part.FindModuleImplementing<KerbalEVA>(); return e != null && e.HasParachute; }
}

public class FlightEVA : MonoBehaviour
{
    public static FlightEVA fetch { get; internal set; }
    static AvailablePart evaInfo;

    // Takes the crew member out of the part (and its IVA seat) and makes a packed EVA vessel at the airlock's pose.
    // Null when the crew member is not in the part, or while KSPHost.FailEVASpawn is set.
    public KerbalEVA spawnEVA(ProtoCrewMember pCrew, Part fromPart, Transform fromAirlock, bool tryAllHatches = false)
    {
        // tryAllHatches is ignored and the hatch is never checked for obstruction, while KSP
        // returns null without spawning when the hatch is blocked.
        if (KSPHost.FailEVASpawn || pCrew == null || !fromPart || !fromPart.protoModuleCrew.Contains(pCrew)) return null;
        Transform at = fromAirlock ? fromAirlock : fromPart.airlock ? fromPart.airlock : fromPart.transform;
        fromPart.protoModuleCrew.Remove(pCrew);
        var seat = pCrew.seat;
        if (seat != null) { if (seat.kerbalRef) Destroy(seat.kerbalRef.gameObject); seat.kerbalRef = null; seat.crew = null; }
        pCrew.seat = null; pCrew.KerbalRef = null; pCrew.seatIdx = -1;

        var go = new GameObject("kerbalEVA") { layer = 17 };
        go.transform.position = at.position;
        go.transform.rotation = at.rotation;
        var p = go.AddComponent<Part>();
        p.partInfo = evaInfo ?? (evaInfo = new AvailablePart { name = "kerbalEVA", title = "Kerbal", partConfig = new ConfigNode("PART") });
        p.mass = 0.094f; p.CrewCapacity = 1; p.crashTolerance = 12f;
        p.protoModuleCrew.Add(pCrew);
        Transform helmet, pack, chute;
        KerbalBody.Build(go.transform, pCrew.hasHelmetOn, true, out helmet, out pack, out chute);
        var col = go.AddComponent<BoxCollider>();
        col.center = new Vector3(0f, 0.1f, 0f); col.size = new Vector3(0.5f, 1.06f, 0.4f);
        var anim = go.AddComponent<Animation>();
        var mgr = new KerbalAnimationManager();
        foreach (var f in typeof(KerbalAnimationManager).GetFields())
        {
            anim.AddClip(new AnimationClip { name = f.Name }, f.Name);
            f.SetValue(mgr, new KerbalAnimationState { animationName = f.Name });
        }
        var eva = KSPHost.AddModule<KerbalEVA>(p);
        eva.Init();
        eva.JetpackTransform = pack; eva.ChuteContainerTransform = chute; eva.Animations = mgr;
        KSPHost.AddModule<ModuleEvaChute>(p);
        var v = KSPHost.MakeVessel(p, new List<Part> { p }, pCrew.name, VesselType.EVA,
            fromPart.rb ? fromPart.rb.GetPointVelocity(at.position) : Vector3.zero);
        v.isEVA = true;
        KSPHost.StartModules(p, PartModule.StartState.Flying);
        return eva;
    }

    internal static void Clear() { fetch = null; evaInfo = null; }
}

namespace KSP.UI.Screens.Flight
{
    public class KerbalPortraitGallery : MonoBehaviour
    {
        public static KerbalPortraitGallery Instance { get; internal set; }
        /// <summary>
        /// Both do nothing here; in KSP they rebuild the vessel's crew portraits and remove the
        /// kerbal's portrait.
        /// </summary>
        public void StartReset(Vessel v) { }
        public void UnregisterActiveCrew(Kerbal kerbal) { }
    }
}

// A placeholder kerbal about 1 m tall: a bone tree (spine up +Y from the pelvis at the origin, right = +X, facing +Z)
// with the bone names KSP's rig uses, a skinned body box, a helmet, and on EVA a jetpack with a chute container.
static class KerbalBody
{
    static Transform Bone(Transform parent, string name, float x, float y, float z)
    {
        var t = new GameObject(name) { layer = parent.gameObject.layer }.transform;
        t.SetParent(parent, false);
        t.localPosition = new Vector3(x, y, z);
        return t;
    }
    static void Box(Transform t, Vector3 center, Vector3 size, Color c)
    {
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = KSPHost.BoxMesh(center, size);
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Mat(c);
    }
    static Material Mat(Color c) { var m = new Material(Shader.Find("KSP/Bumped Specular")); m.SetColor("_Color", c); return m; }

    internal static void Build(Transform root, bool helmetOn, bool eva, out Transform helmet, out Transform pack, out Transform chute)
    {
        var bones = new List<Transform>();
        var spA = Bone(root, "bn_spA01", 0f, 0f, 0f);
        var spD = Bone(spA, "bn_spD01", 0f, 0.2f, 0f);
        var neck = Bone(spD, "bn_neck01", 0f, 0.15f, 0f);
        var head = Bone(neck, "bn_headPivot_a01", 0f, 0.08f, 0f);
        bones.AddRange(new[] { spA, spD, neck, head });
        foreach (var s in new[] { "l", "r" })
        {
            float x = s == "l" ? -1f : 1f;
            var arm = Bone(spD, "bn_" + s + "_arm01 1", 0.12f * x, 0.12f, 0f);
            var elbow = Bone(arm, "bn_" + s + "_elbow_a01", 0f, -0.15f, 0f);
            var wrist = Bone(elbow, "bn_" + s + "_wrist01", 0f, -0.14f, 0f);
            var hip = Bone(spA, "bn_" + s + "_hip01", 0.07f * x, -0.03f, 0f);
            var knee = Bone(hip, "bn_" + s + "_knee_a01", 0f, -0.2f, 0.01f);
            bones.AddRange(new[] { arm, elbow, wrist, Bone(wrist, "bn_" + s + "_mid_a01", 0f, -0.05f, 0f),
                Bone(wrist, "bn_" + s + "_thumb_a01", 0f, -0.03f, 0.02f), hip, knee, Bone(knee, "bn_" + s + "_foot01", 0f, -0.2f, -0.01f) });
        }
        var body = Bone(root, "body01", 0f, 0f, 0f);
        var smr = body.gameObject.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = KSPHost.BoxMesh(new Vector3(0f, 0.05f, 0f), new Vector3(0.32f, 0.9f, 0.25f));
        smr.sharedMaterial = Mat(new Color(0.9f, 0.9f, 0.9f));
        smr.bones = bones.ToArray(); smr.rootBone = spA;
        Box(Bone(head, "head", 0f, 0.08f, 0f), Vector3.zero, new Vector3(0.24f, 0.22f, 0.22f), new Color(0.5f, 0.8f, 0.3f));
        helmet = null;
        if (helmetOn) Box(helmet = Bone(head, "helmet", 0f, 0.09f, 0f), Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f), new Color(1f, 1f, 1f, 0.3f));
        pack = chute = null;
        if (!eva) return;
        Box(pack = Bone(spD, "jetpack01", 0f, 0f, -0.19f), Vector3.zero, new Vector3(0.3f, 0.35f, 0.12f), new Color(0.5f, 0.5f, 0.5f));
        Box(chute = Bone(pack, "EVAparachute", 0f, 0.12f, -0.04f), Vector3.zero, new Vector3(0.22f, 0.12f, 0.1f), new Color(0.5f, 0.5f, 0.5f));
    }
}
