/*
 * Tests for a cockpit that was saved with its canopy already blown, and for the mirrors that show
 * the crew and seats inside an open cabin. Each test boots a fresh game and builds the cockpit
 * through the editor path. It then advances simulated time with Engine.Run, so that deferred work
 * in the module has finished before the asserts run. The RealWindows test clears the static
 * "installed" field of SeatInteriorMirror by reflection both before and after it runs. That way
 * the plug-in lookup happens again for the game booted inside the test and does not carry over
 * into other tests.
 */
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using Xunit;
using static EjectionSeats.Tests.FlightJobTests;

namespace EjectionSeats.Tests
{
    // Flight: the cabin after reload, the cabin view, the window mirror.
    public class CabinJobTests
    {
        // The example's cockpit saved with its canopy blown, loaded again from that MODULE node and put on the ground.
        static ModuleEjectionSeat ReloadedBlownCockpit(params string[] crew)
        {
            // With no names given, null lets TestGame.Editor use its own crew; the first test
            // relies on that default being two kerbals.
            var saved = TestGame.Editor(crew.Length > 0 ? crew : null);
            var part = saved.part;
            var node = new ConfigNode("MODULE");
            saved.Save(node);
            // The saved node is forced to say the canopy is gone, so the reloaded module starts as
            // if ejection had already blown it; the true argument adds the key if Save did not
            // write it.
            node.SetValue("canopyGone", "True", true);
            // The old module is taken out of the part's list before it is destroyed, so the part
            // keeps only the module reloaded from the node.
            part.Modules.Remove(saved);
            Object.DestroyImmediate(saved);
            var m = KSPHost.AddModule<ModuleEjectionSeat>(part, node);
            // Launching 2 m up with zero velocity puts the reloaded cockpit at rest on the ground.
            KSPHost.LaunchFlight(new Vector3(0f, 2f, 0f), Vector3.zero);
            return m;
        }

        /// <summary>
        /// Single throws unless exactly one FollowPart targets the part's transform, so every call
        /// also checks that only one interior copy exists.
        /// </summary>
        static GameObject InteriorCopy(Part p) => Engine.Live<FollowPart>().Single(f => f.target == p.transform).gameObject;

        [Fact]
        public void CockpitSavedWithItsCanopyBlownIsCutOpenAgainAfterLoading()
        {
            TestGame.Boot();
            var m = ReloadedBlownCockpit();
            var hull = Piece(m.part, "hull");
            var mesh = hull.sharedMesh;
            // At 0.1 s the hull still holds the same mesh object, which shows the cut is deferred;
            // by 0.4 s it has been swapped for a mesh whose area is more than 0.3 smaller.
            Engine.Run(0.1f);
            Assert.Same(mesh, hull.sharedMesh);
            Engine.Run(0.3f);
            Assert.True(TestGame.Area(hull.sharedMesh) < TestGame.Area(mesh) - 0.3f);
            Assert.False(Piece(m.part, "canopy").GetComponent<MeshRenderer>().enabled);
            Assert.Equal("EjectionSeat_Interior", InteriorCopy(m.part).name);
            // The reload cuts the hull and hides the canopy, but it does not throw a new canopy
            // rigidbody out as debris.
            Assert.DoesNotContain(Engine.Live<Rigidbody>(), r => r.name == "EjectionSeat_Canopy");
            Assert.Equal(2, m.part.protoModuleCrew.Count);
        }

        [Fact]
        public void OpenCabinShowsItsInteriorFromOutsideAndMirrorsTheSeatedCrewWithHelmets()
        {
            TestGame.Boot();
            var m = ReloadedBlownCockpit("Jebediah Kerman");
            var part = m.part;
            var seats = part.internalModel.seats;
            // Helmets are disallowed on seat 1 before Bill is added, so he spawns without a helmet
            // transform and gives the replacement step something to act on.
            seats[1].allowCrewHelmet = false;
            KSPHost.AddCrew(part, "Bill Kerman");
            var helmetless = seats[1].kerbalRef;
            Assert.Null(helmetless.helmetTransform);
            Engine.Run(1f);
            var bill = seats[1].kerbalRef;
            // Unity's == null is true for a destroyed object: the helmet-less kerbal has been
            // replaced by a new one that has a helmet.
            Assert.True(helmetless == null && bill != null && bill.helmetTransform != null);
            Engine.Run(2f);
            // Two more seconds leave the same Bill in place, so the replacement happens at most
            // once per kerbal.
            Assert.Same(bill, seats[1].kerbalRef);
            // Bill had his one try; a new helmet-less Jeb gets his own, and Bill is left alone.
            bill.showHelmet = false;
            var jeb = seats[0].kerbalRef;
            jeb.showHelmet = false;
            Engine.Run(1f);
            // Jeb had no try yet, so hiding his helmet gets him replaced by a kerbal with
            // showHelmet on.
            Assert.True(jeb == null && seats[0].kerbalRef.showHelmet);
            Assert.Same(bill, seats[1].kerbalRef);

            var copy = InteriorCopy(part);
            var mirrors = Engine.Live<KerbalMirror>();
            Assert.Equal(2, mirrors.Count);
            // These are the part-local seat positions: the front seat at z 0.5 and the back seat
            // at z -0.4. Each mirror must sit within 1 cm of its seat.
            var seatAt = new[] { new Vector3(0f, -0.1f, 0.5f), new Vector3(0f, -0.1f, -0.4f) };
            for (int i = 0; i < 2; i++)
            {
                // Single requires exactly one mirror per seated kerbal, and each mirror must be
                // parented to the interior copy.
                var mirror = mirrors.Single(x => x.source == seats[i].kerbalRef);
                Assert.Same(copy.transform, mirror.transform.parent);
                Assert.True((mirror.transform.position - part.transform.TransformPoint(seatAt[i])).magnitude < 0.01f);
            }

            // The copy shows only in the outside Flight camera; the IVA and Internal modes hide
            // it. Each camera switch takes effect on the next frame.
            Assert.True(copy.activeSelf);
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.IVA;
            Engine.RunFrame();
            Assert.False(copy.activeSelf);
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Internal;
            Engine.RunFrame();
            Assert.False(copy.activeSelf);
            CameraManager.Instance.currentCameraMode = CameraManager.CameraMode.Flight;
            Engine.RunFrame();
            Assert.True(copy.activeSelf);
        }

        [Fact]
        public void WithRealWindowsLoadedTheEjectingCrewAndSeatsAreMirroredIntoThePodWhileNear()
        {
            // The mod looks for RealWindows once per process (a game's plug-ins never change); each boot here is a new game.
            var installed = typeof(SeatInteriorMirror).GetField("installed", BindingFlags.NonPublic | BindingFlags.Static);
            // Null clears the cached lookup so this game looks for RealWindows again; the finally
            // block clears it once more for later tests.
            installed.SetValue(null, null);
            try
            {
                TestGame.Boot();
                // An empty dynamic assembly named RealWindows is booted next to the mod's
                // assembly, and its presence is enough to turn the seat mirrors on.
                var realWindows = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("RealWindows"), AssemblyBuilderAccess.Run);
                KSPHost.Boot(TestGame.Root, typeof(ModuleEjectionSeat).Assembly, realWindows);
                var m = TestGame.Flight();
                var part = m.part;
                KSPHost.PressEvent(m, "EjectEvent");
                // Up to 3 s are allowed until two mirrors exist, one per ejecting kerbal; one more
                // frame lets them update their poses before they are measured.
                Assert.True(Engine.RunUntil(() => Engine.Live<SeatInteriorMirror>().Count == 2, 3f));
                Engine.RunFrame();
                var mirrors = Engine.Live<SeatInteriorMirror>();
                // Each world position is taken into part-local space and then rotated by the
                // inverse of KSPHost.InternalRotation, which is the frame the mirror children are
                // measured in. With an identity rotation, kerbalInside is just the part-local
                // point.
                var inverse = Quaternion.Inverse(KSPHost.InternalRotation);
                foreach (var eva in new[] { Eva("Jebediah Kerman"), Eva("Bill Kerman") })
                {
                    var seat = CockpitAnalyzer.FindDeep(eva.transform, "EjectionSeat_modern");
                    Vector3 kerbalInside = inverse * part.transform.InverseTransformPoint(eva.transform.position);
                    Vector3 seatInside = inverse * part.transform.InverseTransformPoint(seat.position);
                    // A mirror is paired with a kerbal by matching its "kerbal" child to within 1
                    // cm; its seat child must then match the EVA's seat as well.
                    var mirror = mirrors.Single(x => (x.transform.Find("kerbal").position - kerbalInside).magnitude < 0.01f);
                    Assert.True((mirror.transform.Find("EjectionSeat_modern").position - seatInside).magnitude < 0.01f);
                    // Every mirror object is on layer 16 and has no colliders, so the mirrors are
                    // only visual.
                    Assert.All(mirror.GetComponentsInChildren<Transform>(true), t => Assert.Equal(16, t.gameObject.layer));
                    Assert.Empty(mirror.GetComponentsInChildren<Collider>(true));
                    Assert.NotEmpty(mirror.transform.Find("kerbal").GetComponentsInChildren<SkinnedMeshRenderer>(true));
                }
                var jeb = Eva("Jebediah Kerman");
                // Jeb is given up to 30 s to drift more than 60 m from the part; after that at
                // least one mirror has turned itself off, both as an object and as a component.
                Assert.True(Engine.RunUntil(() => (jeb.transform.position - part.transform.position).magnitude > 60f, 30f));
                Engine.RunFrame();
                Assert.Contains(mirrors, x => !x.gameObject.activeSelf && !x.enabled);
            }
            finally { installed.SetValue(null, null); }
        }
    }
}
