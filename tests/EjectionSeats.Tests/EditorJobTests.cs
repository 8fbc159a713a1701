/*
 * Editor tests for installing and removing the seats, the cockpit analysis status, the era and
 * seat pickers, and the ejection preview. Each test boots a game, builds the example cockpit in
 * the editor, presses module events through KSPHost, and runs simulated time. Tweaks, analysis and
 * preview rebuilds all land on a later update, which is why the time is advanced. Mass and cost
 * are read back through KSPHost to check the per-crew extra.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class EditorJobTests
    {
        /// <summary>
        /// These tweakables are shown in the editor only while the seats are installed; the status
        /// field follows the same rule and is checked on its own.
        /// </summary>
        static readonly string[] TweakFields = { "seatEra", "seatVariant", "ejectionG", "burnTime", "ejectPitch", "ejectYaw", "chuteDelay", "chuteType", "chuteOpenTime", "blowCanopy", "showInterior" };

        // A ship part with a box collider at a world position above the example cockpit.
        static Part Blocker(Part parent, string title, Vector3 position, Vector3 size)
        {
            var p = KSPHost.MakePart("blocker", title, 0.3f, 50f);
            // The box collider goes on the part's "model" child, and its size is in that child's
            // local units.
            p.transform.Find("model").gameObject.AddComponent<BoxCollider>().size = size;
            p.transform.position = position;
            KSPHost.AddToShip(p, parent);
            return p;
        }

        [Fact]
        public void Install_ShowsTweakablesAndStatus_AlsoOnSymmetryCounterpart_FiresShipModified_AddsMassAndCostPerCrew()
        {
            TestGame.Boot();
            KSPHost.LoadEditor(EditorFacility.SPH);
            var m = Craft.Build("Jebediah Kerman", "Bill Kerman");
            // The twin is a three-seat copy placed 3 m to the side and linked by symmetry, so one
            // Install press has to reach it too.
            var twinPart = KSPHost.MakePart("exampleCockpit", "Example Cockpit", 1f, 1200f, 3);
            var twin = KSPHost.AddModule<ModuleEjectionSeat>(twinPart);
            twinPart.transform.position = new Vector3(3f, 0f, 0f);
            KSPHost.AddToShip(twinPart, Craft.Fuselage);
            KSPHost.SetSymmetry(m.part, twinPart);
            int fired = 0;
            // The counter checks that onEditorShipModified fires exactly once, even though two
            // parts change.
            GameEvents.onEditorShipModified.Add(s => fired++);
            Assert.Contains("optional", m.GetModuleDisplayName());
            Assert.Contains("can be installed", m.GetInfo());
            Assert.False(m.Fields["status"].guiActiveEditor);
            // Before install the part weighs its bare 1 t.
            Assert.Equal(1f, KSPHost.Mass(m.part));

            Assert.True(KSPHost.PressEvent(m, "InstallSeats"));
            Engine.Run(0.5f);

            Assert.True(m.installed && twin.installed);
            Assert.Equal(1, fired);
            foreach (var f in TweakFields) Assert.True(m.Fields[f].guiActiveEditor && twin.Fields[f].guiActiveEditor, f);
            Assert.True(m.Fields["status"].guiActiveEditor);
            Assert.Equal("2 seat(s), canopy: canopy, path clear", m.status);
            Assert.StartsWith("3 seat(s)", twin.status);
            var s = EjectionSettings.Get();
            // With the default settings the extra scales with seats. For example, with
            // seatMassPerCrew 0.1 the part would weigh 1.2 t and the twin 1.3 t.
            Assert.Equal(1f + 2 * s.seatMassPerCrew, KSPHost.Mass(m.part), 5);
            Assert.Equal(1200f + 2 * s.seatCostPerCrew, KSPHost.Cost(m.part), 2);
            Assert.Equal(1f + 3 * s.seatMassPerCrew, KSPHost.Mass(twinPart), 5);
            Assert.Equal(1200f + 3 * s.seatCostPerCrew, KSPHost.Cost(twinPart), 2);
            // A second Install press returns false, because the event is no longer offered once
            // the seats are installed.
            Assert.False(KSPHost.PressEvent(m, "InstallSeats"));
        }

        [Fact]
        public void Remove_HidesTweakablesDropsPreviewAndMassAndCostExtra()
        {
            TestGame.Boot();
            var m = TestGame.Editor();
            KSPHost.PressEvent(m, "TogglePreview");
            Engine.Run(0.1f);
            Assert.NotNull(m.part.transform.Find("EjectionSeat_Preview"));

            Assert.True(KSPHost.PressEvent(m, "RemoveSeats"));
            Engine.Run(0.1f);

            Assert.False(m.installed);
            Assert.Null(m.part.transform.Find("EjectionSeat_Preview"));
            // Removing the seats also clears every line renderer in the scene, not only the
            // preview object.
            Assert.Empty(Engine.Live<LineRenderer>());
            foreach (var f in TweakFields) Assert.False(m.Fields[f].guiActiveEditor, f);
            Assert.False(m.Fields["status"].guiActiveEditor);
            Assert.Equal(1f, KSPHost.Mass(m.part));
            Assert.Equal(1200f, KSPHost.Cost(m.part));
            // After removal the preview toggle is no longer offered, and Install is offered again.
            Assert.False(KSPHost.PressEvent(m, "TogglePreview"));
            Assert.True(KSPHost.PressEvent(m, "InstallSeats"));
        }

        [Fact]
        public void CockpitAnalysis_StatusNamesSeatsCanopyAndThePartBlockingTheExitPath()
        {
            TestGame.Boot();
            var m = TestGame.Editor();
            Assert.Equal("2 seat(s), canopy: canopy, path clear", m.status);

            // The 2 × 0.4 × 3 box sits 3 m above the cockpit, right over both exit paths. Within
            // 0.6 s the status names the blocker by its title.
            Blocker(m.part, "Wing Tank", new Vector3(0f, 3f, 0f), new Vector3(2f, 0.4f, 3f));
            Engine.Run(0.6f);

            Assert.Equal("2 seat(s), canopy: canopy, path blocked by Wing Tank", m.status);
        }

        [Fact]
        public void EraAndSeatPickers_ListErasAndTheEraSeats_ChangingEraSelectsItsFirstSeat()
        {
            TestGame.Boot();
            var m = TestGame.Editor();
            var era = (UI_ChooseOption)m.Fields["seatEra"].uiControlEditor;
            var seat = (UI_ChooseOption)m.Fields["seatVariant"].uiControlEditor;
            // The era picker keeps ids and display names in matching order; the seat list shows
            // the seats of the default modern era.
            Assert.Equal(new[] { "modern", "coldwar", "ww2" }, era.options);
            Assert.Equal(new[] { "Modern", "Cold War", "World War II" }, era.display);
            Assert.Equal(new[] { "modern", "us16e", "k36" }, seat.options);

            // Changing the era selects its first seat and refills the seat picker's options and
            // display names.
            KSPHost.SetField(m, "seatEra", "ww2");
            Engine.Run(0.1f);

            Assert.Equal("ww2", m.seatVariant);
            Assert.Equal(new[] { "ww2", "he219" }, seat.options);
            Assert.Equal(new[] { "Heinkel He 162", "Heinkel He 219" }, seat.display);
        }

        [Fact]
        public void EraAndSeatPickers_SavedRetiredSeatIdIsMappedToItsSuccessorAndEra()
        {
            TestGame.Boot();
            KSPHost.LoadEditor(EditorFacility.SPH);
            var part = KSPHost.MakePart("savedCockpit", "Saved Cockpit", 1f, 900f, 1);
            var saved = new ConfigNode("MODULE");
            saved.AddValue("installed", "True");
            saved.AddValue("seatEra", "modern");
            // "kosmo" saved under "modern" is a retired id; the loaded module turns it into
            // "coldwar" and moves the era to match.
            saved.AddValue("seatVariant", "kosmo");
            var m = KSPHost.AddModule<ModuleEjectionSeat>(part, saved);
            KSPHost.AddToShip(part);

            Assert.Equal("coldwar", m.seatVariant);
            Assert.Equal("coldwar", m.seatEra);
            Assert.Equal(new[] { "coldwar", "mk7", "km1" }, ((UI_ChooseOption)m.Fields["seatVariant"].uiControlEditor).options);
        }

        [Fact]
        public void EjectionPreview_ArrowsPerSeatGreenOrRed_SeatModelsAndCanopyOutline_RebuiltOnTweak_HiddenAgain()
        {
            TestGame.Boot();
            var m = TestGame.Editor();
            // The aft tank covers z -0.7 ± 0.3, which takes in the back seat at -0.4 but not the
            // front seat at 0.5. So the front path must be green and the back path red.
            Blocker(m.part, "Aft Tank", new Vector3(0f, 3f, -0.7f), new Vector3(1f, 0.3f, 0.6f));
            Engine.Run(0.6f);

            Assert.True(KSPHost.PressEvent(m, "TogglePreview"));
            Engine.Run(0.1f);
            var preview = m.part.transform.Find("EjectionSeat_Preview");
            Assert.Equal("Hide ejection preview", m.Events["TogglePreview"].guiName);
            var paths = new List<LineRenderer>();
            LineRenderer outline = null;
            foreach (var lr in preview.GetComponentsInChildren<LineRenderer>(true))
                if (lr.name == "path") paths.Add(lr); else outline = lr;
            Assert.Equal(2, paths.Count);
            foreach (var lr in paths)
            {
                // The path ends are converted to world space. The start must sit at the seat's z
                // and the end at least 3 m higher.
                Vector3 from = lr.transform.TransformPoint(lr.GetPosition(0)), to = lr.transform.TransformPoint(lr.GetPosition(1));
                bool front = from.z > 0f;
                Assert.Equal(front ? 0.5f : -0.4f, from.z, 2);
                Assert.True(to.y - from.y >= 3f - 1e-3f);
                Assert.Equal(front ? new Color(0.2f, 1f, 0.3f) : new Color(1f, 0.2f, 0.15f), lr.sharedMaterial.GetColor("_Color"));
            }
            // There are four seat models: two at the seats, below 0.5 m, and two at the path tops,
            // above 2 m.
            var seats = SeatModels(preview, "EjectionSeat_modern");
            Assert.Equal(4, seats.Count);
            Assert.Equal(2, seats.FindAll(t => t.position.y > 2f).Count);
            Assert.Equal(2, seats.FindAll(t => t.position.y < 0.5f).Count);
            // The outline is the top face of the canopy renderer's bounds. Its four corners lie at
            // max.y, offset ± extents from the centre in x and z.
            Bounds canopy = m.part.transform.Find("model/canopy").GetComponent<Renderer>().bounds;
            Assert.True(outline.loop);
            Assert.Equal(4, outline.positionCount);
            for (int i = 0; i < 4; i++)
            {
                Vector3 c = outline.transform.TransformPoint(outline.GetPosition(i));
                Assert.Equal(canopy.max.y, c.y, 3);
                Assert.Equal(canopy.extents.x, Mathf.Abs(c.x - canopy.center.x), 3);
                Assert.Equal(canopy.extents.z, Mathf.Abs(c.z - canopy.center.z), 3);
            }

            KSPHost.SetField(m, "seatVariant", "k36");
            Engine.Run(0.1f);
            // The tweak destroyed the old preview, which Unity's bool operator reports as false,
            // and built a new one with k36 models.
            Assert.False(preview);
            preview = m.part.transform.Find("EjectionSeat_Preview");
            Assert.Equal(4, SeatModels(preview, "EjectionSeat_k36").Count);

            Assert.True(KSPHost.PressEvent(m, "TogglePreview"));
            Engine.Run(0.1f);
            Assert.Null(m.part.transform.Find("EjectionSeat_Preview"));
            Assert.Equal("Show ejection preview", m.Events["TogglePreview"].guiName);
        }

        /// <summary>
        /// Only direct children of the preview are collected; nested transforms with the same name
        /// are not counted.
        /// </summary>
        static List<Transform> SeatModels(Transform preview, string name)
        {
            var r = new List<Transform>();
            for (int i = 0; i < preview.childCount; i++) if (preview.GetChild(i).name == name) r.Add(preview.GetChild(i));
            return r;
        }
    }
}
