namespace Bralador.Model.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// The report's JSON file (TotaReport and its parts, every public field under its own name, times as ISO 8601),
    /// the tokens it writes for the observer's choices, and its comparisons with a fit and a configuration.
    /// </summary>
    public static class TotaReportJson
    {
        // the choices as the report dialogue lists them, and their tokens in the file, index for index
        private static readonly string[] STABILITY_ITEMS = { "Steady", "Slight flickering", "Strong flickering" };
        public static readonly string[] STABILITY_TOKENS = { "Steady", "SlightFlickering", "StrongFlickering" };
        private static readonly string[] TRANSPARENCY_ITEMS = { "Clear", "Fog", "Thin cloud < 2", "Thick cloud > 2", "Broken cloud", "Star faint", "Averted vision" };
        public static readonly string[] TRANSPARENCY_TOKENS = { "Clear", "Fog", "ThinCloud", "ThickCloud", "BrokenCloud", "StarFaint", "AvertedVision" };
        // index for index with OwReportingConfig.DATUMS, TELESCOPE_TYPES and TIMINGS
        public static readonly string[] DATUM_TOKENS = { "NAD1927", "WGS84", "EP1950", "Tokyo", "GBSN80", "Other" };
        public static readonly string[] TELESCOPE_TYPE_TOKENS = { "Newtonian", "SCT", "Refractor", "Dobsonian", "Binoculars", "NoOpticalAid", "Other" };
        public static readonly string[] TIMING_SOURCE_TOKENS = { "GpsTimeInserted", "GpsOtherLinking", "VideoAudioTimeSignal", "TapeRecorderTimeSignal", "EyeEarTimeSignal", "Stopwatch", "RadioBroadcast", "Other" };

        /// <summary>Each of TOTA's own notes to the reviewer is a line of the reviewer comments beginning so.</summary>
        public const string AUTO_NOTE_PREFIX = "TOTA: ";

        private static DataContractJsonSerializer Serializer()
        {
            return new DataContractJsonSerializer(typeof(TotaReport), new DataContractJsonSerializerSettings
            {
                DateTimeFormat = new DateTimeFormat("yyyy-MM-ddTHH:mm:ss.FFFFFFFK")
            });
        }

        public static string Write(TotaReport report)
        {
            using (var stream = new MemoryStream())
            {
                using (XmlDictionaryWriterScope writer = new XmlDictionaryWriterScope(stream))
                    Serializer().WriteObject(writer.Writer, report);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        // an indented JSON writer that is flushed and closed with the scope
        private sealed class XmlDictionaryWriterScope : IDisposable
        {
            public readonly System.Xml.XmlDictionaryWriter Writer;

            public XmlDictionaryWriterScope(Stream stream)
            {
                Writer = JsonReaderWriterFactory.CreateJsonWriter(stream, new UTF8Encoding(false), false, true);
            }

            public void Dispose()
            {
                Writer.Flush();
                Writer.Close();
            }
        }

        /// <summary>The report in the JSON; throws SerializationException when it isn't a report's JSON.</summary>
        public static TotaReport Read(string json)
        {
            TotaReport report;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                report = Serializer().ReadObject(stream) as TotaReport;
            if (report == null)
                throw new SerializationException("The file holds no report.");
            // the lists a field left out of the file leaves null
            report.ObserverNames = report.ObserverNames ?? new List<string>();
            report.AcknowledgedMessages = report.AcknowledgedMessages ?? new List<string>();
            report.Events = (report.Events ?? new List<TotaReportEvent>()).Where(x => x != null).ToList();
            report.DoubleStars = (report.DoubleStars ?? new List<TotaReportDoubleStar>()).Where(x => x != null).ToList();
            foreach (TotaReportDoubleStar star in report.DoubleStars)
                star.MagnitudeHints = star.MagnitudeHints ?? new List<TotaReportMagnitudeHint>();
            return report;
        }

        /// <summary>"TYC 1234-567-8" gives TYC and 1234-567-8, "HIP12345" HIP and 12345; a name of one part is all number.</summary>
        public static void SplitStar(string starName, out string catalogue, out string number)
        {
            string star = (starName ?? string.Empty).Trim();
            int space = star.IndexOf(' ');
            Match prefixed = Regex.Match(star, @"^(?<cat>[A-Za-z]+)(?<number>\d[\d\-.+]*)$");
            if (space > 0)
            {
                catalogue = star.Substring(0, space);
                number = star.Substring(space + 1).Trim();
            }
            else if (prefixed.Success)
            {
                catalogue = prefixed.Groups["cat"].Value;
                number = prefixed.Groups["number"].Value;
            }
            else
            {
                catalogue = string.Empty;
                number = star;
            }
        }

        public static string DatumToken(int code) { return Item(DATUM_TOKENS, code); }
        public static string TelescopeTypeToken(int code) { return Item(TELESCOPE_TYPE_TOKENS, code); }
        public static string TimingSourceToken(int code) { return Item(TIMING_SOURCE_TOKENS, code); }
        public static string StabilityToken(string item) { return Translate(STABILITY_ITEMS, STABILITY_TOKENS, item); }
        public static string TransparencyToken(string item) { return Translate(TRANSPARENCY_ITEMS, TRANSPARENCY_TOKENS, item); }
        public static string StabilityItem(string token) { return Translate(STABILITY_TOKENS, STABILITY_ITEMS, token); }
        public static string TransparencyItem(string token) { return Translate(TRANSPARENCY_TOKENS, TRANSPARENCY_ITEMS, token); }

        private static string Item(string[] items, int code)
        {
            return code < 0 || code >= items.Length ? null : items[code];
        }

        // null for an empty value or one that isn't in the list
        private static string Translate(string[] from, string[] to, string value)
        {
            int index = Array.FindIndex(from, x => string.Equals(x, (value ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            return index < 0 ? null : to[index];
        }

        /// <summary>
        /// Which of the events now (their D times, as the report would state them) the report reported: each reported event ticks
        /// the nearest within the given seconds. Null when the report is no positive one or none of its events is among them.
        /// </summary>
        public static bool[] ReportedEventTicks(TotaReport report, IList<DateTime?> dTimes, double seconds)
        {
            if (report == null || !report.Positive || report.Events == null || report.Events.Count == 0 || dTimes == null)
                return null;
            var ticks = new bool[dTimes.Count];
            foreach (TotaReportEvent reported in report.Events)
            {
                int nearest = -1;
                double best = seconds;
                for (int i = 0; i < dTimes.Count; i++)
                {
                    if (!dTimes[i].HasValue)
                        continue;
                    double apart = Math.Abs((dTimes[i].Value - reported.DTimeUtc).TotalSeconds);
                    if (apart <= best)
                    {
                        best = apart;
                        nearest = i;
                    }
                }
                if (nearest >= 0)
                    ticks[nearest] = true;
            }
            return ticks.Any(x => x) ? ticks : null;
        }

        /// <summary>Whether the report was made with the configuration: the same telescope, timing and site.</summary>
        public static bool MatchesConfiguration(TotaReport report, OwEquipmentConfiguration configuration)
        {
            if (report == null || configuration == null)
                return false;
            if (!report.ApertureCm.HasValue || Math.Abs(report.ApertureCm.Value - Math.Round(configuration.ApertureCm, 1)) > 0.05)
                return false;
            if (report.TelescopeType != TelescopeTypeToken(configuration.TelescopeType) || report.TimingSource != TimingSourceToken(configuration.Timing))
                return false;
            if (!string.Equals((report.SiteLocation ?? string.Empty).Trim(), (configuration.NearestTown ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!configuration.IsPermanentSite)
                return !report.Longitude.HasValue && !report.Latitude.HasValue;
            return report.Longitude.HasValue && report.Latitude.HasValue
                   && Math.Abs(report.Longitude.Value - configuration.Longitude) < 1e-6 && Math.Abs(report.Latitude.Value - configuration.Latitude) < 1e-6;
        }

        /// <summary>The reviewer comments without TOTA's own notes: what the observer wrote.</summary>
        public static string ObserversReviewerComments(string comments)
        {
            IEnumerable<string> lines = (comments ?? string.Empty).Replace("\r\n", "\n").Split('\n')
                .Where(x => !x.StartsWith(AUTO_NOTE_PREFIX, StringComparison.Ordinal));
            return string.Join("\r\n", lines).Trim();
        }

        /// <summary>The observer's comments followed by TOTA's notes, each once, on lines of their own.</summary>
        public static string WithAutoReviewerNotes(string observers, IEnumerable<string> notes)
        {
            var lines = new List<string>();
            string typed = ObserversReviewerComments(observers);
            if (typed.Length > 0)
                lines.Add(typed);
            lines.AddRange((notes ?? new string[0]).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => AUTO_NOTE_PREFIX + x.Trim()).Distinct());
            return string.Join("\r\n", lines);
        }

        /// <summary>
        /// Each reported event against the fitted event nearest to its D (the same star, within matchSeconds): which of its
        /// times, errors and S/N the fit now gives otherwise - to the millisecond, and the S/N to a tenth.
        /// </summary>
        public static List<TotaReportEventCheck> CheckAgainstFit(TotaReport report, IList<TotaReportEvent> fitted, double matchSeconds)
        {
            var checks = new List<TotaReportEventCheck>();
            for (int i = 0; i < report.Events.Count; i++)
            {
                TotaReportEvent reported = report.Events[i];
                TotaReportEvent nearest = reported == null || fitted == null ? null : fitted
                    .Where(f => f != null && f.SecondStar == reported.SecondStar && Math.Abs((f.DTimeUtc - reported.DTimeUtc).TotalSeconds) <= matchSeconds)
                    .OrderBy(f => Math.Abs((f.DTimeUtc - reported.DTimeUtc).TotalSeconds)).FirstOrDefault();
                var check = new TotaReportEventCheck { ReportedIndex = i, Fitted = nearest };
                if (nearest != null)
                {
                    // times are shown and edited to the millisecond, cut rather than rounded
                    check.DTimeChanged = Math.Abs((nearest.DTimeUtc - reported.DTimeUtc).TotalSeconds) >= 0.001;
                    check.RTimeChanged = Math.Abs((nearest.RTimeUtc - reported.RTimeUtc).TotalSeconds) >= 0.001;
                    check.DErrorChanged = Math.Abs(nearest.DErrorSeconds - reported.DErrorSeconds) >= 0.0005;
                    check.RErrorChanged = Math.Abs(nearest.RErrorSeconds - reported.RErrorSeconds) >= 0.0005;
                    check.SnrChanged = nearest.Snr.HasValue != reported.Snr.HasValue
                                       || (nearest.Snr.HasValue && Math.Abs(nearest.Snr.Value - reported.Snr.Value) >= 0.05);
                }
                checks.Add(check);
            }
            return checks;
        }
    }
}
