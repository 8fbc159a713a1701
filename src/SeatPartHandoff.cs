using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// Creates a real part vessel for an ejected seat and hands the seat object over to it once the part
// is a physics body.
namespace EjectionSeats
{
    public class SeatPartHandoff : MonoBehaviour
    {
        public const string PartName      = "EjectionSeat";
        public const float  NoCollideTime = 2f;

        // The missing-part warning is logged only once.
        static bool warned;

        /// <summary>
        /// Flight IDs of seat vessels created but not yet handed over; ModuleEjectionSeatPart
        /// checks this to start hidden.
        /// </summary>
        static readonly HashSet<uint> pending = new HashSet<uint>();
        public static bool IsPending(uint id) { return pending.Contains(id); }

        Rigidbody  standIn;
        Vessel     vessel;
        uint       flightId;
        List<Collider> ignore;
        float      age, separatedAt;

        public static void Begin(GameObject seat, Rigidbody standIn, KerbalEVA eva,
                                 string variantId, float fuelLeft, List<Collider> ignore)
        {
            var cfg = EjectionSettings.Get();
            // Any missing input or the setting being off returns without a trace, and the caller
            // keeps the simple seat.
            if (!cfg.seatAsPart || seat == null || standIn == null || eva == null
                || eva.vessel == null || eva.part == null) return;
            if (PartLoader.getPartInfoByName(PartName) == null)
            { if (!warned) Log.Warn("part '" + PartName + "' is not loaded - the seat stays a simple physics object"); warned = true; return; }

            try
            {
                uint id    = ShipConstruction.GetUniqueFlightID(HighLogic.CurrentGame.flightState);

                // The part node comes straight from the part's own config, so the hull and its resource
                // are the defaults rather than bare values typed in here.
                var part = ProtoVessel.CreatePartNode(PartName, id, new ProtoCrewMember[0]);
                foreach (var r in part.GetNodes("RESOURCE"))
                {
                    if (r.GetValue("name") != "SolidFuel") continue;
                    if (!double.TryParse(r.GetValue("maxAmount"), NumberStyles.Float,
                                         CultureInfo.InvariantCulture, out double max)) continue;
                    // amount = maxAmount x fuelLeft clamped to 0..1, e.g. 10 x 0.4 = 4. Invariant
                    // culture and "R" keep the number exact and readable in any locale.
                    r.SetValue("amount", (max * Mathf.Clamp01(fuelLeft)).ToString("R", CultureInfo.InvariantCulture),
                               true);
                }

                // The part module must carry the variant whether or not the part config already
                // lists it.
                bool tagged = false;
                foreach (var m in part.GetNodes("MODULE"))
                    if (m.GetValue("name") == "ModuleEjectionSeatPart") { m.SetValue("seatVariant", variantId, true); tagged = true; }
                if (!tagged) { var m = part.AddNode("MODULE"); m.AddValue("name", "ModuleEjectionSeatPart"); m.AddValue("seatVariant", variantId); }

                var src = eva.vessel;
                double ut = Planetarium.GetUniversalTime();
                // Relative to the source vessel's own centre of mass.
                var orb = src.orbit.getRelativePositionAtUT(ut);
                var vel = src.orbit.getOrbitalVelocityAtUT(ut);
                // Offset from the source centre of mass, in the orbit's axis order with Y and Z
                // swapped.
                var pos = ((Vector3d)(standIn.position - (Vector3)src.CoMD)).xzy;
                // Velocity relative to the kerbal's part, added to the source vessel's orbital
                // velocity.
                var dv  = ((Vector3d)(standIn.velocity - eva.part.rb.velocity)).xzy;
                var o   = new Orbit();
                o.UpdateFromStateVectors(orb + pos, vel + dv, src.mainBody, ut);

                string name = (eva.part.protoModuleCrew.Count > 0 ? eva.part.protoModuleCrew[0].name : src.vesselName) + "'s Ejection Seat";
                var node = ProtoVessel.CreateVesselNode(name, VesselType.Debris, o, 0, new[] { part },
                                                        ProtoVessel.CreateDiscoveryNode(DiscoveryLevels.Owned,
                                                            UntrackedObjectClass.A, double.PositiveInfinity, double.PositiveInfinity));
                // Sub-orbital and orbiting seats keep their situation; everything else starts out flying.
                node.SetValue("sit",      src.situation == Vessel.Situations.SUB_ORBITAL || src.situation == Vessel.Situations.ORBITING
                                              ? src.situation.ToString() : "FLYING", true);
                node.SetValue("landed",   "False", true);
                node.SetValue("splashed", "False", true);
                // Registered before AddVessel so the new part's module already sees it pending;
                // taken out again if creation fails.
                pending.Add(id);

                var proto = HighLogic.CurrentGame.AddVessel(node);
                if (proto == null || proto.vesselRef == null)
                { pending.Remove(id); Log.Warn("seat vessel was not created"); return; }

                var handoff          = seat.AddComponent<SeatPartHandoff>();
                handoff.standIn      = standIn;
                handoff.vessel       = proto.vesselRef;
                handoff.flightId     = id;
                handoff.ignore       = ignore ?? new List<Collider>();
                // Start of the no-collide window, which runs NoCollideTime after this.
                handoff.separatedAt  = Time.time;

                Log.Dbg("seat part spawned: " + name + " fuel " + fuelLeft.ToString("F2"));
            }
            catch (Exception e) { Log.Warn("seat part spawn failed, keeping the simple seat: " + e.Message); }
        }

        void FixedUpdate()
        {
            age += Time.fixedDeltaTime; // not unscaledTime

            // Either side gone means no hand-over; only this component is removed.
            if (vessel == null || standIn == null) { Finish(false); return; }
            var part = vessel.rootPart;

            // A loaded vessel that is still packed is taken off rails.
            if (vessel.loaded && part != null)
            {
                // Reapplied every step while waiting; Apply only extends the window, so it still
                // ends two seconds after separation.
                SeatNoCollide.Apply(part.gameObject, separatedAt + NoCollideTime);
                // The part's own model stays hidden while the seat object is still flying.
                var dup = part.FindModuleImplementing<ModuleEjectionSeatPart>();
                if (dup != null) dup.SetVisible(false);
                // Failures here are swallowed; the six-second limit below removes a vessel that
                // never gets a body.
                if (vessel.packed) { try { vessel.GoOffRails(); } catch { } }
            }

            bool bodied = vessel.loaded && !vessel.packed && part != null
                          && part.rb != null;

            if (!bodied)
            {
                // Give it a few seconds on rails, then stop.
                if (age > 6f)
                {
                    Log.Warn("seat part did not come off rails - removing it and keeping the simple seat");
                    try { if (vessel != null) vessel.Die(); } catch { }
                    Finish(false);
                }
                return;
            }

            // Put the part where the seat object is and give it the same motion.
            vessel.SetPosition((Vector3d)standIn.position);
            vessel.SetRotation(standIn.rotation);
            part.rb.velocity        = standIn.velocity;
            part.rb.angularVelocity = standIn.angularVelocity;
            vessel.IgnoreGForces(3);

            Finish(true);
        }

        void Finish(bool tookOver)
        {
            pending.Remove(flightId);
            if (tookOver)
            {
                ModuleEjectionSeatPart vis = vessel.rootPart.FindModuleImplementing<ModuleEjectionSeatPart>();
                if (vis != null) vis.SetVisible(true);
                Log.Dbg("seat part took over after " + age.ToString("F2") + " s");
                // The seat object has done its job.
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            // On failure only this component goes; the seat object keeps flying as before.
            Destroy(this);
        }

        /// <summary>
        /// Covers every other way this component can disappear, so no ID stays pending.
        /// </summary>
        void OnDestroy() { pending.Remove(flightId); }
    }
}
