/*
 * Flight tests for the armed status, the full ejection of two crew through to landing, the canopy
 * debris collider, ejecting with no crew, the Abort trigger, cutting the seat chute, and the seat
 * part handover. The static helpers here are shared with the other test classes: Settings writes
 * the settings file, and Eva and Piece look up kerbals and mesh pieces. Phases are read from each
 * kerbal's EjectionSequence by name, and tests wait for them with RunUntil and its time limits.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    // Flight: armed status, the ejection, cutting the seat chute, the seat part.
    public class FlightJobTests
    {
        const string Jeb = "Jebediah Kerman", Bill = "Bill Kerman";

        /// <summary>
        /// Wraps the given body in an EJECTION_SEAT_SETTINGS node and replaces the whole settings
        /// file.
        /// </summary>
        internal static void Settings(string body) => TestGame.Write("GameData/EjectionSeats/Settings.cfg", "EJECTION_SEAT_SETTINGS\n{\n" + body + "\n}\n");
        internal static Vessel Eva(string name) => FlightGlobals.VesselsLoaded.FirstOrDefault(v => v.isEVA && v.vesselName == name);
        /// <summary>
        /// The seat vessel is named after its kerbal, for example "Jebediah Kerman's Ejection
        /// Seat".
        /// </summary>
        static Vessel SeatVessel(string crew) => FlightGlobals.VesselsLoaded.FirstOrDefault(v => v.vesselName == crew + "'s Ejection Seat");
        /// <summary>
        /// FindDeep searches the whole hierarchy, so a piece nested under "model" is still found.
        /// </summary>
        internal static MeshFilter Piece(Part p, string name) => CockpitAnalyzer.FindDeep(p.transform, name).GetComponent<MeshFilter>();

        [Fact]
        public void ArmedStatusFollowsTheCrewLeavingTheCockpit()
        {
            TestGame.Boot();
            var m = TestGame.Flight();
            Assert.Equal("ARMED - 2 seat(s)", m.status);
            // The crew leave through a plain EVA spawn, not an ejection, and the status updates
            // within one frame.
            FlightEVA.fetch.spawnEVA(m.part.protoModuleCrew[0], m.part, null);
            Engine.RunFrame();
            Assert.Equal("ARMED - 1 seat(s)", m.status);
            FlightEVA.fetch.spawnEVA(m.part.protoModuleCrew[0], m.part, null);
            Engine.RunFrame();
            Assert.Equal("Armed (no crew)", m.status);
        }

        [Fact]
        public void EjectButtonCutsTheHullBlowsTheCanopyAndLandsBothCrewStanding()
        {
            TestGame.Boot();
            // chuteDescentRate 6 is the target the descent check allows for, within a -7.5..-5.5
            // m/s band.
            Settings("seatAsPart = true\nchuteDescentRate = 6");
            var m = TestGame.Flight();
            var part = m.part;
            var hull = Piece(part, "hull");
            float hullArea = TestGame.Area(hull.sharedMesh);
            Assert.True(KSPHost.PressEvent(m, "EjectEvent"));
            Engine.Run(0.1f);

            Assert.False(Piece(part, "canopy").GetComponent<MeshRenderer>().enabled);
            var canopy = Engine.Live<Rigidbody>().Single(r => r.name == "EjectionSeat_Canopy");
            Assert.Null(canopy.transform.parent);
            // A positive dot product of relative velocity and offset means the canopy is moving
            // away from the cockpit.
            Assert.True(Vector3.Dot(canopy.velocity - part.rb.velocity, canopy.position - part.transform.position) > 0f);

            Assert.True(Engine.RunUntil(() => Eva(Bill) != null, 2f));
            var jeb = Eva(Jeb); var bill = Eva(Bill);
            var jebRun = jeb.GetComponent<EjectionSequence>(); var billRun = bill.GetComponent<EjectionSequence>();
            Assert.True(Engine.RunUntil(() => jebRun.Phase == "rail", 3f));
            // The crew go one at a time: Bill is still in "sit" while Jeb rides the rail.
            Assert.Equal("sit", billRun.Phase);
            Assert.True(Engine.RunUntil(() => jebRun.Phase == "burn", 2f));
            Assert.Contains(jeb.GetComponentsInChildren<Light>(true), l => l.intensity > 0f);
            Assert.True((jeb.rootPart.rb.velocity - part.rb.velocity).magnitude > 15f);
            Assert.True((canopy.position - part.transform.position).magnitude > 5f);
            // Focus moves to the first kerbal who ejects.
            Assert.Same(jeb, FlightGlobals.ActiveVessel);

            Assert.True(Engine.RunUntil(() => jebRun.Phase == "freefall", 4f));
            Engine.RunFrame();
            Assert.NotNull(SeatVessel(Jeb));
            // Once Jeb is in freefall, the seat has left his hierarchy and become a vessel of its
            // own, because seatAsPart is true.
            Assert.Null(CockpitAnalyzer.FindDeep(jeb.transform, "EjectionSeat_modern"));
            Assert.True(Engine.RunUntil(() => billRun.Phase == "chute" && Engine.Live<ChuteRig>().Count == 2, 5f));
            Assert.True(Engine.RunUntil(() => Engine.Live<ChuteRig>().All(c => c.OpenFraction >= 0.99f), 15f));
            Engine.Run(3f);
            Assert.InRange(jeb.verticalSpeed, -7.5, -5.5);
            Assert.InRange(bill.verticalSpeed, -7.5, -5.5);

            Assert.True(Engine.RunUntil(() => jeb.LandedOrSplashed && bill.LandedOrSplashed, 300f));
            Engine.Run(5f);
            foreach (var k in new[] { jeb, bill })
            {
                var eva = k.rootPart.FindModuleImplementing<KerbalEVA>();
                Assert.Same(eva.st_idle_gr, eva.fsm.CurrentState);
                // Both kerbals end up in the grounded idle state and upright; a dot product above
                // 0.95 means within about 18° of vertical.
                Assert.True(Vector3.Dot(k.transform.up, Vector3.up) > 0.95f);
            }
            Assert.NotNull(SeatVessel(Bill));
            Assert.Empty(part.protoModuleCrew);
            Assert.True(m.expended);
            Assert.Equal("Expended", m.status);
            Assert.False(KSPHost.PressEvent(m, "EjectEvent"));
            Assert.True(TestGame.Area(hull.sharedMesh) < hullArea - 0.3f);
        }

        [Fact]
        public void ABankedCockpitsCanopyDebrisGetsABoxAroundAllOfIt()
        {
            TestGame.Boot();
            var m = TestGame.Flight(new[] { Jeb });
            // A 45° bank means the canopy's world axes no longer line up with the part. The
            // collider must still hold every vertex, measured in canopy-local space.
            m.part.rb.rotation = Quaternion.Euler(0f, 0f, 45f);
            Assert.True(KSPHost.PressEvent(m, "EjectEvent"));
            Engine.Run(0.1f);
            var canopy = Engine.Live<Rigidbody>().Single(r => r.name == "EjectionSeat_Canopy").transform;
            var box = canopy.GetComponent<BoxCollider>();
            foreach (var mf in canopy.GetComponentsInChildren<MeshFilter>(true))
                foreach (var v in mf.sharedMesh.vertices)
                {
                    // Each vertex is taken to canopy-local space and made relative to the box
                    // centre, then checked against the half-size with 1 mm of slack.
                    var p = canopy.InverseTransformPoint(mf.transform.TransformPoint(v)) - box.center;
                    Assert.True(Mathf.Abs(p.x) < box.size.x / 2f + 1e-3f && Mathf.Abs(p.y) < box.size.y / 2f + 1e-3f
                        && Mathf.Abs(p.z) < box.size.z / 2f + 1e-3f, p.ToString("F3") + " outside " + box.size.ToString("F3"));
                }
        }

        [Fact]
        public void EjectWithoutCrewOnlySaysSo()
        {
            TestGame.Boot();
            // An empty array, unlike null, gives the cockpit no crew.
            var m = TestGame.Flight(new string[0]);
            var hull = Piece(m.part, "hull").sharedMesh;
            Assert.True(KSPHost.PressEvent(m, "EjectEvent"));
            Engine.Run(1f);
            Assert.Contains("No crew in Example Cockpit to eject.", KSPHost.Messages);
            // The hull mesh is the same object as before, so nothing was cut.
            Assert.Same(hull, Piece(m.part, "hull").sharedMesh);
            Assert.DoesNotContain(FlightGlobals.VesselsLoaded, v => v.isEVA);
            Assert.False(m.expended);
            Assert.Equal("Armed (no crew)", m.status);
        }

        [Fact]
        public void AbortActionGroupEjectsAndTheSeatStaysDebrisWithoutSeatAsPart()
        {
            TestGame.Boot();
            Settings("seatAsPart = false");
            var m = TestGame.Flight(new[] { Jeb });
            KSPHost.ActionGroup(m.vessel, KSPActionGroup.Abort);
            Assert.True(Engine.RunUntil(() => Eva(Jeb) != null, 1f));
            var jeb = Eva(Jeb);
            var run = jeb.GetComponent<EjectionSequence>();
            Assert.True(Engine.RunUntil(() => run.Phase == "freefall", 6f));
            Engine.Run(1f);
            // Without seatAsPart the seat flies on as an unparented rigidbody more than 2 m from
            // Jeb, and no seat vessel is made.
            var seat = Engine.Live<Rigidbody>().Single(r => r.name == "EjectionSeat_modern");
            Assert.Null(seat.transform.parent);
            Assert.True((seat.position - jeb.transform.position).magnitude > 2f);
            Assert.Null(SeatVessel(Jeb));
            Assert.True(m.expended);
        }

        [Fact]
        public void CutParachuteButtonDropsTheSeatChute()
        {
            TestGame.Boot();
            var m = TestGame.Flight(new[] { Jeb });
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Eva(Jeb) != null, 1f));
            var jeb = Eva(Jeb);
            var run = jeb.GetComponent<EjectionSequence>();
            Assert.True(Engine.RunUntil(() => run.Phase == "chute", 8f));
            var chute = Engine.Live<ChuteRig>().Single();
            Assert.True(Engine.RunUntil(() => chute.OpenFraction >= 0.99f, 15f));
            Engine.Run(2f);
            double underChute = jeb.verticalSpeed;
            // The cut event sits on the kerbal's part. Using it sets the phase to freefall and the
            // chute to zero, removes the event, and leaves Jeb falling at least 20 m/s faster
            // within 3 s.
            Assert.True(KSPHost.PressEvent(jeb.rootPart, "EjectionSeatCutChute"));
            Engine.Run(0.1f);
            Assert.Equal("freefall", run.Phase);
            Assert.Equal(0f, chute.OpenFraction);
            Assert.Null(jeb.rootPart.Events["EjectionSeatCutChute"]);
            Engine.Run(3f);
            Assert.True(jeb.verticalSpeed < underChute - 20);
        }

        [Fact]
        public void SeatPartShowsItsVariantOnceTheHandOverCompletes()
        {
            TestGame.Boot();
            // The expected collider size and centre below are the ones for seatScale 0.8.
            Settings("seatAsPart = true\nseatScale = 0.8");
            var m = TestGame.Editor(new[] { Jeb });
            KSPHost.SetField(m, "seatVariant", "coldwar");
            KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => SeatVessel(Jeb) != null, 8f));
            var seatPart = SeatVessel(Jeb).rootPart;
            var module = seatPart.FindModuleImplementing<ModuleEjectionSeatPart>();
            Assert.Equal("coldwar", module.seatVariant);
            var visual = CockpitAnalyzer.FindDeep(seatPart.transform, "EjectionSeat_coldwar");
            Assert.Same(seatPart.transform.Find("model"), visual.parent);
            Assert.False(visual.gameObject.activeSelf);
            Assert.True(SeatPartHandoff.IsPending(seatPart.flightID));
            var box = seatPart.GetComponentInChildren<BoxCollider>();
            Assert.True((box.size - new Vector3(0.4f, 0.8f, 0.36f)).magnitude < 1e-4f);
            Assert.True((box.center - new Vector3(0f, 0.24f, -0.064f)).magnitude < 1e-4f);
            var standIn = Engine.Live<SeatPartHandoff>().Single().GetComponent<Rigidbody>();
            Vector3 next = standIn.position + standIn.velocity * 0.02f;

            Engine.RunFrame();
            Assert.True(visual.gameObject.activeSelf);
            Assert.False(SeatPartHandoff.IsPending(seatPart.flightID));
            Assert.Empty(Engine.Live<SeatPartHandoff>());
            Assert.NotNull(seatPart.rb);
            Assert.True((seatPart.transform.position - next).magnitude < 0.1f);
            // The visual has no colliders of its own; the part's box collider is the only one.
            Assert.Empty(visual.GetComponentsInChildren<Collider>(true));
        }
    }
}
