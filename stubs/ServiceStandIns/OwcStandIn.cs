// A STAND-IN for OccultWatcher Cloud (see Program.cs): whoami, find, occelmnt, my-events, my-stations and
// report-observation, as OccultWatcherCloud.cs calls them, from the key, event, prediction and station records.
namespace Bralador.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class OwcStandIn : StandInServer
    {
        public const string API_KEY_HEADER = "X-API-Key";
        private const double EARTH_RADIUS_KM = 6378.137;

        // the stations' reports, changed by report-observation: event id|key|station number -> report
        private readonly Dictionary<string, string> m_Reports = new Dictionary<string, string>();

        public OwcStandIn(StandInData data)
            : base(data)
        {
            foreach (string[] station in Data.Of("station"))
                m_Reports[station[1] + "|" + station[2] + "|" + station[3]] = station[8];
        }

        protected override StandInReply Handle(HttpListenerRequest request, string path, byte[] body)
        {
            // the event's page, for a browser
            string[] page = Data.Of("event").FirstOrDefault(e => "event/" + e[1] == path);
            if (page != null)
                return new StandInReply { ContentType = "text/html", Body = "<html><body><h1>OccultWatcher Cloud stand-in</h1><p>" + WebUtility.HtmlEncode(page[4] + " occults " + page[5] + ", " + StandInData.Time(page[2]).ToString("yyyy-MMM-dd, HH:mm:ss", CultureInfo.InvariantCulture) + " UT") + "</p></body></html>" };
            string key = request.Headers[API_KEY_HEADER];
            string[] user = Data.Of("key").FirstOrDefault(k => k[1] == key);
            if (user == null)
                return StandInReply.Json(401, "{\"Error\":\"The API key is not valid.\"}");

            switch (path)
            {
                case "api/ext/occrep/whoami":
                    return StandInReply.Json(200, Json.Object("userId", user[2], "email", user[3], "name", user[4], "observerName", user[5],
                        "owcRoles", new Json.Raw(Json.Array(user[6].Split(',').Where(x => x.Length > 0).Select(Json.Quote)))));
                case "api/ext/bralador/find":
                    return Find(request, key);
                case "api/ext/bralador/occelmnt":
                    return Prediction(request.QueryString["eventId"]);
                case "api/ext/bralador/my-events":
                    return MyEvents(request, key);
                case "api/ext/bralador/my-stations":
                    return MyStations(request.QueryString["eventId"], key);
                case "api/v1/owc/report-observation":
                    return request.HttpMethod == "POST" ? ReportObservation(Encoding.UTF8.GetString(body), key) : null;
                default:
                    return null;
            }
        }

        private StandInReply Find(HttpListenerRequest request, string key)
        {
            int number, buffer;
            DateTime date;
            if (!int.TryParse(request.QueryString["objectId"], out number) || !int.TryParse(request.QueryString["bf"], out buffer)
                || !DateTime.TryParseExact(request.QueryString["dt"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return StandInReply.Json(400, "{\"Error\":\"objectId, dt and bf are needed.\"}");
            bool taggedOnly = request.QueryString["t"] == "true";
            IEnumerable<string[]> found = Data.Of("event").Where(e => e[3] == number.ToString(CultureInfo.InvariantCulture)
                && Math.Abs((StandInData.Time(e[2]).Date - date.Date).TotalDays) <= buffer && (!taggedOnly || e[8].Length > 0));
            return StandInReply.Json(200, Json.Array(found.Select(e => EventJson(e, key))));
        }

        private StandInReply MyEvents(HttpListenerRequest request, string key)
        {
            int daysBack;
            if (!int.TryParse(request.QueryString["daysBack"], out daysBack))
                daysBack = 30;
            DateTime since = DateTime.UtcNow.Date.AddDays(-daysBack);
            IEnumerable<string[]> mine = Data.Of("event").Where(e => StandInData.Time(e[2]) >= since && Stations(e[1], key).Any());
            return StandInReply.Json(200, Json.Array(mine.Select(e => EventJson(e, key))));
        }

        private StandInReply MyStations(string eventId, string key)
        {
            if (!Data.Of("event").Any(e => e[1] == eventId))
                return StandInReply.Json(404, "{\"Error\":\"No such event.\"}");
            return StandInReply.Json(200, StationsJson(eventId, key));
        }

        private StandInReply ReportObservation(string body, string key)
        {
            string eventId = Json.Member(body, "EventId");
            int station, report;
            if (!Data.Of("event").Any(e => e[1] == eventId))
                return StandInReply.Json(404, "{\"Error\":\"No such event.\"}");
            if (!int.TryParse(Json.Member(body, "StationId"), out station) || !Stations(eventId, key).Any(s => s[3] == station.ToString(CultureInfo.InvariantCulture)))
                return StandInReply.Json(400, "{\"Error\":\"You have no such station on this event.\"}");
            if (!int.TryParse(Json.Member(body, "Report"), out report) || report < 1 || report > 6)
                return StandInReply.Json(400, "{\"Error\":\"The report is not one of the known states.\"}");
            double duration;
            string given = Json.Member(body, "Duration");
            if (report == 4 && (given == null || !double.TryParse(given, NumberStyles.Float, CultureInfo.InvariantCulture, out duration)))
                return StandInReply.Json(400, "{\"Error\":\"A positive needs its duration.\"}");
            m_Reports[eventId + "|" + key + "|" + station.ToString(CultureInfo.InvariantCulture)] = report.ToString(CultureInfo.InvariantCulture) + ";" + (given ?? "0");
            return StandInReply.Json(200, "{}");
        }

        /// <summary>The station records of the event that belong to the key's observer.</summary>
        private IEnumerable<string[]> Stations(string eventId, string key)
        {
            return Data.Of("station").Where(s => s[1] == eventId && s[2] == key);
        }

        private string StationsJson(string eventId, string key)
        {
            return Json.Array(Stations(eventId, key).Select(s => Json.Object("no", int.Parse(s[3], CultureInfo.InvariantCulture), "name", s[4],
                "lng", double.Parse(s[5], CultureInfo.InvariantCulture), "lat", double.Parse(s[6], CultureInfo.InvariantCulture),
                "alt", double.Parse(s[7], CultureInfo.InvariantCulture), "report", m_Reports[eventId + "|" + key + "|" + s[3]])));
        }

        private string EventJson(string[] e, string key)
        {
            string[] p = Data.Of("prediction").FirstOrDefault(x => x[1] == e[1]);
            double starMag = double.Parse(e[6], CultureInfo.InvariantCulture), mag = double.Parse(e[7], CultureInfo.InvariantCulture);
            double drop = 2.5 * Math.Log10((Math.Pow(10, -0.4 * starMag) + Math.Pow(10, -0.4 * mag)) / Math.Pow(10, -0.4 * mag));
            object maxDuration = null;
            if (p != null)
            {
                double speed = Math.Sqrt(Math.Pow(Number(p[4]), 2) + Math.Pow(Number(p[5]), 2)) * EARTH_RADIUS_KM / 3600;
                maxDuration = Math.Round(Number(p[8]) / speed, 2);
            }
            IEnumerable<string> tags = e[8].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Split(':'))
                .Select(t => Json.Object("id", int.Parse(t[0], CultureInfo.InvariantCulture), "name", t[1], "descr", t[1]));
            return Json.Object("id", e[1], "time", StandInData.Time(e[2]).ToString("yyyy-MMM-dd, HH:mm:ss", CultureInfo.InvariantCulture),
                "astNo", int.Parse(e[3], CultureInfo.InvariantCulture), "asteroid", e[4], "star", e[5], "starMag", starMag, "mag", mag,
                "magDrop", Math.Round(drop, 2), "maxDur", maxDuration, "rank", 80, "objType", "Asteroid",
                "tags", new Json.Raw(Json.Array(tags)), "myStations", new Json.Raw(StationsJson(e[1], key)));
        }

        /// <summary>The event's prediction as an occelmnt document, built from its prediction record at the event's time.</summary>
        private StandInReply Prediction(string eventId)
        {
            string[] e = Data.Of("event").FirstOrDefault(x => x[1] == eventId);
            string[] p = Data.Of("prediction").FirstOrDefault(x => x[1] == eventId);
            if (e == null || p == null)
                return StandInReply.Json(404, "{\"Error\":\"No prediction of that event.\"}");

            DateTime time = StandInData.Time(e[2]);
            string number = e[3];
            string name = e[4].StartsWith("(" + number + ")", StringComparison.Ordinal) ? e[4].Substring(number.Length + 2).Trim() : e[4];
            string text = string.Format(CultureInfo.InvariantCulture,
                "<Occultations>\r\n<Event>\r\n<Elements>OWC,{0},{1},{2},{3:0.000000},{4},{5},{6},{7},0,0,0,0</Elements>\r\n" +
                "<Star>{8},{9},{10},,{11},,{12}</Star>\r\n<Object>{13},{14},{15},{16},{17}</Object>\r\n<Errors>{18},0</Errors>\r\n<ID>{19}</ID>\r\n</Event>\r\n</Occultations>\r\n",
                time.Year, time.Month, time.Day, time.TimeOfDay.TotalHours, p[2], p[3], p[4], p[5],
                e[5], p[6], p[7], e[6], p.Length > 11 ? p[11] : string.Empty, number, name, e[7], p[8], p[9], p[10], e[1]);
            return new StandInReply { ContentType = "text/plain; charset=utf-8", Body = text };
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
