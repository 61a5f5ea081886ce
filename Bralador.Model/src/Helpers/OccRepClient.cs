namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The client of OccRep, the Australasian observation reports.
    /// </summary>
    public class OccRepClient
    {
        /// <summary>
        /// An ISO 8601 time as UTC; a time without a zone is taken as UTC. Blank or unreadable
        /// text gives null.
        /// </summary>
        public static DateTime? ParseUtc(string text)
        {
            DateTime time;
            if (string.IsNullOrWhiteSpace(text)
                || !DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
                return null;

            return DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }

        /// <summary>The environment variable naming OccRep's address (a stand-in on this machine), used when none is given.</summary>
        public const string URL_SETTING = "BRALADOR_OCCREP_URL";

        private readonly string m_ApiKey;
        private readonly string m_BaseUrl;

        /// <param name="region">OccRep's region token (see RegionOf)</param>
        /// <param name="owcApiKey">the observer's OccultWatcher Cloud API key, which OccRep knows them by</param>
        /// <param name="baseUrl">OccRep's address; null takes it from the BRALADOR_OCCREP_URL setting</param>
        public OccRepClient(string region, string owcApiKey, string baseUrl)
        {
            Region = region;
            m_ApiKey = (owcApiKey ?? string.Empty).Trim();
            string url = string.IsNullOrWhiteSpace(baseUrl) ? Environment.GetEnvironmentVariable(URL_SETTING) : baseUrl;
            m_BaseUrl = string.IsNullOrWhiteSpace(url) ? null : url.Trim().TrimEnd('/') + "/";
        }

        public string Region { get; private set; }

        /// <summary>The region token of an OwReportingConfig.REGIONS code; null for a code out of the list.</summary>
        public static string RegionOf(int regionCode)
        {
            string[] tokens = { "Europe", "Africa", "NorthAmerica", "SouthAmerica", "Asia", "Australasia" };
            return regionCode < 0 || regionCode >= tokens.Length ? null : tokens[regionCode];
        }

        /// <summary>The name the bundle is uploaded under: yyyyMMdd_number_name.zip, the parts missing left out.</summary>
        public static string UploadFileName(DateTime reportDate, string asteroidNumber, string asteroidName)
        {
            string[] parts = { reportDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture), asteroidNumber, asteroidName };
            string name = string.Join("_", Array.FindAll(parts, x => !string.IsNullOrWhiteSpace(x)));
            name = Regex.Replace(name, @"[\s_]+", "_");
            foreach (char c in Path.GetInvalidFileNameChars())
                name = name.Replace(c.ToString(), string.Empty);
            return name + ".zip";
        }

        /// <summary>The page to open: a report's own (absolute, or relative to OccRep) or, with none, the observer's reports.</summary>
        public string BrowserUrl(string path)
        {
            Uri absolute;
            if (!string.IsNullOrEmpty(path) && Uri.TryCreate(path, UriKind.Absolute, out absolute) && (absolute.Scheme == Uri.UriSchemeHttp || absolute.Scheme == Uri.UriSchemeHttps))
                return path;
            return Url(string.IsNullOrEmpty(path) ? "my-reports" : path.TrimStart('/'));
        }

        /// <summary>What OccRep holds of the observation: the latest report of it, with Status "None" when there is none.</summary>
        public OccRepReport Check(OccRepObservation observation)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "api/observations/check?region={0}&astNo={1}&astName={2}&star={3}&email={4}&site={5}&date={6}",
                Escape(Region), observation.AstNo.HasValue ? observation.AstNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                Escape(observation.AstName), Escape(observation.StarName), Escape(observation.ObserverEmail), Escape(observation.SiteName), Escape(observation.EventDate));
            return (ReadJson<OccRepReport>(Send("GET", query, null, null)));
        }

        public OccRepReport GetReport(string reportId)
        {
            return (ReadJson<OccRepReport>(Send("GET", "api/reports/" + Uri.EscapeDataString(reportId ?? string.Empty), null, null)));
        }

        /// <summary>
        /// Sends the report's bundle: checks what OccRep holds first (an earlier report of the observer's is amended only when
        /// confirmAmend agrees), uploads the zip, then submits the observation with it. progress may throw to stop.
        /// </summary>
        public OccRepSubmitResult SubmitReport(OccRepObservation observation, string zipPath, Func<OccRepReport, bool> confirmAmend,
            string uploadName, Action<string, int> progress)
        {
            Action<string, int> say = progress ?? delegate { };
            say("Checking what OccRep holds of the observation ...", 10);
            OccRepReport latest = Check(observation);
            bool amend = false;
            if (latest != null && latest.Status != null && !latest.HasStatus("None"))
            {
                if (latest.HasStatus("Processed"))
                    return new OccRepSubmitResult { Outcome = OccRepOutcome.Refused, Message = "The observation has been processed by OccRep - it can't be changed.", Report = latest };
                if (!latest.IsYours && !latest.HasStatus("Draft"))
                    return new OccRepSubmitResult { Outcome = OccRepOutcome.Refused, Message = "The observation was reported to OccRep by another observer.", Report = latest };
                if (latest.IsYours && !latest.HasStatus("Draft"))
                {
                    if (confirmAmend != null && !confirmAmend(latest))
                        return new OccRepSubmitResult { Outcome = OccRepOutcome.Declined, Message = "Not sent - the report already with OccRep stands.", Report = latest };
                    amend = true;
                }
            }

            say("Uploading the report's files to OccRep ...", 30);
            byte[] zip = File.ReadAllBytes(zipPath);
            UploadReply upload = ReadJson<UploadReply>(Send("POST", "api/uploads?name=" + Escape(uploadName ?? Path.GetFileName(zipPath)), zip, "application/zip"));
            if (upload == null || string.IsNullOrEmpty(upload.UploadId))
                throw new OccRepException("OccRep didn't acknowledge the upload.", 200, null);

            say("Submitting the observation to OccRep ...", 80);
            var body = new SubmitBody { Region = Region, Observation = observation, UploadId = upload.UploadId, Amend = amend };
            OccRepReport submitted = (ReadJson<OccRepReport>(Send("POST", "api/reports", Encoding.UTF8.GetBytes(HttpGet.WriteJson(body)), "application/json")));
            say("Submitted to OccRep.", 100);
            string message = submitted != null && submitted.SubmissionNo.HasValue && submitted.SubmissionNo.Value > 1
                ? string.Format(CultureInfo.InvariantCulture, "The report was submitted to OccRep, amending the earlier one (submission {0}).", submitted.SubmissionNo.Value)
                : "The report was submitted to OccRep.";
            return new OccRepSubmitResult { Outcome = OccRepOutcome.Submitted, Message = message, Report = submitted };
        }

        private string Url(string relative)
        {
            if (m_BaseUrl == null)
                throw new OccRepException("OccRep's address isn't set (" + URL_SETTING + ").", 0, null);
            return m_BaseUrl + relative;
        }

        private static string Escape(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        /// <summary>One request; a non-2xx answer throws OccRepException with OccRep's own words when it gave them.</summary>
        private OccRepResponse Send(string method, string relative, byte[] body, string contentType)
        {
            var request = (HttpWebRequest)WebRequest.Create(Url(relative));
            request.Method = method;
            request.Accept = "application/json";
            request.Headers[HttpGet.API_KEY_HEADER] = m_ApiKey;
            request.Timeout = 120000;
            var response = new OccRepResponse();
            response.Status = HttpGet.Exchange(request, body, contentType, out response.RetryAfter, out response.Body);

            if (response.Status >= 200 && response.Status < 300)
                return response;

            ErrorReply error = null;
            try { error = ReadJson<ErrorReply>(response); } catch (SerializationException) { }
            string message = response.Status == 401 || response.Status == 403
                ? "OccRep didn't accept your OWC API key."
                : error != null && !string.IsNullOrWhiteSpace(error.Error) ? error.Error.Trim() : string.Format(CultureInfo.InvariantCulture, "OccRep answered {0}.", response.Status);
            int seconds;
            TimeSpan? retry = int.TryParse(response.RetryAfter, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) ? TimeSpan.FromSeconds(seconds) : (TimeSpan?)null;
            throw new OccRepException(message, response.Status, retry);
        }

        private static T ReadJson<T>(OccRepResponse response) where T : class
        {
            return HttpGet.ReadJson<T>(response.Body);
        }

        [DataContract]
        private class UploadReply
        {
            [DataMember] public string UploadId;
        }

        [DataContract]
        private class ErrorReply
        {
            [DataMember] public string Error;
        }

        [DataContract]
        private class SubmitBody
        {
            [DataMember(Order = 1)] public string Region;
            [DataMember(Order = 2)] public OccRepObservation Observation;
            [DataMember(Order = 3)] public string UploadId;
            [DataMember(Order = 4)] public bool Amend;
        }
    }
}
