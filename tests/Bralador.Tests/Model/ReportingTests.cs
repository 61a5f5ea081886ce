/*
 * Checks the reporting helpers. A local list of submitted reports is kept in a JSON file, merged
 * with a service's own listing and amended on resubmission. Report file names are built from the
 * object header, the date and the observer. A client for a cloud service is tested against a local
 * HTTP server that checks an API key header and returns the answers the client must read.
 */
namespace Bralador.Tests.Model
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Bralador.Model.Helpers;
    using Xunit;

    public class ReportingTests
    {
        [Fact]
        public void SubmittedReportsAreRecordedMergedAndAmendedInTheirFile()
        {
            // Each run gets a fresh folder under the temp path, removed in the finally block even
            // when an assertion fails.
            string folder = Path.Combine(Path.GetTempPath(), "bralador-model-" + Guid.NewGuid().ToString("N"));
            var reports = new SubmittedReports(Path.Combine(folder, "SubmittedReports.json"));
            try
            {
                // The asteroid number is given with spaces around it and must still parse to 1;
                // the date must come out as year-month-day text.
                OccRepObservation observation = OccRepObservation.Create(" 1 ", "Ceres", "TYC 1234-567-8", "me@example.org", "Home", new DateTime(2026, 3, 4), "A Person");
                Assert.Equal(1, observation.AstNo);
                Assert.Equal("2026-03-04", observation.EventDate);

                // The result and the path recorded here stay with the entry; RecordSubmitted
                // returns true when the list was written.
                Assert.True(reports.RecordSubmitted("Australasia", observation,
                    new OccRepReport { Id = "R-7", SubmittedUtc = "2026-03-05T01:02:03Z" }, "Positive", @"C:\lc\ceres.lc"));
                // OccRep's listing of the same report, processed since; and one not sent from Bralador
                Assert.True(reports.MergeFromOccRep(new[]
                {
                    new OccRepMyReport { Region = "Australasia", Id = "R-7", SubmissionNo = 1, Status = "Processed", ProcessedUtc = "2026-03-09T00:00:00Z", AstNo = 1, EventDate = "2026-03-04" },
                    new OccRepMyReport { Region = "Australasia", Id = "R-2", SubmissionNo = 1, Status = "Submitted", AstNo = 4, EventDate = "2025-01-01" }
                }));

                // A second instance reading the same path shows that the entries were saved to the
                // file, not just held in memory.
                List<SubmittedReport> listed = new SubmittedReports(reports.FilePath).Load();
                // The merge updated the known entry in its place, and the entry found only in the
                // listing follows it.
                Assert.Equal(new[] { "R-7", "R-2" }, listed.Select(x => x.ReportId));
                SubmittedReport ceres = listed[0];
                Assert.Equal("OccRep", ceres.System);
                Assert.Equal("Processed", ceres.Status);
                Assert.Equal("Positive", ceres.Result);
                Assert.Equal(@"C:\lc\ceres.lc", ceres.LcPath);

                // Sent again: the same entry, amended, and no longer processed
                Assert.True(reports.RecordSubmitted("Australasia", observation, new OccRepReport { Id = "R-7", SubmissionNo = 2 }, null, null));
                listed = reports.Load();
                Assert.Equal(2, listed.Count);
                Assert.Equal("Amended", listed[0].Status);
                Assert.Equal(2, listed[0].SubmissionNo);
                Assert.Null(listed[0].ProcessedUtc);
                Assert.Equal("Positive", listed[0].Result);

                // The same id reported to IOTA Hub is another report.
                Assert.True(reports.RecordSubmitted("NorthAmerica", observation, new OccRepReport { Id = "R-7" }, null, null));
                // The region decides the system, and entries are matched on system and id
                // together, so the same id gives two entries.
                Assert.Equal(new[] { "IotaHub", "OccRep" }, reports.Load().Where(x => x.ReportId == "R-7").Select(x => x.System).OrderBy(x => x));

                // A list that can't be read is left as it is, not written over with the new entry.
                File.WriteAllText(reports.FilePath, "{\"reports\":[");
                // The file holds truncated JSON, so the list can't be read and the call must fail
                // without writing.
                Assert.False(reports.RecordSubmitted("Australasia", observation, new OccRepReport { Id = "R-8" }, null, null));
                Assert.Equal("{\"reports\":[", File.ReadAllText(reports.FilePath));
            }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheReportsFileNamesComeFromTheObjectHeader()
        {
            // The number in brackets, the name before the verb and the star after it are split
            // out, and ToString rebuilds the header exactly.
            OccultationObjectNames names = OccultationObjectNames.Parse("(1) Ceres occults TYC 1234-567-8");
            Assert.Equal("1", names.AsteroidNumber);
            Assert.Equal("Ceres", names.AsteroidName);
            Assert.Equal("TYC 1234-567-8", names.StarName);
            Assert.Equal("(1) Ceres occults TYC 1234-567-8", names.ToString());
            // A star given with a catalogue prefix keeps only the part after it.
            Assert.Equal("J12345678+1234567", OccultationObjectNames.Parse("(4) Vesta occults 2MASS J12345678+1234567").StarName);

            // The prefix joins the date as eight digits, the number, the name and the star with
            // spaces turned into underscores, then a plus and the observer's name up to its comma.
            string prefix = ReportFileNames.FormatPrefix(new DateTime(2026, 3, 4), names.AsteroidNumber, names.AsteroidName, names.StarName, true, "Person, Anna");
            Assert.Equal("20260304_1_Ceres_TYC_1234-567-8+Person", prefix);
            // The zero-based index 1 is written as 2, and the extension comes from the attached
            // file.
            Assert.Equal(prefix + "_attch2.png", ReportFileNames.AttachmentFileName(prefix, 1, @"C:\x\finder.png"));
            Assert.Equal("_evt2", ReportFileNames.EventSuffix(1));
        }

        [Fact]
        public void OccultWatcherCloudIsAskedWithTheApiKeyAndItsErrorsAreRead()
        {
            int port;
            // A free port is found by binding to port 0 and releasing it, then it is reused for
            // the HTTP listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var requests = new List<string>();
            // The server runs on a background thread so that it can't keep the test process alive.
            // It ends when Close makes GetContext throw one of the caught exceptions.
            var server = new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        HttpListenerContext context = listener.GetContext();
                        string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                        // Each request is logged as its method, its path with query and its body;
                        // the lock is needed because the test thread reads the same list.
                        lock (requests) requests.Add(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + " " + body);
                        bool authorised = context.Request.Headers[HttpGet.API_KEY_HEADER] == "key-1";
                        string path = context.Request.Url.AbsolutePath;
                        string answer = "";
                        context.Response.StatusCode = 200;
                        // A request without the expected key gets 401 whatever its path; the
                        // others get a fixed answer for each endpoint.
                        if (!authorised)
                            context.Response.StatusCode = 401;
                        else if (path.EndsWith("/whoami"))
                            answer = "{\"userId\":\"u1\",\"email\":\"me@example.org\",\"owcRoles\":[\" ObsReviewer \"]}";
                        else if (path.EndsWith("/my-stations"))
                            context.Response.StatusCode = 404;
                        else if (path.EndsWith("/report-observation"))
                        {
                            // A rejected report comes back as 400 with its message in an Error
                            // field.
                            context.Response.StatusCode = 400;
                            answer = "{\"Error\": \"The event is closed.\"}";
                        }
                        byte[] bytes = Encoding.UTF8.GetBytes(answer);
                        context.Response.ContentType = "application/json";
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
            }) { IsBackground = true };
            server.Start();

            // The client takes its base address from this environment variable; the old value is
            // saved and restored in finally.
            string previous = Environment.GetEnvironmentVariable(OccultWatcherCloud.URL_SETTING);
            Environment.SetEnvironmentVariable(OccultWatcherCloud.URL_SETTING, "http://127.0.0.1:" + port);
            try
            {
                OwcWhoAmI me = OccultWatcherCloud.WhoAmI("key-1");
                Assert.Equal("me@example.org", me.Email);
                // The role is sent padded with spaces, so a true IsObsReviewer shows that the
                // client trims roles.
                Assert.True(me.IsObsReviewer);

                // A 404 is "no stations", any other failure is thrown with its response.
                Assert.Null(OccultWatcherCloud.FindMyStations("E 1", "key-1"));
                WebException refused = Assert.Throws<WebException>(() => OccultWatcherCloud.FindMyStations("E 1", "wrong"));
                // The thrown exception still carries the response, whose status is checked.
                Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);

                var report = new OwcObservationReport { EventId = "E 1", StationNo = 3, Positive = true, DurationSeconds = 1.234 };
                // On a 400 the Error text of the JSON body is returned as the message; on a 401 a
                // fixed message about the key is returned instead.
                Assert.Equal("The event is closed.", OccultWatcherCloud.ReportObservation(report, "key-1"));
                Assert.Equal("OccultWatcher Cloud didn't accept the API key.", OccultWatcherCloud.ReportObservation(report, "wrong"));

                lock (requests)
                {
                    // The space in the event id is escaped as %20 in the query.
                    Assert.Contains("GET /api/ext/bralador/my-stations?eventId=E%201 ", requests);
                    // Positive is sent as the Report value shown, and the 1.234 s duration is
                    // rounded to two decimals.
                    Assert.Contains("POST /api/v1/owc/report-observation {\"EventId\":\"E 1\",\"StationId\":3,\"Report\":4,\"Duration\":1.23}", requests);
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable(OccultWatcherCloud.URL_SETTING, previous);
                listener.Close();
            }
        }
    }
}
