namespace AutoUpdate
{
    using System.IO;
    using System.IO.Compression;

    public static class ZipUnzip
    {
        /// <summary>
        /// Extracts every entry of zip under folder, keeping the entries' sub-folders. With
        /// overwrite, a file already there is replaced.
        /// </summary>
        public static void UnZip(string zip, string folder, bool overwrite)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    var path = Path.Combine(folder, entry.FullName);
                    // An entry with an empty name is a folder.
                    if (entry.Name.Length == 0)
                    {
                        Directory.CreateDirectory(path);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entry.ExtractToFile(path, overwrite);
                }
            }
        }
    }
}
