/*
 * Tests for the settings file and the plume files the mod reads from GameData under the booted
 * root. Each value in these files is parsed separately, so one bad value keeps its own default
 * without spoiling the rest.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class ConfigJobTests
    {
        [Fact]
        public void SettingsFile_ParsingKeyOverridesDefault_UnparsableKeepsDefault_ChangedFileReadAgainAfterTwoSeconds()
        {
            string root = TestGame.Boot();
            const string rel = "GameData/EjectionSeats/Settings.cfg";
            // "lots" does not parse, so the cost keeps its default of 450 per crew, while the mass
            // takes 0.25. For the 1 t, 1200-fund, two-seat cockpit this gives 1 + 2 × 0.25 = 1.5
            // t.
            TestGame.Write(rel, "EJECTION_SEAT_SETTINGS\n{\n\tseatMassPerCrew = 0.25\n\tseatCostPerCrew = lots\n}\n");
            var m = TestGame.Editor();

            Assert.Equal(1f + 2 * 0.25f, KSPHost.Mass(m.part), 5);
            Assert.Equal(1200f + 2 * 450f, KSPHost.Cost(m.part), 2);

            // The rewritten file has no wrapping node, and the test expects its bare keys to be
            // read anyway.
            TestGame.Write(rel, "seatMassPerCrew = 0.5\nseatCostPerCrew = 100\n");
            // The write time is pushed a minute ahead so the file counts as changed. The mass
            // stays at the old value at once and only moves to 1 + 2 × 0.5 = 2 t after 2.1 s.
            File.SetLastWriteTimeUtc(Path.Combine(root, rel), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(1f + 2 * 0.25f, KSPHost.Mass(m.part), 5);
            Engine.Run(2.1f);
            Assert.Equal(1f + 2 * 0.5f, KSPHost.Mass(m.part), 5);
            Assert.Equal(1200f + 2 * 100f, KSPHost.Cost(m.part), 2);
        }

        [Fact]
        public void PlumeFiles_OverrideTheEjectingSeatRocketLookAndNozzlePose_AndTheAllNodeServesOtherSeats()
        {
            TestGame.Boot();
            // The first node applies only to k36 seats and carries a flameColor component that
            // does not parse. The second node has no seat key, so it serves every other seat.
            TestGame.Write("GameData/EjectionSeats/Plumes/custom.cfg",
                "EJECTION_PLUME\n{\n\tseat = k36\n\tlightRange = 12\n\tnozzleOffset = 0, 0, 0.1\n\tflameColor = 1, oops, 0\n}\n" +
                "EJECTION_PLUME\n{\n\tlightRange = 3\n}\n");
            var m = TestGame.Editor();
            KSPHost.SetField(m, "seatVariant", "k36");
            KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
            Engine.Run(0.5f);

            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Engine.Live<Light>().Exists(l => l.name == "rocketLight"), 5f));

            var s = EjectionSettings.Get();
            var k36 = SeatVariant.Get("k36");
            Color defaultFlame = PlumeConfig.Defaults(k36, s).flameColor;
            foreach (var l in Engine.Live<Light>())
                if (l.name == "rocketLight")
                {
                    Assert.Equal(12f, l.range);
                    // The bad flameColor component leaves the default flame colour in place, while
                    // lightRange 12 is still applied.
                    Assert.Equal(defaultFlame, l.color);
                }
            var plain = SeatModel.Build(k36, s.seatScale);
            var seat = Engine.Live<SeatRocketFX>()[0].transform;
            for (int i = 0; i < plain.nozzles.Count; i++)
                Assert.True((plain.nozzles[i].localPosition + new Vector3(0f, 0f, 0.1f) - seat.Find("ejectionNozzle" + i).localPosition).magnitude < 1e-4f);
            Assert.Equal(3f, PlumeConfig.For(SeatVariant.Get("modern"), s).lightRange);
        }
    }
}
