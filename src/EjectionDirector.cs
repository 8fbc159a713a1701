using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace EjectionSeats
{
    // Runs one ejection: captures the cockpit, applies cabin damage, blows the canopy, then spawns
    // and launches an EVA kerbal for each occupied seat. Lives on its own GameObject so it
    // survives the module being cleaned up (or the ejection failing partway through).
    public class EjectionDirector : MonoBehaviour
    {
        /// <summary>
        /// Starts the sequence on a new GameObject of its own. The caller keeps no handle, and the
        /// director destroys itself at the end or when the part is gone.
        /// </summary>
        public static void Run(ModuleEjectionSeat module)
        {
            var go = new GameObject("EjectionSeat_Director");
            var director = go.AddComponent<EjectionDirector>();
            director.StartCoroutine(director.Sequence(module));
        }

        IEnumerator Sequence(ModuleEjectionSeat m)
        {
            var S = EjectionSettings.Get();
            var part = m.part;
            var vessel = part.vessel;
            // This is read before any kerbal is spawned, so the camera choice at the end reflects
            // who was flying when the ejection began.
            bool focusPlayer = vessel == FlightGlobals.ActiveVessel;
            var variant = SeatVariant.Get(m.seatVariant);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var plan = CockpitAnalyzer.Analyze(part, m.ejectPitch, m.ejectYaw, S);
            // Seat poses are captured against the cockpit before any damage or cutting changes the
            // part.
            foreach (var s in plan.seats) s.Capture(part.transform);
            Log.Info($"Ejecting from {part.partInfo.title}: {plan.Summary()}");

            // Colliders to ignore against the debris: the whole vessel.
            var vesselColliders = new List<Collider>();
            // Inactive colliders are included so that ones enabled later are still ignored by the
            // debris. Trigger colliders are skipped.
            foreach (var p in vessel.parts)
                foreach (var c in p.GetComponentsInChildren<Collider>(true))
                    if (c != null && !c.isTrigger) vesselColliders.Add(c);

            // A failure here is only logged, and the canopy and crew still go.
            try { m.ApplyCabinDamage(plan); }
            catch (System.Exception ex) { Log.Warn("Cabin damage failed: " + ex.Message); }
            if (Log.DebugOn) Log.Dbg($"perf: analyze+cabin {sw.ElapsedMilliseconds} ms");
            // The sequence waits one frame after the cabin damage. The part or vessel can be gone
            // by the next frame, which is why the check below exists.
            yield return null;

            // --- Break the canopy away first, on its own, before any seat leaves. -----
            if (part == null || part.vessel == null) { Object.Destroy(gameObject); yield break; }
            // The cockpit moved during that frame: the seats and their columns follow it (one column per seat).
            for (int i = 0; i < plan.seats.Count && i < plan.columns.Count; i++)
            {
                plan.seats[i].Refresh(part.transform);
                var col = plan.columns[i]; col.origin = plan.seats[i].pos; col.dir = plan.seats[i].ejectDir; plan.columns[i] = col;
            }
            sw.Reset(); sw.Start();
            GameObject canopy = null;
            if (m.blowCanopy)
            {
                canopy = BlowCanopy(part, plan, S, vesselColliders);
                // This is set even when BlowCanopy returns null because nothing was cut loose.
                m.canopyGone = true;
            }
            if (Log.DebugOn) Log.Dbg($"perf: canopy/hull cut {sw.ElapsedMilliseconds} ms");

            // --- Then the crew, one at a time, each with its own start delay. -----
            var crew = new List<ProtoCrewMember>(part.protoModuleCrew);
            var spawned = new List<KerbalEVA>();
            int cursor = 0;       // which seat pose the next kerbal takes
            int order = 0;        // which ejection this is, for the stagger
            foreach (var pcm in crew)
            {
                if (part == null || part.vessel == null) break;
                // A kerbal skipped here uses neither a seat pose nor a stagger slot.
                if (!part.protoModuleCrew.Contains(pcm)) continue;   // dead or removed

                // The cursor advances only for kerbals that get no matching IVA seat.
                var pose = PoseFor(plan, pcm, ref cursor);
                // The pose is refreshed because the cockpit may have moved during the frames
                // yielded since capture.
                pose.Refresh(part.transform);
                var localStart = part.transform.InverseTransformPoint(pose.pos);
                Log.Dbg($"seat start in cockpit space {localStart.ToString("F3")} ({pose.pos.ToString("F1")} world, cockpit at {part.transform.position.ToString("F1")})");
                var localDir = part.transform.InverseTransformDirection(pose.ejectDir);
                // The forward vector is flattened against the eject direction, so the stored
                // forward is perpendicular to the launch direction.
                var localFwd = part.transform.InverseTransformDirection(Vector3.ProjectOnPlane(pose.fwd, pose.ejectDir).normalized);

                // Helmet and neck ring on before leaving the cabin.
                pcm.hasHelmetOn = true;
                pcm.hasNeckRingOn = true;

                // Where the kerbal is seated, in cockpit space, by its IVA pelvis bone.
                // Taken now, before the EVA exists.
                Vector3 bonePelvis;
                bool hasBone = TryIvaPelvis(part, pcm, S, out bonePelvis);

                // Spawn the EVA kerbal outside the hull, then line it up on the seat.
                var kerbal = Spawn(part, pcm, pose);
                if (kerbal == null)
                {
                    ScreenMessages.PostScreenMessage($"Ejection failed for {pcm.name}!", 4f, ScreenMessageStyle.UPPER_LEFT);
                    // A failed spawn does not advance order, so the next kerbal takes its stagger
                    // slot.
                    continue;
                }
                foreach (var other in spawned) if (other != null) IgnorePair(kerbal, other);
                if (canopy != null) IgnoreObject(kerbal, canopy);

                var seq = EjectionSequence.Attach(kerbal);
                seq.eva = kerbal;
                seq.cockpit = part;
                seq.variant = variant;
                seq.S = S;
                // ejectionG is in multiples of 9.81 m/s², so 12 g gives 117.72 m/s².
                seq.accel = m.ejectionG * 9.81f;
                seq.burnTime = m.burnTime;
                // The rail is never shorter than 1 m. For example, an exitDistance of 0.4 plus a
                // railExtraLength of 0.3 gives 0.7, which becomes 1.
                seq.railLength = Mathf.Max(1f, pose.exitDistance + S.railExtraLength);
                // Chute delay from the module, jittered a little per kerbal and kept within 1-2 s.
                seq.chuteDelay = Mathf.Clamp(m.chuteDelay + Random.Range(-0.15f, 0.15f), 1f, 2f);
                seq.chuteOpenTime = m.chuteOpenTime;
                seq.chuteType = m.chuteType;
                seq.localStart = localStart;
                seq.localDir = localDir;
                seq.localFwd = localFwd;
                seq.vesselColliders = vesselColliders;
                seq.hasIvaPelvis = hasBone;
                seq.ivaPelvisLocal = bonePelvis;
                // For example, with sitDownTime 0.5, prepTime 0.3 and sequenceInterval 0.4, the
                // third kerbal (order 2) starts at 1.6 s.
                seq.startDelay = S.sitDownTime + S.prepTime + order * S.sequenceInterval;
                spawned.Add(kerbal);
                order++;
                yield return null;
            }

            // The module is checked because it may have been destroyed during the yields. Once
            // expended is true it stays true, and a run that spawns nobody does not clear it.
            // ejectionInProgress is cleared either way.
            if (m != null) { m.expended = spawned.Count > 0 || m.expended; m.ejectionInProgress = false; m.RefreshUI(); }

            yield return new WaitForSeconds(0.2f);

            // Hand the camera to the first ejected kerbal, or keep it on the ship, but only when
            // the player was flying the ship that ejected.
            if (focusPlayer && spawned.Count > 0)
            {
                if (S.focusEjectedKerbal)
                {
                    var ekerbal = spawned[0];
                    if (ekerbal != null && FlightGlobals.ActiveVessel != ekerbal.vessel)
                        FlightGlobals.ForceSetActiveVessel(ekerbal.vessel);
                }
                else if (vessel != null && FlightGlobals.ActiveVessel != vessel)
                    FlightGlobals.ForceSetActiveVessel(vessel);
            }

            // Each spawned kerbal carries its own EjectionSequence, so nothing more depends on
            // this director after this point.
            Object.Destroy(gameObject, 1f);
        }

        // The seated kerbal's pelvis, in cockpit space, from the kerbal's own IVA rig,
        // taken from internal space to world space and then into the part's frame.
        static bool TryIvaPelvis(Part part, ProtoCrewMember pcm, EjectionSettings S, out Vector3 local)
        {
            local = Vector3.zero;
            try
            {
                var kerbal = pcm.KerbalRef;
                var iva = part.internalModel;
                if (kerbal == null || iva == null) return false;
                Transform bone = null;
                foreach (var t in kerbal.GetComponentsInChildren<Transform>(true))
                {
                    // The exact bone name wins and ends the search. Otherwise the first transform
                    // whose name contains "pelvis" is kept as a fallback.
                    if (t.name == "bn_spA01") { bone = t; break; }
                    if (bone == null && t.name.ToLowerInvariant().Contains("pelvis")) bone = t;
                }
                if (bone == null) return false;
                Matrix4x4 toWorld = InteriorReveal.InternalToWorldMatrix(part, iva, S);
                var pelvisWorld = toWorld.MultiplyPoint3x4(bone.position);
                local = part.transform.InverseTransformPoint(pelvisWorld);
                return true;
            }
            catch (System.Exception ex) { Log.Dbg("IVA pelvis: " + ex.Message); return false; }
        }

        /// <summary>
        /// An IVA-derived seat matching the kerbal's seat index wins. Otherwise seats are handed
        /// out in order, and once they run out every further kerbal reuses the last one. With no
        /// seats at all, a default SeatPose is returned.
        /// </summary>
        static SeatPose PoseFor(EjectionPlan plan, ProtoCrewMember pcm, ref int cursor)
        {
            foreach (var s in plan.seats)
                if (s.fromIVA && s.seatIndex == pcm.seatIdx) return s;
            if (plan.seats.Count == 0) return new SeatPose();
            var pose = plan.seats[Mathf.Min(cursor, plan.seats.Count - 1)];
            cursor++;
            return pose;
        }

        // Spawn the EVA kerbal at the seat. FlightEVA.spawnEVA needs an airlock transform to
        // take the new orientation, so we lend it a temporary one and restore afterwards.
        static KerbalEVA Spawn(Part part, ProtoCrewMember pcm, SeatPose pose)
        {
            if (FlightEVA.fetch == null) return null;
            var previousAirlock = part.airlock;
            var lender = new GameObject("EjectionSeat_Airlock");
            KerbalEVA kerbal = null;
            try
            {
                // Put the lender outside the hull, at growing distances along the eject
                // direction, until spawnEVA returns a kerbal.
                float[] tries = { pose.exitDistance + 0.6f, pose.exitDistance + 4f, 30f };
                foreach (float dist in tries)
                {
                    lender.transform.position = pose.pos + pose.ejectDir * dist;
                    lender.transform.rotation = Quaternion.LookRotation(-pose.ejectDir, pose.fwd);
                    // The lender is unparented again after a failed try, so the next try positions
                    // it in world space.
                    lender.transform.SetParent(part.transform, true);
                    // The lender stands in only when the part has no airlock. The finally block
                    // puts the previous value back in every case.
                    if (part.airlock == null) part.airlock = lender.transform;
                    kerbal = FlightEVA.fetch.spawnEVA(pcm, part, lender.transform, false);
                    if (kerbal != null) break;
                    lender.transform.SetParent(null, true);
                }
            }
            catch (System.Exception ex) { Log.Error("spawnEVA threw: " + ex); }
            finally
            {
                part.airlock = previousAirlock;
                Object.Destroy(lender, 2f);
            }

            if (kerbal == null) return null;

            // Ignore the kerbal's enabled colliders against the vessel's enabled colliders
            // right away, in the same frame it was spawned.
            try
            {
                // Only active colliders are used here, unlike the vessel list built for the
                // debris, which includes inactive ones.
                var kerbalCols = kerbal.GetComponentsInChildren<Collider>(false);
                foreach (var p in part.vessel.parts)
                    foreach (var c in p.GetComponentsInChildren<Collider>(false))
                        if (c != null && !c.isTrigger && c.enabled)
                            foreach (var kc in kerbalCols)
                                if (kc != null && kc.enabled) Physics.IgnoreCollision(kc, c, true);
            }
            catch (System.Exception ex) { Log.Dbg("spawn collision ignore failed: " + ex.Message); }

            // Line it up on the seat before the first physics frame.
            kerbal.transform.position = pose.pos;
            // The kerbal faces along the flattened seat forward, with its up along the eject
            // direction.
            kerbal.transform.rotation = Quaternion.LookRotation(
                Vector3.ProjectOnPlane(pose.fwd, pose.ejectDir).normalized, pose.ejectDir);
            return kerbal;
        }

        static void IgnorePair(KerbalEVA a, KerbalEVA b)
        {
            var ac = a.GetComponentsInChildren<Collider>(true);
            var bc = b.GetComponentsInChildren<Collider>(true);
            foreach (var x in ac) foreach (var y in bc)
                if (x != null && y != null) Physics.IgnoreCollision(x, y, true);
        }

        static void IgnoreObject(KerbalEVA a, GameObject o)
        {
            var ac = a.GetComponentsInChildren<Collider>(true);
            var oc = o.GetComponentsInChildren<Collider>(true);
            foreach (var x in ac) foreach (var y in oc)
                if (x != null && y != null) Physics.IgnoreCollision(x, y, true);
        }

        // The canopy flies free as one object built from copies of the canopy meshes and the
        // cut hull pieces. It gets a box collider, weight, spin, smoke, a flash and a sound.
        public static GameObject BlowCanopy(Part part, EjectionPlan plan, EjectionSettings S,
                                            List<Collider> vesselColliders)
        {
            // Centre and direction of the blow, averaged over the seats' exits.
            Vector3 centre = Vector3.zero;
            Vector3 blowDir = Vector3.zero;
            foreach (var s in plan.seats)
            {
                // Each exit point is at least 0.8 m out. For example, exit distances of 0.5 and
                // 1.2 become 0.8 and 1.2.
                centre += s.pos + s.ejectDir * Mathf.Max(0.8f, s.exitDistance);
                blowDir += s.ejectDir;
            }
            // With no seats, the blow is centred on the part and directed along vehicleUp.
            if (plan.seats.Count > 0) { centre /= plan.seats.Count; blowDir.Normalize(); }
            else { centre = part.transform.position; blowDir = plan.vehicleUp; }

            var canopyRoot = new GameObject("EjectionSeat_Canopy");
            canopyRoot.AddComponent<EjectionGenerated>();   // never cut, hidden, or have visuals lost
            canopyRoot.transform.position = centre;
            canopyRoot.transform.rotation = part.transform.rotation;

            CutHull(part, plan, S, canopyRoot.transform);

            // When nothing was cut loose, there is no debris object, only smoke, and null is
            // returned. Callers must handle a null canopy.
            if (canopyRoot.transform.childCount == 0) { Object.Destroy(canopyRoot); Burst.Smoke(centre, blowDir, 30, 0.6f, 6f, 2f, new Color(.75f, .75f, .75f, 0.8f)); return null; }

            // A single box collider spanning the debris, in the canopy's local space
            var combined = new Bounds(canopyRoot.transform.position, Vector3.zero);
            // The box starts from the first renderer's bounds so that the root's position is not
            // forced into it.
            bool first = true;
            foreach (var r in canopyRoot.GetComponentsInChildren<Renderer>())
            {
                if (first) { combined = r.bounds; first = false; }
                else combined.Encapsulate(r.bounds);
            }
            var box = canopyRoot.AddComponent<BoxCollider>();
            // The world box's own bounds in the canopy's local space, so a turned cockpit still
            // gets a box around all of the debris; each axis is given a floor of 0.05.
            var local = HullCutter.TransformBounds(canopyRoot.transform.worldToLocalMatrix, combined);
            box.center = local.center;
            box.size = new Vector3(Mathf.Max(0.05f, local.size.x),
                                   Mathf.Max(0.05f, local.size.y),
                                   Mathf.Max(0.05f, local.size.z));
            foreach (var vc in vesselColliders)
                if (vc != null) Physics.IgnoreCollision(box, vc, true);

            var debrisVel = part.rb != null ? part.rb.GetPointVelocity(centre) : Vector3.zero;
            var rb = EjectionDebris.MakePhysical(canopyRoot, part, S.canopyMass, S.debrisLifetime, S.canopyDrag);
            // The debris inherits the cockpit's velocity at the blow point, then is pushed out
            // along blowDir and back against vehicleFwd.
            rb.velocity = debrisVel + blowDir * S.canopyEjectSpeed - plan.vehicleFwd * S.canopyBackSpeed;
            // The main tumble is about the axis across blowDir and forward, with a small random
            // wobble on the other two axes.
            var spinAxis = Vector3.Cross(blowDir, plan.vehicleFwd).normalized;
            rb.angularVelocity = spinAxis * S.canopySpin + plan.vehicleFwd * Random.Range(-1.2f, 1.2f)
                                 + blowDir * Random.Range(-0.8f, 0.8f);

            Burst.Smoke(centre, blowDir, 40, 0.5f, 5f, 1.8f, new Color(0.8f, 0.8f, 0.78f, 0.85f));
            Burst.Flash(centre, 8f, 0.25f);
            Burst.Sound(S.canopySound, centre, 1f);
            CanopyJettisonFX.Attach(canopyRoot, combined, blowDir, plan.vehicleFwd, S.canopyTrailTime);

            return canopyRoot;
        }

        // Copies the canopy meshes onto the debris root and hides the originals, then cuts the
        // rest of the visible hull, hiding interior depth masks instead of cutting them.
        public static void CutHull(Part part, EjectionPlan plan, EjectionSettings S, Transform debrisRoot)
        {
            var canopySet = new HashSet<MeshFilter>(plan.canopy);

            foreach (var mf in plan.canopy)
            {
                var smr = mf.GetComponent<MeshRenderer>();
                if (smr == null) continue;

                // With a null debrisRoot, the canopy meshes are only hidden and not copied.
                if (debrisRoot != null)
                {
                    var go = new GameObject(mf.name + "_canopy");
                    go.transform.position = mf.transform.position;
                    go.transform.rotation = mf.transform.rotation;
                    // lossyScale is set as localScale while the object is still unparented.
                    // SetParent with world position kept then preserves it.
                    go.transform.localScale = mf.transform.lossyScale;
                    go.transform.SetParent(debrisRoot, true);
                    var newMf = go.AddComponent<MeshFilter>();
                    newMf.sharedMesh = mf.sharedMesh;
                    var newMr = go.AddComponent<MeshRenderer>();
                    newMr.sharedMaterials = smr.sharedMaterials;
                    HullCutter.CopyLook(smr, newMr);
                }
                smr.enabled = false;
            }

            // The rest of the hull - skipping generated debris, hidden or inactive meshes, and
            // the interior-window depth masks, which are only hidden.
            foreach (var mf in part.FindModelComponents<MeshFilter>())
            {
                if (mf == null) continue;
                if (canopySet.Contains(mf)) continue;
                // Debris under an EjectionGenerated root is skipped so it is never cut again.
                if (mf.GetComponentInParent<EjectionGenerated>() != null) continue;
                var smr = mf.GetComponent<MeshRenderer>();
                if (smr == null || !smr.enabled) continue;
                if (!mf.gameObject.activeInHierarchy) continue;
                if (InteriorReveal.IsDepthMask(smr)) { smr.enabled = false; continue; }
                // A failed cut on one mesh is logged, and the remaining meshes are still
                // processed.
                try { HullCutter.Cut(mf, plan.columns, S.subdivideEdge, debrisRoot, null); }
                catch (System.Exception ex) { Log.Warn("cut failed on " + mf.name + ": " + ex.Message); }
            }
        }
    }
}
