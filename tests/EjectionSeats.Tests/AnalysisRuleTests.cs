/*
 * Checks the ejection analysis rules on parts built in the stubbed game: which way a cockpit
 * faces, where its seats come from, what blocks the exit path, which mesh counts as the canopy,
 * how the hull is cut open, the plan summary and part scale. Most tests call TestGame.Boot and
 * then build parts through KSPHost and Craft. Hull and Analyze wrap the setup that most tests
 * share. Vectors are compared within a tolerance through AssertNear, because the results come from
 * float maths through transforms.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class AnalysisRuleTests
    {
        /// <summary>
        /// Builds a part with the given crew capacity under the given name and title. Under its
        /// model child it gets one box mesh named hull, centred on the part origin, with a
        /// BoxCollider of the same size.
        /// </summary>
        static Part Hull(string name, Vector3 size, int crew = 1)
        {
            var p = KSPHost.MakePart(name, name, 1f, 100f, crew);
            Craft.Piece(p.transform.Find("model"), "hull", Vector3.zero, size, "KSP/Diffuse").AddComponent<BoxCollider>().size = size;
            return p;
        }

        /// <summary>
        /// Settings default to a fresh EjectionSettings, so no test inherits settings changed by
        /// another.
        /// </summary>
        static EjectionPlan Analyze(Part p, float yaw = 0f, EjectionSettings s = null) => CockpitAnalyzer.Analyze(p, 0f, yaw, s ?? new EjectionSettings());

        /// <summary>
        /// Uses the straight-line distance between the vectors, 1e-3 by default.
        /// </summary>
        static void AssertNear(Vector3 expected, Vector3 actual, float tol = 1e-3f) =>
            Assert.True((expected - actual).magnitude < tol, "expected " + expected.ToString("F3") + ", got " + actual.ToString("F3"));

        [Fact]
        public void ApplyAnglesTiltsTheSeatUpTowardsBackAndRightAndIgnoresAForwardAlongUp()
        {
            Vector3 up = Vector3.up, fwd = Vector3.forward, right = Vector3.right;
            // With up +Y and forward +Z, a first angle of 90 tips the seat axis fully towards the
            // back (-Z), and a second angle of 90 tips it to the right; when forward equals up,
            // the first angle leaves up unchanged.
            AssertNear(-fwd, CockpitAnalyzer.ApplyAngles(up, fwd, right, 90f, 0f));
            AssertNear(right, CockpitAnalyzer.ApplyAngles(up, fwd, right, 0f, 90f));
            AssertNear(up, CockpitAnalyzer.ApplyAngles(up, up, right, 40f, 0f));
        }

        [Fact]
        public void TheAircraftVoteWeighsTheEditorNameAndShape()
        {
            TestGame.Boot();
            // A plain cube votes by editor alone: aircraft in the SPH, not in the VAB. The names
            // and shapes below can outvote the editor: a tall Mk2 cockpit in the VAB is an
            // aircraft, while a Mk1 pod in the SPH and a flat Mk3 cockpit in the VAB are not.
            var cases = new (EditorFacility facility, string name, Vector3 size, bool aircraft)[]
            {
                (EditorFacility.SPH, "testPart", Vector3.one, true),
                (EditorFacility.VAB, "testPart", Vector3.one, false),
                (EditorFacility.VAB, "Mk2 Cockpit", new Vector3(1f, 2f, 1f), true),
                (EditorFacility.SPH, "Mk1 Pod", Vector3.one, false),
                (EditorFacility.VAB, "Mk3 Cockpit", new Vector3(2f, 0.5f, 2f), false),
            };
            foreach (var c in cases)
            {
                KSPHost.LoadEditor(c.facility);
                var plan = Analyze(Hull(c.name, c.size));
                Assert.True(c.aircraft == plan.isAircraft, c.facility + " " + c.name);
                // An aircraft plan treats the part's -Z as up and its +Y as forward (nose along
                // the part axis). Otherwise the part's own up and forward are kept.
                AssertNear(c.aircraft ? -Vector3.forward : Vector3.up, plan.vehicleUp);
                AssertNear(c.aircraft ? Vector3.up : Vector3.forward, plan.vehicleFwd);
            }
        }

        [Fact]
        public void InFlightAPlaneVesselVotesForAircraftAndAShipDoesNot()
        {
            foreach (var facility in new[] { EditorFacility.SPH, EditorFacility.VAB })
            {
                // Boot runs inside the loop, so each editor gets its own ship and flight.
                TestGame.Boot();
                KSPHost.LoadEditor(facility);
                var p = Hull("testPart", Vector3.one);
                KSPHost.AddToShip(p);
                KSPHost.LaunchFlight(new Vector3(0f, 500f, 0f), Vector3.zero);
                Assert.Equal(facility == EditorFacility.SPH, Analyze(p).isAircraft);
            }
        }

        [Fact]
        public void SeatsComeFromTheLiveInteriorKeepingTheirIndexAndDroppingThoseOutsideThePart()
        {
            TestGame.Boot();
            var p = Hull("testPart", new Vector3(2f, 1f, 3f), 4);
            // Four seat points; the third, at y = 5, lies far outside the 2 x 1 x 3 hull.
            KSPHost.AddInterior(p, "testIVA", new Vector3(0.5f, -0.1f, 0.8f), new Vector3(-0.5f, -0.1f, -0.8f),
                new Vector3(0f, 5f, 0f), new Vector3(0.5f, -0.1f, -0.8f));
            p.CreateInternalModel();
            // Nulling seat 0's transform after the live interior exists drops that seat, leaving
            // indices 1 and 3 as asserted below.
            p.internalModel.seats[0].seatTransform = null;
            var seats = Analyze(p).seats;
            Assert.Equal(new[] { 1, 3 }, seats.Select(x => x.seatIndex));
            Assert.All(seats, x => Assert.True(x.fromIVA));
            // The reported seat point sits 0.08 above the seat transform (-0.1 becomes -0.02).
            AssertNear(new Vector3(-0.5f, -0.02f, -0.8f), seats[0].pos);
            AssertNear(Vector3.up, seats[0].up);
        }

        [Fact]
        public void WithoutALiveInteriorSeatsComeFromThePrefabOrItsSeatModules()
        {
            TestGame.Boot();
            var p = Hull("testPart", new Vector3(2f, 1f, 3f), 2);
            // CreateInternalModel is not called here, so there is no live interior and the two
            // seats still come back from the prefab's interior.
            KSPHost.AddInterior(p, "testIVA", new Vector3(0.5f, -0.1f, 0.8f), new Vector3(-0.5f, -0.1f, -0.8f));
            var seats = Analyze(p).seats;
            Assert.Equal(2, seats.Count);
            Assert.True(seats[1].fromIVA);
            AssertNear(new Vector3(-0.5f, -0.02f, -0.8f), seats[1].pos);

            var q = Hull("testPart", new Vector3(2f, 1f, 3f), 2);
            // The interior's seat list is emptied, yet one seat is still found at the point given
            // to AddInterior, even though the crew capacity is two.
            KSPHost.AddInterior(q, "testIVA2", new Vector3(0.5f, -0.1f, 0.8f)).seats.Clear();
            seats = Analyze(q).seats;
            Assert.Single(seats);
            AssertNear(new Vector3(0.5f, -0.02f, 0.8f), seats[0].pos);
        }

        [Fact]
        public void WithoutAnyInteriorTheCrewCapacityIsSpreadAcrossThePartsBounds()
        {
            TestGame.Boot();
            // Three crew in a 2 x 2 x 2 box are spread along x at -0.65, 0 and 0.65, at y -0.4 and
            // z 0, as the loop below checks.
            var seats = Analyze(Hull("testPart", new Vector3(2f, 2f, 2f), 3)).seats;
            Assert.Equal(3, seats.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.False(seats[i].fromIVA);
                AssertNear(new Vector3((i - 1) * 0.65f, -0.4f, 0f), seats[i].pos);
            }
            // A crew capacity of zero still yields one seat.
            Assert.Single(Analyze(Hull("testPart", new Vector3(2f, 2f, 2f), 0)).seats);
        }

        [Fact]
        public void OtherShipPartsOnTheExitPathAreObstructionsOncePerTitle()
        {
            TestGame.Boot();
            KSPHost.LoadEditor(EditorFacility.VAB);
            var p = Hull("testPart", new Vector3(2f, 1f, 2f));
            KSPHost.AddToShip(p);
            // Places a part with a box collider of the given size at a world point and, when
            // inShip, attaches it to the ship under p.
            Part Block(string title, Vector3 at, float size, bool inShip)
            {
                var b = KSPHost.MakePart("block", title);
                b.transform.position = at;
                b.transform.Find("model").gameObject.AddComponent<BoxCollider>().size = Vector3.one * size;
                if (inShip) KSPHost.AddToShip(b, p);
                return b;
            }
            // The exit path runs straight up (ejectDir is +Y). Both Wings sit on it in the ship,
            // yet "Wing" is listed once. The Tail is on the path but not in the ship and is not
            // listed. The small Strut near the hull centre is not listed either.
            Block("Wing", new Vector3(0f, 3f, 0f), 0.5f, true);
            Block("Wing", new Vector3(0f, 5f, 0f), 0.5f, true);
            Block("Tail", new Vector3(0f, 7f, 0f), 0.5f, false);
            Block("Strut", new Vector3(0f, -0.1f, 0f), 0.1f, true);
            var seat = Analyze(p).seats.Single();
            Assert.Equal(new[] { "Wing" }, seat.obstructions);
            Assert.Equal(0.7f, seat.exitDistance, 3);
            AssertNear(Vector3.up, seat.ejectDir);
        }

        // One candidate mesh above a single seat in a flat hull; whether the scoring takes it as the canopy.
        static bool IsCanopy(string name, string shader = "KSP/Diffuse", string material = "", int queue = -1, float yaw = 0f,
            Vector3? at = null, Vector3? size = null, Quaternion? turn = null, params string[] parents)
        {
            // A flat 2 x 0.6 x 2 hull whose top lies at y 0.3; by default the 0.8 x 0.3 x 0.8
            // candidate is centred at y 0.55, just above it.
            var p = Hull("testPart", new Vector3(2f, 0.6f, 2f));
            p.transform.rotation = turn ?? Quaternion.identity;
            var parent = p.transform.Find("model");
            // Each name in parents nests a new group under the previous one, so the candidate's
            // path reads model/parents.../name.
            foreach (var n in parents) { var g = new GameObject(n).transform; g.SetParent(parent, false); parent = g; }
            var r = Craft.Piece(parent, name, Vector3.zero, size ?? new Vector3(0.8f, 0.3f, 0.8f), shader).GetComponent<MeshRenderer>();
            r.transform.localPosition = at ?? new Vector3(0f, 0.55f, 0f);
            r.sharedMaterial.name = material;
            // A queue of -1 is passed as the default, so only an explicit queue such as 3000 makes
            // a difference.
            r.sharedMaterial.renderQueue = queue;
            var plan = Analyze(p, yaw);
            // With no canopy picked, the description must be the hull-breach text; otherwise it
            // must be the candidate's mesh name.
            Assert.Equal(plan.canopy.Count == 0 ? "hull breach (no separate canopy mesh)" : name, plan.canopyDescription);
            return plan.canopy.Count == 1;
        }

        [Fact]
        public void CanopyScoringReadsMeshParentAndMaterialNamesAndTransparency()
        {
            TestGame.Boot();
            // A canopy word in the mesh name is enough on its own, and a plain "panel" is not. A
            // translucent shader, a glass material name or render queue 3000 each turn "panel"
            // into the canopy.
            Assert.True(IsCanopy("canopyFrame"));
            Assert.False(IsCanopy("panel"));
            Assert.True(IsCanopy("panel", "KSP/Alpha/Translucent"));
            Assert.True(IsCanopy("panel", material: "CockpitGlass"));
            Assert.True(IsCanopy("panel", queue: 3000));
            // A translucent canopyLight is refused, so some names count against a mesh despite the
            // shader.
            Assert.False(IsCanopy("canopyLight", "KSP/Alpha/Translucent"));
            // A bubble group two levels up counts, but not three levels up.
            Assert.True(IsCanopy("m1", parents: new[] { "bubbleGroup", "x" }));
            Assert.False(IsCanopy("m1", parents: new[] { "bubbleGroup", "y", "x" }));
        }

        [Fact]
        public void CanopyScoringTakesOnlyMeshesAnExitPathCrossesAndBarsBigOnesWithoutAStrongWord()
        {
            TestGame.Boot();
            var side = new Vector3(1.6f, 0.55f, 0f);
            // With yaw 0 the exit path goes straight up and misses a window off to the side at x
            // 1.6. A 60 degree yaw tilts the path so that it crosses the window.
            Assert.False(IsCanopy("window", "KSP/Alpha/Translucent", at: side, size: new Vector3(0.6f, 0.3f, 0.6f)));
            Assert.True(IsCanopy("window", "KSP/Alpha/Translucent", yaw: 60f, at: side, size: new Vector3(0.6f, 0.3f, 0.6f)));
            var big = new Vector3(2f, 1f, 2f);
            // A translucent mesh as big as the hull is refused, whether or not it is turned by 45
            // degrees. The same mesh passes once its name carries "canopy".
            Assert.False(IsCanopy("windowBig", "KSP/Alpha/Translucent", at: new Vector3(0f, 0.5f, 0f), size: big));
            Assert.False(IsCanopy("windowBig", "KSP/Alpha/Translucent", at: new Vector3(0f, 0.5f, 0f), size: big, turn: Quaternion.Euler(0f, 45f, 0f)));
            Assert.True(IsCanopy("canopyBig", "KSP/Alpha/Translucent", at: new Vector3(0f, 0.5f, 0f), size: big));
        }

        /// <summary>
        /// Builds a column rising along +Y from the origin. By default it starts at height 0.5 and
        /// cuts only faces whose facing reaches 0.35.
        /// </summary>
        static HullCutter.Column Up(float radius, float start = 0.5f, float minFacing = 0.35f) =>
            new HullCutter.Column { origin = Vector3.zero, dir = Vector3.up, radius = radius, start = start, minFacing = minFacing };

        /// <summary>
        /// Builds a box from -1 to 1 on each axis: six faces of area 4, 24 in all, with the top
        /// face at y = 1.
        /// </summary>
        static MeshFilter Box()
        {
            var go = new GameObject("box");
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("KSP/Diffuse"));
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = KSPHost.BoxMesh(Vector3.zero, Vector3.one * 2f);
            return mf;
        }

        [Fact]
        public void TheHullCutRemovesTheFacesInsideAColumnIntoPanelsAndKeepsTheRest()
        {
            TestGame.Boot();
            var mf = Box();
            var debris = new GameObject("debris").transform;
            // Radius 0.3 through the top face gives a hole of area pi x 0.09, about 0.283. The top
            // keeps 4 minus that, within 0.06, since triangles only approximate the circle. The
            // other five faces keep their full 20, and nothing of the top remains within 0.25 of
            // the axis.
            int removed = HullCutter.Cut(mf, new List<HullCutter.Column> { Up(0.3f) }, 0.1f, debris);
            Assert.True(removed > 0);
            float hole = Mathf.PI * 0.09f;
            Assert.InRange(TestGame.Area(mf.sharedMesh, c => c.y > 0.99f), 4f - hole - 0.06f, 4f - hole + 0.06f);
            Assert.InRange(TestGame.Area(mf.sharedMesh, c => c.y < 0.99f), 19.999f, 20.001f);
            Assert.Equal(0f, TestGame.Area(mf.sharedMesh, c => c.y > 0.99f && new Vector2(c.x, c.z).magnitude < 0.25f));
            // The cut-out faces go to a "box_panel" child of debris. Its index count is removed x
            // 3, so Cut's result counts triangles, and the panel's area matches the hole.
            var panel = debris.Find("box_panel").GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(removed * 3, panel.triangles.Length);
            Assert.InRange(TestGame.Area(panel), hole - 0.06f, hole + 0.06f);
        }

        [Fact]
        public void TheHullCutSparesFacesAlongTheShaftUnlessMinFacingIsZero()
        {
            TestGame.Boot();
            var mf = Box();
            // Radius 1.5 covers the whole box. With minFacing 0.35 only the top (area 4) is cut,
            // leaving 20. With minFacing 0 the side faces (facing 0) also go from y 0.5 upwards, 4
            // sides x 2 wide x 0.5 high = 4 more, which leaves 16. The bottom faces away from the
            // column and stays.
            HullCutter.Cut(mf, new List<HullCutter.Column> { Up(1.5f) }, 0.25f, null);
            Assert.Equal(20f, TestGame.Area(mf.sharedMesh), 2);
            mf = Box();
            HullCutter.Cut(mf, new List<HullCutter.Column> { Up(1.5f, minFacing: 0f) }, 0.25f, null);
            Assert.Equal(16f, TestGame.Area(mf.sharedMesh), 2);
        }

        [Fact]
        public void TheHullCutLeavesTheMeshAloneWhenNoColumnReachesAFace()
        {
            TestGame.Boot();
            var mf = Box();
            var mesh = mf.sharedMesh;
            // One column sits 10 units off to the side; the other starts at 1.2, above the top
            // face at y 1. Both return 0, and the mesh reference is left unchanged.
            var far = Up(0.3f); far.origin = new Vector3(10f, 0f, 0f);
            Assert.Equal(0, HullCutter.Cut(mf, new List<HullCutter.Column> { far }, 0.05f, null));
            Assert.Equal(0, HullCutter.Cut(mf, new List<HullCutter.Column> { Up(0.3f, start: 1.2f) }, 0.05f, null));
            Assert.Same(mesh, mf.sharedMesh);
        }

        [Fact]
        public void TheSummaryListsEachObstructingTitleOnceOrSaysClear()
        {
            // An empty plan reports 0 seats, no canopy and a clear path.
            Assert.Equal("0 seat(s), canopy: none, path clear", new EjectionPlan().Summary());
            var plan = new EjectionPlan { canopyDescription = "glass" };
            plan.seats.Add(new SeatPose { obstructions = { "Wing", "Tail" } });
            plan.seats.Add(new SeatPose { obstructions = { "Wing" } });
            plan.seats.Add(new SeatPose());
            var s = plan.Summary();
            Assert.StartsWith("3 seat(s), canopy: glass, path blocked by ", s);
            // Titles are sorted before comparing, so only the set of names is checked, not the
            // order of the summary.
            Assert.Equal(new[] { "Tail", "Wing" }, s.Substring(s.IndexOf(" by ") + 4).Split(", ").OrderBy(x => x));
        }

        [Fact]
        public void PartScaleIsTheModelOverThePrefabModelPerAxis()
        {
            TestGame.Boot();
            var p = KSPHost.MakePart("scaled");
            var model = p.transform.Find("model");
            model.localScale = new Vector3(2f, 3f, 1f);
            // Without a prefab, the part's scale is simply the model's local scale.
            AssertNear(new Vector3(2f, 3f, 1f), PartScale.Of(p));
            var prefab = KSPHost.MakePart("scaled");
            prefab.transform.Find("model").localScale = new Vector3(0.5f, 0f, -1f);
            p.partInfo.partPrefab = prefab;
            // The ratio is taken axis by axis against the prefab model: 2 / 0.5 = 4 on x; a zero
            // prefab axis gives 1 on y; and 1 / -1 on z is reported as 1.
            AssertNear(new Vector3(4f, 1f, 1f), PartScale.Of(p));
            Assert.True(PartScale.IsScaled(p));
            // Against the same prefab, x becomes 0.5 / 0.5 = 1, y still falls back to 1 and z
            // gives 1, so the part no longer counts as scaled.
            model.localScale = new Vector3(0.5f, 7f, -1f);
            Assert.False(PartScale.IsScaled(p));
        }

        [Fact]
        public void PartScaleAveragesARotatedModelAndIsOneWithoutAPartOrModel()
        {
            TestGame.Boot();
            var p = KSPHost.MakePart("scaled");
            var model = p.transform.Find("model");
            model.localScale = new Vector3(2f, 1f, 1f);
            model.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // A model scaled (2, 1, 1) and turned 90 degrees about Y averages to (2 + 1 + 1) / 3 =
            // 4/3 on every axis.
            AssertNear(Vector3.one * (4f / 3f), PartScale.Of(p));
            // A null part, or a part whose model has been destroyed, has scale one.
            Assert.Equal(Vector3.one, PartScale.Of(null));
            Object.DestroyImmediate(model.gameObject);
            Assert.Equal(Vector3.one, PartScale.Of(p));
        }
    }
}
