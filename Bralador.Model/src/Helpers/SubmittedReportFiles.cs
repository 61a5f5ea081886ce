namespace Bralador.Model.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;

    /// <summary>The files of a submitted report, kept beside the light curve when the observer wants them.</summary>
    public static class SubmittedReportFiles
    {
        /// <summary>
        /// Copies each file (its path, and its name in the upload) into a folder of its own beside the light curve,
        /// named after the light curve and the time sent; returns the folder.
        /// </summary>
        public static string Save(string lcPath, IEnumerable<KeyValuePair<string, string>> files, DateTime sentLocal)
        {
            string folder = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(lcPath)),
                string.Format(CultureInfo.InvariantCulture, "{0} submitted {1:yyyy-MM-dd HHmmss}", Path.GetFileNameWithoutExtension(lcPath), sentLocal));
            Directory.CreateDirectory(folder);
            foreach (KeyValuePair<string, string> file in files)
                File.Copy(file.Key, Path.Combine(folder, Path.GetFileName(file.Value)), true);
            return folder;
        }
    }
}
