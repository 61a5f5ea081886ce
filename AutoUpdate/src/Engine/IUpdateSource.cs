/*
 * Where update files come from: reads text, or downloads to a local file, by server-relative path.
 */
namespace AutoUpdate.Engine
{
    public interface IUpdateSource
    {
        string ReadText(string path);
        void Download(string path, string localFile);
    }
}
