// A STAND-IN for the Occult program's OccultUtilities.dll, which can't be had here: only the types and members that
// the add-in's LocalOccult code (OccultSession, LocalOccultPredictor) reaches by reflection. Its search is plain: the
// asteroid's two-body orbit from the elements line it is given, the Earth's from the Sun's low-precision place, and
// the stars of a small text list standing in for the Gaia catalogue; an occultation is written, as an occelmnt event,
// wherever the asteroid's shadow axis passes within the Earth's radius (plus the asteroid's) of the Earth's centre.
// Its data files are the stand-in Occult folder's (see make_occult_folder.py and the README).
namespace Occult
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;

    public static class Utilities
    {
        public static bool DisableInternetAccess;

        internal static string DataPath = string.Empty;

        public static void Set_Path_for_DLL_Data(string path)
        {
            DataPath = path ?? string.Empty;
        }

        internal static string ResourceFile(string name)
        {
            return Path.Combine(DataPath, "Resource Files", name);
        }

        /// <summary>The Julian date of a calendar date (Gregorian), the day with its fraction.</summary>
        public static double JD_from_Date(int year, int month, double day)
        {
            if (month <= 2)
            {
                year--;
                month += 12;
            }
            int a = year / 100;
            int b = 2 - a + a / 4;
            return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + b - 1524.5;
        }

        /// <summary>From the diameters file: "number,diameter km,uncertainty km,source" a line.</summary>
        public static bool Get_SingleAsteroid_Diameter_and_UncertaintyInfo(int number, ref double diameter, ref double uncertainty, ref string source)
        {
            string[] row = Table.Row(ResourceFile("AsteroidDiameters.bin"), number);
            if (row == null || row.Length < 4)
                return false;
            diameter = Table.Number(row[1]);
            uncertainty = Table.Number(row[2]);
            source = row[3];
            return true;
        }
    }

    /// <summary>The stand-in's data tables: comma-separated text, the asteroid's number first.</summary>
    internal static class Table
    {
        public static IEnumerable<string[]> Rows(string path)
        {
            if (!File.Exists(path))
                return new string[0][];
            return File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#", StringComparison.Ordinal))
                .Select(l => l.Split(',').Select(x => x.Trim()).ToArray()).ToList();
        }

        public static string[] Row(string path, int number)
        {
            string key = number.ToString(CultureInfo.InvariantCulture);
            return Rows(path).FirstOrDefault(r => r[0] == key);
        }

        public static double Number(string text)
        {
            double value;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : 0;
        }
    }

    public class AsteroidRings_All
    {
        public static int GetNumberOfRings(int number)
        {
            string[] row = Table.Row(Utilities.ResourceFile("AsteroidRings.csv"), number);
            return row == null || row.Length < 2 ? 0 : (int)Table.Number(row[1]);
        }
    }

    public class BinaryElement
    {
        public int IDAsteroidNumber;
        public string MoonName;
    }

    public class BinaryAsteroids
    {
        public static List<BinaryElement> BinElements = new List<BinaryElement>();

        public static void Fill_AllAsteroids()
        {
            BinElements = Table.Rows(Utilities.ResourceFile("BinaryAsteroids.csv"))
                .Select(r => new BinaryElement { IDAsteroidNumber = (int)Table.Number(r[0]), MoonName = r.Length > 1 ? r[1] : string.Empty }).ToList();
        }
    }

    /// <summary>One asteroid's elements, from an elements line (Num,Name,year,month,day,MA,perih,node,i,e,a,H0,G,Dia,DiaSrc,PEU,...).</summary>
    public class AsteroidElements
    {
        public int Number;
        public string Name = string.Empty;
        public double MeanAnomaly, Perihelion, Node, Inclination, Eccentricity, A, H0, Diameter, PeakEphemUncert;

        public double OsculatingJD { get; private set; }

        public void ReadCSVElementLine(string line)
        {
            string[] f = line.Split(',');
            if (f.Length < 16)
                throw new FormatException("An elements line has 16 values at least.");
            Number = (int)Table.Number(f[0]);
            Name = f[1].Trim();
            OsculatingJD = Utilities.JD_from_Date((int)Table.Number(f[2]), (int)Table.Number(f[3]), Table.Number(f[4]));
            MeanAnomaly = Table.Number(f[5]);
            Perihelion = Table.Number(f[6]);
            Node = Table.Number(f[7]);
            Inclination = Table.Number(f[8]);
            Eccentricity = Table.Number(f[9]);
            A = Table.Number(f[10]);
            H0 = Table.Number(f[11]);
            Diameter = Table.Number(f[13]);
            PeakEphemUncert = Table.Number(f[15]);
        }

        /// <summary>Heliocentric ecliptic J2000 position (AU) at a Julian date, two-body.</summary>
        internal double[] Position(double jd)
        {
            double rad = Math.PI / 180;
            double n = 0.9856076686 / Math.Pow(A, 1.5);
            double m = (MeanAnomaly + n * (jd - OsculatingJD)) * rad;
            double e = m;
            for (int k = 0; k < 30; k++)
                e -= (e - Eccentricity * Math.Sin(e) - m) / (1 - Eccentricity * Math.Cos(e));
            double x = A * (Math.Cos(e) - Eccentricity), y = A * Math.Sqrt(1 - Eccentricity * Eccentricity) * Math.Sin(e);
            double w = Perihelion * rad, node = Node * rad, inc = Inclination * rad;
            double cw = Math.Cos(w), sw = Math.Sin(w), cn = Math.Cos(node), sn = Math.Sin(node), ci = Math.Cos(inc), si = Math.Sin(inc);
            return new[]
            {
                (cn * cw - sn * sw * ci) * x + (-cn * sw - sn * cw * ci) * y,
                (sn * cw + cn * sw * ci) * x + (-sn * sw + cn * cw * ci) * y,
                sw * si * x + cw * si * y
            };
        }
    }

    public class AsteroidElements_All
    {
        public List<AsteroidElements> AstElements = new List<AsteroidElements>();
    }

    public class Elements
    {
        public static AsteroidElements_All MainAsteroids = new AsteroidElements_All();
    }

    public class MinorPlanetOccultationElements
    {
        private const double AU_KM = 149597870.7;
        private const double EARTH_RADIUS_KM = 6378.137;

        public static object CallingForm;
        public static bool AbortFlag;
        public static bool UseHorizonsEphemeris;
        public static bool QueryMiriade;
        public static bool MiriadeFirstOnly;
        public static bool SaveMiriadeResponse;
        public static double OffsetRA;
        public static double OffsetDec;
        public static bool ApplySiteRestriction;
        public static bool LimitSearchToKepler2;
        public static double MagDropLimitForAsteroidSearches;
        public static int MaximumNumEvents = int.MaxValue;
        public static bool IncludeWDSSearchInSearch;
        public static bool SearchWDS;
        public static bool SearchIF;

        public static void CreateBinaryElementList()
        {
            BinaryAsteroids.Fill_AllAsteroids();
        }

        /// <summary>
        /// Searches the star list (Resource Files/Gaia/catalogue.bin: "id,RA deg,Dec deg,mag" a line, J2000) for the
        /// occultations by the asteroids of Elements.MainAsteroids between the two Julian dates, and appends each event
        /// found to outputFile. The arguments this stand-in doesn't use are taken and left alone.
        /// </summary>
        public static void MinorPlanetSearch_Gaia(string catalogue, double startJd, double endJd, int unused1, int unused2, double unused3, string unused4,
            double limitingStarMag, double minimumDurationSec, double unused5, bool unused6, double unused7, bool unused8, bool unused9, bool unused10,
            string unused11, bool unused12, string outputFile, bool unused13, bool unused14, bool unused15)
        {
            string[][] stars = Table.Rows(Path.Combine(Utilities.DataPath, "Resource Files", "Gaia", catalogue + ".bin"))
                .Where(s => s.Length >= 4 && Table.Number(s[3]) <= limitingStarMag).ToArray();
            var found = new StringBuilder();
            int count = 0;
            foreach (AsteroidElements asteroid in Elements.MainAsteroids.AstElements)
            {
                foreach (string[] star in stars)
                {
                    double ra = Table.Number(star[1]) * Math.PI / 180, dec = Table.Number(star[2]) * Math.PI / 180;
                    for (double jd = startJd; jd < endJd && count < MaximumNumEvents; jd += 1.0 / 48)
                    {
                        if (AbortFlag)
                            return;
                        // a minimum of the distance from the Earth's centre within this step
                        double before = Miss(asteroid, ra, dec, jd - 1.0 / 48), here = Miss(asteroid, ra, dec, jd), after = Miss(asteroid, ra, dec, jd + 1.0 / 48);
                        if (!(here <= before && here < after))
                            continue;
                        double t = Closest(asteroid, ra, dec, jd - 1.0 / 48, jd + 1.0 / 48);
                        double distance;
                        double[] xy = Shadow(asteroid, ra, dec, t, out distance);
                        if (Math.Sqrt(xy[0] * xy[0] + xy[1] * xy[1]) > 1 + asteroid.Diameter / 2 / EARTH_RADIUS_KM)
                            continue;
                        string ev = Event(asteroid, star, ra, dec, t, limitingStarMag, minimumDurationSec);
                        if (ev == null)
                            continue;
                        found.Append(ev);
                        count++;
                    }
                }
            }
            File.AppendAllText(outputFile, found.ToString());
        }

        private static double Miss(AsteroidElements asteroid, double ra, double dec, double jd)
        {
            double distance;
            double[] xy = Shadow(asteroid, ra, dec, jd, out distance);
            return Math.Sqrt(xy[0] * xy[0] + xy[1] * xy[1]);
        }

        private static double Closest(AsteroidElements asteroid, double ra, double dec, double from, double to)
        {
            for (int i = 0; i < 60; i++)
            {
                double a = from + (to - from) / 3, b = to - (to - from) / 3;
                if (Miss(asteroid, ra, dec, a) < Miss(asteroid, ra, dec, b))
                    to = b;
                else
                    from = a;
            }
            return (from + to) / 2;
        }

        /// <summary>The shadow axis in the fundamental plane of the star (Earth radii), light time allowed for.</summary>
        private static double[] Shadow(AsteroidElements asteroid, double ra, double dec, double jd, out double distance)
        {
            double[] earth = Earth(jd);
            double[] geo = Geocentric(asteroid.Position(jd), earth);
            distance = Length(geo);
            geo = Geocentric(asteroid.Position(jd - distance * AU_KM / 299792.458 / 86400), earth);
            distance = Length(geo);
            // ecliptic to equatorial J2000
            double eps = 23.4392911 * Math.PI / 180;
            double x = geo[0], y = geo[1] * Math.Cos(eps) - geo[2] * Math.Sin(eps), z = geo[1] * Math.Sin(eps) + geo[2] * Math.Cos(eps);
            double aRa = Math.Atan2(y, x), aDec = Math.Asin(z / distance);
            double scale = distance * AU_KM / EARTH_RADIUS_KM;
            return new[]
            {
                scale * Math.Cos(aDec) * Math.Sin(aRa - ra),
                scale * (Math.Sin(aDec) * Math.Cos(dec) - Math.Cos(aDec) * Math.Sin(dec) * Math.Cos(aRa - ra))
            };
        }

        private static double[] Geocentric(double[] body, double[] earth)
        {
            return new[] { body[0] - earth[0], body[1] - earth[1], body[2] - earth[2] };
        }

        private static double Length(double[] v)
        {
            return Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
        }

        /// <summary>The Earth's heliocentric ecliptic J2000 position (AU), from the Sun's low-precision geocentric place.</summary>
        private static double[] Earth(double jd)
        {
            double rad = Math.PI / 180, t = (jd - 2451545.0) / 36525;
            double l0 = 280.46646 + 36000.76983 * t, m = (357.52911 + 35999.05029 * t) * rad;
            double c = (1.914602 - 0.004817 * t) * Math.Sin(m) + 0.019993 * Math.Sin(2 * m);
            double e = 0.016708634 - 0.000042037 * t;
            double r = 1.000001018 * (1 - e * e) / (1 + e * Math.Cos(m + c * rad));
            // the longitude of date brought back to J2000
            double longitude = (l0 + c - 1.3972 * t + 180) * rad;
            return new[] { r * Math.Cos(longitude), r * Math.Sin(longitude), 0 };
        }

        private static string Event(AsteroidElements asteroid, string[] star, double ra, double dec, double t0, double limitingStarMag, double minimumDurationSec)
        {
            double distance;
            double[] before = Shadow(asteroid, ra, dec, t0 - 1.0 / 24, out distance);
            double[] after = Shadow(asteroid, ra, dec, t0 + 1.0 / 24, out distance);
            double[] at = Shadow(asteroid, ra, dec, t0, out distance);
            double dx = (after[0] - before[0]) / 2, dy = (after[1] - before[1]) / 2;
            double d2x = (after[0] - 2 * at[0] + before[0]) / 2, d2y = (after[1] - 2 * at[1] + before[1]) / 2;
            double speed = Math.Sqrt(dx * dx + dy * dy) * EARTH_RADIUS_KM / 3600;
            if (speed <= 0 || asteroid.Diameter / speed < minimumDurationSec)
                return null;

            double r = Length(asteroid.Position(t0));
            double magnitude = asteroid.H0 + 5 * Math.Log10(r * distance);
            double pathErrorKm = asteroid.PeakEphemUncert / 206264.806 * distance * AU_KM;
            DateTime time = new DateTime(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc).AddTicks((long)Math.Round((t0 - 2451545.0) * TimeSpan.TicksPerDay));
            return string.Format(CultureInfo.InvariantCulture,
                "<Event>\r\n<Elements>Occult stand-in,{0},{1},{2},{3:0.0000000},{4:0.000000},{5:0.000000},{6:0.000000},{7:0.000000},{8:0.000000},{9:0.000000},0,0</Elements>\r\n" +
                "<Star>{10},{11:0.0000000},{12:0.000000},,{13},,0</Star>\r\n<Object>{14},{15},{16:0.0},{17:0.0},{18:0.000000}</Object>\r\n" +
                "<Errors>{19:0.0},{20:0.0}</Errors>\r\n<ID>{14}_{10}_{21:yyyyMMddHHmm}</ID>\r\n</Event>\r\n",
                time.Year, time.Month, time.Day, time.TimeOfDay.TotalHours, at[0], at[1], dx, dy, d2x, d2y,
                star[0], Table.Number(star[1]) / 15, Table.Number(star[2]), star[3], asteroid.Number, asteroid.Name, magnitude, asteroid.Diameter, distance,
                pathErrorKm / speed, pathErrorKm, time);
        }
    }
}

namespace Occult.Asteroids
{
    using System.Collections.Generic;
    using System.Linq;

    public class AsteroidClassList
    {
        private static Dictionary<int, string> s_Classes = new Dictionary<int, string>();

        public static void Fill_AllAsteroids()
        {
            s_Classes = Table.Rows(Utilities.ResourceFile("AsteroidClasses.csv")).Where(r => r.Length > 1)
                .GroupBy(r => (int)Table.Number(r[0])).ToDictionary(g => g.Key, g => g.First()[1]);
        }

        public static string ClassOfAnAsteroid(int number)
        {
            string found;
            return s_Classes.TryGetValue(number, out found) ? found : string.Empty;
        }
    }
}
