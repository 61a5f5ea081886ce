// A STAND-IN for JPL Horizons' API (see Program.cs): the name look-up and the ELEMENTS and OBSERVER (quantity 37)
// requests of JplHorizonsLookup and HorizonsElementsFetcher, answered as Horizons' JSON with its text, from the
// asteroid records (the mean anomaly carried from the record's epoch to the date asked for).
namespace Bralador.Stubs
{
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Net;
    using System.Text;

    public class HorizonsStandIn : StandInServer
    {
        public HorizonsStandIn(StandInData data)
            : base(data)
        {
        }

        protected override StandInReply Handle(HttpListenerRequest request, string path, byte[] body)
        {
            if (path != "api/horizons.api")
                return null;
            string command = Parameter(request, "COMMAND");
            if (command == null || !command.EndsWith(";", StringComparison.Ordinal))
                return Result(null, "COMMAND is missing, or isn't a small-body search ending in ';'");
            string asked = command.TrimEnd(';').Trim();

            string[][] matches = Data.Of("asteroid").Where(a => Same(a[2], asked) || Same(a[3], asked) || a[1] == asked).ToArray();
            if (matches.Length == 0)
                matches = Data.Of("asteroid").Where(a => a[2].IndexOf(asked, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            if (matches.Length == 0)
                return Result("No matches found.\n", null);
            if (matches.Length > 1)
                return Result("*******************************************************************************\n Small-body Index Search Results\n" +
                              " Matching small-bodies:\n\n    Record #  Epoch-yr  >MATCH DESIG<  Primary Desig  Name\n    --------  --------  -------------  -------------  -------------------------\n" +
                              string.Concat(matches.Select(a => string.Format("    {0,8}  {1,8}  {2,-13}  {2,-13}  {3}\n", a[1], 2024, a[3], a[2]))) +
                              string.Format("\n ({0} matches. To SELECT, enter record # (integer), followed by semi-colon.)\n", matches.Length), null);

            string[] a0 = matches[0];
            var text = new StringBuilder();
            if (Parameter(request, "OBJ_DATA") != "NO")
                text.AppendFormat("*******************************************************************************\n" +
                                  "JPL/HORIZONS                  {0} {1} ({2})              {3:yyyy-MMM-dd HH:mm:ss}\n" +
                                  "Rec #:{0,8} (+COV) Soln.date: {4}_00:00:00   # obs: 1234 (1900-2023)\n\n" +
                                  "Asteroid physical parameters (km, seconds, rotational period in hours):\n   GM= n.a.                RAD= n.a.               ROTPER= n.a.\n" +
                                  "   H= {5}                 G= {6}                 B-V= n.a.\n" +
                                  "*******************************************************************************\n",
                    a0[1], a0[2], a0[3], DateTime.UtcNow, a0[14], a0[4], a0[5]);
            if (Parameter(request, "MAKE_EPHEM") != "YES")
                return Result(text.ToString(), null);

            DateTime start;
            // Only a START_TIME written as yyyy-MM-dd is accepted here, and it is read as
            // midnight; Horizons also accepts times of day and other date forms.
            if (!DateTime.TryParseExact(Parameter(request, "START_TIME") ?? string.Empty, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out start))
                return Result(null, "Cannot interpret date. Type \"?!\" for valid formats.");
            text.AppendFormat("Target body name: {0} {1} ({2})             {{source: {3}}}\n", a0[1], a0[2], a0[3], a0[13]);
            string type = Parameter(request, "EPHEM_TYPE");
            if (type == "ELEMENTS")
            {
                double jd = start.ToOADate() + 2415018.5;
                double a = D(a0[6]), e = D(a0[7]);
                double n = 0.9856076686 / Math.Pow(a, 1.5);
                // The mean anomaly is carried from the record's epoch at a fixed mean motion that
                // depends only on a, a two-body estimate, while Horizons integrates the orbit
                // numerically, so values far from the epoch drift from what Horizons gives.
                double meanAnomaly = ((D(a0[11]) + n * (jd - D(a0[12]))) % 360 + 360) % 360;
                text.Append("            JDTDB,            Calendar Date (TDB),                     EC,                     QR,                     IN,                     OM,                      W,                     Tp,                      N,                     MA,                     TA,                      A,                     AD,                     PR,\n");
                text.Append("$$SOE\n");
                // Only one row, at START_TIME, is written: STOP_TIME and STEP_SIZE are ignored,
                // unlike Horizons, which writes a row for every step of the span.
                text.AppendFormat(CultureInfo.InvariantCulture, "{0:0.000000000}, A.D. {1:yyyy-MMM-dd} 00:00:00.0000, {2:E15}, {3:E15}, {4:E15}, {5:E15}, {6:E15}, {7:0.000000000}, {8:E15}, {9:E15}, {10:E15}, {11:E15}, {12:E15}, {13:E15},\n",
                    jd, start, e, a * (1 - e), D(a0[8]), D(a0[9]), D(a0[10]), jd - meanAnomaly / n, n, meanAnomaly, meanAnomaly, a, a * (1 + e), 360 / n);
                text.Append("$$EOE\n");
            }
            else if (type == "OBSERVER" && Parameter(request, "QUANTITIES") == "37")
            {
                text.Append(" Date__(UT)__HR:MN, , , SMAA_3sig, SMIA_3sig,    Theta, Area_3sig,\n$$SOE\n");
                text.AppendFormat(CultureInfo.InvariantCulture, " {0:yyyy-MMM-dd HH:mm}, , , {1}, {2}, {3}, {4:0.00000},\n$$EOE\n",
                    start, a0[15], a0[16], a0[17], Math.PI * D(a0[15]) * D(a0[16]));
            }
            else
                return Result(null, "Only EPHEM_TYPE ELEMENTS and OBSERVER quantity 37 are answered by this stand-in.");
            return Result(text.ToString(), null);
        }

        private static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static double D(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>A parameter without the quotes Horizons' API takes around values.</summary>
        private static string Parameter(HttpListenerRequest request, string name)
        {
            string value = request.QueryString[name];
            return value == null ? null : value.Trim().Trim('\'').Trim();
        }

        private static StandInReply Result(string result, string error)
        {
            return StandInReply.Json(error == null ? 200 : 400, Json.Object("signature", new Json.Raw(Json.Object("source", "Horizons stand-in", "version", "1.2")),
                error == null ? "result" : "error", error ?? result));
        }
    }
}
