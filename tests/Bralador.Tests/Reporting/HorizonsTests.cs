/*
 * Exercises the JPL Horizons lookups against a local server from HorizonsFixture. The lookups
 * cover finding an asteroid's number from a name or designation, fetching elements for a date and
 * caching them in a folder, and turning them into a comma-separated line. It also checks how
 * OccultInstallation locates its library from a settings document, with and without that library
 * present.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.IO;
    using Bralador.Model.Helpers;
    using Xunit;

    public class HorizonsTests : IClassFixture<HorizonsFixture>
    {
        public HorizonsTests(HorizonsFixture horizons)
        {
            // The fixture's base URL plus the API path goes into the environment setting, so the
            // lookups reach the fixture.
            Environment.SetEnvironmentVariable(JplHorizonsLookup.URL_SETTING, horizons.Url + "api/horizons.api");
        }

        [Fact]
        public void AnAsteroidsNameIsLookedUpForItsNumber()
        {
            int number;
            string error;
            Assert.True(JplHorizonsLookup.TryFindAsteroidNumber("feronia", out number, out error));
            Assert.Equal(72, number);
            Assert.True(JplHorizonsLookup.TryFindAsteroidNumber("1924 TK", out number, out error));
            Assert.Equal(1038, number);

            // A fragment matching several objects fails with a message saying more than one
            // matched; an unknown name fails with a different message.
            Assert.False(JplHorizonsLookup.TryFindAsteroidNumber("er", out number, out error));
            Assert.Contains("more than one", error);
            Assert.False(JplHorizonsLookup.TryFindAsteroidNumber("Vulcan", out number, out error));
            Assert.Contains("doesn't know", error);
        }

        [Fact]
        public void OccultIsFoundWhereTheOccultToolsSettingsPoint()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Bralador.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string settings = "<OccultToolsSettings><OccultPath>" + folder + "</OccultPath></OccultToolsSettings>";
                // The settings point at an empty folder, so no installation is found until
                // OccultUtilities.dll exists there; then its folder is the Location.
                Assert.False(Bralador.Model.Helpers.LocalOccult.OccultInstallation.Find(settings, null).IsAvailable);

                File.WriteAllText(Path.Combine(folder, "OccultUtilities.dll"), string.Empty);
                var found = Bralador.Model.Helpers.LocalOccult.OccultInstallation.Find(settings, null);
                Assert.True(found.IsAvailable);
                Assert.Equal(folder, found.Location);

                // With no settings at all, the Reason names the library that was looked for.
                var missing = Bralador.Model.Helpers.LocalOccult.OccultInstallation.Find(null, null);
                Assert.False(missing.IsAvailable);
                Assert.Contains("OccultUtilities.dll", missing.Reason);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheElementsAreFetchedKeptBesideTheLightCurveAndMadeAnOccultLine()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Bralador.Tests." + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var date = new DateTime(2024, 3, 14);
                // The fresh folder has no cache yet; Fetch writes one there, and ReadCache later
                // returns the same values.
                Assert.Null(HorizonsElementsFetcher.ReadCache(folder, 1038, date, null));
                HorizonsElements fetched = HorizonsElementsFetcher.Fetch(1038, date, null, null, folder);

                Assert.Equal(1038, fetched.Number);
                Assert.Equal("Tuckia", fetched.Name);
                Assert.Equal(new[] { 2024, 3 }, new[] { fetched.EpochYear, fetched.EpochMonth });
                // The epoch is moved to the requested day itself, to six decimals of a day.
                Assert.Equal(14, fetched.EpochDay, 6);
                // the mean anomaly carried back the 17 days from the record's epoch
                Assert.Equal(55.62614 - 17 * 0.9856076686 / Math.Pow(3.9558217, 1.5), fetched.MeanAnomaly, 5);
                Assert.Equal(0.0542 / 3, fetched.ErrorMajor, 6);
                Assert.Equal("JPL#88", fetched.OrbitSource);

                HorizonsElements kept = HorizonsElementsFetcher.ReadCache(folder, 1038, date, null);
                Assert.Equal(fetched.MeanAnomaly, kept.MeanAnomaly);
                Assert.Equal(fetched.ErrorPA, kept.ErrorPA);

                string[] line = OccultElementsLine.Build(kept, null, null).Split(',');
                // The line has 26 fields, with H0 at index 14. Index 13 follows the diameter
                // relation 1329/sqrt(0.1)·10^(−10.07/5) ≈ 40.7, checked to one decimal with
                // invariant culture.
                Assert.Equal(26, line.Length);
                Assert.Equal("H0", line[14]);
                Assert.Equal(1329 / Math.Sqrt(0.1) * Math.Pow(10, -10.07 / 5), double.Parse(line[13], System.Globalization.CultureInfo.InvariantCulture), 1);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
