/*
 * Tests for the ejection rules: saving and restoring animation wrap modes, the seat chute opening
 * over time, refusing to eject in high warp, ejecting in thin air, failed EVA spawns, a kerbal
 * with no rigidbody, and the kerbal's own EVA chute. Each test checks what the player sees, which
 * is the messages, the EVA vessels and the chute states.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class EjectionRuleTests
    {
        static Vessel[] Evas() => FlightGlobals.VesselsLoaded.Where(v => v.isEVA).ToArray();
        /// <summary>
        /// The EVA parachute module on the kerbal's root part.
        /// </summary>
        static ModuleEvaChute EvaChute(Vessel v) => v.rootPart.FindModuleImplementing<ModuleEvaChute>();

        [Fact]
        public void LoopRemembersTheFirstWrapModeAndRestoreGivesItBackOnce()
        {
            TestGame.Boot();
            var anim = new GameObject("kerbal").AddComponent<Animation>();
            anim.AddClip(new AnimationClip(), "wave");
            anim["wave"].wrapMode = WrapMode.Once;
            KerbalAnims.Loop(anim, "wave");
            // Calling Loop a second time must not record Loop as the wrap mode to restore; Restore
            // still gives back Once.
            KerbalAnims.Loop(anim, "wave");
            Assert.Equal(WrapMode.Loop, anim["wave"].wrapMode);
            KerbalAnims.Restore(anim);
            Assert.Equal(WrapMode.Once, anim["wave"].wrapMode);
            // After Restore the clip name still counts as one of the mod's own.
            Assert.True(KerbalAnims.IsOurs("wave"));

            anim["wave"].wrapMode = WrapMode.Default;
            KerbalAnims.Loop(anim, "wave");
            KerbalAnims.Restore(anim);
            Assert.Equal(WrapMode.Default, anim["wave"].wrapMode);

            // A clip that does not exist is ignored and not marked as the mod's own.
            KerbalAnims.Loop(anim, "noSuchClip");
            Assert.False(KerbalAnims.IsOurs("noSuchClip"));
        }

        [Fact]
        public void TheSeatChuteOpensOverTheChosenOpenTime()
        {
            TestGame.Boot();
            var m = TestGame.Editor(new[] { "Jebediah Kerman" });
            KSPHost.SetField(m, "chuteOpenTime", 3f);
            KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
            Engine.Run(0.5f);
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Engine.Live<ChuteRig>().Count > 0, 10f));
            var rig = Engine.Live<ChuteRig>()[0];
            // With chuteOpenTime 3 the chute starts closed, is at most half open at 1.5 s, and is
            // fully open by 3.1 s. Through all of this the kerbal's own chute stays stowed.
            Assert.True(rig.OpenFraction <= 0.01f);
            Engine.Run(1.5f);
            Assert.InRange(rig.OpenFraction, 0.05f, 0.5f);
            Engine.Run(1.6f);
            Assert.Equal(1f, rig.OpenFraction);
            Assert.Equal(ModuleParachute.deploymentStates.STOWED, EvaChute(Evas().Single()).deploymentState);
        }

        [Fact]
        public void HighTimeWarpDropsToNormalTimeAndRefusesWhilePhysicsWarpEjects()
        {
            TestGame.Boot();
            var m = TestGame.Flight();
            // Rate index 3 in the default high mode is beyond physics. The press is refused with a
            // message, warp drops to 0, and nobody leaves.
            KSPHost.SetWarp(3);
            KSPHost.PressEvent(m, "EjectEvent");
            Engine.Run(1f);
            Assert.Equal(new[] { "Ejection needs physics - dropping out of warp, try again." }, KSPHost.Messages);
            Assert.Equal(0, TimeWarp.CurrentRateIndex);
            Assert.Equal(2, m.part.protoModuleCrew.Count);
            Assert.Empty(Evas());

            // Low-mode index 1 is physics warp, so the same press ejects both kerbals.
            KSPHost.SetWarp(1, TimeWarp.Modes.LOW);
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Evas().Length == 2, 5f));
        }

        [Fact]
        public void InAirTooThinForAChuteTheKerbalIsReleasedWithAMessage()
        {
            TestGame.Boot();
            var m = TestGame.Editor(new[] { "Jebediah Kerman" });
            // At 50 km the air is too thin for a chute: the kerbal is released with a message, and
            // no ChuteRig is ever made.
            KSPHost.LaunchFlight(new Vector3(0f, 50000f, 0f), Vector3.zero);
            Engine.Run(0.5f);
            KSPHost.PressEvent(m, "EjectEvent");
            const string msg = "No atmosphere - Jebediah Kerman is on their own (jetpack available).";
            Assert.True(Engine.RunUntil(() => KSPHost.Messages.Contains(msg), 15f));
            Engine.Run(2f);
            Assert.Empty(Engine.Live<ChuteRig>());
            Assert.Equal(ModuleParachute.deploymentStates.STOWED, EvaChute(Evas().Single()).deploymentState);
        }

        [Fact]
        public void AFailedEvaSpawnLeavesTheKerbalAboardWithAMessage()
        {
            TestGame.Boot();
            var m = TestGame.Flight();
            // With every EVA spawn failing, each kerbal gets a message of their own and both stay
            // in the crew list.
            KSPHost.FailEVASpawn = true;
            KSPHost.PressEvent(m, "EjectEvent");
            Engine.Run(3f);
            Assert.Contains("Ejection failed for Jebediah Kerman!", KSPHost.Messages);
            Assert.Contains("Ejection failed for Bill Kerman!", KSPHost.Messages);
            Assert.Empty(Evas());
            Assert.Equal(2, m.part.protoModuleCrew.Count);
        }

        [Fact]
        public void AKerbalStillWithoutARigidbodyAfterTheWaitIsShownAgainAndLeftToTheGame()
        {
            TestGame.Boot();
            var m = TestGame.Flight(new[] { "Jebediah Kerman" });
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Evas().Length == 1 && !Evas()[0].packed, 3f));
            var kerbal = Evas()[0];
            // Taking away the kerbal's rigidbody makes the wait time out. The sequence must then
            // remove itself without errors and leave every renderer switched back on.
            kerbal.rootPart.rb = null;
            Engine.Run(6f);
            Assert.Empty(Engine.Exceptions);
            Assert.Null(kerbal.GetComponent<EjectionSequence>());
            Assert.All(kerbal.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled));
        }

        [Fact]
        public void TheEvaChuteTypeDeploysTheKerbalsOwnChuteAndRestoresItsSettingsOnLanding()
        {
            TestGame.Boot();
            var m = TestGame.Editor();
            KSPHost.SetField(m, "chuteType", "eva");
            KSPHost.LaunchFlight(new Vector3(0f, 800f, 0f), new Vector3(0f, 0f, 90f));
            Engine.Run(0.5f);
            KSPHost.PressEvent(m, "EjectEvent");
            Assert.True(Engine.RunUntil(() => Evas().Any(v => v.vesselName == "Bill Kerman"), 5f));
            // Bill's own parachute is taken away, and the test then expects exactly one seat-chute
            // rig to appear.
            Evas().Single(v => v.vesselName == "Bill Kerman").rootPart.FindModuleImplementing<KerbalEVA>().HasParachute = false;
            var jeb = EvaChute(Evas().Single(v => v.vesselName == "Jebediah Kerman"));
            Assert.True(Engine.RunUntil(() => jeb.deploymentState != ModuleParachute.deploymentStates.STOWED, 15f));
            // While Jeb's own chute is deployed, its minimum pressure is lowered to 0.0001.
            Assert.Equal(0.0001f, jeb.minAirPressureToOpen);
            Assert.True(Engine.RunUntil(() => Engine.Live<ChuteRig>().Count > 0, 5f));
            Assert.Single(Engine.Live<ChuteRig>());
            Assert.True(Engine.RunUntil(() => Evas().All(v => v.LandedOrSplashed), 400f));
            Engine.Run(0.5f);
            // After landing, Jeb's chute must hold a 0.04 minimum pressure, a 1000 m deploy
            // altitude and automateSafeDeploy 1.
            Assert.Equal(0.04f, jeb.minAirPressureToOpen);
            Assert.Equal(1000f, jeb.deployAltitude);
            Assert.Equal(1, jeb.automateSafeDeploy);
        }
    }
}
