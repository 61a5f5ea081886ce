namespace Bralador.Model.Helpers
{
    using System.IO;
    using System.Net;
    using System.Runtime.Serialization.Json;
    using System.Text;

    /// <summary>
    /// Plain HTTP requests carrying an API key (header X-API-Key). A failed request throws the
    /// WebException of the request, which carries the HttpWebResponse (status and body) where the
    /// server answered.
    /// </summary>
    public static class HttpGet
    {
        public const string API_KEY_HEADER = "X-API-Key";
        public const int TIMEOUT_MS = 30000;

        public static string GetString(string url, string apiKey)
        {
            HttpWebRequest request = Create(url, apiKey);
            request.Method = "GET";
            return ReadResponse(request);
        }

        /// <summary>Posts the JSON body and returns the answer's body.</summary>
        public static string PostJson(string url, string json, string apiKey)
        {
            HttpWebRequest request = Create(url, apiKey);
            request.Method = "POST";
            request.ContentType = "application/json; charset=utf-8";
            byte[] body = Encoding.UTF8.GetBytes(json ?? string.Empty);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);

            return ReadResponse(request);
        }

        /// <summary>
        /// Sends the body (none when null) and reads the answer, whatever its status: returns the status and
        /// gives the Retry-After header and the body. Throws only where no answer came.
        /// </summary>
        public static int Exchange(HttpWebRequest request, byte[] body, string contentType, out string retryAfter, out string text)
        {
            if (body != null)
            {
                request.ContentType = contentType;
                request.ContentLength = body.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(body, 0, body.Length);
            }

            HttpWebResponse answer = null;
            try
            {
                try
                {
                    answer = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    answer = ex.Response as HttpWebResponse;
                    if (answer == null)
                        throw;
                }
                retryAfter = answer.Headers["Retry-After"];
                using (var reader = new StreamReader(answer.GetResponseStream(), Encoding.UTF8))
                    text = reader.ReadToEnd();
                return (int)answer.StatusCode;
            }
            finally
            {
                if (answer != null)
                    answer.Close();
            }
        }

        /// <summary>A DataContract JSON body as T; a blank body gives null.</summary>
        public static T ReadJson<T>(string body) where T : class
        {
            if (string.IsNullOrWhiteSpace(body))
                return null;
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        public static string WriteJson<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private static HttpWebRequest Create(string url, string apiKey)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = TIMEOUT_MS;
            request.Accept = "application/json";
            if (!string.IsNullOrEmpty(apiKey))
                request.Headers[API_KEY_HEADER] = apiKey;
            return request;
        }

        private static string ReadResponse(HttpWebRequest request)
        {
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return reader.ReadToEnd();
        }
    }
}
