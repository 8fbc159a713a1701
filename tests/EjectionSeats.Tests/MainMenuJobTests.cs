/*
 * Drives the main-menu startup jobs through the test engine and checks what they leave behind. The
 * prewarm test clears SeatModel's private static build cache and captures console output. It then
 * loads the main menu and steps engine time, checking that the prewarm object was still live after
 * the first short step and gone at the end. It also checks that the log line reports the frame
 * count and that the cache holds one entry per seat. The render tests check two cases: a flag file
 * naming an output folder makes the game write PNGs and a done marker and then quit, while without
 * it nothing is written.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class MainMenuJobTests
    {
        [Fact]
        public void Prewarm_BuildsEverySeatModelOverSeveralMenuFramesLogsItAndDestroysItself()
        {
            TestGame.Boot();
            // The cache is reached by reflection through the private static field "built";
            // clearing it makes every seat unbuilt so the prewarm has real work to spread out.
            var seatCache = (IDictionary)typeof(SeatModel).GetField("built", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            seatCache.Clear();
            var log = new StringWriter();
            var console = Console.Out;
            // Output is redirected so the log line can be matched, and the finally block restores
            // the console even when an assertion fails.
            Console.SetOut(log);
            try
            {
                KSPHost.LoadMainMenu();
                // After only 0.06 s the prewarm object must still be live, showing the work did
                // not finish inside the first frame.
                Engine.Run(0.06f);
                Assert.Single(Engine.Live<EjectionPrewarm>());
                Engine.Run(1f);
            }
            finally { Console.SetOut(console); }

            Assert.Empty(Engine.Live<EjectionPrewarm>());
            Assert.Empty(Engine.Live<EjectionGenerated>());
            var line = Regex.Match(log.ToString(), @"\[EjectionSeats\] prewarmed seats, textures and parachutes: \d+ ms of work, spread over (\d+) main-menu frames");
            Assert.True(line.Success, log.ToString());
            // Exactly 10 frames, written as 1 + 8 + 1; the middle 8 equals the number of seat ids
            // checked below.
            Assert.Equal(1 + 8 + 1, int.Parse(line.Groups[1].Value));
            var s = EjectionSettings.Get();
            // Cache keys are the seat id, then "|rs|" or "|st|" by SeatTheme.UseReStock, then the
            // scale in round-trip invariant form, e.g. "mk7|st|1" for stock at scale 1.
            string suffix = (SeatTheme.UseReStock(s) ? "|rs|" : "|st|") + s.seatScale.ToString("R", CultureInfo.InvariantCulture);
            Assert.Equal(8, seatCache.Count);
            foreach (var id in new[] { "modern", "us16e", "k36", "coldwar", "mk7", "km1", "ww2", "he219" })
                Assert.True(seatCache.Contains(id + suffix), id);
        }

        [Fact]
        public void ReferenceRenders_WriteEverySeatAndLoadedPodImageThenDoneThenQuit()
        {
            string root = TestGame.Boot();
            TestGame.Write("GameData/Squad/Parts/Command/mk1pod/part.cfg", "PART\n{\n\tname = mk1pod\n\ttitle = Mk1 Command Pod\n\tCrewCapacity = 1\n}\n");
            string outDir = Path.Combine(root, "renders");
            TestGame.Write("GameData/EjectionSeats/PluginData/render.flag", outDir + "\n");
            // Booted again with the assembly holding ModuleEjectionSeat, after the pod part and
            // the flag file (output folder plus newline) exist.
            KSPHost.Boot(root, typeof(ModuleEjectionSeat).Assembly);
            KSPHost.LoadMainMenu();

            // Runs at most 60 s of engine time; false means no quit was requested in that time.
            Assert.True(Engine.RunUntil(() => Engine.QuitRequested, 60f));
            Assert.Equal("ok", File.ReadAllText(Path.Combine(outDir, "done.txt")));
            var expected = new System.Collections.Generic.List<string> { "reference_mk1pod.png" };
            // 33 images in all: the pod reference plus 8 seats times 4 looks.
            foreach (var id in new[] { "modern", "us16e", "k36", "coldwar", "mk7", "km1", "ww2", "he219" })
                foreach (var kind in new[] { "_stock", "_stock_close", "_restock", "_restock_close" })
                    expected.Add(id + kind + ".png");
            var written = Array.ConvertAll(Directory.GetFiles(outDir, "*.png"), Path.GetFileName);
            // Matching the count rules out PNG files beyond the expected names.
            Assert.Equal(expected.Count, written.Length);
            foreach (var name in expected)
            {
                byte[] png = File.ReadAllBytes(Path.Combine(outDir, name));
                // The first eight bytes are the PNG signature; bytes 16–19 and 20–23 are the IHDR
                // width and height as big-endian integers, here 1500 by 760.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
                Assert.Equal(1500, (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19]);
                Assert.Equal(760, (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23]);
            }
        }

        [Fact]
        public void ReferenceRenders_WithoutTheFlagNothingIsWrittenAndTheGameRuns()
        {
            string root = TestGame.Boot();
            KSPHost.LoadMainMenu();
            Engine.Run(3f);
            Assert.False(Engine.QuitRequested);
            Assert.Empty(Directory.GetFiles(root, "*.png", SearchOption.AllDirectories));
            // No camera is left live, so no render setup ran without the flag.
            Assert.Empty(Engine.Live<Camera>());
        }
    }
}
