using System.Collections;
using System.Diagnostics;
using UnityEngine;

namespace EjectionSeats
{
    /// <summary>
    /// Builds what a FIRST ejection would otherwise build in one frame - the
    /// shared materials and textures, a model of every seat variant and the
    /// parachute assets - in pieces spread over several main-menu frames, so
    /// the first ejection in flight doesn't stall.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class EjectionPrewarm : MonoBehaviour
    {
        // a stopwatch around all of it, so the log can say how much work the
        // prewarm did in total
        private static readonly Stopwatch sw = new Stopwatch();
        private static int steps;

        // One step per frame. A step that fails is only logged; whatever it was
        // building is built when first needed instead.
        private static void Step(System.Action a)
        {
            // Only the time inside steps is counted; frames spent waiting between yields are not.
            sw.Start();
            steps++;
            try { a(); }
            catch (System.Exception e) { Log.Warn("prewarm step failed (it will be built when first needed): " + e.Message); }
            finally { sw.Stop(); }
        }

        /// <summary>
        /// The addon's once flag means this only runs on the first main-menu load.
        /// </summary>
        private IEnumerator Start()
        {
            // Keep this alive across scene changes until it has finished.
            DontDestroyOnLoad(gameObject);
            yield return null;   // let the main menu itself get on screen first

            // Clears any earlier run so the log reports this prewarm only.
            sw.Reset(); steps = 0;
            var s = EjectionSettings.Get();
            var restock = SeatTheme.UseReStock(s);
            Step(() =>
            {
                // the hull textures for the set in use, and the default set
                MatLib.Hull(restock);
                MatLib.HullNormal(restock);
                MatLib.Hull(false);
                MatLib.HullNormal(false);
                // Only the reads matter here; the values are discarded.
                _ = MatLib.Fabric; _ = MatLib.FabricNormal; _ = MatLib.Stripes;
                _ = MatLib.EjectDecal; _ = MatLib.Canvas;
                _ = MatLib.FlameCore; _ = MatLib.FlameBody; _ = MatLib.SoftDot;
                _ = MatLib.Puff; _ = MatLib.White;
                MatLib.ParticleTex(true, MatLib.FlameBody);
                MatLib.ParticleTex(true, MatLib.FlameCore);
                MatLib.ParticleTex(true, MatLib.SoftDot);
                MatLib.ParticleTex(true, MatLib.Puff);
                MatLib.ParticleTex(false, MatLib.Puff);
                MatLib.Particle(true);
                MatLib.Particle(false);
            });
            yield return null;

            // one seat model per frame, thrown away again straight after
            foreach (var v in SeatVariant.All)
            {
                Step(() =>
                {
                    SeatModelResult built = SeatModel.Build(v, s.seatScale, restock);
                    // The model only warms the builders and is destroyed at once.
                    Object.Destroy(built.root);
                });
                yield return null;
            }

            Step(() => ParachuteModel.Prewarm(s));

            Log.Info("prewarmed seats, textures and parachutes: " + sw.ElapsedMilliseconds + " ms of work, spread over " + steps + " main-menu frames");
            // It keeps itself alive across scenes, so it has to remove itself once done.
            Destroy(gameObject);
        }
    }
}
