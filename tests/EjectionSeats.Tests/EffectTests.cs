/*
 * Tests for the effects an ejection spawns: the canopy smoke, flash, sound and trail, the seat
 * rocket's smoke and flash, and the drag area of the loose seat. Each test writes its settings
 * first, ejects Jeb, and finds the effect objects by name among the live components. The time left
 * on each object is then checked by running simulated time until it fades or is destroyed.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    // The ejection's effects (Burst, CanopyJettisonFX, SrbSmoke) and the free seat's drag area.
    public class EffectTests
    {
        const string Jeb = "Jebediah Kerman";

        static List<T> Named<T>(string name) where T : Component => Engine.Live<T>().Where(c => c.name == name).ToList();
        /// <summary>
        /// Null until Jeb's EVA vessel exists, so the RunUntil conditions use ?. to cope with that.
        /// </summary>
        static EjectionSequence Run() => FlightJobTests.Eva(Jeb)?.GetComponent<EjectionSequence>();

        [Fact]
        public void CanopyBlowMakesSmokeFlashSoundAndATrailThatStopsAfterCanopyTrailTime()
        {
            TestGame.Boot();
            // srbSmokeAmount 0 makes the seat's SRB smoke emit nothing, and the canopy trail is
            // set to last 3 s.
            FlightJobTests.Settings("canopyTrailTime = 3\nsrbSmokeAmount = 0");
            var clip = new AudioClip();
            // A clip registered at the decoupler sound path is the one the canopy sound plays, at
            // the 0.5 ship volume.
            KSPHost.AddAudioClip("Squad/Sounds/sound_decoupler_fire", clip);
            GameSettings.SHIP_VOLUME = 0.5f;
            var m = TestGame.Flight(new[] { Jeb });
            Assert.True(KSPHost.PressEvent(m, "EjectEvent"));
            Assert.True(Engine.RunUntil(() => Engine.Live<CanopyJettisonFX>().Count == 1, 1f));
            float blownAt = Time.time;

            var canopy = Engine.Live<CanopyJettisonFX>()[0].gameObject;
            var trail = Named<ParticleSystem>("canopyTrail").Single();
            Assert.Same(canopy.transform, trail.transform.parent);
            Assert.Null(trail.GetComponent<Collider>());
            var pieces = canopy.GetComponentsInChildren<Renderer>().Where(r => !(r is ParticleSystemRenderer)).ToList();
            var box = pieces[0].bounds;
            foreach (var r in pieces) box.Encapsulate(r.bounds);
            // The trail rate is 40 per metre of the canopy's largest half-extent, clamped to
            // 0.2..3. For example, extents of (0.6, 0.3, 0.9) give 0.9 and so 36 particles per
            // second.
            float ext = Mathf.Clamp(Mathf.Max(box.extents.x, Mathf.Max(box.extents.y, box.extents.z)), 0.2f, 3f);
            float rate0 = trail.emission.rateOverTime.constantMax;
            Assert.Equal(40f * ext, rate0, 3);
            Assert.True(trail.isPlaying);

            var smoke = Named<ParticleSystem>("EjectionSeat_Smoke").Single();
            Assert.Equal(40, smoke.emitted);
            Assert.Equal(1.8f, smoke.main.startLifetime.constantMax, 4);
            Assert.Equal(5f, smoke.main.startSpeed.constantMax, 4);
            var flash = Named<Light>("EjectionSeat_Flash").Single();
            Assert.Equal(8f, flash.intensity);
            Assert.Equal(20f, flash.range, 4);
            var sound = Named<AudioSource>("EjectionSeat_Sound").Single();
            Assert.Same(clip, sound.clip);
            Assert.Equal(0.5f, sound.volume, 4);
            Assert.True(sound.isPlaying);

            Engine.Run(0.1f);
            // After 0.1 s the flash has faded part way, and by 0.3 s its object has been
            // destroyed.
            Assert.InRange(flash.intensity, 0.1f, 7.9f);
            Engine.Run(0.2f);
            Assert.True(flash == null);

            Assert.True(Engine.RunUntil(() => Run()?.Phase == "burn", 2.5f));
            Engine.RunFrame();
            var srb = Named<ParticleSystem>("EjectionSeat_SrbSmoke");
            Assert.NotEmpty(srb);
            Assert.All(srb, s => { Assert.Equal(0, s.emitted); Assert.Equal(0f, s.emission.rateOverTime.constantMax); });

            Assert.True(Time.time - blownAt < 2.9f);
            Assert.True(trail.isPlaying);
            // Still inside the 3 s trail time, the trail keeps playing but its rate has already
            // dropped below the starting value.
            Assert.InRange(trail.emission.rateOverTime.constantMax, 0.01f, rate0 - 0.01f);
            // Running to 3.05 s after the blow stops the trail and removes CanopyJettisonFX. The
            // trail object is gone 1.7 s later, while the canopy object stays; the sound object is
            // gone 2 s after that.
            Engine.Run(3.05f - (Time.time - blownAt));
            Assert.False(trail.isPlaying);
            Assert.Empty(Engine.Live<CanopyJettisonFX>());
            Engine.Run(1.7f);
            Assert.True(trail == null);
            Assert.True(canopy != null);
            Engine.Run(2f);
            Assert.True(sound == null);
        }

        [Fact]
        public void SeatFiringPuffsSrbSmokeByBothAmountsMakesNoSoundWithoutAClipAndTheFreeSeatUsesSeatDragArea()
        {
            TestGame.Boot();
            // This setup is told apart from the canopy effects by its values: a 25-particle smoke
            // burst instead of 40, and a flash range of 12.5 instead of 20.
            FlightJobTests.Settings("seatAsPart = false\nsrbSmokeAmount = 2\nseatDragArea = 0.7");
            TestGame.Write("GameData/EjectionSeats/Plumes/test.cfg", "EJECTION_PLUME\n{\nsmokeAmount = 1.5\n}\n");
            var m = TestGame.Flight(new[] { Jeb });
            Assert.True(KSPHost.PressEvent(m, "EjectEvent"));
            Assert.True(Engine.RunUntil(() => Run()?.Phase == "rail", 3f));

            var smoke = Named<ParticleSystem>("EjectionSeat_Smoke").Single(s => s.emitted == 25);
            Assert.Equal(0.35f * 1.3f, smoke.main.startSize.constantMax, 4);
            // The smoke's forward axis points along the seat's down direction, which is the way
            // the exhaust goes.
            Assert.True(Vector3.Dot(smoke.transform.rotation * Vector3.forward, -Run().transform.up) > 0.99f);
            var flash = Named<Light>("EjectionSeat_Flash").Single(l => Mathf.Abs(l.range - 12.5f) < 1e-4f);
            Assert.InRange(flash.intensity, 4.5f, 5f);

            Assert.True(Engine.RunUntil(() => Run().Phase == "burn", 2f));
            Engine.RunFrame();
            var srb = Named<ParticleSystem>("EjectionSeat_SrbSmoke");
            Assert.NotEmpty(srb);
            Assert.All(srb, s =>
            {
                Assert.Equal(90, s.emitted);
                Assert.Equal(180f, s.emission.rateOverTime.constantMax, 3);
                Assert.True(s.isPlaying);
                // The SRB puffs are simulated in world space, so they stay behind in the air as
                // the seat flies off.
                Assert.Equal(ParticleSystemSimulationSpace.World, s.main.simulationSpace);
            });

            Assert.True(Engine.RunUntil(() => Run().Phase == "freefall", 6f));
            Engine.RunFrame();
            var seat = Engine.Live<EjectionDebris>().Single(d => d.name == "EjectionSeat_modern");
            // The loose seat's drag area comes straight from the seatDragArea setting.
            Assert.Equal(0.7f, seat.cdA);
            // No clip is registered in this test, so no sound object is made.
            Assert.Empty(Named<AudioSource>("EjectionSeat_Sound"));
        }
    }
}
