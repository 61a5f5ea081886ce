namespace Bralador.Model.Helpers.LocalOccult
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>What Occult knows of an asteroid, beside its orbit: the data an elements line takes from it.</summary>
    public interface IOccultAsteroidData
    {
        bool TryGetDiameter(int number, out double diameterKm, out double uncertaintyKm, out string source);
        int GetNumberOfRings(int number);
        string GetAsteroidClass(int number);
        int GetNumberOfMoons(int number);
    }

    /// <summary>Where the Occult program is on this computer - the folder holding its OccultUtilities.dll.</summary>
    public class OccultInstallation
    {
        private const string LIBRARY = "OccultUtilities.dll";

        // the folders Occult installs to by default
        private static readonly string[] DEFAULT_FOLDERS = { @"C:\Occult 4", @"C:\Program Files (x86)\Occult 4", @"C:\Program Files\Occult 4" };

        // a setting naming Occult's folder, as an XML element or attribute (OccultPath, OccultLocation, OccultFolder ...)
        private static readonly Regex s_PathSetting = new Regex(
            @"<(?<tag>\w*Occult\w*(Path|Location|Folder|Directory))>\s*(?<path>[^<]+?)\s*</\k<tag>>|\b\w*Occult\w*(Path|Location|Folder|Directory)\s*=\s*""(?<path>[^""]+)""",
            RegexOptions.IgnoreCase);

        public bool IsAvailable;
        public string Location;
        public string Reason = string.Empty;

        /// <summary>
        /// Looks for Occult in the folder the Occult Tools add-in's settings name, then in the settings kept
        /// beside OccultWatcher, then in Occult's default folders.
        /// </summary>
        public static OccultInstallation Find(string addinSettings, string occultWatcherLocation)
        {
            var candidates = new List<string>();
            candidates.AddRange(PathsIn(addinSettings));
            if (!string.IsNullOrEmpty(occultWatcherLocation) && Directory.Exists(occultWatcherLocation))
            {
                foreach (string file in Directory.GetFiles(occultWatcherLocation, "*.config").Concat(Directory.GetFiles(occultWatcherLocation, "*.xml")))
                {
                    try
                    {
                        candidates.AddRange(PathsIn(File.ReadAllText(file)));
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
            candidates.AddRange(DEFAULT_FOLDERS);

            foreach (string folder in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (File.Exists(Path.Combine(folder, LIBRARY)))
                    return new OccultInstallation { IsAvailable = true, Location = folder };
            }

            return new OccultInstallation
            {
                IsAvailable = false,
                Reason = "Occult isn't installed on this computer (no " + LIBRARY + " in " + string.Join(", ", candidates.Distinct(StringComparer.OrdinalIgnoreCase)) + ")."
            };
        }

        /// <summary>OccultWatcher's folder, from its registry key; null when it isn't installed.</summary>
        public static string OccultWatcherLocation()
        {
            try
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(OwReportingConfig.REGISTRY_KEY))
                {
                    string path = key == null ? null : key.GetValue("InstallLocation") as string;
                    return string.IsNullOrWhiteSpace(path) ? null : path.Trim();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static IEnumerable<string> PathsIn(string settings)
        {
            if (string.IsNullOrEmpty(settings))
                return new string[0];
            return s_PathSetting.Matches(settings).Cast<Match>().Select(m => System.Net.WebUtility.HtmlDecode(m.Groups["path"].Value.Trim()))
                .Where(p => p.Length > 0 && p.IndexOfAny(Path.GetInvalidPathChars()) < 0).ToList();
        }
    }
}
