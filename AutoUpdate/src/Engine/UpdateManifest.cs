/*
 * Turns the manifest XML into an UpdateManifest. Each Update or ModuleUpdate element becomes a
 * ManifestModule holding its File children, and an AutoUpdate element describes the updater's own
 * file and version. Every local path is normalized and checked by CheckLocalPath, and files to
 * install must carry a size and a lowercase SHA-256 that UpdateEngine verifies later. A malformed
 * document, path, number or hash stops parsing with an UpdateException whose message is shown to
 * the user.
 */
namespace AutoUpdate.Engine
{
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml;

    public class ManifestFile
    {
        public const string ACTION_DELETE = "DeleteIfExists";

        /// <summary>Where it is on the server.</summary>
        public string ServerPath;
        /// <summary>Where it is in the Bralador folder.</summary>
        public string LocalPath;
        /// <summary>
        /// When set, the server file is a zip. Size and Sha256 then describe the unpacked file,
        /// because Fetch checks the target after unpacking.
        /// </summary>
        public bool Archived;
        public bool Delete;
        /// <summary>
        /// Delete entries don't read these, so they keep 0 and null.
        /// </summary>
        public long Size;
        public string Sha256;

        internal static ManifestFile Parse(XmlElement element)
        {
            var file = new ManifestFile()
            {
                ServerPath = element.GetAttribute("Path"),
                Archived = string.Equals(element.GetAttribute("Archived"), "true", System.StringComparison.OrdinalIgnoreCase),
                Delete = element.GetAttribute("Action") == ACTION_DELETE,
            };

            var local = element.GetAttribute("LocalPath");
            // Without a LocalPath, the last segment of the server path is used: "bin/x.dll" gives
            // "x.dll". This runs before ReadSizeAndHash, whose error message needs LocalPath.
            file.LocalPath = CheckLocalPath(local.Length > 0 ? local : file.ServerPath.Split('/', '\\').Last());

            if (!file.Delete)
            {
                file.ReadSizeAndHash(element);
                if (file.ServerPath.Length == 0)
                    throw new UpdateException("The update information is incomplete (a file without a path).");
            }

            return file;
        }

        internal void ReadSizeAndHash(XmlElement element)
        {
            // NumberStyles.None accepts digits only, so a missing size, a sign or whitespace
            // fails. The hash must then be exactly 64 lowercase hex digits.
            Sha256 = element.GetAttribute("Sha256").Trim().ToLowerInvariant();
            if (!long.TryParse(element.GetAttribute("Size"),
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out Size)
             || !System.Text.RegularExpressions.Regex.IsMatch(Sha256, "^[0-9a-f]{64}$"))
                throw new UpdateException("The update information is incomplete (no size or hash for " +
                    LocalPath + ").");
        }

        /// <summary>
        /// Normalizes to a backslash-separated relative path. It rejects an empty path, blank
        /// segments, segments made only of dots or spaces such as "..", invalid characters and ':'.
        /// "/bin/../x.dll" becomes "bin\..\x.dll" and fails on "..", so Path.Combine with the
        /// folder stays below it.
        /// </summary>
        internal static string CheckLocalPath(string path)
        {
            var result = path.Replace('/', '\\').TrimStart('\\');
            var parts = result.Split('\\');

            if (result.Length == 0
             || parts.Any(p => p.Trim().Length == 0 || p.Trim('.', ' ').Length == 0)
             || result.IndexOfAny(Path.GetInvalidPathChars()) >= 0
             || result.Contains(":"))
                throw new UpdateException("The update information has a wrong path: " + path);

            return result;
        }
    }

    public class ManifestModule
    {
        public bool IsMain;
        public string Name;
        public string ReleaseDate;
        public ReleaseVersion Version;
        /// <summary>
        /// The file whose version MakePlan checks for this module, relative to the folder.
        /// </summary>
        public string File;
        public bool MustExist;
        public List<ManifestFile> Files = new List<ManifestFile>();
    }

    public class UpdateManifest
    {
        /// <summary>
        /// If several Update elements appear, the last one is kept here, while every one is still
        /// added to Modules.
        /// </summary>
        public ManifestModule Main;
        public ManifestFile Updater;
        public int UpdaterVersion;

        public List<ManifestModule> Modules = new List<ManifestModule>();

        public static UpdateManifest Parse(string xml)
        {
            // With no resolver, external DTDs and entities are not fetched while loading.
            var doc = new XmlDocument() { XmlResolver = null };

            try
            {
                // A leading byte-order mark left in the decoded text would otherwise make LoadXml
                // fail.
                doc.LoadXml(xml.TrimStart('\uFEFF'));
            }
            catch (XmlException error)
            {
                throw new UpdateException("The update information couldn't be read. " +
                    "Please check the internet connection.", error);
            }

            var manifest = new UpdateManifest();

            foreach (var element in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                if (element.Name == "Update" || element.Name == "ModuleUpdate")
                {
                    var module = ParseModule(element);
                    manifest.Modules.Add(module);
                    if (module.IsMain)
                        manifest.Main = module;
                }
                else if (element.Name == "AutoUpdate")
                {
                    var archived = element.GetAttribute("ArchivedPath");
                    var server = element.GetAttribute("Path");
                    manifest.UpdaterVersion = ParseNumber(element.GetAttribute("Version"));

                    manifest.Updater = new ManifestFile()
                    {
                        ServerPath = archived.Length > 0 ? archived : server,
                        Archived = archived.Length > 0,
                        LocalPath = ManifestFile.CheckLocalPath(server)
                    };
                    manifest.Updater.ReadSizeAndHash(element);
                }
            }

            // A main module is required because MakePlan compares against Main.Version.
            if (manifest.Main == null)
                throw new UpdateException("The update information couldn't be read. " +
                    "Please check the internet connection.");

            return manifest;
        }

        private static ManifestModule ParseModule(XmlElement element)
        {
            // the old Update element has no module name: it is the main one
            bool main = element.Name == "Update";
            var module = new ManifestModule();

            module.IsMain = main;
            module.Name = element.GetAttribute("ModuleName");
            module.ReleaseDate = element.GetAttribute("ReleaseDate");
            module.Version = new ReleaseVersion(ParseNumber(element.GetAttribute("Version")),
                main ? element.GetAttribute("Beta") : null);
            // Normalized like local paths, but not checked by CheckLocalPath.
            module.File = element.GetAttribute("File").Replace('/', '\\').TrimStart('\\');
            module.MustExist = string.Equals(element.GetAttribute("MustExist"), "true", System.StringComparison.OrdinalIgnoreCase);
            module.Files = element.ChildNodes.OfType<XmlElement>()
                .Where(e => e.Name == "File")
                .Select(ManifestFile.Parse)
                .ToList();

            return module;
        }

        /// <summary>
        /// Digits only, so a missing attribute ("") or a negative value throws.
        /// </summary>
        private static int ParseNumber(string text)
        {
            int result;
            if (!int.TryParse(text, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture, out result))
                throw new UpdateException("The update information has a wrong version: " + text);
            return result;
        }
    }
}
