// A STAND-IN for OccRep (see Program.cs): the check, upload, submit and report requests of OccRepClient. It keeps
// what it is sent in memory, knows the observers by their OWC API keys (occrep-key records) and starts with the
// occrep-report records.
namespace Bralador.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class OccRepStandIn : StandInServer
    {
        public const string API_KEY_HEADER = "X-API-Key";

        private class Report
        {
            public string Id, Region, AstNo, AstName, Star, Site, Date, Status, Owner, SubmittedUtc;
            public int SubmissionNo;
        }

        private readonly List<Report> m_Reports = new List<Report>();
        private readonly Dictionary<string, byte[]> m_Uploads = new Dictionary<string, byte[]>();
        private int m_Next = 1;

        public OccRepStandIn(StandInData data)
            : base(data)
        {
            foreach (string[] r in Data.Of("occrep-report"))
                m_Reports.Add(new Report { Id = r[1], Region = r[2], AstNo = r[3], AstName = r[4], Star = r[5], Site = r[6], Date = r[7], Status = r[8],
                    SubmissionNo = int.Parse(r[9], CultureInfo.InvariantCulture), Owner = r[10], SubmittedUtc = "2024-02-11T08:00:00Z" });
        }

        protected override StandInReply Handle(HttpListenerRequest request, string path, byte[] body)
        {
            string key = request.Headers[API_KEY_HEADER];
            if (key == null || !Data.Of("occrep-key").Any(k => k[1] == key))
                return StandInReply.Json(401, "{\"Error\":\"Unknown OWC API key.\"}");

            if (path == "api/observations/check" && request.HttpMethod == "GET")
            {
                var q = request.QueryString;
                List<Report> held = Of(q["region"], q["astNo"], q["astName"], q["star"], q["site"], q["date"]);
                // the sites the observer reported the same event from
                var sites = new Json.Raw(Json.Array(m_Reports.Where(r => r.Owner == key && Of(q["region"], q["astNo"], q["astName"], q["star"], r.Site, q["date"]).Contains(r))
                    .Select(r => Json.Quote(r.Site)).Distinct()));
                return StandInReply.Json(200, held.Count == 0
                    ? Json.Object("Status", "None", "Yours", true, "YourReports", 0, "YourSites", sites)
                    : ReportJson(held.Last(), key, held.Count(r => r.Owner == key), sites));
            }
            if (path == "api/uploads" && request.HttpMethod == "POST")
            {
                if (body.Length == 0)
                    return StandInReply.Json(400, "{\"Error\":\"The upload is empty.\"}");
                string id = "U-" + (m_Next++).ToString(CultureInfo.InvariantCulture);
                m_Uploads[id] = body;
                return StandInReply.Json(200, Json.Object("UploadId", id));
            }
            if (path == "api/reports" && request.HttpMethod == "POST")
                return Submit(Encoding.UTF8.GetString(body), key, request);
            if (path.StartsWith("api/reports/", StringComparison.Ordinal) && request.HttpMethod == "GET")
            {
                Report report = m_Reports.LastOrDefault(r => r.Id == path.Substring("api/reports/".Length));
                return report == null ? StandInReply.Json(404, "{\"Error\":\"No such report.\"}") : StandInReply.Json(200, ReportJson(report, key, 0));
            }
            if (path.StartsWith("reports/", StringComparison.Ordinal) || path == "my-reports")
                return new StandInReply { ContentType = "text/html", Body = "<html><body><h1>OccRep stand-in</h1><p>" + WebUtility.HtmlEncode(path) + "</p></body></html>" };
            return null;
        }

        private List<Report> Of(string region, string astNo, string astName, string star, string site, string date)
        {
            return m_Reports.Where(r => r.Region == region && (string.IsNullOrEmpty(astNo) ? string.Equals(r.AstName, astName, StringComparison.OrdinalIgnoreCase) : r.AstNo == astNo)
                && string.Equals(r.Star, star, StringComparison.OrdinalIgnoreCase) && string.Equals(r.Site, site, StringComparison.OrdinalIgnoreCase) && r.Date == date).ToList();
        }

        private StandInReply Submit(string body, string key, HttpListenerRequest request)
        {
            string upload = Json.Member(body, "UploadId");
            byte[] zip;
            if (upload == null || !m_Uploads.TryGetValue(upload, out zip))
                return StandInReply.Json(400, "{\"Error\":\"The report's files weren't uploaded.\"}");
            // the bundle has to hold the report file
            try
            {
                using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
                    if (!archive.Entries.Any(x => x.Name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
                        return StandInReply.Json(400, "{\"Error\":\"The upload holds no report file.\"}");
            }
            catch (InvalidDataException)
            {
                return StandInReply.Json(400, "{\"Error\":\"The upload isn't a zip file.\"}");
            }

            var report = new Report
            {
                Region = Json.Member(body, "Region"),
                AstNo = Json.Member(body, "AstNo") ?? string.Empty,
                AstName = Json.Member(body, "AstName"),
                Star = Json.Member(body, "StarName"),
                Site = Json.Member(body, "SiteName"),
                Date = Json.Member(body, "EventDate"),
                Owner = key,
                SubmittedUtc = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            };
            if (report.Region != "Australasia")
                return StandInReply.Json(400, "{\"Error\":\"OccRep takes reports of the Australasian region.\"}");
            Report latest = Of(report.Region, report.AstNo, report.AstName, report.Star, report.Site, report.Date).LastOrDefault();
            bool amend = Json.Member(body, "Amend") == "true";
            if (latest != null && (latest.Owner != key || latest.Status == "Processed"))
                return StandInReply.Json(409, "{\"Error\":\"The observation can no longer be reported.\"}");
            if (latest != null && !amend)
                return StandInReply.Json(409, "{\"Error\":\"You have reported this observation already: send it as an amendment.\"}");

            report.Id = latest != null ? latest.Id : "R-" + (m_Next++).ToString(CultureInfo.InvariantCulture);
            report.SubmissionNo = latest != null ? latest.SubmissionNo + 1 : 1;
            report.Status = latest != null ? "Amended" : "Submitted";
            m_Reports.Add(report);
            m_Uploads.Remove(upload);
            return StandInReply.Json(200, ReportJson(report, key, m_Reports.Count(r => r.Id == report.Id && r.Owner == key)));
        }

        private string ReportJson(Report report, string key, int yours, Json.Raw sites = null)
        {
            return Json.Object("Id", report.Id, "Status", report.Status, "SubmissionNo", report.SubmissionNo, "SubmittedUtc", report.SubmittedUtc,
                "ViewUrl", "reports/" + report.Id, "Yours", report.Owner == key, "YourReports", yours, "YourSites", sites);
        }
    }
}
