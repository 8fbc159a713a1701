using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    // Drives one ejected crewman's whole trip: seated rocket rail, burn, coast,
    // seat separation and freefall, parachute descent and landing. Attached to
    // the kerbal's EVA object. The EVA part's rigidbody stays dynamic; every
    // physics step its velocity is set to that of the point it should follow,
    // plus a small clamped correction that soaks up the remaining error.
    public class EjectionSequence : MonoBehaviour
    {
        // Re-affirm the ignore set at most this often, and when the nearby
        // collider set changes - never per frame.
        private const float ReapplyEvery = 0.25f;
        // Only ignore craft this close to the kerbal; far parts stay solid.
        private const float IgnoreRadius = 40f;
        // How long after separation the seat keeps ignoring its kerbal.
        private const float SeatNoCollideAfter = 2f;

        private const float MaxCorrectionSpeed = 4f;
        private const float MaxCorrectionSpin = 6f;
        private const float TeleportDistance = 0.5f;

        public KerbalEVA eva;
        public Part cockpit;
        public SeatVariant variant;
        public EjectionSettings S;

        public string Phase { get; private set; }

        // runtime
        private GameObject seat;
        private SeatRocketFX fx;
        private Animation anim;
        private ChuteRig chute;
        private KerbalPoser poser;

        // stand-in for the ejecting kerbal in the cockpit's interior view
        private SeatInteriorMirror interiorMirror;

        private Rigidbody rb;          // the EVA part's rigidbody - driven toward the moving target
        private bool done;
        private Quaternion seatLocalRot;
        private float origCrashTol = -1f;
        private double origGTol = -1d;
        private Vector3 seatOffset;
        private float fuelLeft = 1f;
        private float runStart = -1f;
        private float origStumble = -1f;
        public Vector3 localStart, localDir, localFwd;
        public float accel, burnTime, railLength, chuteDelay, startDelay;
        public bool hasIvaPelvis;
        public Vector3 ivaPelvisLocal;
        public float chuteOpenTime = 2f;
        public string chuteType = "auto";   // "eva" = always use the kerbal's own chute, "auto" = use it when C.A.N.O.P.I.E.S. is installed
        private RigidbodyInterpolation origInterp;
        private bool burning;
        private bool shielded;
        private readonly List<Collider> myCols = new List<Collider>();

        // C.A.N.O.P.I.E.S. mode uses the kerbal's own EVA chute instead of the
        // seat's parachute model. Detection is one assembly name match, cached.
        private static int canopiesInstalled = -1;
        public static bool CanopiesInstalled
        {
            get
            {
                // -1 is not checked yet, 0 absent, 1 present. The check runs once per session.
                if (canopiesInstalled < 0)
                {
                    canopiesInstalled = 0;
                    foreach (var asm in AssemblyLoader.loadedAssemblies)
                    {
                        // Matches the loader's name and the assembly name, so either being renamed
                        // still finds the mod.
                        var n = ((asm.name ?? "") + " " + (asm.assembly != null ? asm.assembly.GetName().Name : "")).ToLowerInvariant();
                        if (n.Contains("canopies")) { canopiesInstalled = 1; Log.Info("C.A.N.O.P.I.E.S. detected (" + asm.name + ")"); break; }
                    }
                }
                return canopiesInstalled == 1;
            }
        }
        private ModuleEvaChute EvaChute
        {
            get { return (eva != null && eva.part != null) ? eva.part.FindModuleImplementing<ModuleEvaChute>() : null; }
        }
        private bool UseEvaChute()
        {
            bool want = chuteType == "eva" || (chuteType == "auto" && CanopiesInstalled);
            if (!want) return false;
            if (eva == null || EvaChute == null || !eva.HasParachute) { Log.Dbg("EVA chute requested but kerbal has none - using the seat chute"); return false; }
            // If the check itself throws, the EVA chute is used anyway.
            try { return EvaChute.CanCrewMemberUseParachute(); } catch { return true; }
        }
        // The seat sequence decides when the chute opens, not the chute's own
        // trigger state (pressure, deploy altitude, safe deploy). That state is
        // relaxed for the descent and restored afterwards.
        private float savedMinPressure, savedDeployAlt; private int savedSafe;
        private bool evaChuteTweaked;
        private bool DeployEvaChute()
        {
            try
            {
                var ec = EvaChute;
                Unshield();                       // the kerbal is the one who falls now
                if (eva != null) eva.enabled = true;
                ForceRecover();
                savedMinPressure = ec.minAirPressureToOpen;
                savedDeployAlt = ec.deployAltitude;
                savedSafe = ec.automateSafeDeploy;
                // The flag is set before the values change, so a throw part way still leads to a
                // restore.
                evaChuteTweaked = true;
                // These make the chute open at once, at any height and pressure. RestoreEvaChute
                // puts the saved values back.
                ec.minAirPressureToOpen = 0.0001f;
                ec.deployAltitude = 100000f;
                ec.automateSafeDeploy = 0;
                ec.Deploy();
                Log.Info("deployed " + eva.vessel.vesselName + "'s EVA parachute (" + ec.deploymentState + ")" + (CanopiesInstalled ? " - C.A.N.O.P.I.E.S. cloth" : ""));
                return true;
            }
            catch (System.Exception e) { Log.Warn("EVA chute deploy failed, using the seat chute: " + e.Message); return false; }
        }
        private void RestoreEvaChute()
        {
            if (!evaChuteTweaked || eva == null || EvaChute == null) return;
            evaChuteTweaked = false;
            var ec = EvaChute;
            ec.minAirPressureToOpen = savedMinPressure;
            ec.deployAltitude = savedDeployAlt;
            ec.automateSafeDeploy = savedSafe;
        }
        // Stop the game throwing the kerbal into a ragdoll during ejection by
        // raising the stumble threshold far out of reach; the original value is
        // put back afterwards.
        private void NoRagdoll(bool on)
        {
            if (eva == null) return;
            try
            {
                if (on)
                {
                    // The original is saved only once. A second call while active must not record
                    // 1e6 as the original.
                    if (origStumble < 0) origStumble = eva.stumbleThreshold;
                    eva.stumbleThreshold = 1e6f;
                }
                else if (origStumble >= 0) { eva.stumbleThreshold = origStumble; origStumble = -1f; }
            }
            catch (System.Exception e) { Log.Dbg("stumble threshold: " + e.Message); }
        }
        // While this runs the kerbal's state is forced by the mod, so a ragdoll
        // has to be recovered from explicitly or they lie on the ground.
        private void ForceRecover()
        {
            if (eva == null || eva.fsm == null) return;
            try
            {
                if (eva.isRagdoll || eva.fsm.CurrentState == eva.st_ragdoll)
                { eva.fsm.RunEvent(eva.On_recover_start); Log.Dbg("forced ragdoll recovery"); }
            }
            catch (System.Exception e) { Log.Dbg("recover failed: " + e.Message); }
        }
        // scratch list for collider lookups
        private readonly List<Collider> tmpCols = new List<Collider>();
        // the craft's colliders, ignored by the kerbal while leaving it
        public List<Collider> vesselColliders = new List<Collider>();
        private void Unshield()
        {
            if (shielded && eva != null && eva.part != null) eva.part.ShieldedFromAirstream = false;
            shielded = false;
        }

        public static EjectionSequence Attach(KerbalEVA eva)
        {
            return eva.gameObject.AddComponent<EjectionSequence>();
        }

        private void Start()
        {
            // Registered first, so other running crews start ignoring this one on their next
            // refresh.
            running.Add(this);
            IgnoreVessel(true);
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // hold the kerbal on the seat start until the game has it ready
            Vector3 startPos = CockpitAlive ? CockpitPoint(localStart) : transform.position;
            Quaternion startRot = CockpitAlive ? CockpitRot : transform.rotation;
            Place(startPos, startRot);
            IgnoreVessel(true);
            runStart = Time.time;
            var hidden = new List<Renderer>();
            // The kerbal is hidden while pinned so their appearance in the open before they reach
            // the seat is not shown.
            foreach (var r in eva.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled) { r.enabled = false; hidden.Add(r); }
            float waited = 0f;
            // Waits at most 5 s of physics time. Each pass pins the kerbal to the seat point at
            // the cockpit's velocity, so they do not fall behind while the game gets them ready.
            while ((eva == null || !eva.Ready || eva.part.rb == null || eva.vessel.packed) && waited < 5f)
            {
                waited += Time.fixedDeltaTime;
                if (eva != null && eva.vessel != null && eva.vessel.packed && eva.vessel.loaded)
                {
                    // A packed but loaded kerbal has no live rigidbody; asking it off rails lets
                    // the wait end.
                    try { eva.vessel.GoOffRails(); } catch { }
                }
                if (eva != null && CockpitAlive)
                {
                    Place(CockpitPoint(localStart), CockpitRot);
                    if (eva.part.rb != null) eva.part.rb.velocity = cockpit.rb.GetPointVelocity(transform.position);
                }
                if (eva != null && eva.vessel != null) eva.vessel.IgnoreGForces(3);
                if (S.debug)
                    Log.Info("trace wait: ready=" + (eva != null && eva.Ready)
                        + " rb=" + (eva != null && eva.part.rb != null)
                        + " packed=" + (eva != null && eva.vessel.packed)
                        + " cockpitAlive=" + CockpitAlive);
                yield return new WaitForFixedUpdate();
            }
            // Only a missing kerbal stops the run; otherwise it goes on once the wait ends, ready
            // or not. A kerbal still without a rigidbody cannot be flown, so they are shown again
            // and the sequence is removed.
            if (eva == null) yield break;
            if (eva.part.rb == null) { foreach (var r in hidden) if (r != null) r.enabled = true; Destroy(this); yield break; }

            rb = eva.part.rb;
            IgnoreVessel(true);
            IgnoreOtherCrew();
            origInterp = rb.interpolation;
            // The kerbal uses the cockpit's interpolation while riding it, so both are drawn with
            // the same smoothing.
            if (CockpitAlive) rb.interpolation = cockpit.rb.interpolation;
            Log.Dbg("interpolation kerbal=" + origInterp + " cockpit=" + (CockpitAlive ? cockpit.rb.interpolation.ToString() : "-"));
            if (CockpitAlive)
            {
                Place(CockpitPoint(localStart), CockpitRot);
                rb.velocity = cockpit.rb.GetPointVelocity(rb.position);
                rb.angularVelocity = cockpit.rb.angularVelocity;
            }
            foreach (var r in hidden) if (r != null) r.enabled = true;

            origCrashTol = eva.part.crashTolerance;
            // Max keeps whichever tolerance is higher, so the kerbal is never made more fragile.
            eva.part.crashTolerance = Mathf.Max(origCrashTol, S.kerbalCrashTolerance);
            origGTol = eva.part.gTolerance;
            if (!S.kerbalsFeelGForce) eva.part.gTolerance = System.Math.Max(origGTol, 1e6);
            eva.vessel.IgnoreGForces(5);
            eva.part.ShieldedFromAirstream = true;
            shielded = true;
            NoRagdoll(true);
            try { eva.ToggleHelmetAndNeckRing(true, true, true, false); }
            catch (System.Exception e) { Log.Dbg("helmet toggle failed: " + e.Message); }
            // Turning off the EVA controller stops it fighting the velocities set here.
            eva.enabled = false;
            anim = eva.GetComponentInChildren<Animation>();
            if (S.kerbalPoses) poser = KerbalPoser.Attach(eva);
            if (S.debug && anim != null)
            {
                var clipNames = new List<string>();
                foreach (AnimationState st in anim) clipNames.Add(st.name);
                Log.Info("kerbal clips: " + string.Join(", ", clipNames.ToArray()));
            }

            // build the seat around the kerbal
            var built = SeatModel.Build(variant, S.seatScale);
            seat = built.root;
            seatLocalRot = Quaternion.Euler(S.kerbalSeatRotation);
            seat.transform.SetParent(transform, false);
            seat.transform.localRotation = seatLocalRot;
            seatOffset = S.kerbalSeatOffset;
            Vector3 fitted;
            if (S.autoFitKerbal && CachedFit(out fitted)) seatOffset = fitted + S.kerbalFitAdjust;
            if (hasIvaPelvis && fitOk)
            {
                // fitPelvis is in the kerbal's own frame. Rotating it by the seat attitude and
                // subtracting it from the IVA pelvis gives the start point that puts the two
                // pelvises on top of each other.
                Vector3 aligned = ivaPelvisLocal - Quaternion.LookRotation(localFwd, localDir) * fitPelvis;
                Vector3 shift = aligned - localStart;
                // A shift over half a metre means the fit and the IVA pose disagree, so the
                // configured start is kept.
                if (shift.magnitude < 0.5f)
                {
                    Log.Dbg("aligned to the IVA kerbal: start moved " + shift.ToString("F3"));
                    localStart = aligned;
                }
                else Log.Dbg("IVA pelvis " + shift.magnitude.ToString("F2") + " m from the seat start - not aligned");
            }
            seat.transform.localPosition = seatOffset;
            fx = SeatRocketFX.Create(seat, built.nozzles, S, variant);
            HideGear();
            try { interiorMirror = SeatInteriorMirror.Create(cockpit, eva, seat, variant, S); }
            catch (System.Exception e) { Log.Dbg("interior mirror failed: " + e.Message); }

            // sit down into the seat
            Phase = "sit";
            Play(S.animSeated, 0f);
            Vector3 lift = new Vector3(0f, 0.035f, 0.02f);
            float t = 0f;
            // The loop runs for the longer of the two times. Once k reaches 1 the kerbal simply
            // stays seated until startDelay is over.
            while (t < Mathf.Max(S.sitDownTime, startDelay))
            {
                if (!CockpitAlive) { Log.Info("cockpit lost before the seat fired - firing now"); break; }
                float dt = Time.fixedDeltaTime;
                t += dt;
                float k = Mathf.Clamp01(t / S.sitDownTime);
                // Ease-out: half way through the sit time the kerbal is already 75% of the way
                // down.
                float ease = 1f - (1f - k) * (1f - k);
                if (CockpitAlive)
                {
                    Quaternion rot = CockpitRot;
                    Vector3 seatPos = CockpitPoint(localStart);
                    Vector3 pos = seatPos + rot * (lift * (1f - ease));
                    Track(pos, rot, cockpit.rb.GetPointVelocity(pos), cockpit.rb.angularVelocity, dt);
                }
                // The seat moves down by exactly the lift the kerbal is raised by, so it stays
                // fixed in the cockpit while the kerbal settles into it.
                seat.transform.localPosition = seatOffset - lift * (1f - ease);
                HoldG();
                Trace("sit");
                // True on exactly one step, the one that crosses 0.4 s.
                if (S.debug && hasIvaPelvis && t >= 0.4f && t - dt < 0.4f && CockpitAlive)
                {
                    foreach (var bone in eva.GetComponentsInChildren<Transform>(true))
                    {
                        if (bone.name != "bn_spA01") continue;
                        Vector3 evaSpine = cockpit.transform.InverseTransformPoint(bone.position);
                        Log.Info("sit check: EVA spine " + evaSpine.ToString("F3")
                            + " IVA spine " + ivaPelvisLocal.ToString("F3")
                            + " diff " + (evaSpine - ivaPelvisLocal).ToString("F3")
                            + " cockpit up(local) " + cockpit.transform.InverseTransformDirection(CockpitRot * Vector3.up).ToString("F2"));
                        break;
                    }
                }
                yield return new WaitForFixedUpdate();
            }

            // up the rail
            seat.transform.localPosition = seatOffset;
            Phase = "rail";
            if (poser != null) poser.mode = KerbalPoser.Mode.Brace;
            Vector3 firePos = seat.transform.position;
            Burst.Smoke(firePos, -transform.up, 25, 0.35f, 4f, 1.2f, new Color(0.85f, 0.85f, 0.85f, 0.8f));
            Burst.Flash(firePos, 5f, 0.25f);
            float travelled = 0f, railSpeed = 0f, burnT = 0f;
            bool lit = false;
            burning = true;
            // Constant acceleration integrated per step. With accel 100 and a 2 m rail, the seat
            // leaves after about 0.2 s at about 20 m/s.
            while (travelled < railLength && CockpitAlive)
            {
                float dt = Time.fixedDeltaTime;
                railSpeed += accel * dt;
                travelled += railSpeed * dt;
                // Rail time counts against burnTime, so the free burn afterwards only runs for
                // what is left.
                burnT += dt;
                Quaternion rot = CockpitRot;
                Vector3 dir = cockpit.transform.TransformDirection(localDir);
                Vector3 pos = CockpitPoint(localStart) + dir * travelled;
                Track(pos, rot, cockpit.rb.GetPointVelocity(pos) + dir * railSpeed, cockpit.rb.angularVelocity, dt);
                // The flame is shown from 55% of the rail onward. If the cockpit is lost earlier,
                // the next check after the loop lights it anyway.
                if (!lit && travelled > railLength * 0.55f) { fx.SetThrust(true); lit = true; }
                HoldG();
                Trace("rail s=" + travelled.ToString("F2") + "/" + railLength.ToString("F2"));
                yield return new WaitForFixedUpdate();
            }
            if (!lit) { fx.SetThrust(true); lit = true; }

            // rocket burn, holding the attitude the seat left with
            Phase = "burn";
            Quaternion holdRot = CockpitAlive ? CockpitRot : rb.rotation;
            while (burnT < burnTime)
            {
                float dt = Time.fixedDeltaTime;
                burnT += dt;
                fuelLeft = Mathf.Clamp01(1f - burnT / Mathf.Max(0.01f, burnTime));
                // The thrust is along the kerbal's own up, so it follows whatever attitude the
                // hold below keeps.
                rb.AddForce(transform.up * accel, ForceMode.Acceleration);
                // No base spin and a softer gain than on the rail: the seat holds the attitude it
                // left with instead of following the cockpit.
                TrackRotation(holdRot, Vector3.zero, dt, 0.3f);
                SeatDrag();
                HoldG();
                Trace("burn");
                yield return new WaitForFixedUpdate();
            }
            fx.SetThrust(false);
            burning = false;

            Phase = "coast";
            t = 0f;
            while (t < S.separationDelay)
            {
                float dt = Time.fixedDeltaTime;
                t += dt;
                float q = DynamicPressure();
                // Aerodynamic weathervaning only above 0.02 kPa. The stiffness grows from 1.5 to 9
                // and stays at 9 from 4 kPa, since Lerp clamps.
                if (q > 0.02f) SteerUp(StableUp(WindUp()), Mathf.Lerp(1.5f, 9f, q / 4f));
                else rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, transform.right * -0.6f, 2f * dt);
                SeatDrag();
                Trace("coast");
                yield return new WaitForFixedUpdate();
            }

            Phase = "freefall";
            if (poser != null) poser.mode = KerbalPoser.Mode.Freefall;
            Separate();
            Play(S.animFreefall, 0.3f);
            t = 0f;
            while (t < chuteDelay)
            {
                float dt = Time.fixedDeltaTime;
                t += dt;
                CheckClearance();
                float q = DynamicPressure();
                if (q > 0.02f) SteerUp(StableUp(WindUp()), Mathf.Lerp(1f, 6f, q / 4f));
                else rb.angularVelocity *= Mathf.Clamp01(1f - 0.8f * dt);
                KerbalDrag();
                yield return new WaitForFixedUpdate();
            }

            Phase = "chute";
            Vessel vessel = eva.vessel;
            // The seat chute is only used in air at least chuteMinDensity thick. Otherwise, and
            // when already down, the kerbal is handed straight back.
            if (vessel == null || vessel.LandedOrSplashed || vessel.atmDensity < S.chuteMinDensity)
            {
                if (vessel != null && !vessel.LandedOrSplashed)
                    ScreenMessages.PostScreenMessage("No atmosphere - " + vessel.vesselName + " is on their own (jetpack available).", 5f);
                Finish();
                yield break;
            }

            if (UseEvaChute() && DeployEvaChute())
            {
                // the game flies the kerbal's own chute; just wait for the ground
                if (poser != null) poser.mode = KerbalPoser.Mode.None;
                while (eva != null && eva.vessel != null && !eva.vessel.LandedOrSplashed && !eva.part.GroundContact && !eva.part.WaterContact)
                {
                    CheckClearance();
                    yield return new WaitForFixedUpdate();
                }
                RestoreEvaChute();
                Finish();
                yield break;
            }

            DeployChute();
            AddCutEvent();
            if (poser != null) { poser.chute = chute; poser.mode = KerbalPoser.Mode.Chute; }
            float mass = rb.mass;
            // drag area that gives the configured sea-level descent rate
            float chuteArea = (float)(2d * mass * 1000d * 9.81 / (1.225 * S.chuteDescentRate * S.chuteDescentRate));
            float thinFor = 0f;
            handedOver = false;
            float handedFor = 0f;
            while (true)
            {
                float dt = Time.fixedDeltaTime;
                CheckClearance();
                if (eva == null || vessel == null) yield break;
                if (cutRequested)
                {
                    Phase = "freefall";
                    RemoveCutEvent();
                    if (chute != null) chute.Cut();
                    chute = null;
                    if (poser != null) { poser.chute = null; poser.mode = KerbalPoser.Mode.None; }
                    Log.Info(vessel.vesselName + " cut away the ejection seat parachute");
                    Finish();
                    yield break;
                }
                float agl = AGL(vessel);
                if (eva.part.GroundContact || eva.part.WaterContact || vessel.LandedOrSplashed) break;
                // A negative AGL means unknown and never ends the descent by itself.
                if (agl >= 0f && agl < 0.3f) break;
                if (handedOver)
                {
                    handedFor += dt;
                    bool ragdolled = eva.isRagdoll || (eva.fsm != null && eva.fsm.CurrentState == eva.st_ragdoll);
                    // After handover the loop ends on a ragdoll near the ground or once no longer
                    // falling, on a second of near rest, or after 20 s at most.
                    if ((ragdolled && (agl < 4f || vessel.verticalSpeed > -1d))
                        || (handedFor > 1f && Mathf.Abs((float)vessel.verticalSpeed) < 0.3f && vessel.srfSpeed < 1.5)
                        || handedFor > 20f)
                        break;
                }
                // This happens only once. After it, the kerbal's own controller is enabled and
                // nothing below steers them.
                if (!handedOver && agl >= 0f && agl < S.handoverAltitude)
                {
                    // close to the ground the game takes the kerbal back
                    handedOver = true;
                    if (poser != null) poser.mode = KerbalPoser.Mode.None;
                    eva.enabled = true;
                    ForceRecover();
                    Unshield();
                }
                KerbalDrag();
                Vector3 vel = (Vector3)vessel.srf_velocity;
                float speed = vel.magnitude;
                // Under 1 m/s the velocity direction is meaningless, so local vertical is used.
                Vector3 up = speed > 1f ? -vel / speed : (Vector3)vessel.upAxis;
                if (chute != null)
                {
                    chute.targetUp = up;
                    // With that area, at 1.225 kg/m³ and the configured descent rate, this comes
                    // out to mass*9.81 kN, so the descent settles there. Before the canopy is
                    // open, OpenFraction scales the pull down.
                    float pull = (float)(0.5 * vessel.atmDensity * speed * speed * chuteArea * chute.OpenFraction / 1000d);
                    // Caps the opening shock at chuteMaxG times the kerbal's weight, however fast
                    // they are falling when the canopy fills.
                    pull = Mathf.Min(pull, mass * 9.81f * S.chuteMaxG);
                    if (speed > 0.05f) rb.AddForce(-vel / speed * pull, ForceMode.Force);
                }
                if (!handedOver)
                    SteerUp(StableUp(chute != null ? chute.transform.up : up), 6f);
                // Air below half the minimum chute density for 3 s running ends the descent, so a
                // kerbal drifting up into thin air is released.
                if (vessel.atmDensity < S.chuteMinDensity * 0.5f) thinFor += dt;
                else thinFor = 0f;
                if (thinFor > 3f) break;
                yield return new WaitForFixedUpdate();
            }

            Phase = "landed";
            RemoveCutEvent();
            if (chute != null) Destroy(chute.gameObject);
            chute = null;
            if (!handedOver) Play(S.animLanded, 0.4f);
            Finish();
        }

        // Re-run the collider filters only when something relevant changed.
        private int ignoreSig;
        private float nextIgnore;

        // every one of this mod's crews - they must not collide with each other
        // at all, or one crew's fling can knock another into a ragdoll
        private static readonly List<EjectionSequence> running = new List<EjectionSequence>();

        private List<Collider> MyColliders()
        {
            myCols.Clear();
            if (eva != null) eva.GetComponentsInChildren(false, myCols);
            // Only solid colliders - triggers do not stop the kerbal.
            for (int i = myCols.Count - 1; i >= 0; i--)
                if (myCols[i] == null || !myCols[i].enabled || myCols[i].isTrigger) myCols.RemoveAt(i);
            return myCols;
        }

        // A cheap fingerprint of what IgnoreVessel would work with. Hashing a few
        // instance ids is far cheaper than re-running the collider filters
        // several times a second.
        private int CollisionSignature()
        {
            int h = 17;
            foreach (var mine in MyColliders())
                h = h * 31 + mine.GetInstanceID();
            int count = 0;
            foreach (var c in vesselColliders)
                if (c != null && c.enabled && c.gameObject.activeInHierarchy) count++;
            h = h * 31 + count;
            h = h * 31 + running.Count;
            // The packed states are mixed in so that packing or unpacking either vessel changes
            // the signature even when the counts stay the same.
            if (eva != null && eva.vessel != null && eva.vessel.packed) h ^= 0x5bd1e995;
            if (cockpit != null && cockpit.vessel != null && cockpit.vessel.packed) h ^= 0x1b873593;
            return h;
        }

        private void FixedUpdate()
        {
            GuardSeats();
            if (collisionsRestored || done || eva == null) return;
            int sig = CollisionSignature();
            // An unchanged signature skips the work until ReapplyEvery (0.25 s) has passed; any
            // change applies at once.
            if (sig == ignoreSig && Time.unscaledTime < nextIgnore) return;
            ignoreSig = sig;
            nextIgnore = Time.unscaledTime + ReapplyEvery;
            IgnoreVessel(true, true);
            if (running.Count > 1) IgnoreOtherCrew();
        }

        // Solid colliders of every torn-off seat and every ejection seat part -
        // the kerbal must not be thrown around by any of them.
        private List<Collider> seatCols = new List<Collider>();
        private void SeatColliders(List<Collider> into)
        {
            into.Clear();
            // our own torn-off standalone seats
            standIns.RemoveAll(g => g == null);
            foreach (var g in standIns)
            {
                g.GetComponentsInChildren<Collider>(true, tmpCols);
                foreach (var c in tmpCols)
                    if (c != null && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy) into.Add(c);
            }
            // every seat part registers itself, so no scene-wide search is needed
            ModuleEjectionSeatPart.Live.RemoveWhere(m => m == null);
            foreach (var m in ModuleEjectionSeatPart.Live)
            {
                if (m.part == null) continue;
                m.part.GetComponentsInChildren<Collider>(true, tmpCols);
                foreach (var c in tmpCols)
                    if (c != null && !c.isTrigger && c.enabled && c.gameObject.activeInHierarchy) into.Add(c);
            }
        }

        // Keep the kerbal from colliding with any seat. Once SeatNoCollideAfter
        // has passed since separation, collisions are restored with every seat
        // collider that no longer overlaps the kerbal, and the guard stops.
        private bool seatGuardOver;
        private int seatSig;
        private float nextSeatGuard;
        private void GuardSeats()
        {
            if (seatGuardOver || eva == null) return;
            // Guarding ends only SeatNoCollideAfter (2 s) after separation; before separation
            // separatedAt is -1.
            bool clear = separatedAt >= 0f && Time.time - separatedAt >= SeatNoCollideAfter;
            SeatColliders(seatCols);
            // With no seats around, the guard ends as soon as that time has passed.
            if (seatCols.Count == 0) { if (clear) seatGuardOver = true; return; }
            var mine = MyColliders();
            int h = 23;
            foreach (var c in seatCols) h = h * 31 + c.GetInstanceID();
            foreach (var c in mine) h = h * 31 + c.GetInstanceID();
            // Once clear, the pass always runs, so the restore happens on the first call after the
            // 2 s.
            if (!clear && h == seatSig && Time.unscaledTime < nextSeatGuard) return;
            seatSig = h;
            nextSeatGuard = Time.unscaledTime + ReapplyEvery;
            foreach (var seatCol in seatCols)
                foreach (var kc in mine)
                {
                    // A collider found in both lists is skipped.
                    if (seatCol == kc) continue;
                    // After the 2 s, pairs whose bounds still overlap stay ignored, so restoring
                    // them cannot throw the kerbal out of a seat they are inside.
                    bool keepIgnoring = !clear || seatCol.bounds.Intersects(kc.bounds);
                    Physics.IgnoreCollision(kc, seatCol, keepIgnoring);
                }
            if (clear) { seatGuardOver = true; Log.Dbg("seat collisions restored for " + (eva.vessel != null ? eva.vessel.vesselName : "kerbal")); }
        }

        // crews ejected at the same time never collide with each other
        private void IgnoreOtherCrew()
        {
            var mine = MyColliders();
            foreach (var other in running)
            {
                if (other == null || other == this || other.eva == null) continue;
                other.eva.GetComponentsInChildren(false, tmpCols);
                foreach (var oc in tmpCols)
                {
                    if (oc == null || !oc.enabled || oc.isTrigger) continue;
                    foreach (var mc in mine) Physics.IgnoreCollision(mc, oc, true);
                }
            }
        }

        private void OnDestroy()
        {
            running.Remove(this);
            RemoveCutEvent();
            ShowGear();
            if (poser != null) Destroy(poser);
            // The kerbal's controller is never left off, even when the sequence is torn down part
            // way.
            if (eva != null && !eva.enabled) eva.enabled = true;
            Unshield();
            NoRagdoll(false);
            RestoreEvaChute();          // put the EVA chute's parameters back if we changed them
            if (interiorMirror != null) interiorMirror.Retire();
            // put the kerbal back the way the game set them up - whether the
            // ejection finished or the sequence was torn down mid-way
            if (eva != null && eva.part != null && origCrashTol > 0)
                eva.part.crashTolerance = origCrashTol;
            if (eva != null && eva.part != null && origGTol > 0)
                eva.part.gTolerance = origGTol;
            // the seat model is parented to the kerbal - never leak it
            if (seat != null && seat.transform.parent == transform) Destroy(seat);
        }

        private Quaternion CockpitRot { get { return cockpit.transform.rotation * Quaternion.LookRotation(localFwd, localDir); } }
        private Vector3 CockpitPoint(Vector3 local) { return cockpit.transform.TransformPoint(local); }

        // A packed or vessel-less cockpit is reported once but still tracked -
        // its rigidbody is still real.
        private bool warnedPacked;
        private bool CockpitAlive
        {
            get
            {
                bool ok = cockpit != null && cockpit.rb != null && cockpit.gameObject.activeInHierarchy;
                if (ok && (cockpit.packed || cockpit.vessel == null))
                {
                    if (!warnedPacked)
                    {
                        warnedPacked = true;
                        Log.Info("cockpit reported packed/vesselless during ejection - still tracking it");
                    }
                }
                return ok;
            }
        }
        private float traceT;
        private int traceN;
        private void Trace(string phase)
        {
            if (!S.debug || traceT > 4f) return;
            traceT += Time.fixedDeltaTime;
            // Logs one tick in five, for the first 4 s of traced time only.
            if (traceN++ % 5 != 0) return;                // every 5th tick
            string info = "cockpit=gone";
            if (cockpit != null && cockpit.rb != null && rb != null)
            {
                Vector3 seatPos = cockpit.transform.TransformPoint(localStart);
                info = "dSeat=" + (rb.position - seatPos).magnitude.ToString("F2")
                     + " relV=" + (rb.velocity - cockpit.rb.GetPointVelocity(rb.position)).magnitude.ToString("F1")
                     + " cockpitV=" + cockpit.rb.velocity.magnitude.ToString("F1")
                     + " cPacked=" + cockpit.packed;
            }
            Log.Info("trace t=" + traceT.ToString("F2") + " " + phase + " " + info
                + " kPacked=" + (eva != null && eva.vessel != null ? eva.vessel.packed.ToString() : "?")
                + " active=" + (FlightGlobals.ActiveVessel != null ? FlightGlobals.ActiveVessel.vesselName : "-")
                + " frameV=" + Krakensbane.GetFrameVelocity().magnitude.ToString("F1")
                + " ts=" + Time.timeScale.ToString("F2")
                + " fdt=" + Time.fixedDeltaTime.ToString("F4"));
        }

        private void Place(Vector3 pos, Quaternion rot)
        {
            transform.position = pos;
            transform.rotation = rot;
            // Write the body too, so the starting state is a hard placement.
            if (rb != null) { rb.position = pos; rb.rotation = rot; }
        }

        // play by our logical key, resolving it to the kerbal's actual clip -
        // matching is case-insensitive and falls back to searching the names
        private void Play(string key, float fade)
        {
            if (anim == null || string.IsNullOrEmpty(key)) return;
            string clip = ResolveClip(key);
            if (clip == null || anim[clip] == null) { Log.Dbg("animation '" + key + "' not found"); return; }
            KerbalAnims.Loop(anim, clip);
            anim.CrossFade(clip, fade, PlayMode.StopAll);
        }

        // Give the kerbal's animation back to the game once the flight is over.
        private void HandAnimationsBack()
        {
            if (eva == null || anim == null) return;
            KerbalAnims.Restore(anim);
            // Any of our clips still carrying weight would override the game's
            // idle, so crossfade to idle when one is left over or idle is not
            // playing.
            try
            {
                // Hand-back only happens once the game has the kerbal idling on the ground.
                if (eva.fsm == null || eva.fsm.CurrentState != eva.st_idle_gr) return;
                string idle = ResolveClip("idle");
                if (idle == null || anim[idle] == null) return;
                bool leftover = false;
                foreach (AnimationState st in anim)
                    if (st.enabled && st.weight > 0.05f && st.name != idle && KerbalAnims.IsOurs(st.name)) { leftover = true; break; }
                if (!leftover && anim.IsPlaying(idle)) return;
                anim.CrossFade(idle, 0.3f, PlayMode.StopAll);
                Log.Dbg("handed the kerbal's animation back to KSP's idle");
            }
            catch (System.Exception e) { Log.Dbg("animation hand-back: " + e.Message); }
        }
        private string ResolveClip(string key)
        {
            // Ask the kerbal's own animation manager which clip its matching
            // state plays, then fall back to an exact and then a partial,
            // case-insensitive name match.
            try
            {
                if (eva.Animations != null)
                {
                    // The key is looked up as a public field name of KerbalAnimationManager; keys
                    // that are not field names skip straight to the name match.
                    var f = typeof(KerbalAnimationManager).GetField(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (f != null)
                    {
                        var state = f.GetValue(eva.Animations) as KerbalAnimationState;
                        if (state != null)
                        {
                            string via = state.GetAnimationString();
                            if (!string.IsNullOrEmpty(via) && anim[via] != null) return via;
                            if (!string.IsNullOrEmpty(state.animationName) && anim[state.animationName] != null) return state.animationName;
                        }
                    }
                }
            }
            catch { }
            if (anim[key] != null) return key;
            string wanted = key.ToLowerInvariant();
            foreach (AnimationState st in anim)
                if (st.name.ToLowerInvariant().Contains(wanted)) return st.name;
            return null;
        }

        private void Track(Vector3 pos, Quaternion rot, Vector3 baseVel, Vector3 baseAngVel, float dt)
        {
            Vector3 err = pos - rb.position;
            // More than 0.5 m off is treated as lost tracking and snapped, rather than chased with
            // a large velocity.
            if (err.sqrMagnitude > TeleportDistance * TeleportDistance) { Place(pos, rot); err = Vector3.zero; }
            // Closes half the position error per step: a 0.1 m error at dt 0.02 asks for 2.5 m/s.
            // The dt floor of 0.02 stops the gain from climbing at short steps, and
            // MaxCorrectionSpeed caps it at 4 m/s.
            Vector3 corr = Vector3.ClampMagnitude(err * (0.5f / Mathf.Max(dt, 0.02f)), MaxCorrectionSpeed);
            rb.velocity = baseVel + corr;
            TrackRotation(rot, baseAngVel, dt, 0.5f);
            HoldG();
        }

        // Steer the rotation through angular velocity; errors over 45 degrees
        // are snapped instead, so the correction never goes the wrong way around.
        private void TrackRotation(Quaternion rot, Vector3 baseAngVel, float dt, float gain)
        {
            Quaternion delta = rot * Quaternion.Inverse(rb.rotation);
            delta.ToAngleAxis(out float ang, out Vector3 axis);
            // ToAngleAxis gives 0..360 degrees; folding this into -180..180 keeps the correction
            // on the short way round.
            if (ang > 180f) ang -= 360f;
            // With no usable axis there is nothing to correct, so only the base spin is kept.
            if (float.IsNaN(axis.x) || axis.sqrMagnitude < 1e-8f) { rb.angularVelocity = baseAngVel; return; }
            if (Mathf.Abs(ang) > 45f) { rb.rotation = rot; transform.rotation = rot; rb.angularVelocity = baseAngVel; return; }
            // A 20 degree error with gain 0.5 at dt 0.02 asks for about 8.7 rad/s, which
            // MaxCorrectionSpin clamps to 6.
            Vector3 corrAngVel = axis.normalized * (ang * Mathf.Deg2Rad * gain / Mathf.Max(dt, 0.02f));
            rb.angularVelocity = baseAngVel + Vector3.ClampMagnitude(corrAngVel, MaxCorrectionSpin);
        }

        // ---- aerodynamics of the seat and the falling kerbal
        private void SeatDrag()
        {
            Drag(S.seatDragArea, S.seatMass);
        }
        private void KerbalDrag()
        {
            // Drag is only added while the kerbal is shielded, that is while the game's own
            // airstream drag is switched off for them.
            if (shielded) Drag(S.kerbalDragArea, 0f);
        }
        // dynamic pressure in kPa
        private float DynamicPressure()
        {
            if (eva == null || eva.vessel == null) return 0f;
            float speed = (float)eva.vessel.srfSpeed;
            // Half of rho times v squared, in kPa: 1.225 kg/m³ at 100 m/s gives about 6.1 kPa.
            return (float)(0.0005 * eva.vessel.atmDensity * speed * speed);
        }
        // the wanted "up", leaned no further than seatMaxRecline from local vertical
        private Vector3 StableUp(Vector3 hint)
        {
            Vector3 up = (Vector3)eva.vessel.upAxis;
            // A hint within about 11 degrees of straight down gives RotateTowards no clear
            // direction. The kerbal's backward direction, flattened onto the horizon, is used
            // instead.
            if (Vector3.Dot(hint, up) < -0.98f)
                hint = Vector3.ProjectOnPlane(-transform.forward, up).normalized;
            // The result is always within seatMaxRecline of local vertical, whatever the hint.
            return Vector3.RotateTowards(up, hint, S.seatMaxRecline * Mathf.Deg2Rad, 0f).normalized;
        }
        // into the airflow, or local vertical when barely moving
        private Vector3 WindUp()
        {
            Vector3 vel = (Vector3)eva.vessel.srf_velocity;
            float speed = vel.magnitude;
            // Below 2 m/s the airflow direction is too noisy to steer by.
            if (speed > 2f) return -vel / speed;
            return (Vector3)eva.vessel.upAxis;
        }
        // critically damped spring turning the body's up toward want
        private void SteerUp(Vector3 want, float k)
        {
            Vector3 up = transform.up;
            float angle = Vector3.Angle(up, want) * Mathf.Deg2Rad;
            Vector3 axis = Vector3.Cross(up, want);
            // Up and want are parallel. When they point opposite ways (over 1 rad apart) the
            // kerbal is flipped about their own right axis; when they already match nothing turns.
            if (axis.sqrMagnitude < 0.0001f) axis = angle > 1f ? -transform.right : Vector3.zero;
            else axis.Normalize();
            // Torque as acceleration is a unit-inertia spring. A damping of 2*sqrt(k) makes it
            // critically damped: k 9 gives a damping of 6.
            rb.AddTorque(axis * (angle * k) - rb.angularVelocity * (2f * Mathf.Sqrt(k)), ForceMode.Acceleration);
        }
        private void Drag(float cdA, float extraMass)
        {
            if (rb == null || eva == null || eva.vessel == null) return;
            Vessel v = eva.vessel;
            double rho = v.atmDensity;
            if (rho <= 0d) return;
            Vector3 vel = (Vector3)v.srf_velocity;
            float speed = vel.magnitude;
            if (speed < 0.1f) return;
            // The seat's mass is added while it is still attached, so the same drag area slows the
            // pair less.
            float mass = rb.mass + extraMass;
            // rho in kg/m³ and area in m² give kilonewtons. Dividing by mass in tonnes gives m/s²,
            // which is why the force is applied as acceleration.
            float force = (float)(0.5 * rho * speed * speed * cdA / 1000d);
            float decel = force / mass;
            rb.AddForce(-vel / speed * decel, ForceMode.Acceleration);
        }

        // Where should the seat sit so the kerbal's hips land on the cushion?
        // Sample the seated clip, read the pelvis (or hips), the back of the pack
        // or suit and the spine base in this object's local frame. Results are
        // cached per body, suit and fit settings.
        private struct Fit { public Vector3 offset, pelvis; }
        private static readonly Dictionary<string, Fit> fits = new Dictionary<string, Fit>();
        private bool fitOk;
        private Vector3 fitPelvis;

        private bool CachedFit(out Vector3 offset)
        {
            string key = null;
            try
            {
                string body = eva.part != null && eva.part.partInfo != null ? eva.part.partInfo.name : eva.name;
                string suit = eva.part != null && eva.part.protoModuleCrew.Count > 0 ? eva.part.protoModuleCrew[0].suit.ToString() : "";
                // The key uses round-trip invariant formatting, so any change in scale or pelvis
                // height gets its own entry regardless of locale.
                key = body + "|" + suit
                    + "|" + S.seatScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    + "|" + S.pelvisAboveCushion.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            }
            catch { key = null; }
            // A hit restores fitPelvis too, so IVA alignment works without sampling again.
            if (key != null && fits.TryGetValue(key, out Fit hit)) { offset = hit.offset; fitPelvis = hit.pelvis; fitOk = true; return true; }
            if (!TryFitSeat(out offset)) return false;
            if (key != null) fits[key] = new Fit { offset = offset, pelvis = fitPelvis };
            return true;
        }

        private bool TryFitSeat(out Vector3 offset)
        {
            offset = Vector3.zero;
            if (anim == null) return false;
            string wanted = ResolveClip(S.animSeated);
            if (wanted == null) return false;
            AnimationState pose = anim[wanted];
            // Mute every other clip while sampling; all are restored afterwards.
            bool was = pose.enabled;
            float oldWeight = pose.weight, oldTime = pose.time;
            var saved = new List<KeyValuePair<AnimationState, float>>();
            foreach (AnimationState st in anim)
                if (st != pose && st.enabled) { saved.Add(new KeyValuePair<AnimationState, float>(st, st.weight)); st.weight = 0f; }
            try
            {
                pose.enabled = true;
                pose.weight = 1f;
                // The pose is sampled a quarter of the way into the seated clip.
                pose.normalizedTime = 0.25f;
                anim.Sample();
                Transform pelvis = null, hipL = null, hipR = null, pack = null, spine = null;
                foreach (Transform t in eva.GetComponentsInChildren<Transform>(true))
                {
                    // Skips transforms under this mod's own generated objects, which are parented
                    // to the kerbal too.
                    if (t.GetComponentInParent<EjectionGenerated>() != null) continue;   // our own seat/parent, not the kerbal
                    if (spine == null && t.name == "bn_spA01") spine = t;                // spine base
                    string n = t.name.ToLowerInvariant();
                    if (pelvis == null && n.Contains("pelvis")) pelvis = t;
                    else if (hipL == null && n.Contains("hip") && (n.Contains("_l") || n.Contains("l_") || n.Contains("left"))) hipL = t;
                    else if (hipR == null && n.Contains("hip") && (n.Contains("_r") || n.Contains("r_") || n.Contains("right"))) hipR = t;
                    if (pack == null && (n.Contains("jetpack") || n.Contains("backpack"))) pack = t;
                }
                // The game's jetpack transform overrides any name match.
                if (eva.JetpackTransform != null) pack = eva.JetpackTransform;   // the real answer, where KSP knows it
                Vector3 pos;
                if (pelvis != null) pos = transform.InverseTransformPoint(pelvis.position);
                else if (hipL != null && hipR != null) pos = transform.InverseTransformPoint((hipL.position + hipR.position) * 0.5f);
                else return false;
                float packBack;
                // The pack bone is taken as its centre, so half its depth is subtracted to reach
                // its back face.
                if (pack != null) packBack = transform.InverseTransformPoint(pack.position).z - S.packHalfDepth;
                else packBack = pos.z - 0.15f;
                // Protruding suit geometry wins over the pack bone.
                if (TrySuitBack(pos.y, out float suitBack)) packBack = suitBack;
                float cushionZ = -0.19f * S.seatScale;
                // The pelvis sits pelvisAboveCushion over the seat origin and the cushion back
                // meets the pack back. Pelvis y 0.30 with 0.10 above the cushion gives 0.20. Pack
                // back -0.35 with cushion -0.19 gives z -0.16.
                offset = new Vector3(0f, pos.y - S.pelvisAboveCushion, packBack - cushionZ);
                Log.Dbg("seat fit: pelvis " + pos.ToString("F3") + (pelvis != null ? " (" + pelvis.name + ")" : " (hips)")
                    + " pack " + (pack != null ? pack.name + " z=" + transform.InverseTransformPoint(pack.position).z.ToString("F3") : "none")
                    + " -> offset " + offset.ToString("F3"));
                // On this path fitOk and fitPelvis stay unset, so no IVA alignment is done.
                if (offset.magnitude > 1.2f) return false;   // something odd - keep the fallback
                // spine base for aligning with the IVA kerbal; falls back to the hips
                fitPelvis = spine != null ? transform.InverseTransformPoint(spine.position) : pos;
                Log.Dbg("seat fit: spine base " + (spine != null ? fitPelvis.ToString("F3") : "not found") + ", hips " + pos.ToString("F3"));
                fitOk = true;
                return true;
            }
            catch (System.Exception e) { Log.Dbg("seat fit failed: " + e.Message); return false; }
            finally
            {
                // Runs on every path, so the sampled pose never leaks into the kerbal's playing
                // animation.
                pose.enabled = was; pose.weight = oldWeight; pose.time = oldTime;
                foreach (var kv in saved) if (kv.Key != null) kv.Key.weight = kv.Value;
            }
        }

        // Bake the body mesh as posed now and take the rearmost vertex in a thin
        // slab just above the pelvis, near the centre line. False when no vertex
        // is found.
        private bool TrySuitBack(float pelvisY, out float back)
        {
            back = 0f; bool found = false;
            var baked = new Mesh();
            try
            {
                foreach (var smr in eva.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (smr == null || smr.sharedMesh == null || !smr.gameObject.activeInHierarchy) continue;
                    if (IsGear(smr.transform)) continue;
                    if (!smr.name.ToLowerInvariant().Contains("body")) continue;       // arms/head/visor/gloves protrude too - only the body shell counts
                    smr.BakeMesh(baked);
                    var m = transform.worldToLocalMatrix * Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one);
                    foreach (var v in baked.vertices)
                    {
                        Vector3 p = m.MultiplyPoint3x4(v);
                        // Only a slab 2 to 16 cm above the pelvis and within 6 cm of the centre
                        // line counts.
                        if (p.y < pelvisY + 0.02f || p.y > pelvisY + 0.16f) continue;
                        if (Mathf.Abs(p.x) > 0.06f) continue;
                        // The rearmost point is the one with the smallest z.
                        if (!found || p.z < back) back = p.z;
                        found = true;
                    }
                }
            }
            catch (System.Exception e) { Log.Dbg("suit back: " + e.Message); found = false; }
            finally { Destroy(baked); }
            if (found) Log.Dbg("seat fit: suit back z=" + back.ToString("F3"));
            return found;
        }

        // stop the kerbal from clipping the craft's colliders; nearOnly limits
        // this to colliders within IgnoreRadius
        private void IgnoreVessel(bool ignore, bool nearOnly = false)
        {
            if (eva == null) return;
            var mine = MyColliders();
            if (mine.Count == 0) return;
            Vector3 here = transform.position;
            float maxD2 = IgnoreRadius * IgnoreRadius;
            foreach (var c in vesselColliders)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                // Far colliders are left alone during the periodic refresh; the full set is
                // ignored only at start.
                if (nearOnly && c.bounds.SqrDistance(here) > maxD2) continue;
                foreach (var kc in mine)
                    if (kc != c) Physics.IgnoreCollision(kc, c, ignore);
            }
        }

        private void HoldG()
        {
            // Ignore the G for the kerbal's health, not just the screen shake.
            if (eva != null && eva.vessel != null)
            {
                // Real g-forces reach the kerbal only during the burn, and only when the setting
                // allows it.
                if (!S.kerbalsFeelGForce || !burning) eva.vessel.IgnoreGForces(2);
            }
        }

        // ---- the kerbal's worn gear (jetpack, backpacks, chute pack) is hidden
        //      while seated and shown again at separation
        private static readonly HashSet<string> GearRoots = new HashSet<string> {
            "jetpack01", "model", "EVABackpack", "EVAStorage", "EVAStorageSlim", "EVABackpack_standalone"
        };
        private readonly List<Renderer> hiddenGear = new List<Renderer>();

        private bool IsGear(Transform t)
        {
            for (; t != null && t != eva.transform; t = t.parent)
            {
                if (GearRoots.Contains(t.name)) return true;
                var n = t.name.ToLowerInvariant();
                if (n.Contains("jetpack") || n.Contains("backpack") || n.Contains("parachute") || n.Contains("chute")) return true;
            }
            return false;
        }
        private void HideGear()
        {
            if (eva == null) return;
            foreach (var r in eva.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.enabled && r.GetComponentInParent<EjectionGenerated>() == null && IsGear(r.transform)) { r.enabled = false; hiddenGear.Add(r); }
            Log.Dbg("gear hidden: " + hiddenGear.Count + " renderers");
        }
        private void ShowGear()
        {
            for (int i = 0; i < hiddenGear.Count; i++) if (hiddenGear[i] != null) hiddenGear[i].enabled = true;
            hiddenGear.Clear();
        }

        // let the seat go: it becomes a free physical object and the kerbal is
        // kicked away from it
        private void Separate()
        {
            ShowGear();
            if (seat == null) return;
            // Read before the seat is unparented, so both bodies start from the same velocity.
            Vector3 vel = rb.velocity;                    // the falling kerbal
            Vector3 up = transform.up, fwd = transform.forward, right = transform.right;
            seat.transform.SetParent(null, true);
            // a box collider for the free seat
            var seatBox = seat.AddComponent<BoxCollider>();
            seatBox.center = new Vector3(0f, 0.3f, -0.08f) * S.seatScale;
            seatBox.size = new Vector3(0.5f, 1.0f, 0.45f) * S.seatScale;
            // The free seat never hits its own kerbal or the craft it left, including trigger and
            // disabled colliders.
            foreach (var c in eva.GetComponentsInChildren<Collider>(true)) if (c != null) Physics.IgnoreCollision(seatBox, c, true);
            foreach (var vc in vesselColliders) if (vc != null) Physics.IgnoreCollision(seatBox, vc, true);
            SeatNoCollide.Apply(seat, Time.time + SeatNoCollideAfter);   // so it cannot knock its own kerbal sideways
            var rbody = EjectionDebris.MakePhysical(seat, eva.part, 0.06f, S.seatLifetime, S.seatDragArea);
            // The seat drops back 2.5 m/s and down 1.2 m/s while the kerbal gains 1.4 forward and
            // 0.6 up, so they part at about 3.9 and 1.8 m/s.
            rbody.velocity = vel - fwd * 2.5f - up * 1.2f;
            rbody.angularVelocity = -right * 3.5f + UnityEngine.Random.insideUnitSphere * 0.8f;
            // hand the seat over together with everything it must not hit
            var seatIgnore = new List<Collider>(vesselColliders);
            seatIgnore.AddRange(eva.GetComponentsInChildren<Collider>(true));
            SeatPartHandoff.Begin(seat, rbody, eva, variant != null ? variant.id : "modern", fuelLeft, seatIgnore);
            rb.interpolation = origInterp;                 // back to normal flight
            rb.velocity = vel + fwd * 1.4f + up * 0.6f;    // kick away from the seat
            // Plus a random spin of up to 0.25 rad/s.
            rb.angularVelocity = rb.angularVelocity + (-right * 0.3f) + UnityEngine.Random.insideUnitSphere * 0.25f;
            Burst.Smoke(seat.transform.position, -fwd, 10, 0.2f, 1.5f, 0.8f, new Color(0.8f, 0.8f, 0.8f, 0.6f));
            Burst.Sound(S.canopySound, transform.position, 0.35f);
            standIns.Add(seat); separatedAt = Time.time;
            // Called right away so the freed seat's colliders are in the guard before the next
            // physics step.
            GuardSeats();
            // The seat is now owned by the handoff; clearing it stops OnDestroy from destroying
            // it.
            seat = null;
        }

        // every seat torn away and still in flight - guarded individually for
        // as long as it lives
        private static readonly List<GameObject> standIns = new List<GameObject>();
        private float separatedAt = -1f;

        private void DeployChute()
        {
            var model = ParachuteModel.Build(variant, S,
                cockpit != null ? cockpit.vessel : null);
            model.transform.rotation = Quaternion.LookRotation(transform.forward, transform.up);
            model.transform.position = transform.TransformPoint(S.chuteRiserPoint);
            chute = model.GetComponent<ChuteRig>();
            chute.openTime = chuteOpenTime;
            chute.semiFraction = S.chuteSemiFraction;
            chute.targetUp = transform.up;
            // tether from the kerbal's own chute mounting point, or the jetpack,
            // so the canopy hangs over them rather than floating
            Transform tether = (eva.ChuteContainerTransform != null) ? eva.ChuteContainerTransform
                             : (eva.JetpackTransform != null) ? eva.JetpackTransform : null;
            chute.Setup(model.transform.Find("canopy"), transform, tether, S.chuteRiserPoint);
            chute.targetUp = transform.up;
            Burst.Smoke(transform.TransformPoint(S.chuteRiserPoint), transform.up, 8, 0.15f, 1.0f, 0.6f, new Color(0.9f, 0.9f, 0.88f, 0.5f));
            Play(S.animChute, 0.6f);
        }

        // -------- "Cut parachute" right-click button on the EVA part while the
        // seat chute is open. The cut itself happens on the descent's next
        // physics step, not inside the event handler.
        private bool cutRequested;
        private bool handedOver;
        // next time Update hands the animation back to the game
        private float nextHandBack;
        private const string CutEventName = "EjectionSeatCutChute";
        private BaseEvent cutEvent;
        private void AddCutEvent()
        {
            if (eva == null || eva.part == null || cutEvent != null) return;
            try
            {
                var evt = new KSPEvent
                {
                    guiName = "Cut parachute",
                    guiActive = true,
                    guiActiveUncommand = true,
                    guiActiveUnfocused = true,
                    unfocusedRange = 500f,
                    externalToEVAOnly = false,
                    active = true,
                };
                cutEvent = new BaseEvent(eva.part.Events, CutEventName, RequestCut, evt);
                eva.part.Events.Add(cutEvent);
                // The hint is only shown for the kerbal being flown.
                if (eva.vessel == FlightGlobals.ActiveVessel)
                    ScreenMessages.PostScreenMessage("Parachute open. Right-click " + eva.vessel.vesselName + " to cut it away.", 5f);
            }
            catch (System.Exception e) { Log.Warn("could not add the cut-parachute button: " + e.Message); cutEvent = null; }
        }
        private void RemoveCutEvent()
        {
            if (cutEvent == null) return;
            try
            {
                cutEvent.active = false; cutEvent.guiActive = false;
                if (eva != null && eva.part != null) eva.part.Events.Remove(cutEvent);
            }
            catch (System.Exception e) { Log.Dbg("remove cut event: " + e.Message); }
            cutEvent = null;
        }
        private void RequestCut()
        {
            // Cut requests only count while the seat chute is open; the descent loop acts on them
            // on its next step.
            if (Phase == "chute" && chute != null) cutRequested = true;
        }

        // height above ground: the lower of terrain height and radar altitude,
        // -1 when neither is known
        private static float AGL(Vessel v)
        {
            float agl = -1f;
            if (v.heightFromTerrain >= 0) agl = v.heightFromTerrain;
            float ra = (float)v.radarAltitude;
            // The lower of the two wins, since either can run high over uneven ground or water.
            if (ra >= 0 && (agl < 0 || ra < agl)) agl = ra;
            return agl;
        }

        private void Finish()
        {
            // Finish runs once; the cut, landing and no-atmosphere paths can each reach it.
            if (done) return;
            done = true;
            // Put the colliders back right away if nothing overlaps what they
            // were ignored against; otherwise CheckClearance does it later.
            if (!collisionsRestored && !OverlapsVessel())
            { IgnoreVessel(false); collisionsRestored = true; }
            if (eva != null) eva.enabled = true;
            Unshield();
            ForceRecover();                                // start standing up NOW, while still ours to drive
            if (poser != null) { poser.chute = null; poser.mode = KerbalPoser.Mode.None; }
            HandAnimationsBack();
            // keep recovering from a ragdoll for a few more seconds before the
            // crash and g tolerances are restored
            restoreTolAt = Time.time + 4f;
        }

        private float restoreTolAt = -1f;

        private void Update()
        {
            if (!done) return;
            // The mod owned the kerbal's animation while it ran - keep handing
            // it back until the sequence is removed.
            if (Time.time >= nextHandBack) { nextHandBack = Time.time + 0.5f; HandAnimationsBack(); }
            // For 4 s after Finish, any ragdoll is forced back up and tolerances stay raised.
            if (Time.time < restoreTolAt) { ForceRecover(); return; }
            // Waits up to 30 s past the tolerance delay for the kerbal to get clear. After that,
            // tolerances are restored with collisions still ignored, and the component is removed.
            if (!collisionsRestored && Time.time < restoreTolAt + 30f)
            { CheckClearance(); if (!collisionsRestored) return; }
            if (eva != null && origCrashTol > 0) eva.part.crashTolerance = origCrashTol;
            if (eva != null && origGTol > 0) eva.part.gTolerance = origGTol;
            NoRagdoll(false);
            HandAnimationsBack();
            // Removing the component runs OnDestroy, which undoes the remaining changes.
            Destroy(this);
        }

        private bool collisionsRestored;
        private float clearFor;
        private int clearanceTick;
        // Restore craft collisions once the kerbal has stayed clear of them for
        // about a second, and no earlier than restoreCollisionsAfter into the run.
        private void CheckClearance()
        {
            if (collisionsRestored || eva == null || vesselColliders.Count == 0) return;
            // Restoring is never tried before restoreCollisionsAfter seconds into the run,
            // whatever the clearance.
            if (runStart < 0 || Time.time - runStart < S.restoreCollisionsAfter) return;
            // Runs on one call in five. Each counted call adds five steps' worth of time, so at dt
            // 0.02 about ten clear checks make one second.
            if (++clearanceTick < 5) return;                   // only every 5th call
            clearanceTick = 0;
            if (OverlapsVessel())
            { clearFor = 0f; return; }
            clearFor += Time.fixedDeltaTime * 5;
            if (clearFor < 1f) return;                          // clear for about a second
            IgnoreVessel(false);
            collisionsRestored = true;
            Log.Dbg("kerbal clear of the craft - collisions restored after " + (Time.time - runStart).ToString("F1") + " s");
        }

        // Conservative: true while the kerbal is inside any craft collider's
        // bounds grown by 4 m.
        private bool OverlapsVessel()
        {
            var p = transform.position;
            foreach (var c in vesselColliders)
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                // Expand adds 4 m to the size, so the box grows by 2 m on each side.
                var b = c.bounds; b.Expand(4f);
                if (b.Contains(p)) return true;
            }
            return false;
        }
    }
}
