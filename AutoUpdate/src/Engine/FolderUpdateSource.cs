/*
 * Serves update files from a local or network folder, mapping server paths written with '/' onto
 * Windows paths below that folder.
 */
namespace AutoUpdate.Engine
{
    using System.IO;

    public class FolderUpdateSource : IUpdateSource
    {
        private readonly string m_Folder;

        public FolderUpdateSource(string folder)
        {
            m_Folder = folder;
        }

        public string ReadText(string path)
        {
            return File.ReadAllText(Full(path));
        }

        public void Download(string path, string localFile)
        {
            File.Copy(Full(path), localFile, true);
        }

        private string Full(string path)
        {
            // Leading separators are trimmed because Path.Combine would otherwise treat the path
            // as rooted and drop the folder.
            return Path.Combine(m_Folder, path.Replace('/', '\\').TrimStart('\\'));
        }
    }
}
