/*
 * Checks how EjectionSettings reads its settings file: numbers in the invariant culture, defaults
 * kept for values that fail to parse, word-list splitting, precedence of the
 * EJECTION_SEAT_SETTINGS node over top-level values, and caching. Read writes the text, gives the
 * file a distinct later write time and runs engine time past the cache, so the next Get reflects
 * the new text. An unchanged file returns the same object, and a deleted one brings back the
 * defaults.
 */
using System;
using System.Globalization;
using System.IO;
using UnityEngine;
using Xunit;

namespace EjectionSeats.Tests
{
    public class SettingsRuleTests
    {
        const string File_ = "GameData/EjectionSeats/Settings.cfg";
        /// <summary>
        /// Incremented on every Read, so each write gets a later time than the one before.
        /// </summary>
        static int stamp;

        // Writes the settings file with a write time of its own and lets the two-second cache expire.
        static EjectionSettings Read(string text)
        {
            TestGame.Write(File_, text);
            File.SetLastWriteTimeUtc(EjectionSettings.FilePath, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMinutes(++stamp));
            Engine.Run(2.1f);
            return EjectionSettings.Get();
        }

        [Fact]
        public void NumbersAreReadInTheInvariantCultureWhateverTheLocale()
        {
            TestGame.Boot();
            var was = CultureInfo.CurrentCulture;
            try
            {
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(",", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator);
                // "1,5" is not a number in the invariant culture, so seatCostPerCrew keeps its
                // default of 450 instead of becoming 1.5 as German would read it; "5e-1" shows
                // exponent form is accepted.
                var s = Read("seatMassPerCrew = 0.25\nhatchRadius = 5e-1\nseatCostPerCrew = 1,5");
                Assert.Equal(0.25f, s.seatMassPerCrew);
                Assert.Equal(0.5f, s.hatchRadius);
                Assert.Equal(450f, s.seatCostPerCrew);
            }
            finally { CultureInfo.CurrentCulture = was; }
        }

        [Fact]
        public void ValuesThatDoNotParseKeepTheirDefaults()
        {
            TestGame.Boot();
            // "heavy" keeps the 0.08 default, "yes" leaves debug false, "TRUE" leaves
            // preferVehicleUp true, and 12.5 keeps the 1500 default. A two-part vector keeps its
            // default, the string is trimmed, and an empty value gives an empty string.
            var s = Read("seatMassPerCrew = heavy\ndebug = yes\npreferVehicleUp = TRUE\nmaxInteriorRenderers = 12.5\n" +
                         "ivaToEvaOffset = 1, 2\nchutePart =   parachuteBig  \nanimBrace =");
            Assert.Equal(0.08f, s.seatMassPerCrew);
            Assert.False(s.debug);
            Assert.True(s.preferVehicleUp);
            Assert.Equal(1500, s.maxInteriorRenderers);
            Assert.Equal(new Vector3(0f, 0.08f, 0f), s.ivaToEvaOffset);
            Assert.Equal("parachuteBig", s.chutePart);
            Assert.Equal("", s.animBrace);
        }

        [Fact]
        public void WordListsSplitOnCommasSemicolonsAndSpacesAndABlankListEmptiesTheDefaults()
        {
            TestGame.Boot();
            // Words are lowercased and split on semicolons, commas and runs of spaces. A blank
            // value empties the list, while the absent weakCanopyWords keeps its eight defaults.
            var s = Read("strongCanopyWords = Canopy; Bubble,dome  HOOD\nignoreCanopyWords =");
            Assert.Equal(new[] { "canopy", "bubble", "dome", "hood" }, s.strongCanopyWords);
            Assert.Empty(s.ignoreCanopyWords);
            Assert.Equal(new[] { "glass", "window", "windshield", "windscreen", "hatch", "door", "lid", "visor" }, s.weakCanopyWords);
        }

        [Fact]
        public void TheSettingsNodeWinsOverTopLevelValuesWhichCountOnlyWithoutIt()
        {
            TestGame.Boot();
            var s = Read("seatCostPerCrew = 111\nEJECTION_SEAT_SETTINGS\n{\n  seatMassPerCrew = 0.2\n}");
            Assert.Equal(0.2f, s.seatMassPerCrew);
            // Once the node exists the top-level 111 is ignored, leaving the default 450; the next
            // read without the node applies it.
            Assert.Equal(450f, s.seatCostPerCrew);
            s = Read("seatCostPerCrew = 111");
            Assert.Equal(111f, s.seatCostPerCrew);
        }

        [Fact]
        public void AnUnchangedFileIsNotReadAgainAndADeletedOneBringsBackTheDefaults()
        {
            TestGame.Boot();
            var first = Read("seatCostPerCrew = 100");
            Assert.Equal(100f, first.seatCostPerCrew);
            Engine.Run(2.1f);
            // The same instance shows the unchanged file was not parsed again.
            Assert.Same(first, EjectionSettings.Get());
            File.Delete(EjectionSettings.FilePath);
            Engine.Run(2.1f);
            Assert.Equal(450f, EjectionSettings.Get().seatCostPerCrew);
        }
    }
}
