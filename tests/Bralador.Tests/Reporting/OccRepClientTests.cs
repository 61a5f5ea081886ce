/*
 * Tests OccRepClient against the OccRepFixture server, whose address goes into the setting the
 * client reads. It covers submitting a zipped bundle, checking status, amending only with the
 * observer's consent and refusing another observer's processed observation. It also covers
 * cancelling through the progress callback and rejecting an unknown key. Each test has its own
 * temporary folder with a bundle subfolder, removed in Dispose, and a distinct site so reports in
 * the shared fixture don't mix.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using Bralador.Model.Helpers;
    using Xunit;

    public class OccRepClientTests : IClassFixture<OccRepFixture>, IDisposable
    {
        private readonly OccRepFixture m_OccRep;
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "Bralador.Tests." + Guid.NewGuid().ToString("N"));

        public OccRepClientTests(OccRepFixture occRep)
        {
            m_OccRep = occRep;
            Environment.SetEnvironmentVariable(OccRepClient.URL_SETTING, occRep.Url);
            Directory.CreateDirectory(Path.Combine(m_Folder, "bundle"));
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        private string Zip()
        {
            // The JSON is rewritten on every call, but the zip is built only once per test, so
            // later calls reuse the first archive.
            File.WriteAllText(Path.Combine(m_Folder, "bundle", "20240314_1038_Tuckia+Example.json"), TotaReportJson.Write(new TotaReport { AsteroidNumber = 1038 }));
            string zip = Path.Combine(m_Folder, "bundle.zip");
            if (!File.Exists(zip))
                ZipFile.CreateFromDirectory(Path.Combine(m_Folder, "bundle"), zip);
            return zip;
        }

        private static OccRepObservation Observation(string site)
        {
            // Asteroid, star, observer and date are shared; only the site varies, and that is what
            // keeps one test's reports apart from another's.
            return OccRepObservation.Create("1038", "Tuckia", "TYC 0624-00519-1", "observer@example.org", site, new DateTime(2024, 3, 14), "Example, P.");
        }

        [Fact]
        public void AReportIsSubmittedAndThenHeldAsTheObserversOwn()
        {
            var client = new OccRepClient("Australasia", "OWC-TEST-KEY", null);
            OccRepSubmitResult result = client.SubmitReport(Observation("Home"), Zip(), latest => { throw new InvalidOperationException("nothing to amend"); }, "20240314_1038_Tuckia.zip", null);

            Assert.Equal(OccRepOutcome.Accepted, result.Outcome);
            // A first submission is numbered 1 and accepted.
            Assert.Equal(1, result.Report.SubmissionNo);
            OccRepReport held = client.Check(Observation("Home"));
            Assert.True(held.HasStatus("Submitted"));
            Assert.True(held.IsYours);
            Assert.Equal(result.Report.Id, client.GetReport(result.Report.Id).Id);
            // BrowserUrl joins the fixture's base URL with the report's view path.
            Assert.Equal(m_OccRep.Url + "reports/" + result.Report.Id, client.BrowserUrl(result.Report.ViewUrl));
            // No report exists for another site, so its status is None.
            Assert.True(client.Check(Observation("Elsewhere")).HasStatus("None"));
        }

        [Fact]
        public void AnEarlierReportIsAmendedOnlyWhenTheObserverAgrees()
        {
            var client = new OccRepClient("Australasia", "OWC-TEST-KEY", null);
            // The first send needs no amend callback; the next send finds that report and hands it
            // to the callback.
            client.SubmitReport(Observation("Amended site"), Zip(), null, null, null);

            OccRepReport asked = null;
            OccRepSubmitResult declined = client.SubmitReport(Observation("Amended site"), Zip(), latest => { asked = latest; return false; }, null, null);
            Assert.Equal(OccRepOutcome.Declined, declined.Outcome);
            Assert.Equal(1, asked.SubmissionNo);

            // With consent the result is submission 2, marked Amended, and the outcome is
            // Submitted rather than Accepted.
            OccRepSubmitResult amended = client.SubmitReport(Observation("Amended site"), Zip(), latest => true, null, null);
            Assert.Equal(OccRepOutcome.Submitted, amended.Outcome);
            Assert.Equal(2, amended.Report.SubmissionNo);
            Assert.True(amended.Report.HasStatus("Amended"));
        }

        [Fact]
        public void AProcessedObservationOfAnotherObserverIsNotSent()
        {
            var client = new OccRepClient("Australasia", "OWC-TEST-KEY", null);
            var processed = OccRepObservation.Create("2002", "Euler", "TYC 5800-00112-1", "observer@example.org", "Wellington", new DateTime(2024, 2, 10), null);

            // The fixture holds this observation as processed for another observer, so even
            // consent to amend leads to Refused and IsYours false.
            OccRepSubmitResult result = client.SubmitReport(processed, Zip(), latest => true, null, null);
            Assert.Equal(OccRepOutcome.Refused, result.Outcome);
            Assert.False(result.Report.IsYours);
        }

        [Fact]
        public void ACancelStopsTheSendingBeforeTheUpload()
        {
            var client = new OccRepClient("Australasia", "OWC-TEST-KEY", null);
            // The progress callback throws once the percentage passes 10. That happens before the
            // upload, so afterwards the status is still None.
            Assert.Throws<OperationCanceledException>(() => client.SubmitReport(Observation("Cancelled"), Zip(), null, null,
                (message, percent) => { if (percent > 10) throw new OperationCanceledException(); }));
            Assert.True(client.Check(Observation("Cancelled")).HasStatus("None"));
        }

        [Fact]
        public void AnUnknownKeyIsRefused()
        {
            OccRepException refused = Assert.Throws<OccRepException>(() => new OccRepClient("Australasia", "NOT-A-KEY", null).Check(Observation("Home")));
            Assert.Equal(401, refused.HttpStatus);
        }

        [Fact]
        public void TheRegionAndUploadNamesFollowTheReportingDetails()
        {
            // Region codes map to names, and an unknown code gives null.
            Assert.Equal("Australasia", OccRepClient.RegionOf(5));
            Assert.Equal("NorthAmerica", OccRepClient.RegionOf(2));
            Assert.Null(OccRepClient.RegionOf(-1));
            // The upload name is date, number and name joined by underscores; with no number, the
            // designation's space becomes an underscore.
            Assert.Equal("20240314_1038_Tuckia.zip", OccRepClient.UploadFileName(new DateTime(2024, 3, 14), "1038", "Tuckia"));
            Assert.Equal("20240314_2000_SN1.zip", OccRepClient.UploadFileName(new DateTime(2024, 3, 14), "", "2000 SN1"));
        }
    }
}
