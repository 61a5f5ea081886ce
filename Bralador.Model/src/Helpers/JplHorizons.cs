/*
 * Queries JPL Horizons and turns its answers into asteroid data. JplHorizonsLookup sends name and
 * value pairs to the JSON API and returns the result text; it is used to find an asteroid's number
 * from a name and to read the number back from any answer. HorizonsElementsFetcher asks for the
 * osculating elements and the error ellipse on a date, writes both answers into one text file
 * split by a marker line, and parses them. ReadCache reads such a file back without the network.
 * OccultElementsLine turns the parsed elements into one comma-separated line, adding diameter,
 * rings, moons and class from Occult's data when there is any.
 */
namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Json;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>JPL Horizons' API: the answer is JSON whose "result" is Horizons' text, or an "error".</summary>
    public static class JplHorizonsLookup
    {
        /// <summary>The environment variable that points the requests at another Horizons API (a stand-in on this machine).</summary>
        public const string URL_SETTING = "BRALADOR_HORIZONS_URL";
        public const string DEFAULT_URL = "https://ssd.jpl.nasa.gov/api/horizons.api";

        /// <summary>
        /// Number and name following "JPL/HORIZONS"; the name stops before "(", before two spaces
        /// or at the line end, so "JPL/HORIZONS  433 Eros (" gives 433 and "Eros".
        /// </summary>
        private static readonly Regex s_Numbered = new Regex(@"JPL/HORIZONS\s+(?<number>\d+)\s+(?<name>[^\r\n(]*?)\s*(\(|\s{2,}|$)", RegexOptions.Multiline);
        /// <summary>
        /// The same pattern after "Target body name:", which TryReadNumber tries first.
        /// </summary>
        private static readonly Regex s_TargetNumbered = new Regex(@"Target body name:\s*(?<number>\d+)\s+(?<name>[^\r\n(]*?)\s*(\(|\s{2,}|$)", RegexOptions.Multiline);

        /// <summary>
        /// Read on each request, so a change of the variable takes effect without a restart.
        /// </summary>
        internal static string ApiUrl
        {
            get
            {
                string url = Environment.GetEnvironmentVariable(URL_SETTING);
                return string.IsNullOrWhiteSpace(url) ? DEFAULT_URL : url.Trim();
            }
        }

        [DataContract]
        private class Reply
        {
            [DataMember(Name = "result")]
            public string Result;

            [DataMember(Name = "error")]
            public string Error;
        }

        /// <summary>
        /// Asks Horizons with the parameters given (name, value; each value sent quoted) and returns the result text.
        /// Throws WebException when Horizons can't be reached, InvalidOperationException when it answers with an error.
        /// </summary>
        internal static string Query(params string[] parameters)
        {
            var url = new StringBuilder(ApiUrl).Append("?format=json");
            // Parameters go in name and value pairs, and a trailing name without a value is
            // dropped; names are sent as they stand, while values are wrapped in single quotes and
            // then escaped.
            for (int i = 0; i + 1 < parameters.Length; i += 2)
                url.Append('&').Append(parameters[i]).Append('=').Append(Uri.EscapeDataString("'" + parameters[i + 1] + "'"));

            string json;
            try
            {
                json = HttpGet.GetString(url.ToString(), null);
            }
            catch (WebException ex)
            {
                // Horizons tells what was wrong with the request in the answer's error
                var response = ex.Response as HttpWebResponse;
                // Only a 400 answer is read as JSON; other failures, or one without a response,
                // are thrown as they came.
                if (response == null || (int)response.StatusCode != 400)
                    throw;
                using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    json = reader.ReadToEnd();
            }
            Reply reply;
            try
            {
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json ?? string.Empty)))
                    reply = (Reply)new DataContractJsonSerializer(typeof(Reply)).ReadObject(stream);
            }
            catch (SerializationException)
            {
                throw new InvalidOperationException("JPL Horizons' answer can't be read.");
            }
            // An error in the answer wins even when a result came with it.
            if (reply == null || !string.IsNullOrEmpty(reply.Error))
                throw new InvalidOperationException("JPL Horizons: " + (reply == null ? "no answer" : reply.Error.Trim()));
            // An answer with no result gives empty text, not null.
            return reply.Result ?? string.Empty;
        }

        /// <summary>
        /// The number of a numbered asteroid from its name or designation. False with the reason when Horizons
        /// finds none, several or an unnumbered one.
        /// </summary>
        public static bool TryFindAsteroidNumber(string name, out int number, out string error)
        {
            number = 0;
            error = null;
            string asked = (name ?? string.Empty).Trim();
            if (asked.Length == 0)
            {
                error = "no asteroid name was given.";
                return false;
            }

            string result;
            try
            {
                // Only the object data is asked for, with no ephemeris; a WebException isn't
                // caught and reaches the caller.
                result = Query("COMMAND", asked + ";", "OBJ_DATA", "YES", "MAKE_EPHEM", "NO");
            }
            catch (InvalidOperationException ex)
            {
                error = ex.Message;
                return false;
            }

            // The name Horizons gives isn't used; only the number is returned.
            if (TryReadNumber(result, out number, out string found))
                return true;
            // Without a number, the text decides the reason: a list of matches means several
            // asteroids, a header with "(" right after "JPL/HORIZONS" means an unnumbered body,
            // and anything else an unknown name.
            if (Regex.IsMatch(result, @"\bmatches\b|Matching small-bodies", RegexOptions.IgnoreCase) && !Regex.IsMatch(result, @"No matches found", RegexOptions.IgnoreCase))
                error = string.Format("JPL Horizons finds more than one asteroid for '{0}' - enter its number.", asked);
            else if (Regex.IsMatch(result, @"JPL/HORIZONS\s+\(", RegexOptions.Multiline))
                error = string.Format("'{0}' isn't a numbered asteroid.", asked);
            else
                error = string.Format("JPL Horizons doesn't know '{0}'.", asked);
            return false;
        }

        /// <summary>The number and name of the one numbered body that Horizons' text is about.</summary>
        internal static bool TryReadNumber(string result, out int number, out string name)
        {
            number = 0;
            name = string.Empty;
            Match match = s_TargetNumbered.Match(result ?? string.Empty);
            // The target line is preferred over the banner.
            if (!match.Success)
                match = s_Numbered.Match(result ?? string.Empty);
            // The number must be plain digits that fit an int and are above zero; otherwise the
            // result is false with number 0.
            if (!match.Success || !int.TryParse(match.Groups["number"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out number) || number <= 0)
                return false;
            name = match.Groups["name"].Value.Trim();
            return true;
        }
    }

    /// <summary>An asteroid's osculating elements (heliocentric, ecliptic J2000, AU and degrees) for Occult's search.</summary>
    public class HorizonsElements
    {
        public int Number;
        public string Name = string.Empty;
        public int EpochYear;
        public int EpochMonth;
        public double EpochDay;
        public double MeanAnomaly;
        public double Perihelion;
        public double Node;
        public double Inclination;
        public double Eccentricity;
        public double A;
        public double H0;
        /// <summary>
        /// Stays 0.15 when the answer gives no G.
        /// </summary>
        public double G = 0.15;
        public string OrbitSource = string.Empty;
        public string OrbitDate = string.Empty;
        // the plane-of-sky 1-sigma error ellipse, arcsec and degrees
        public double ErrorMajor;
        public double ErrorMinor;
        public double ErrorPA;
        /// <summary>
        /// Set by Parse to ErrorMajor and written as Occult's PEU column.
        /// </summary>
        public double PeakEphemUncert;
    }

    /// <summary>
    /// Gets an asteroid's elements on a date from JPL Horizons: the osculating elements (EPHEM_TYPE ELEMENTS) and the
    /// geocentric plane-of-sky error ellipse (OBSERVER, quantity 37). The two answers are kept as they came, in the
    /// light curve's folder, so a later prediction of the same event needs no network.
    /// </summary>
    public static class HorizonsElementsFetcher
    {
        /// <summary>
        /// Separates the elements answer from the ellipse answer in a kept file; ReadCache splits
        /// the file at it.
        /// </summary>
        private const string ELLIPSE_MARK = "=== plane-of-sky error ellipse ===";

        /// <summary>
        /// One file per asteroid and day; the time of day isn't in the name.
        /// </summary>
        private static string CacheFileName(int number, DateTime date)
        {
            return string.Format(CultureInfo.InvariantCulture, "({0}) {1:yyyy-MM-dd} JPL Horizons.txt", number, date);
        }

        /// <summary>The elements kept in the folder for the asteroid and date, or null.</summary>
        public static HorizonsElements ReadCache(string cacheFolder, int number, DateTime date, Action<string> log)
        {
            // No folder means no cache.
            if (string.IsNullOrEmpty(cacheFolder))
                return null;
            string path = Path.Combine(cacheFolder, CacheFileName(number, date));
            try
            {
                if (!File.Exists(path))
                    return null;
                string text = File.ReadAllText(path);
                int mark = text.IndexOf(ELLIPSE_MARK, StringComparison.Ordinal);
                // A file without the marker gives elements without the error ellipse, whose fields
                // stay zero.
                HorizonsElements elements = mark < 0 ? Parse(text, null) : Parse(text.Substring(0, mark), text.Substring(mark + ELLIPSE_MARK.Length));
                // Logged before the number check, so a file for another asteroid is logged as read
                // and still gives null.
                if (log != null)
                    log("JPL Horizons' elements read from " + path);
                return elements.Number == number ? elements : null;
            }
            catch (Exception ex)
            {
                // Unreadable files and content that Parse rejects count as no cache; other
                // exceptions are thrown.
                if (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidOperationException)
                {
                    if (log != null)
                        log("JPL Horizons' elements kept in " + path + " can't be read: " + ex.Message);
                    return null;
                }
                throw;
            }
        }

        /// <summary>
        /// Asks Horizons. The answers are written to folder and, when given, to cacheFolder. Throws WebException when
        /// Horizons can't be reached and InvalidOperationException when its answer doesn't give the elements.
        /// </summary>
        public static HorizonsElements Fetch(int number, DateTime date, string folder, Action<string> log, string cacheFolder)
        {
            // A one-day span from midnight of the date with one-day steps, so the first row is at
            // the start of the date.
            string start = date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string stop = date.AddDays(1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            string elements = JplHorizonsLookup.Query("COMMAND", number.ToString(CultureInfo.InvariantCulture) + ";", "OBJ_DATA", "YES", "MAKE_EPHEM", "YES",
                "EPHEM_TYPE", "ELEMENTS", "CENTER", "500@10", "REF_PLANE", "ECLIPTIC", "REF_SYSTEM", "J2000", "OUT_UNITS", "AU-D",
                "CSV_FORMAT", "YES", "START_TIME", start, "STOP_TIME", stop, "STEP_SIZE", "1 d");
            // Both queries run before anything is written, so if either one throws no file is
            // kept.
            string ellipse = JplHorizonsLookup.Query("COMMAND", number.ToString(CultureInfo.InvariantCulture) + ";", "OBJ_DATA", "NO", "MAKE_EPHEM", "YES",
                "EPHEM_TYPE", "OBSERVER", "CENTER", "500@399", "QUANTITIES", "37", "CSV_FORMAT", "YES",
                "START_TIME", start, "STOP_TIME", stop, "STEP_SIZE", "1 d");
            string kept = elements + Environment.NewLine + ELLIPSE_MARK + Environment.NewLine + ellipse;
            // Both places are optional; a write that fails is logged and the other place is still
            // tried.
            foreach (string where in new[] { folder, cacheFolder })
            {
                if (string.IsNullOrEmpty(where))
                    continue;
                try
                {
                    File.WriteAllText(Path.Combine(where, CacheFileName(number, date)), kept);
                }
                catch (Exception ex)
                {
                    if (!(ex is IOException || ex is UnauthorizedAccessException))
                        throw;
                    if (log != null)
                        log("JPL Horizons' answer couldn't be kept in " + where + ": " + ex.Message);
                }
            }
            // Parsed after writing, so an answer that Parse rejects is still kept, and ReadCache
            // later turns it into null.
            return Parse(elements, ellipse);
        }

        /// <summary>Reads Horizons' ELEMENTS answer (CSV) and, when given, its OBSERVER quantity 37 answer (CSV).</summary>
        private static HorizonsElements Parse(string elementsResult, string ellipseResult)
        {
            var elements = new HorizonsElements();
            if (!JplHorizonsLookup.TryReadNumber(elementsResult, out elements.Number, out elements.Name))
                throw new InvalidOperationException("JPL Horizons' answer names no numbered asteroid.");

            // The first row between the $$SOE and $$EOE markers.
            string[] row = FirstRow(elementsResult);
            // JDTDB, Calendar Date (TDB), EC, QR, IN, OM, W, Tp, N, MA, TA, A, AD, PR
            double[] values = new double[14];
            // Fourteen columns are needed and columns 2 to 13 must all be numbers; values 0 and 1
            // stay unused.
            if (row == null || row.Length < 14 || !Enumerable.Range(2, 12).All(i => TryNumber(row[i], out values[i])))
                throw new InvalidOperationException("JPL Horizons' answer has no elements.");
            // Year, month abbreviation, day, hour and minute of the calendar column; seconds are
            // ignored.
            Match epoch = Regex.Match(row[1], @"(?<y>\d{4})-(?<m>[A-Za-z]{3})-(?<d>\d{1,2})\s+(?<h>\d{1,2}):(?<min>\d{2})");
            DateTime day;
            if (!epoch.Success || !DateTime.TryParseExact(epoch.Groups["y"].Value + "-" + epoch.Groups["m"].Value + "-" + epoch.Groups["d"].Value.PadLeft(2, '0'),
                    "yyyy-MMM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day))
                throw new InvalidOperationException("JPL Horizons' elements have no epoch.");
            elements.EpochYear = day.Year;
            elements.EpochMonth = day.Month;
            // The day plus the time as a fraction of a day: day 5 at 12:30 gives 5 + (12 + 30 /
            // 60) / 24 = 5.520833.
            elements.EpochDay = day.Day + (int.Parse(epoch.Groups["h"].Value, CultureInfo.InvariantCulture) + int.Parse(epoch.Groups["min"].Value, CultureInfo.InvariantCulture) / 60.0) / 24;
            // Column indices as in the header above: EC 2, IN 4, OM 5, W 6, MA 9 and A 11.
            elements.Eccentricity = values[2];
            elements.Inclination = values[4];
            elements.Node = values[5];
            elements.Perihelion = values[6];
            elements.MeanAnomaly = values[9];
            elements.A = values[11];

            double value;
            // The look-behind stops a match right after a letter, digit or dot, so only a
            // standalone "H=" is read.
            Match h = Regex.Match(elementsResult, @"(?<![\w.])H=\s*(?<v>-?[\d.]+)");
            if (h.Success && TryNumber(h.Groups["v"].Value, out value))
                elements.H0 = value;
            Match g = Regex.Match(elementsResult, @"(?<![\w.])G=\s*(?<v>-?[\d.]+)");
            if (g.Success && TryNumber(g.Groups["v"].Value, out value))
                elements.G = value;
            // The source runs up to the first "}" or white space.
            Match source = Regex.Match(elementsResult, @"source:\s*(?<v>[^}\s]+)");
            if (source.Success)
                elements.OrbitSource = source.Groups["v"].Value;
            // Kept as the text Horizons gives.
            Match solved = Regex.Match(elementsResult, @"Soln\.date:\s*(?<v>\d{4}-[A-Za-z]{3}-\d{2})");
            if (solved.Success)
                elements.OrbitDate = solved.Groups["v"].Value;

            string[] ellipse = FirstRow(ellipseResult);
            if (ellipse != null)
            {
                // Date, the solar and lunar flags, then SMAA_3sig, SMIA_3sig, Theta, Area_3sig
                double[] numbers = ellipse.Skip(1).Select(x => TryNumber(x, out value) ? value : double.NaN).Where(x => !double.IsNaN(x)).ToArray();
                if (numbers.Length >= 3)
                {
                    // The 3-sigma axes are divided by 3 to give 1-sigma: 0.9 arcsec becomes 0.3.
                    elements.ErrorMajor = numbers[0] / 3;
                    elements.ErrorMinor = numbers[1] / 3;
                    elements.ErrorPA = numbers[2];
                    elements.PeakEphemUncert = elements.ErrorMajor;
                }
            }
            return elements;
        }

        private static string[] FirstRow(string result)
        {
            if (result == null)
                return null;
            int start = result.IndexOf("$$SOE", StringComparison.Ordinal);
            int end = result.IndexOf("$$EOE", StringComparison.Ordinal);
            // Null when either marker is missing or the end marker comes first.
            if (start < 0 || end < start)
                return null;
            string line = result.Substring(start + 5, end - start - 5).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(x => x.Trim().Length > 0);
            // Fields are trimmed; a trailing comma leaves an empty last field.
            return line == null ? null : line.Split(',').Select(x => x.Trim()).ToArray();
        }

        private static bool TryNumber(string text, out double value)
        {
            // Invariant culture, so a decimal point is read whatever the machine's settings.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    /// <summary>The CSV line of Occult's asteroid elements (the columns of its elements file) for one asteroid.</summary>
    public static class OccultElementsLine
    {
        // the albedo assumed for a diameter from the magnitude alone
        private const double ASSUMED_ALBEDO = 0.1;

        /// <summary>
        /// Num,Name,year,month,day,MA,perih,node,i,e,a,H0,G,Dia,DiaSrc,PEU/POS_1sigma,#Rings,#Moons,OrbSrc,OrbDate,Class,DiaUncert,
        /// ErrorMajor,ErrorMinor,ErrorMajorPA,LogR_Coeff - the diameter, rings, moons and class from Occult's own data.
        /// </summary>
        public static string Build(HorizonsElements elements, LocalOccult.IOccultAsteroidData occult, Action<string> log)
        {
            double diameter, uncertainty;
            string diameterSource;
            // The magnitude estimate is used when there is no Occult data, no diameter in it, or a
            // diameter that isn't positive.
            if (occult == null || !occult.TryGetDiameter(elements.Number, out diameter, out uncertainty, out diameterSource) || diameter <= 0)
            {
                // D = 1329 km / sqrt(albedo) x 10^(-H/5)
                diameter = 1329 / Math.Sqrt(ASSUMED_ALBEDO) * Math.Pow(10, -elements.H0 / 5);
                // A quarter of the estimate is given as its uncertainty: 10.5 km for 42.0 km.
                uncertainty = diameter / 4;
                diameterSource = "H0";
                if (log != null)
                    log(string.Format(CultureInfo.InvariantCulture, "No diameter of ({0}) in Occult's data: {1:0.0} km from H={2} (albedo {3})",
                        elements.Number, diameter, elements.H0, ASSUMED_ALBEDO));
            }
            // Without Occult's data, rings and moons are 0 and the class is empty.
            int rings = occult == null ? 0 : occult.GetNumberOfRings(elements.Number);
            int moons = occult == null ? 0 : occult.GetNumberOfMoons(elements.Number);
            string asteroidClass = occult == null ? string.Empty : occult.GetAsteroidClass(elements.Number);

            // Commas in text become spaces so no field can split the line; null becomes empty.
            Func<string, string> text = x => (x ?? string.Empty).Replace(",", " ").Trim();
            // The order follows the column list in the summary; the final 0 fills LogR_Coeff.
            return string.Join(",", new[]
            {
                elements.Number.ToString(CultureInfo.InvariantCulture),
                text(elements.Name),
                elements.EpochYear.ToString(CultureInfo.InvariantCulture),
                elements.EpochMonth.ToString(CultureInfo.InvariantCulture),
                Number(elements.EpochDay, "0.#####"),
                Number(elements.MeanAnomaly, "0.######"),
                Number(elements.Perihelion, "0.######"),
                Number(elements.Node, "0.######"),
                Number(elements.Inclination, "0.######"),
                Number(elements.Eccentricity, "0.#######"),
                Number(elements.A, "0.#######"),
                Number(elements.H0, "0.##"),
                Number(elements.G, "0.##"),
                Number(diameter, "0.#"),
                text(diameterSource),
                Number(elements.PeakEphemUncert, "0.#####"),
                rings.ToString(CultureInfo.InvariantCulture),
                moons.ToString(CultureInfo.InvariantCulture),
                text(elements.OrbitSource),
                text(elements.OrbitDate),
                text(asteroidClass),
                Number(uncertainty, "0.#"),
                Number(elements.ErrorMajor, "0.#####"),
                Number(elements.ErrorMinor, "0.#####"),
                Number(elements.ErrorPA, "0.#"),
                "0"
            });
        }

        private static string Number(double value, string format)
        {
            // "#" places drop trailing zeros, so 0.50 with "0.#" is written 0.5; invariant culture
            // keeps a decimal point.
            return value.ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
