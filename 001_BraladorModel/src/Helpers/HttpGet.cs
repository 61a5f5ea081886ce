namespace Bralador.Model.Helpers
{
    using System.IO;
    using System.Net;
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
