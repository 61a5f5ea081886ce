/*
 * Wraps a reflectively loaded Occult library in typed methods. The constructor resolves Occult
 * types by name, and each method then looks up a static member by name and converts the boxed
 * result with the invariant culture. Occult keeps its state in static fields, so calls share that
 * state: Initialise must point Occult at its data folder first, and RunGaiaSearch resets the
 * search statics and reloads lists before each run. RunGaiaSearch replaces Occult's main asteroid
 * list with a single parsed element line, runs the Gaia search into a file, and wraps the output
 * in Occultations tags.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Bralador.Addins.OccultationFitting.LocalOccult
{
    /// <summary>
    /// Typed façade over reflected <see cref="OccultLib"/> calls.
    /// </summary>
    internal sealed class OccultSession : Bralador.Model.Helpers.LocalOccult.IOccultAsteroidData
    {
        private readonly OccultLib m_Lib;
        /// <summary>
        /// These Occult types are resolved once here, and every later call looks its members up on
        /// them by name.
        /// </summary>
        private readonly Type m_Utilities;
        private readonly Type m_Search;
        private readonly Type m_Elements;
        private readonly Type m_AsteroidElements;
        private readonly Type m_BinaryAsteroids;
        private readonly Type m_Rings;
        private readonly Type m_ClassList;

        /// <summary>
        /// Static, so it is shared by every session: once any instance has run Initialise, later
        /// calls on any instance return at once.
        /// </summary>
        private static bool s_Initialised;

        public OccultSession(OccultLib lib)
        {
            m_Lib = lib;
            m_Utilities = lib.Type("Occult.Utilities");
            m_Search = lib.Type("Occult.MinorPlanetOccultationElements");
            m_Elements = lib.Type("Occult.Elements");
            m_AsteroidElements = lib.Type("Occult.AsteroidElements");
            m_BinaryAsteroids = lib.Type("Occult.BinaryAsteroids");
            m_Rings = lib.Type("Occult.AsteroidRings_All");
            m_ClassList = lib.Type("Occult.Asteroids.AsteroidClassList");
        }

        /// <summary>
        /// Points Occult at its own data folder.
        /// </summary>
        public void Initialise(Action<string> log)
        {
            if (s_Initialised)
                return;

            m_Lib.InvokeStatic(
                m_Lib.StaticMethod(m_Utilities, "Set_Path_for_DLL_Data", typeof(string)),
                m_Lib.OccultPath);

            // Set only after the path call returns, so if that call throws, the flag stays clear
            // and a later Initialise tries again.
            s_Initialised = true;
            log(string.Format("Occult {0}: data folder {1}", m_Lib.Version, m_Lib.OccultPath));
        }

        /// <summary>
        /// Sets Occult's DisableInternetAccess flag, and returns the previous value so
        /// the caller can restore it.
        /// </summary>
        public bool SetInternetAccessDisabled(bool disabled)
        {
            // Read before writing so the caller gets the old value back to restore later.
            bool previous = Convert.ToBoolean(m_Lib.GetStatic(m_Utilities, "DisableInternetAccess"), CultureInfo.InvariantCulture);
            m_Lib.SetStatic(m_Utilities, "DisableInternetAccess", disabled);
            return previous;
        }

        /// <summary>Julian date of a calendar date and time of day.</summary>
        public double JdFromDate(DateTime date)
        {
            MethodInfo method = m_Lib.StaticMethod(m_Utilities, "JD_from_Date",
                typeof(int), typeof(int), typeof(double));
            // The time of day is folded into a fractional day, e.g. 15 March at 18:00 is passed as
            // year, 3, 15.75.
            return Convert.ToDouble(
                m_Lib.InvokeStatic(method, date.Year, date.Month, date.Day + date.TimeOfDay.TotalDays),
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads Occult's binary asteroid data.
        /// </summary>
        public void LoadBinaryAsteroids()
        {
            m_Lib.InvokeStatic(m_Lib.StaticMethod(m_BinaryAsteroids, "Fill_AllAsteroids"));
        }

        /// <summary>
        /// Looks up a numbered asteroid's diameter and its uncertainty in km.
        /// Returns false for a number Occult has no data for.
        /// </summary>
        public bool TryGetDiameter(int number, out double diameterKm, out double uncertaintyKm, out string source)
        {
            MethodInfo method = m_Lib.StaticMethod(m_Utilities, "Get_SingleAsteroid_Diameter_and_UncertaintyInfo",
                typeof(int), typeof(double).MakeByRefType(), typeof(double).MakeByRefType(), typeof(string).MakeByRefType());

            // Slots 1 to 3 match the by-ref parameters, and the out values are read back from this
            // same array after the call.
            object[] args = { number, 0.0d, 0.0d, null };
            bool found = Convert.ToBoolean(m_Lib.InvokeStatic(method, args), CultureInfo.InvariantCulture);

            diameterKm = Convert.ToDouble(args[1], CultureInfo.InvariantCulture);
            uncertaintyKm = Convert.ToDouble(args[2], CultureInfo.InvariantCulture);
            // A null source becomes an empty string, so callers never receive null here.
            source = args[3] as string ?? string.Empty;
            return found;
        }

        /// <summary>
        /// How many rings Occult's AsteroidRings_All table records for an asteroid.
        /// </summary>
        public int GetNumberOfRings(int number)
        {
            // The int result comes back boxed and is converted with the invariant culture.
            MethodInfo method = m_Lib.StaticMethod(m_Rings, "GetNumberOfRings", typeof(int));
            return Convert.ToInt32(m_Lib.InvokeStatic(method, number), CultureInfo.InvariantCulture);
        }

        /// <summary>The asteroid's orbital class, e.g. MB-O.</summary>
        public string GetAsteroidClass(int number)
        {
            // Zero and negative numbers get an empty class without calling Occult, and a null
            // result from Occult also maps to empty.
            if (number <= 0)
                return string.Empty;

            return m_Lib.InvokeStatic(
                       m_Lib.StaticMethod(m_ClassList, "ClassOfAnAsteroid", typeof(int)),
                       number) as string
                   ?? string.Empty;
        }

        /// <summary>
        /// How many moons Occult's binary elements record for an asteroid, capped at nine.
        /// </summary>
        public int GetNumberOfMoons(int number)
        {
            // BinElements is walked as a plain IEnumerable because its element type is only known
            // at run time; if the list is missing or not enumerable, the count is zero.
            IEnumerable elements = m_Lib.GetStatic(m_BinaryAsteroids, "BinElements") as IEnumerable;
            if (elements == null)
                return 0;

            int count = 0;
            foreach (object entry in elements)
            {
                if (entry == null)
                    continue;

                object itsNumber = null;
                // IDAsteroidNumber is tried as a property first, then as a field, so entries of
                // either shape are matched; entries with neither are skipped.
                PropertyInfo numberProperty = entry.GetType().GetProperty("IDAsteroidNumber");
                if (numberProperty != null)
                    itsNumber = numberProperty.GetValue(entry, null);
                else
                {
                    FieldInfo numberField = entry.GetType().GetField("IDAsteroidNumber");
                    if (numberField != null)
                        itsNumber = numberField.GetValue(entry);
                }

                // Compared as a double, so an IDAsteroidNumber of any numeric type can match the
                // int number.
                if (itsNumber != null
                    && Convert.ToDouble(itsNumber, CultureInfo.InvariantCulture) == number)
                    count++;
            }

            // Caps the count, so e.g. 12 matching entries give 9.
            const int MaxNumAllowedFromAstCatalog = 9;
            return count > MaxNumAllowedFromAstCatalog ? MaxNumAllowedFromAstCatalog : count;
        }

        /// <summary>
        /// Loads the elements from <paramref name="elementsLine"/> into Elements.MainAsteroids.AstElements
        /// and runs MinorPlanetSearch_Gaia, writing its output to <paramref name="outputFile"/>.
        /// </summary>
        public void RunGaiaSearch(string elementsLine, SearchOptions options, Action<string> log)
        {
            // Search statics and lists are set before the elements are loaded, so this run uses
            // this call's double-star choice and not one left from an earlier search.
            ConfigureSearch(options.SearchDoubleStars);

            // A fresh AsteroidElements instance is filled by parsing the single CSV line.
            object elements = Activator.CreateInstance(m_AsteroidElements);
            m_Lib.Invoke(
                m_Lib.InstanceMethod(m_AsteroidElements, "ReadCSVElementLine", typeof(string)),
                elements, elementsLine);

            object mainAsteroids = m_Lib.StaticField(m_Elements, "MainAsteroids").GetValue(null);
            if (mainAsteroids == null)
                throw new MissingMemberException("Occult's Elements.MainAsteroids is null.");

            // Public and non-public binding flags are used so the list is found whatever its
            // access level.
            FieldInfo asteroidsList = mainAsteroids.GetType().GetField(
                "AstElements", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            IList list = asteroidsList != null ? asteroidsList.GetValue(mainAsteroids) as IList : null;
            if (list == null)
                throw new MissingMemberException("Occult has no AsteroidElements_All.AstElements list.");

            // Clearing before adding leaves exactly one asteroid in the main list, so the search
            // covers only the elements passed in.
            list.Clear();
            list.Add(elements);

            // Logging the osculating JD is optional, and nothing is logged if the property is
            // absent.
            PropertyInfo epochProperty = m_AsteroidElements.GetProperty("OsculatingJD");
            if (epochProperty != null)
                log(string.Format(CultureInfo.InvariantCulture,
                    "Elements loaded into Occult: osculating JD {0}",
                    epochProperty.GetValue(elements, null)));

            // The search is bound by its exact 21 parameter types, so the args array below must
            // match them in order and boxed type, e.g. 0 for the int slots and 0.0d for the double
            // slots.
            MethodInfo method = m_Lib.StaticMethod(m_Search, "MinorPlanetSearch_Gaia",
                typeof(string), typeof(double), typeof(double), typeof(int), typeof(int),
                typeof(double), typeof(string), typeof(double), typeof(double), typeof(double),
                typeof(bool), typeof(double), typeof(bool), typeof(bool), typeof(bool), typeof(string),
                typeof(bool), typeof(string), typeof(bool), typeof(bool), typeof(bool));

            // WriteAllText replaces any earlier file and starts it with the opening tag; the
            // closing tag is appended only after the search returns, so a throwing search leaves
            // the file unclosed.
            File.WriteAllText(options.OutputFile, "<Occultations>" + Environment.NewLine);
            // Only the catalogue, JD range, limiting magnitude, minimum duration and output file
            // come from options; every other argument is fixed.
            object[] args = {
                options.GaiaCatalogue, options.StartJd, options.EndJd,
                0, 0, 0.0d, "",
                options.LimitingStarMag, options.MinimumDurationSec, 0.0d,
                false, 0.0d, false, true, true, "",
                true, options.OutputFile, false, true, false
            };

            log(string.Format(CultureInfo.InvariantCulture,
                "Occult's search: {0}, JD {1:0.0} to {2:0.0}, stars to mag {3}",
                options.GaiaCatalogue, options.StartJd, options.EndJd, options.LimitingStarMag));
            m_Lib.InvokeStatic(method, args);
            File.AppendAllText(options.OutputFile, "</Occultations>" + Environment.NewLine);
        }

        /// <summary>
        /// Sets the static search parameters of MinorPlanetOccultationElements and loads the
        /// asteroid class list and binary element list.
        /// </summary>
        private void ConfigureSearch(bool searchDoubleStars)
        {
            // Occult's search settings live in statics, so each run sets all of them here rather
            // than relying on values from a previous search.
            m_Lib.SetStatic(m_Search, "CallingForm", null);

            m_Lib.SetStatic(m_Search, "AbortFlag", false);
            m_Lib.SetStatic(m_Search, "UseHorizonsEphemeris", false);
            m_Lib.SetStatic(m_Search, "QueryMiriade", false);
            m_Lib.SetStatic(m_Search, "MiriadeFirstOnly", false);
            m_Lib.SetStatic(m_Search, "SaveMiriadeResponse", false);
            m_Lib.SetStatic(m_Search, "OffsetRA", 0.0d);
            m_Lib.SetStatic(m_Search, "OffsetDec", 0.0d);
            m_Lib.SetStatic(m_Search, "ApplySiteRestriction", false);
            m_Lib.SetStatic(m_Search, "LimitSearchToKepler2", false);
            m_Lib.SetStatic(m_Search, "MagDropLimitForAsteroidSearches", -1.0d);
            // int.MaxValue sets no practical cap on how many events the search may report.
            m_Lib.SetStatic(m_Search, "MaximumNumEvents", int.MaxValue);
            m_Lib.SetStatic(m_Search, "IncludeWDSSearchInSearch", true);
            // The single double-star option drives both SearchWDS and SearchIF.
            m_Lib.SetStatic(m_Search, "SearchWDS", searchDoubleStars);
            m_Lib.SetStatic(m_Search, "SearchIF", searchDoubleStars);

            // Both lists are rebuilt on every search, after the statics above are set.
            m_Lib.InvokeStatic(m_Lib.StaticMethod(m_ClassList, "Fill_AllAsteroids"));
            m_Lib.InvokeStatic(m_Lib.StaticMethod(m_Search, "CreateBinaryElementList"));
        }

        /// <summary>Options for <see cref="RunGaiaSearch"/>.</summary>
        public sealed class SearchOptions
        {
            /// <summary>
            /// Plain field bag. StartJd and EndJd are Julian dates, such as those JdFromDate
            /// returns, and OutputFile is overwritten on each RunGaiaSearch.
            /// </summary>
            public string GaiaCatalogue;
            public double StartJd;
            public double EndJd;
            public double LimitingStarMag;
            public double MinimumDurationSec;
            public string OutputFile;
            public bool SearchDoubleStars;
        }
    }
}
