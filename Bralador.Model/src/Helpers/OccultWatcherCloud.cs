using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace Bralador.Model.Helpers
{
	/// <summary>
	/// JSON shape of one event, as returned by the find and my-events calls.
	/// </summary>
	[Serializable]
	[DataContract]
	public class OwcEvent
	{
		[DataMember(Name="id")]
		public string Id;

		[DataMember(Name = "time")]
		public string Time;

		[DataMember(Name = "astNo")]
		public int? AsteroidNumber;

		[DataMember(Name = "asteroid")]
		public string Asteroid;

		[DataMember(Name = "star")]
		public string Star;

		[DataMember(Name = "starMag")]
		public double? StarMag;

		[DataMember(Name = "mag")]
		public double? Mag;

		[DataMember(Name = "magDrop")]
		public double? MagDrop;

		[DataMember(Name = "maxDur")]
		public double? MaxDuration;

		[DataMember(Name = "rank")]
		public int? Rank;

		[DataMember(Name = "objType")]
		public string ObjectType;

		[DataMember(Name = "tags")]
		public OwcEventTag[] Tags;

		[DataMember(Name = "myStations")]
		public OwcMyStation[] MyStations;

		// not serialized - where the event was found
		public string Source;

		public const string SOURCE_OCCULT = "Occult";

		public bool IsFromOccult
		{
			get { return Source == SOURCE_OCCULT; }
		}

		public DateTime? EventTimeUtc
		{
			get
			{
				DateTime value;
				// Time is text with the year, a three-letter English month, the day and the time
				// of day, read as UTC. Anything else gives null.
				if (Time != null && DateTime.TryParseExact(Time.Trim(), "yyyy-MMM-dd, HH:mm:ss", CultureInfo.InvariantCulture,
					DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
				{
					return DateTime.SpecifyKind(value, DateTimeKind.Utc);
				}

				return null;
			}
		}

		public string TagNames
		{
			get
			{
				if (Tags == null)
					return string.Empty;

				return string.Join(", ", Tags.Where(t => t != null && !string.IsNullOrEmpty(t.Name)).Select(t => t.Name));
			}
		}

		public string MyStationNames
		{
			get
			{
				if (MyStations == null)
					return string.Empty;

				return string.Join(", ", MyStations.Where(s => s != null && !string.IsNullOrWhiteSpace(s.Name))
					.Select(s => s.Name.Trim()));
			}
		}

		public override string ToString()
		{
			return string.Format("{0} occults {1}, {2} UT", Asteroid, Star, Time);
		}
	}

	// one of the observer's stations, as known to the cloud for an event
	[Serializable]
	[DataContract]
	public class OwcMyStation
	{
		[DataMember(Name = "no")]
		public int StationNo;

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "lng")]
		public double Longitude;

		[DataMember(Name = "lat")]
		public double Latitude;

		[DataMember(Name = "alt")]
		public double? AltitudeMsl;

		[DataMember(Name = "report")]
		public string Report;

		public override string ToString()
		{
			return string.Format(CultureInfo.InvariantCulture, "{0} {1} ({2:0.0000}, {3:0.0000})", StationNo, Name, Longitude, Latitude);
		}
	}

	// the observer's result for one station of an event - a miss, or a positive with the
	// disappearance duration (seconds)
	public class OwcObservationReport
	{
		public string EventId;
		// the observer's own station number (OwcMyStation.StationNo)
		public int StationNo;
		public bool Positive;
		public double? DurationSeconds;
		public string Comment;
	}

	[Serializable]
	[DataContract]
	public class OwcEventTag
	{
		[DataMember(Name = "id")]
		public int Id;

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "descr")]
		public string Description;
	}

	// The OccultWatcher Cloud login probe. OwcRoles holds site roles such as "OccRepAdmin"
	// and "ObsReviewer", role names are compared case-insensitively.
	[Serializable]
	[DataContract]
	public class OwcWhoAmI
	{
		[DataMember(Name = "userId")]
		public string UserId;

		[DataMember(Name = "email")]
		public string Email;

		[DataMember(Name = "name")]
		public string Name;

		[DataMember(Name = "observerName")]
		public string ObserverName;

		[DataMember(Name = "owcRoles")]
		public string[] OwcRoles;

		public bool IsOccRepAdmin
		{
			get { return HasRole(OccultWatcherCloud.OCCREP_ADMIN_ROLE); }
		}

		public bool IsObsReviewer
		{
			get { return HasRole(OccultWatcherCloud.OBS_REVIEWER_ROLE); }
		}

		public bool HasRole(string role)
		{
			// Role entries are trimmed, and a null entry never matches.
			return OwcRoles != null && OwcRoles.Any(r => string.Equals((r ?? string.Empty).Trim(), role, StringComparison.OrdinalIgnoreCase));
		}
	}

	// OccultWatcher Cloud, authenticated with the agent's API key.
	public static class OccultWatcherCloud
	{
		// the environment variable that points the calls at another site (a stand-in on this machine)
		public const string URL_SETTING = "BRALADOR_OWC_URL";

		public static string Site
		{
			get
			{
				string site = Environment.GetEnvironmentVariable(URL_SETTING);
				return string.IsNullOrWhiteSpace(site) ? "https://www.occultwatcher.net/" : site.Trim().TrimEnd('/') + "/";
			}
		}

		public static string WHOAMI_URL { get { return Site + "api/ext/occrep/whoami"; } }
		public static string API_BASE_URL { get { return Site + "api/"; } }

		public const string OCCREP_ADMIN_ROLE = "OccRepAdmin";
		public const string OBS_REVIEWER_ROLE = "ObsReviewer";

		// the events of one asteroid whose time is within the buffer of the given UTC date
		public static string EVENTS_URL { get { return Site + "api/ext/bralador/find"; } }
		public const int DEFAULT_BUFFER_DAYS = 2;

		// the event's full prediction as text
		public static string PREDICTION_URL { get { return Site + "api/ext/bralador/occelmnt"; } }

		// the past events of the observer's stations
		public static string MY_EVENTS_URL { get { return Site + "api/ext/bralador/my-events"; } }
		public const int MY_EVENTS_MAX_DAYS_BACK = 30;

		// the observer's stations for one event
		public static string MY_STATIONS_URL { get { return Site + "api/ext/bralador/my-stations"; } }

		// the observation states recorded per station, in the "report" string
		public const int REPORT_NOT_REPORTED = 0;
		public const int REPORT_MISS = 1;
		public const int REPORT_CLOUDED = 2;
		public const int REPORT_FAILED = 3;
		public const int REPORT_POSITIVE = 4;
		public const int REPORT_NOT_OBSERVED = 5;
		public const int REPORT_NOT_REDUCED = 6;

		public static string REPORT_OBSERVATION_URL { get { return Site + "api/v1/owc/report-observation"; } }

		/// <summary>
		/// Blank input gives null rather than an exception. Malformed JSON still throws.
		/// </summary>
		public static OwcWhoAmI ParseWhoAmI(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return null;

			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OwcWhoAmI));
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
				return (OwcWhoAmI)serializer.ReadObject(stream);
		}

		// Login probe - asks OccultWatcher Cloud who the API key belongs to.
		public static OwcWhoAmI WhoAmI(string apiKey)
		{
			return ParseWhoAmI(HttpGet.GetString(WHOAMI_URL, apiKey));
		}

		// The occultations predicted for ONE asteroid, within bufferDays of the UTC date.
		public static string BuildEventsUrl(int asteroidNumber, DateTime date, int bufferDays, bool taggedOnly)
		{
			// Only the date part of date is sent. The flag goes as lowercase "true" or "false".
			return string.Format(CultureInfo.InvariantCulture, "{0}?objectId={1}&dt={2:yyyy-MM-dd}&bf={3}&t={4}",
				EVENTS_URL, asteroidNumber, date, bufferDays, taggedOnly ? "true" : "false");
		}

		public static OwcEvent[] ParseEvents(string json, DateTime? nearDate = null)
		{
			if (string.IsNullOrWhiteSpace(json))
				return new OwcEvent[0];

			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OwcEvent[]));
			OwcEvent[] events;
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
				events = (OwcEvent[])serializer.ReadObject(stream);

			if (events == null)
				return new OwcEvent[0];

			// the closest to the requested date first, the rest following in time order
			DateTime middle = nearDate.HasValue ? nearDate.Value.Date.AddHours(12) : DateTime.MinValue;
			return events.Where(e => e != null)
				.OrderBy(e => nearDate.HasValue && e.EventTimeUtc.HasValue ? Math.Abs((e.EventTimeUtc.Value - middle).TotalHours) : 0.0)
				.ThenBy(e => e.EventTimeUtc ?? DateTime.MaxValue).ToArray();
		}

		public static OwcEvent[] FindEvents(int asteroidNumber, DateTime date, int bufferDays, bool taggedOnly, string apiKey)
		{
			// The requested date doubles as nearDate, so the closest event comes first.
			return ParseEvents(HttpGet.GetString(BuildEventsUrl(asteroidNumber, date, bufferDays, taggedOnly), apiKey), date);
		}

		public static string BuildPredictionUrl(OwcEvent owcEvent)
		{
			// A null Id sends an empty eventId.
			return PREDICTION_URL + "?eventId=" + Uri.EscapeDataString(owcEvent.Id ?? string.Empty);
		}

		public static string GetEventPrediction(OwcEvent owcEvent, string apiKey)
		{
			return HttpGet.GetString(BuildPredictionUrl(owcEvent), apiKey);
		}

		// newest event first
		public static OwcEvent[] NewestFirst(IEnumerable<OwcEvent> events)
		{
			// Events without a time sort last.
			return events.Where(e => e != null).OrderByDescending(e => e.EventTimeUtc ?? DateTime.MinValue).ToArray();
		}

		// the events not later than nowUtc, and those without a known time
		public static OwcEvent[] PastOnly(IEnumerable<OwcEvent> events, DateTime nowUtc)
		{
			return events.Where(e => e != null && (!e.EventTimeUtc.HasValue || e.EventTimeUtc.Value <= nowUtc)).ToArray();
		}

		// the index of the single event within the given minutes of timeUtc - -1 when there's none or more than one
		public static int FindTheEventAt(OwcEvent[] events, DateTime timeUtc, double minutes)
		{
			return FindTheEventAt(events, timeUtc, minutes, null);
		}

		// the same, but when timeUtc's date is unknown (Year == 1) only events within a day of the given day qualify
		public static int FindTheEventAt(OwcEvent[] events, DateTime timeUtc, double minutes, DateTime? day)
		{
			// Year 1 marks a time of day with no date.
			bool timeUnknown = timeUtc.Year == 1;
			int found = -1;
			for (int i = 0; i < events.Length; i++)
			{
				DateTime? eventTime = events[i] != null ? events[i].EventTimeUtc : null;
				if (!eventTime.HasValue)
					continue;

				DateTime comparedTime = timeUnknown ? Model.Numerical.PredictionCheck.OnThePredictionsDay(timeUtc, eventTime.Value) : timeUtc;

				if (!timeUnknown)
				{
					// With a known date the event must fall on the same UTC calendar day. With
					// minutes = 10, a time of 23:58 and an event at 00:03 the next day are 5
					// minutes apart but don't match.
					if (eventTime.Value.Date != comparedTime.Date)
						continue;
				}
				else if (day.HasValue)
				{
					// Up to one whole day either side of day is allowed.
					if (Math.Abs((eventTime.Value.Date - day.Value.Date).TotalDays) > 1)
						continue;
				}

				if (Math.Abs((eventTime.Value - comparedTime).TotalMinutes) > minutes)
					continue;

				// A second match makes the answer ambiguous, so -1 is returned at once.
				if (found >= 0)
					return -1;

				found = i;
			}

			return found;
		}

		// the past events of my stations, daysBack days at most back
		public static string BuildMyEventsUrl(int daysBack)
		{
			// daysBack is clamped to 0..MY_EVENTS_MAX_DAYS_BACK: 45 becomes 30, and -3 becomes 0.
			return string.Format(CultureInfo.InvariantCulture, "{0}?daysBack={1}",
				MY_EVENTS_URL, Math.Max(0, Math.Min(MY_EVENTS_MAX_DAYS_BACK, daysBack)));
		}

		public static OwcEvent[] FindMyEvents(int daysBack, string apiKey)
		{
			// No nearDate is given, so events come back in time order.
			return ParseEvents(HttpGet.GetString(BuildMyEventsUrl(daysBack), apiKey));
		}

		public static string BuildMyStationsUrl(string eventId)
		{
			return MY_STATIONS_URL + "?eventId=" + Uri.EscapeDataString(eventId ?? string.Empty);
		}

		public static OwcMyStation[] ParseMyStations(string json)
		{
			if (string.IsNullOrWhiteSpace(json))
				return new OwcMyStation[0];

			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OwcMyStation[]));
			OwcMyStation[] stations;
			using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
				stations = (OwcMyStation[])serializer.ReadObject(stream);

			// Null entries are dropped, and the rest are ordered by station number.
			return (stations ?? new OwcMyStation[0]).Where(s => s != null).OrderBy(s => s.StationNo).ToArray();
		}

		public static OwcMyStation[] FindMyStations(string eventId, string apiKey)
		{
			try
			{
				return ParseMyStations(HttpGet.GetString(BuildMyStationsUrl(eventId), apiKey));
			}
			catch (WebException ex)
			{
				// a 404 returns null, distinct from a failed request, which rethrows
				var resp = ex.Response as HttpWebResponse;
				if (resp != null && resp.StatusCode == HttpStatusCode.NotFound)
					return null;

				throw;
			}
		}

		// the leading number of a "<status> [; <value>]" report string, 0 when there's none
		public static int ReportCodeOf(string report)
		{
			if (string.IsNullOrWhiteSpace(report))
				return REPORT_NOT_REPORTED;

			int code;
			// Only the part before the first ';' counts: "4;1.25" gives 4, and "abc" gives 0.
			// Codes outside the known constants are returned unchanged.
			return int.TryParse(report.Split(';')[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code) ? code : REPORT_NOT_REPORTED;
		}

		// the request body for one observation; the duration is sent only with a positive
		[DataContract]
		private class OwcObservationReportBody
		{
			/// <summary>
			/// Order fixes the member order in the JSON. EmitDefaultValue = false leaves out
			/// Duration and Comment when they are null.
			/// </summary>
			[DataMember(Name = "EventId", Order = 1)]
			public string EventId;

			[DataMember(Name = "StationId", Order = 2)]
			public int StationId;

			[DataMember(Name = "Report", Order = 3)]
			public int Report;

			[DataMember(Name = "Duration", Order = 4, EmitDefaultValue = false)]
			public float? Duration;

			[DataMember(Name = "Comment", Order = 5, EmitDefaultValue = false)]
			public string Comment;
		}

		public static string BuildReportObservationJson(OwcObservationReport report)
		{
			var body = new OwcObservationReportBody
			{
				EventId = report.EventId,
				StationId = report.StationNo,
				Report = report.Positive ? REPORT_POSITIVE : REPORT_MISS,
				Duration = report.Positive && report.DurationSeconds.HasValue ? (float?)Math.Round(report.DurationSeconds.Value, 2) : null,
				Comment = string.IsNullOrEmpty(report.Comment) ? null : report.Comment
			};

			DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(OwcObservationReportBody));
			using (MemoryStream stream = new MemoryStream())
			{
				serializer.WriteObject(stream, body);
				return Encoding.UTF8.GetString(stream.ToArray());
			}
		}

		// "<report>;<duration>" for a positive, "<report>;0" for a miss
		public static string ReportStringOf(OwcObservationReport report)
		{
			return report.Positive
				? string.Format(CultureInfo.InvariantCulture, "{0};{1:0.##}", REPORT_POSITIVE, report.DurationSeconds.GetValueOrDefault())
				: string.Format(CultureInfo.InvariantCulture, "{0};0", REPORT_MISS);
		}

		// null when the cloud accepted the observation, otherwise what went wrong
		public static string ReportObservation(OwcObservationReport report, string apiKey)
		{
			try
			{
				// Only a WebException is turned into a message. Other exceptions propagate to the
				// caller.
				HttpGet.PostJson(REPORT_OBSERVATION_URL, BuildReportObservationJson(report), apiKey);
				return null;
			}
			catch (WebException ex)
			{
				return DescribeReportError(ex);
			}
		}

		// turns the cloud's error answer into words
		private static string DescribeReportError(WebException ex)
		{
			var response = ex.Response as HttpWebResponse;
			// Without a response, as on a connection failure, the exception's own message is used.
			if (response == null)
				return ex.Message;

			// An authorization failure gets a fixed message without reading the body.
			if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
				return "OccultWatcher Cloud didn't accept the API key.";

			// {"Error": "..."} - otherwise the status line only
			try
			{
				using (Stream body = response.GetResponseStream())
				using (StreamReader reader = new StreamReader(body, Encoding.UTF8))
				{
					// Finds an "Error" key with a JSON string value. The key is matched
					// case-insensitively, and escaped characters are allowed inside the value. A
					// blank message falls through to the status line.
					Match error = Regex.Match(reader.ReadToEnd(),
						"\"Error\"\\s*:\\s*\"(?<text>(\\\\.|[^\"\\\\])*)\"", RegexOptions.IgnoreCase);

					if (error.Success && error.Groups["text"].Value.Trim().Length > 0)
						return Regex.Unescape(error.Groups["text"].Value).Trim();
				}
			}
			catch (Exception)
			{
			}

			// Any failure reading the body is ignored, and this line is used instead, e.g.
			// "OccultWatcher Cloud answered 500 (Internal Server Error)."
			return string.Format(CultureInfo.InvariantCulture, "OccultWatcher Cloud answered {0} ({1}).", (int)response.StatusCode, response.StatusDescription);
		}

		// the asteroid's number: either "4011" or "(4011)" (optionally with its name after it).
		private static readonly Regex s_AsteroidNumber = new Regex(@"^\s*((?<number>\d{1,7})|\(\s*(?<number>\d{1,7})\s*\)(\s+.*)?)\s*$", RegexOptions.Compiled);

		/// <summary>
		/// A bare number must stand alone: "4011" and "(4011) Name" match, but "4011 Name" doesn't.
		/// Up to 7 digits always fits an int.
		/// </summary>
		public static bool TryParseAsteroidNumber(string text, out int number)
		{
			number = 0;
			if (string.IsNullOrWhiteSpace(text))
				return false;

			Match match = s_AsteroidNumber.Match(text);
			// NumberStyles.None accepts only ASCII digits, so non-Latin digits matched by \d fail
			// here. Zero is rejected.
			return match.Success && int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0;
		}
	}
}
