/*
 * Talks to the IOTA Hub's JSON API over HttpWebRequest. Connect gets a hub key, first by
 * exchanging the observer's OWC key and, when the hub answers 404, by a sign-in that is polled
 * until it is approved, cancelled or out of time. SubmitReport checks what the hub holds, creates
 * or reuses a draft, uploads each file and submits the draft. Every request goes through Send,
 * which turns non-2xx answers into IotaHubException. For requests carrying the key, Send renews a
 * refused key once through RenewKey and repeats the request, and the renewed key replaces ApiKey
 * for all later calls.
 */
namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// The IOTA Hub's API at the host's hub address, with the hub's own API key (Authorization: Bearer). A key is got with the
    /// observer's OWC API key, or, when the hub knows no account of it, by a sign-in the observer approves in a browser.
    /// </summary>
    public class IotaHubClient
    {
        private const string CLIENT_NAME = "Bralador";

        private readonly string m_BaseUrl;

        public IotaHubClient(string baseUrl, string apiKey)
        {
            // Ends with exactly one slash so relative paths append straight on; a null address
            // becomes "/".
            m_BaseUrl = (baseUrl ?? string.Empty).Trim().TrimEnd('/') + "/";
            ApiKey = apiKey;
        }

        public string ApiKey { get; set; }

        /// <summary>Gets a new key when the hub refuses the one held (null: none got); the request is then made once more.</summary>
        public Func<string> RenewKey { get; set; }

        /// <summary>
        /// True only for absolute http or https addresses; relative, blank or other-scheme text
        /// gives false.
        /// </summary>
        public static bool IsWebUrl(string url)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The member names and order give the JSON body of the OWC key exchange.
        /// </summary>
        [DataContract]
        private class OwcKeyRequest
        {
            [DataMember(Name = "owc_api_key", Order = 1)] public string OwcApiKey;
            [DataMember(Name = "client", Order = 2)] public string Client;
        }

        [DataContract]
        private class CollectRequest
        {
            [DataMember(Name = "request_id", Order = 1)] public string RequestId;
            [DataMember(Name = "collect_code", Order = 2)] public string CollectCode;
        }

        /// <summary>
        /// A key for the observer: the one of the hub account linked to the OWC account or, when there is none (or signIn is
        /// asked for), one from a sign-in: onSignIn is told where the observer approves it, and the hub is asked every interval
        /// until it is approved. Null when the sign-in is cancelled, refused or runs out.
        /// </summary>
        public IotaHubKey Connect(string owcApiKey, Action<IotaHubSignIn> onSignIn, Func<bool> cancelled, Action<string> progress, bool signIn)
        {
            // Missing callbacks become a no-op and a never-cancelled test, so the rest calls them
            // unchecked.
            Action<string> say = progress ?? delegate { };
            Func<bool> stop = cancelled ?? (() => false);
            // The OWC exchange is tried only when a key was given and no sign-in was asked for.
            if (!signIn && !string.IsNullOrWhiteSpace(owcApiKey))
            {
                say("Asking IOTA Hub for the account of your OWC account ...");
                try
                {
                    // Sent without the bearer key, since the key is what is being got.
                    return ReadJson<IotaHubKey>(Send("POST", "api/v1/keys/owc", HttpGet.WriteJson(new OwcKeyRequest { OwcApiKey = owcApiKey.Trim(), Client = CLIENT_NAME }), false));
                }
                catch (IotaHubException ex)
                {
                    // Only a 404, taken as no hub account linked to the OWC one, falls through to
                    // the sign-in; any other error is thrown.
                    if (ex.HttpStatus != 404)
                        throw;
                }
            }

            say("Starting the sign-in to IOTA Hub ...");
            IotaHubSignIn started = ReadJson<IotaHubSignIn>(Send("POST", "api/v1/sign-in", "{\"client\":\"" + CLIENT_NAME + "\"}", false));
            if (onSignIn != null)
                onSignIn(started);
            // The sign-in ends at the hub's expiry time, else after its ExpiresIn seconds, else
            // after 600 seconds.
            DateTime until = started.ExpiresUtc ?? DateTime.UtcNow.AddSeconds(started.ExpiresIn > 0 ? started.ExpiresIn : 600);
            // The interval is at least a second, so the polling never runs flat out.
            TimeSpan interval = TimeSpan.FromSeconds(Math.Max(1, started.Interval));
            // The collect body is the same on every poll, so it is built once.
            string collect = HttpGet.WriteJson(new CollectRequest { RequestId = started.RequestId, CollectCode = started.CollectCode });
            while (DateTime.UtcNow < until)
            {
                // waited in short steps, so a cancel is seen soon
                for (DateTime next = DateTime.UtcNow + interval; DateTime.UtcNow < next; Thread.Sleep(100))
                {
                    if (stop())
                    {
                        say("The sign-in to IOTA Hub was cancelled.");
                        return null;
                    }
                }
                try
                {
                    return ReadJson<IotaHubKey>(Send("POST", "api/v1/sign-in/collect", collect, false));
                }
                catch (IotaHubException ex)
                {
                    // Not yet approved: poll again after the next interval.
                    if (ex.HasCode("authorization_pending"))
                        continue;
                    if (ex.HasCode("slow_down"))
                    {
                        // The slowdown adds up: a 5 s interval becomes 10 s, then 15 s after a
                        // second slow_down.
                        interval += TimeSpan.FromSeconds(5);
                        continue;
                    }
                    // Any other hub error ends the sign-in with null and the reason told, not
                    // thrown.
                    say("IOTA Hub's sign-in ended: " + (ex.Error != null && !string.IsNullOrEmpty(ex.Error.Message) ? ex.Error.Message : ex.Message));
                    return null;
                }
            }
            say("The sign-in to IOTA Hub ran out of time before it was approved.");
            return null;
        }

        /// <summary>What the hub holds of the observation the report is of.</summary>
        public IotaHubCheck CheckObservation(IotaHubReport identity)
        {
            // Every field is escaped, a null one as empty, and the query is sent with the key.
            string query = string.Format(CultureInfo.InvariantCulture,
                "api/v1/observations/check?asteroid_number={0}&asteroid_name={1}&star_catalogue={2}&star_number={3}&event_date={4}&station={5}",
                Escape(identity.AsteroidNumber), Escape(identity.AsteroidName), Escape(identity.StarCatalogue), Escape(identity.StarNumber),
                Escape(identity.EventDate), Escape(identity.Station));
            return ReadJson<IotaHubCheck>(Send("GET", query, null, true));
        }

        /// <summary>
        /// Sends the report: a draft of the observation (the observer's earlier one when there is one, amended only when
        /// confirmAmend agrees), its files slot by slot, then the submission. progress may throw to stop.
        /// </summary>
        public IotaHubSubmitResult SubmitReport(IotaHubReport report, Func<IotaHubObservation, bool> confirmAmend, Action<string, int> progress)
        {
            Action<string, int> say = progress ?? delegate { };
            say("Checking what IOTA Hub holds of the observation ...", 10);
            IotaHubCheck check = CheckObservation(report);
            // Only the observer's own observation is reused; one held by someone else leaves draft
            // null, and a new observation is created.
            IotaHubObservation draft = check != null && check.IsYours ? check.Observation : null;
            // An unsubmitted draft is reused without asking; only a submitted one is an amendment
            // that needs confirmAmend, and a null confirmAmend amends without asking.
            bool amending = draft != null && draft.IsSubmitted;
            if (amending && confirmAmend != null && !confirmAmend(draft))
                return new IotaHubSubmitResult { Outcome = IotaHubOutcome.Declined, Message = "Not sent - the report already on IOTA Hub stands.", Observation = draft };

            if (draft == null)
            {
                say("Creating the observation on IOTA Hub ...", 20);
                draft = ReadJson<IotaHubObservation>(Send("POST", "api/v1/observations", HttpGet.WriteJson(report), true));
            }

            // Every file is uploaded on each call, also to a reused draft, with one PUT per slot.
            for (int i = 0; i < report.Files.Count; i++)
            {
                IotaHubFile file = report.Files[i];
                // Progress spreads the uploads over 25 to 85 in integer steps: four files report
                // 25, 40, 55 and 70.
                say(string.Format(CultureInfo.InvariantCulture, "Uploading {0} ({1} of {2}) ...", file.UploadName, i + 1, report.Files.Count), 25 + 60 * i / Math.Max(1, report.Files.Count));
                // Each file is read into memory whole before it is sent.
                Send("PUT", string.Format(CultureInfo.InvariantCulture, "api/v1/observations/{0}/files/{1}?name={2}", Escape(draft.Id), Escape(file.Slot), Escape(file.UploadName)),
                    File.ReadAllBytes(file.Path), "application/octet-stream", true);
            }

            say("Submitting the observation on IOTA Hub ...", 90);
            IotaHubObservation submitted;
            try
            {
                submitted = ReadJson<IotaHubObservation>(Send("POST", "api/v1/observations/" + Escape(draft.Id) + "/submit", "{}", true));
            }
            catch (IotaHubException ex)
            {
                // A 422 means the hub refused the submission itself; the uploaded draft stays and
                // the outcome says so, while any other status is thrown.
                if (ex.HttpStatus != 422)
                    throw;
                string why = ex.Error != null && !string.IsNullOrEmpty(ex.Error.Message) ? ex.Error.Message : ex.Message;
                return new IotaHubSubmitResult { Outcome = IotaHubOutcome.DraftLeft, Message = "IOTA Hub didn't take the submission: " + why + " The report is left there as a draft.", Observation = draft };
            }
            say(amending ? "Amended on IOTA Hub." : "Submitted to IOTA Hub.", 100);
            return new IotaHubSubmitResult
            {
                Outcome = amending ? IotaHubOutcome.Amended : IotaHubOutcome.Submitted,
                Message = amending ? "The report was sent to IOTA Hub as an amendment of your earlier one." : "The report was submitted to IOTA Hub.",
                Observation = submitted ?? draft
            };
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        private IotaHubResponse Send(string method, string relative, string json, bool withKey)
        {
            // A null json sends no body; text is encoded as UTF-8.
            return Send(method, relative, json == null ? null : Encoding.UTF8.GetBytes(json), "application/json", withKey);
        }

        /// <summary>One request; a refused key is renewed once through RenewKey. Non-2xx throws IotaHubException.</summary>
        private IotaHubResponse Send(string method, string relative, byte[] body, string contentType, bool withKey)
        {
            try
            {
                return SendOnce(method, relative, body, contentType, withKey);
            }
            catch (IotaHubException ex)
            {
                // A request is retried only when it was sent with the key, the key was refused and
                // a RenewKey is set, and only once; a second refusal is thrown.
                if (!withKey || !ex.IsHubKeyRejected || RenewKey == null)
                    throw;
                string renewed = RenewKey();
                if (string.IsNullOrEmpty(renewed))
                    throw;
                // The renewed key is kept, so later requests send it too.
                ApiKey = renewed;
                return SendOnce(method, relative, body, contentType, withKey);
            }
        }

        private IotaHubResponse SendOnce(string method, string relative, byte[] body, string contentType, bool withKey)
        {
            var request = (HttpWebRequest)WebRequest.Create(m_BaseUrl + relative);
            request.Method = method;
            request.Accept = "application/json";
            // Two minutes per request.
            request.Timeout = 120000;
            // A request with an empty key goes without the header.
            if (withKey && !string.IsNullOrEmpty(ApiKey))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + ApiKey.Trim();
            var response = new IotaHubResponse();
            // HttpGet.Exchange returns the status and hands back the Retry-After header and the
            // body.
            response.Status = HttpGet.Exchange(request, body, contentType, out response.RetryAfter, out response.Body);
            if (response.Status >= 200 && response.Status < 300)
                return response;

            IotaHubError error = null;
            // An error body that isn't the hub's JSON error is ignored, so the message falls back
            // to the status.
            try
            {
                error = ReadJson<IotaHubError>(response);
            }
            catch (SerializationException)
            {
            }
            int seconds;
            // Only a whole number of seconds is read; NumberStyles.None refuses signs and spaces,
            // and any other form leaves retry null.
            TimeSpan? retry = int.TryParse(response.RetryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;
            // 401 and 403 always give the key message, whatever the body says; otherwise the hub's
            // own message is used, else the bare status.
            string message = response.Status == 401 || response.Status == 403 ? "IOTA Hub didn't accept the key."
                : error != null && !string.IsNullOrWhiteSpace(error.Message) ? "IOTA Hub: " + error.Message.Trim()
                : string.Format(CultureInfo.InvariantCulture, "IOTA Hub answered {0}.", response.Status);
            throw new IotaHubException(message, response.Status, error, retry, null);
        }

        private static T ReadJson<T>(IotaHubResponse response) where T : class
        {
            return HttpGet.ReadJson<T>(response.Body);
        }
    }
}
