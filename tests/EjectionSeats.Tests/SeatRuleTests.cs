/*
 * Covers seat lookup, seat and mesh geometry, and how plume config files are read. The SeatVariant
 * tests check era lists, mapping of retired ids, and the fallback for unknown ids. The geometry
 * tests check that a decal sits just in front of its tilted flange and that a scaled, off-origin
 * cylinder faces outward. The plume tests write EJECTION_PLUME nodes into the plume folder and
 * read PlumeConfig.For, covering parsing, clamping, seat-node precedence and file order. They also
 * show that the files are re-read only after about two seconds of engine time.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class SeatRuleTests
    {
        static void Plume(string file, string text) => TestGame.Write("GameData/EjectionSeats/Plumes/" + file, text);
        /// <summary>
        /// Always pairs the seat with fresh default settings, so only plume files change the
        /// result.
        /// </summary>
        static PlumeConfig For(string id) => PlumeConfig.For(SeatVariant.Get(id), new EjectionSettings());

        [Fact]
        public void EachEraListsItsOwnSeatsInOrderAndAnUnknownEraNone()
        {
            Assert.Equal(new[] { "modern", "us16e", "k36" }, SeatVariant.ForEra("modern").Select(v => v.id));
            Assert.Equal(new[] { "coldwar", "mk7", "km1" }, SeatVariant.ForEra("coldwar").Select(v => v.id));
            Assert.Equal(new[] { "ww2", "he219" }, SeatVariant.ForEra("ww2").Select(v => v.id));
            // Era names are matched case-sensitively: "Modern" gives an empty list.
            Assert.Empty(SeatVariant.ForEra("Modern"));
        }

        [Fact]
        public void RetiredIdsMapToTheirSuccessorAndUnknownIdsFallBackToTheFirstSeat()
        {
            Assert.Equal("km1", SeatVariant.Get("km1").id);
            foreach (var id in new[] { "aces", "spectre" }) Assert.Equal("modern", SeatVariant.Get(id).id);
            foreach (var id in new[] { "mk10", "zvezda", "kosmo" }) Assert.Equal("coldwar", SeatVariant.Get(id).id);
            // An unknown id returns the very same instance as the first entry of SeatVariant.All.
            Assert.Same(SeatVariant.All[0], SeatVariant.Get("f22"));
        }

        [Fact]
        public void TheColdWarSeatsDecalSitsInFrontOfItsTiltedFlange()
        {
            TestGame.Boot();
            // The flange normal is forward tilted by -20 degrees about the x axis.
            var normal = Quaternion.AngleAxis(-20f, Vector3.right) * Vector3.forward;
            foreach (var id in new[] { "coldwar", "mk7" })
            {
                var seat = SeatModel.Build(SeatVariant.Get(id), 1f, false).root;
                var mesh = seat.GetComponent<MeshFilter>().sharedMesh;
                var v = mesh.vertices;
                // Every vertex of submesh 6 must lie between 0.0085 and 0.011 in front of the
                // plane through (0, -0.135, 0.245) with that normal, so the decal neither sinks
                // into the flange nor floats off it.
                foreach (int i in mesh.GetTriangles(6))
                    Assert.InRange(Vector3.Dot(v[i] - new Vector3(0f, -0.135f, 0.245f), normal), 0.0085f, 0.011f);
            }
        }

        [Fact]
        public void AScaledCylinderAwayFromTheOriginFacesOutwardAllRound()
        {
            // With scale 2 the axis at x = 5 lands at x = 10, which is why the outward test below
            // subtracts 10 from x.
            var kit = new MeshKit(1) { scale = 2f };
            kit.Cylinder(new Vector3(5f, 0f, 0f), new Vector3(5f, 1f, 0f), 0.5f, 0.5f, 12, false, false);
            var mesh = kit.Build("cylinder");
            var v = mesh.vertices; var t = mesh.triangles;
            for (int i = 0; i < t.Length; i += 3)
            {
                var c = (v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f;
                var face = Vector3.Cross(v[t[i + 1]] - v[t[i]], v[t[i + 2]] - v[t[i]]);
                // The cross-product normal of each triangle must point away from the axis in the
                // xz plane; reversed winding would make this dot product negative.
                Assert.True(Vector3.Dot(face, new Vector3(c.x - 10f, 0f, c.z)) > 0f);
            }
        }

        [Fact]
        public void PlumeValuesIgnoreCommentsAndBadNumbersKeepTheDefaults()
        {
            TestGame.Boot();
            // Each entry tests one rule: text after // is dropped, a four-part vector keeps its
            // first three parts, NaN, Infinity and words keep the defaults, and a colour with two
            // parts or a non-number part is rejected whole.
            Plume("a.cfg", "EJECTION_PLUME // the test plume\n{\n seat = mk7\n name = hot // named\n flameLength = 1.5 // longer\n" +
                           " nozzleOffset = 0.1, 0.2, 0.3, 9\n coreLength = NaN\n lightRange = Infinity\n fireRate = lots\n" +
                           " smokeColor = 0.5, 0.5\n edgeColor = 0.2, x, 0.4\n}");
            var c = For("mk7");
            var d = PlumeConfig.Defaults(SeatVariant.Get("mk7"), new EjectionSettings());
            Assert.Equal("hot", c.name);
            Assert.Equal(1.5f, c.flameLength);
            Assert.Equal(new Vector3(0.1f, 0.2f, 0.3f), c.nozzleOffset);
            Assert.Equal(0.55f, c.coreLength);
            Assert.Equal(7f, c.lightRange);
            Assert.Equal(260f, c.fireRate);
            Assert.Equal(new Color(0.96f, 0.95f, 0.93f), c.smokeColor);
            Assert.Equal(d.edgeColor, c.edgeColor);
        }

        [Fact]
        public void PlumeColoursAreClampedToTheUnitRangeAndOpaque()
        {
            TestGame.Boot();
            Plume("a.cfg", "EJECTION_PLUME\n{\n seat = k36\n coreColor = 1.2, 0.5, -0.1\n}");
            // 1.2 clamps to 1 and -0.1 to 0, and alpha comes out 1 though none was given.
            Assert.Equal(new Color(1f, 0.5f, 0f, 1f), For("k36").coreColor);
        }

        [Fact]
        public void ASeatsOwnNodeReplacesTheAllNodeWhichCoversTheOtherSeats()
        {
            TestGame.Boot();
            var mk7 = For("mk7");
            // With no plume files mk7 has flameLength 1.2 and sparkRate 192.
            Assert.Equal(1.2f, mk7.flameLength);
            Assert.Equal(192f, mk7.sparkRate);
            Plume("a.cfg", "EJECTION_PLUME\n{\n flameLength = 2\n}\nEJECTION_PLUME\n{\n seat = k36\n flameWidth = 3\n}\n" +
                           "EJECTION_PLUME\n{\n seat = KM1\n flameWidth = 4\n}");
            // The 2.1 s run lets the earlier read expire so the new file is seen.
            Engine.Run(2.1f);
            var k36 = For("k36");
            Assert.Equal(3f, k36.flameWidth);
            // k36 has its own node, so the seat-less node's flameLength 2 does not reach it and it
            // keeps 1.05.
            Assert.Equal(1.05f, k36.flameLength);
            Assert.Equal(2f, For("mk7").flameLength);
            var km1 = For("km1");
            // "KM1" does not match km1 because seat names are case-sensitive, so km1 gets the
            // seat-less node's 2 and keeps its default width of 1.05.
            Assert.Equal(2f, km1.flameLength);
            Assert.Equal(1.05f, km1.flameWidth);
        }

        [Fact]
        public void LaterPlumeFilesAndNodesWinAndRemovedFilesDropOutOnTheNextRead()
        {
            TestGame.Boot();
            Plume("a.cfg", "EJECTION_PLUME\n{\n seat = he219\n flameLength = 2\n}\nEJECTION_PLUME\n{\n seat = he219\n flameLength = 3\n}");
            Plume("B.cfg", "EJECTION_PLUME\n{\n seat = he219\n flameLength = 4\n}");
            // The later node in a.cfg beats the earlier one, and B.cfg is taken after a.cfg, so
            // its 4 wins.
            Assert.Equal(4f, For("he219").flameLength);
            File.Delete(Path.Combine(PlumeConfig.Folder, "B.cfg"));
            Engine.Run(1f);
            // One second after the delete, the old result still holds; after 2.1 s in all, the
            // re-read drops B.cfg and a.cfg's later node gives 3.
            Assert.Equal(4f, For("he219").flameLength);
            Engine.Run(1.1f);
            Assert.Equal(3f, For("he219").flameLength);
        }
    }
}
