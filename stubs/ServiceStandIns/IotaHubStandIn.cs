// A STAND-IN for the IOTA Hub (see Program.cs): the key, sign-in, check, observation, file and submit requests of
// IotaHubClient. Its sign-in is plain: opening the verification page approves the request. What it is sent is kept in
// memory; it starts with the hub-* records.
namespace Bralador.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class IotaHubStandIn : StandInServer
    {
        private class Observation
        {
            public string Id, AstNo, AstName, StarCatalogue, StarNumber, Date, Station, Status, Owner, SubmittedAt;
            public int Amendments;
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        }

        private class SignIn
        {
            public string Code;
            public bool Approved;
            public bool Collected;
        }

        // api key -> account email
        private readonly Dictionary<string, string> m_Keys = new Dictionary<string, string>();
        private readonly Dictionary<string, SignIn> m_SignIns = new Dictionary<string, SignIn>();
        private readonly List<Observation> m_Observations = new List<Observation>();
        private int m_Next = 1;

        public IotaHubStandIn(StandInData data)
            : base(data)
        {
            foreach (string[] account in Data.Of("hub-account"))
                m_Keys[account[2]] = account[3];
            foreach (string[] o in Data.Of("hub-observation"))
                m_Observations.Add(new Observation { Id = o[1], AstNo = o[2], AstName = o[3], StarCatalogue = o[4], StarNumber = o[5], Date = o[6],
                    Station = o[7], Status = o[8], Owner = o[9], SubmittedAt = "2024-02-11T08:00:00Z" });
        }

        protected override StandInReply Handle(HttpListenerRequest request, string path, byte[] body)
        {
            string json = Encoding.UTF8.GetString(body);
            if (path == "api/v1/keys/owc" && request.HttpMethod == "POST")
            {
                string[] account = Data.Of("hub-account").FirstOrDefault(a => a[1] == Json.Member(json, "owc_api_key"));
                return account == null
                    ? Error(404, "no_matching_account", "No hub account is linked to that OWC account.")
                    : StandInReply.Json(200, KeyJson(account[2], account[3], account[4]));
            }
            if (path == "api/v1/sign-in" && request.HttpMethod == "POST")
            {
                string id = "S-" + (m_Next++).ToString(CultureInfo.InvariantCulture);
                m_SignIns[id] = new SignIn { Code = Guid.NewGuid().ToString("N") };
                return StandInReply.Json(200, Json.Object("request_id", id, "collect_code", m_SignIns[id].Code,
                    "verification_url", Url + "sign-in/approve?request=" + id, "expires_in", 600, "interval", 1, "client", Json.Member(json, "client")));
            }
            if (path == "sign-in/approve")
            {
                SignIn signIn;
                if (!m_SignIns.TryGetValue(request.QueryString["request"] ?? string.Empty, out signIn))
                    return new StandInReply { Status = 404, ContentType = "text/html", Body = "<html><body>No such sign-in.</body></html>" };
                signIn.Approved = true;
                return new StandInReply { ContentType = "text/html", Body = "<html><body><h1>IOTA Hub stand-in</h1><p>Bralador is approved. You can close this page.</p></body></html>" };
            }
            if (path == "api/v1/sign-in/collect" && request.HttpMethod == "POST")
            {
                SignIn signIn;
                if (!m_SignIns.TryGetValue(Json.Member(json, "request_id") ?? string.Empty, out signIn) || signIn.Code != Json.Member(json, "collect_code") || signIn.Collected)
                    return Error(410, "expired_token", "The sign-in is unknown or was collected already.");
                if (!signIn.Approved)
                    return Error(428, "authorization_pending", "The sign-in waits for the observer's approval.");
                signIn.Collected = true;
                string[] who = Data.Of("hub-signin").First();
                string key = "HUB-" + Guid.NewGuid().ToString("N");
                m_Keys[key] = who[1];
                return StandInReply.Json(200, KeyJson(key, who[1], who[2]));
            }

            if (!path.StartsWith("api/v1/observations", StringComparison.Ordinal))
                return path.StartsWith("observations/", StringComparison.Ordinal)
                    ? new StandInReply { ContentType = "text/html", Body = "<html><body><h1>IOTA Hub stand-in</h1><p>" + WebUtility.HtmlEncode(path) + "</p></body></html>" }
                    : null;

            string authorization = request.Headers["Authorization"] ?? string.Empty;
            string apiKey = authorization.StartsWith("Bearer ", StringComparison.Ordinal) ? authorization.Substring(7).Trim() : string.Empty;
            if (Data.Of("hub-expired-key").Any(k => k[1] == apiKey))
                return Error(401, "expired_api_key", "The API key has expired.");
            string owner;
            if (!m_Keys.TryGetValue(apiKey, out owner))
                return Error(401, "unknown_api_key", "The API key is not known.");

            string[] parts = path.Split('/');
            if (path == "api/v1/observations/check" && request.HttpMethod == "GET")
            {
                var q = request.QueryString;
                Observation found = Find(q["asteroid_number"], q["asteroid_name"], q["star_catalogue"], q["star_number"], q["event_date"], q["station"]);
                return StandInReply.Json(200, Json.Object("is_yours", found != null && found.Owner == owner, "observation", found == null ? null : new Json.Raw(ObservationJson(found))));
            }
            if (path == "api/v1/observations" && request.HttpMethod == "POST")
            {
                var o = new Observation
                {
                    AstNo = Json.Member(json, "asteroid_number"), AstName = Json.Member(json, "asteroid_name"), StarCatalogue = Json.Member(json, "star_catalogue"),
                    StarNumber = Json.Member(json, "star_number"), Date = Json.Member(json, "event_date"), Station = Json.Member(json, "station"), Owner = owner, Status = "draft"
                };
                if (Find(o.AstNo, o.AstName, o.StarCatalogue, o.StarNumber, o.Date, o.Station) != null)
                    return Error(409, "observation_locked", "The observation is held already and can't be started again.");
                o.Id = "H-" + (m_Next++).ToString(CultureInfo.InvariantCulture);
                m_Observations.Add(o);
                return StandInReply.Json(201, ObservationJson(o));
            }

            Observation observation = parts.Length > 3 ? m_Observations.FirstOrDefault(x => x.Id == parts[3]) : null;
            if (observation == null)
                return Error(404, "not_found", "No such observation.");
            if (observation.Owner != owner || observation.Status == "in_review" || observation.Status == "processed")
                return Error(409, "observation_locked", "The observation can't be changed.");
            if (parts.Length == 6 && parts[4] == "files" && request.HttpMethod == "PUT")
            {
                if (body.Length == 0)
                    return Error(400, "empty_file", "The file is empty.");
                observation.Files[parts[5]] = body;
                return StandInReply.Json(200, Json.Object("slot", parts[5], "size", body.Length));
            }
            if (parts.Length == 5 && parts[4] == "submit" && request.HttpMethod == "POST")
            {
                byte[] report;
                if (!observation.Files.TryGetValue("report", out report))
                    return Error(422, "incomplete", "The report file is missing.");
                bool positive = Encoding.UTF8.GetString(report).Replace(" ", string.Empty).Contains("\"Positive\":true");
                if (positive && !(observation.Files.ContainsKey("light_curve") && observation.Files.ContainsKey("light_curve_csv")))
                    return Error(422, "incomplete", "A positive report needs its light curve and its CSV.");
                if (observation.Status == "submitted" || observation.Status == "amended")
                {
                    observation.Status = "amended";
                    observation.Amendments++;
                }
                else
                    observation.Status = "submitted";
                observation.SubmittedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                return StandInReply.Json(200, ObservationJson(observation));
            }
            return null;
        }

        private Observation Find(string astNo, string astName, string catalogue, string number, string date, string station)
        {
            return m_Observations.FirstOrDefault(o => (string.IsNullOrEmpty(astNo) ? string.Equals(o.AstName, astName, StringComparison.OrdinalIgnoreCase) : o.AstNo == astNo)
                && string.Equals(o.StarCatalogue ?? string.Empty, catalogue ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && string.Equals(o.StarNumber, number, StringComparison.OrdinalIgnoreCase) && o.Date == date
                && string.Equals(o.Station ?? string.Empty, station ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        private string ObservationJson(Observation o)
        {
            return Json.Object("id", o.Id, "status", o.Status, "web_url", Url + "observations/" + o.Id, "submitted_at", o.SubmittedAt, "amendment_count", o.Amendments);
        }

        private static string KeyJson(string key, string email, string name)
        {
            return Json.Object("api_key", key, "key_id", "K-" + key.GetHashCode().ToString("x8", CultureInfo.InvariantCulture),
                "expires_at", DateTime.UtcNow.AddDays(90).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                "scopes", new Json.Raw(Json.Array(new[] { Json.Quote("observations:write") })),
                "account", new Json.Raw(Json.Object("email", email, "display_name", name)), "client", "Bralador");
        }

        private static StandInReply Error(int status, string code, string message)
        {
            return StandInReply.Json(status, Json.Object("code", code, "message", message));
        }
    }
}
