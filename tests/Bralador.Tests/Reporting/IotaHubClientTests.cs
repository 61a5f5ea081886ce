/*
 * Tests IotaHubClient against the IotaHubFixture server. It covers reports built from a bundle
 * folder's files, keys got through a linked account or a browser sign-in, and the submit outcomes
 * submitted, declined, amended and draft left. It also covers one-time key renewal and refusal of
 * another observer's observation. Each test instance gets its own temporary folder, made in the
 * constructor and deleted in Dispose, and passes its own station name so observations in the
 * shared fixture stay apart.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Net;
    using Bralador.Model.Helpers;
    using Xunit;

    public class IotaHubClientTests : IClassFixture<IotaHubFixture>, IDisposable
    {
        /// <summary>
        /// This is the shared stem of every bundle file; FromBundleFolder finds the files by it.
        /// </summary>
        private const string PREFIX = "20240314_1038_Tuckia_TYC_0624-00519-1+Example";
        private readonly IotaHubFixture m_Hub;
        private readonly string m_Folder = Path.Combine(Path.GetTempPath(), "Bralador.Tests." + Guid.NewGuid().ToString("N"));

        public IotaHubClientTests(IotaHubFixture hub)
        {
            m_Hub = hub;
            Directory.CreateDirectory(m_Folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_Folder, true);
        }

        /// <summary>A positive report's bundle folder, as ReportBundle.Create lays it out, for a station of its own.</summary>
        private IotaHubReport Bundle(string station, bool withCsv = true)
        {
            var report = new TotaReport { EventDate = new DateTime(2024, 3, 14), AsteroidNumber = 1038, AsteroidName = "Tuckia", StarCatalogue = "TYC", StarNumber = "0624-00519-1", Station = station };
            // Only the JSON carries the event details; the other files need only exist under the
            // stem, with the suffix deciding their slot.
            File.WriteAllText(Path.Combine(m_Folder, PREFIX + ".json"), TotaReportJson.Write(report));
            File.WriteAllText(Path.Combine(m_Folder, PREFIX + ".lc"), "light curve");
            if (withCsv)
                File.WriteAllText(Path.Combine(m_Folder, PREFIX + ".csv"), "frame,flux");
            File.WriteAllText(Path.Combine(m_Folder, PREFIX + ".tota.txt"), "fit log");
            File.WriteAllText(Path.Combine(m_Folder, PREFIX + "_attch1.pdf"), "notes");
            return IotaHubReport.FromBundleFolder(m_Folder, PREFIX);
        }

        [Fact]
        public void TheBundlesFilesGoInTheirSlots()
        {
            IotaHubReport report = Bundle("Slots");
            // The CSV comes first, then report, light curve, fit log and attachment, which is not
            // the order the files were written.
            Assert.Equal(new[] { "light_curve_csv", "report", "light_curve", "fit_log", "attachment" }, report.Files.Select(f => f.Slot));
            Assert.Equal("TYC", report.StarCatalogue);
            Assert.Equal("0624-00519-1", report.StarNumber);
            // The event date is kept as text in year-month-day form.
            Assert.Equal("2024-03-14", report.EventDate);
        }

        [Fact]
        public void TheSentFilesAreKeptBesideTheLightCurveUnderTheirUploadNames()
        {
            IotaHubReport report = Bundle("Kept");
            string lc = Path.Combine(m_Folder, "kept", "curve.lc");
            Directory.CreateDirectory(Path.GetDirectoryName(lc));
            string kept = SubmittedReportFiles.Save(lc, report.Files.Select(f => new System.Collections.Generic.KeyValuePair<string, string>(f.Path, f.UploadName)),
                new DateTime(2024, 3, 15, 9, 30, 0));

            // Copies go into a folder beside the light curve, named from its stem, "submitted" and
            // the send time to the second, each under its upload name.
            Assert.Equal(Path.Combine(m_Folder, "kept", "curve submitted 2024-03-15 093000"), kept);
            Assert.Equal(report.Files.Select(f => f.UploadName).OrderBy(x => x), Directory.GetFiles(kept).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void AKeyOfTheLinkedAccountSendsTheReportThenAnAmendment()
        {
            // The sign-in callback throws, so this passes only if the linked-account key is
            // accepted without any sign-in.
            IotaHubKey key = new IotaHubClient(m_Hub.Url, null).Connect("OWC-ADMIN-KEY", signIn => { throw new InvalidOperationException("no sign-in"); }, null, null, false);
            Assert.Equal("admin@example.org", key.Account.Email);

            var client = new IotaHubClient(m_Hub.Url, key.ApiKey);
            // The amend callback throws for the same reason, because a first submission has
            // nothing to amend.
            IotaHubSubmitResult sent = client.SubmitReport(Bundle("Linked"), existing => { throw new InvalidOperationException("nothing to amend"); }, null);
            Assert.Equal(IotaHubOutcome.Submitted, sent.Outcome);
            IotaHubCheck check = client.CheckObservation(Bundle("Linked"));
            Assert.True(check.IsYours && check.Observation.IsSubmitted);
            Assert.True(IotaHubClient.IsWebUrl(check.Observation.WebUrl));

            // Sending the same station's report again asks whether to amend. Answering false
            // declines; answering true amends and counts one amendment.
            Assert.Equal(IotaHubOutcome.Declined, client.SubmitReport(Bundle("Linked"), existing => false, null).Outcome);
            IotaHubSubmitResult amended = client.SubmitReport(Bundle("Linked"), existing => true, null);
            Assert.Equal(IotaHubOutcome.Amended, amended.Outcome);
            Assert.Equal(1, amended.Observation.AmendmentCount);
        }

        [Fact]
        public void WithoutALinkedAccountTheKeyComesFromTheSignInApprovedInTheBrowser()
        {
            string opened = null;
            // Fetching the verification URL approves the sign-in as a browser would, and the
            // function returning false lets Connect keep waiting.
            IotaHubKey key = new IotaHubClient(m_Hub.Url, null).Connect("OWC-TEST-KEY", signIn =>
            {
                opened = signIn.VerificationUrl;
                using (var browser = new WebClient())
                    browser.DownloadString(signIn.VerificationUrl);
            }, () => false, null, false);

            Assert.StartsWith(m_Hub.Url, opened);
            Assert.Equal("observer@example.org", key.Account.Email);
            Assert.NotNull(new IotaHubClient(m_Hub.Url, key.ApiKey).CheckObservation(Bundle("Signed in")));

            // When that function returns true and nothing has been approved, Connect returns null.
            Assert.Null(new IotaHubClient(m_Hub.Url, null).Connect("OWC-TEST-KEY", signIn => { }, () => true, null, false));
        }

        [Fact]
        public void APositiveWithoutItsCsvIsLeftAsADraft()
        {
            // A positive without its CSV is not submitted; it is left as a draft, and the message
            // names the CSV.
            IotaHubSubmitResult result = new IotaHubClient(m_Hub.Url, "HUB-ADMIN-KEY").SubmitReport(Bundle("No CSV", false), null, null);
            Assert.Equal(IotaHubOutcome.DraftLeft, result.Outcome);
            Assert.Contains("CSV", result.Message);
            Assert.Equal("draft", result.Observation.Status);
        }

        [Fact]
        public void ARefusedKeyIsRenewedOnceAndAnotherObserversObservationIsNotChanged()
        {
            // When the hub refuses the key, RenewKey supplies a new one, which replaces ApiKey so
            // the request succeeds.
            var renewing = new IotaHubClient(m_Hub.Url, "HUB-EXPIRED-KEY") { RenewKey = () => "HUB-ADMIN-KEY" };
            Assert.NotNull(renewing.CheckObservation(Bundle("Renewed")));
            Assert.Equal("HUB-ADMIN-KEY", renewing.ApiKey);

            // Without RenewKey, the refusal surfaces as an IotaHubException flagged as a rejected
            // key.
            IotaHubException rejected = Assert.Throws<IotaHubException>(() => new IotaHubClient(m_Hub.Url, "HUB-EXPIRED-KEY").CheckObservation(Bundle("Renewed")));
            Assert.True(rejected.IsHubKeyRejected);

            var euler = new IotaHubReport { AsteroidNumber = "2002", AsteroidName = "Euler", StarCatalogue = "TYC", StarNumber = "5800-00112-1", EventDate = "2024-02-10", Station = "Tucson" };
            // The fixture holds this observation for another observer, so even agreeing to amend
            // ends in HTTP 409.
            IotaHubException locked = Assert.Throws<IotaHubException>(() => new IotaHubClient(m_Hub.Url, "HUB-ADMIN-KEY").SubmitReport(euler, existing => true, null));
            Assert.Equal(409, locked.HttpStatus);
        }
    }
}
