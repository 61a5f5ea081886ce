/*
 * Fetches update files over HTTP or HTTPS below a base URL, with 30-second timeouts and caching
 * turned off. Each download is checked against the length the server announced.
 */
namespace AutoUpdate.Engine
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;

    public class HttpUpdateSource : IUpdateSource
    {
        private const int TIMEOUT_MS = 30000;
        private readonly string m_Location;

        public HttpUpdateSource(string location)
        {
            m_Location = location.TrimEnd('/');
        }

        public string ReadText(string path)
        {
            using (var response = Open(path))
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public void Download(string path, string localFile)
        {
            using (var response = Open(path))
            using (var source = response.GetResponseStream())
            using (var target = new FileStream(localFile, FileMode.Create))
            {
                source.CopyTo(target);
                // ContentLength is -1 when the server sends no length, and then nothing is
                // checked. Otherwise a short body, e.g. 500 of 1000 bytes, throws, which lets the
                // engine's Retry try again.
                if (response.ContentLength >= 0 && target.Length != response.ContentLength)
                    throw new IOException(string.Format("{0}: {1} of {2} bytes received",
                        path, target.Length, response.ContentLength));
            }
        }

        private WebResponse Open(string path)
        {
            var request = (HttpWebRequest)WebRequest.Create(new Uri(m_Location + "/" + path.TrimStart('/')));
            // Timeout bounds getting the response, while ReadWriteTimeout bounds each read of the
            // body stream.
            request.Timeout = TIMEOUT_MS;
            request.ReadWriteTimeout = TIMEOUT_MS;
            // Asks caches between here and the server to revalidate, so a changed manifest is not
            // served stale.
            request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
            return request.GetResponse();
        }
    }
}
