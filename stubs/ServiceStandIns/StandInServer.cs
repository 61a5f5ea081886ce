// A STAND-IN (see Program.cs): the loopback HTTP server the four service stand-ins share, their data file, and JSON helpers.
namespace Bralador.Stubs
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    /// <summary>The records of the data file: one a line, fields split by '|', '#' starts a comment.</summary>
    public class StandInData
    {
        public readonly List<string[]> Records = new List<string[]>();

        public static StandInData Load(string path)
        {
            var data = new StandInData();
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal))
                    continue;
                data.Records.Add(line.Split('|').Select(x => x.Trim()).ToArray());
            }
            return data;
        }

        public IEnumerable<string[]> Of(string kind)
        {
            return Records.Where(r => r[0] == kind);
        }

        /// <summary>"yyyy-MMM-dd, HH:mm:ss" or "today-N HH:mm:ss" (N days before today, UTC).</summary>
        public static DateTime Time(string text)
        {
            Match relative = Regex.Match(text, @"^today-(?<days>\d+)\s+(?<time>\d{2}:\d{2}:\d{2})$");
            if (relative.Success)
                return DateTime.UtcNow.Date.AddDays(-int.Parse(relative.Groups["days"].Value, CultureInfo.InvariantCulture))
                    .Add(TimeSpan.Parse(relative.Groups["time"].Value, CultureInfo.InvariantCulture));
            return DateTime.SpecifyKind(DateTime.ParseExact(text, "yyyy-MMM-dd, HH:mm:ss", CultureInfo.InvariantCulture), DateTimeKind.Utc);
        }
    }

    public class StandInReply
    {
        public int Status = 200;
        public string ContentType = "application/json; charset=utf-8";
        public string Body = string.Empty;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public static StandInReply Json(int status, string body)
        {
            return new StandInReply { Status = status, Body = body };
        }
    }

    public abstract class StandInServer
    {
        private HttpListener m_Listener;

        protected readonly StandInData Data;
        protected readonly object Lock = new object();

        protected StandInServer(StandInData data)
        {
            Data = data;
        }

        public string Url { get; private set; }

        public static StandInServer Create(string service, StandInData data)
        {
            switch ((service ?? string.Empty).ToLowerInvariant())
            {
                case "owc": return new OwcStandIn(data);
                case "horizons": return new HorizonsStandIn(data);
                case "occrep": return new OccRepStandIn(data);
                case "iotahub": return new IotaHubStandIn(data);
                default: return null;
            }
        }

        /// <summary>Listens on http://127.0.0.1:port/ only, each request answered on a pool thread.</summary>
        public void Start(int port)
        {
            Url = string.Format(CultureInfo.InvariantCulture, "http://127.0.0.1:{0}/", port);
            m_Listener = new HttpListener();
            m_Listener.Prefixes.Add(Url);
            m_Listener.Start();
            var thread = new Thread(Listen) { IsBackground = true, Name = GetType().Name };
            thread.Start();
        }

        public void Stop()
        {
            try
            {
                m_Listener.Stop();
                m_Listener.Close();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Listen()
        {
            while (m_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            StandInReply reply;
            try
            {
                byte[] body;
                using (var memory = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(memory);
                    body = memory.ToArray();
                }
                lock (Lock)
                    reply = Handle(context.Request, context.Request.Url.AbsolutePath.TrimStart('/'), body)
                            ?? StandInReply.Json(404, "{\"error\":\"not found\"}");
            }
            catch (Exception ex)
            {
                reply = StandInReply.Json(500, "{\"error\":" + Json.Quote(ex.Message) + "}");
            }

            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.Body ?? string.Empty);
                context.Response.StatusCode = reply.Status;
                context.Response.ContentType = reply.ContentType;
                foreach (KeyValuePair<string, string> header in reply.Headers)
                    context.Response.Headers[header.Key] = header.Value;
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.OutputStream.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>The answer to one request (path without the leading '/'); null for 404.</summary>
        protected abstract StandInReply Handle(HttpListenerRequest request, string path, byte[] body);
    }

    /// <summary>Enough JSON for the stand-ins: writing objects, and reading a member of a request's object.</summary>
    public static class Json
    {
        public static string Quote(string text)
        {
            if (text == null)
                return "null";
            var quoted = new StringBuilder("\"");
            foreach (char c in text)
            {
                if (c == '"' || c == '\\')
                    quoted.Append('\\').Append(c);
                else if (c < ' ')
                    quoted.AppendFormat(CultureInfo.InvariantCulture, "\\u{0:x4}", (int)c);
                else
                    quoted.Append(c);
            }
            return quoted.Append('"').ToString();
        }

        /// <summary>An object of name, value pairs: strings are quoted, numbers and booleans written as JSON, null as null;
        /// a value of type Raw is written as it is.</summary>
        public static string Object(params object[] pairs)
        {
            var members = new List<string>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
                members.Add(Quote((string)pairs[i]) + ":" + Value(pairs[i + 1]));
            return "{" + string.Join(",", members) + "}";
        }

        public static string Array(IEnumerable<string> items)
        {
            return "[" + string.Join(",", items) + "]";
        }

        private static string Value(object value)
        {
            if (value == null)
                return "null";
            if (value is Raw)
                return ((Raw)value).Text;
            if (value is bool)
                return (bool)value ? "true" : "false";
            if (value is string)
                return Quote((string)value);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public class Raw
        {
            public readonly string Text;

            public Raw(string text)
            {
                Text = text;
            }
        }

        /// <summary>The first member of that name in the JSON text (string, number, true, false), or null.</summary>
        public static string Member(string json, string name)
        {
            Match match = Regex.Match(json ?? string.Empty, "\"" + Regex.Escape(name) + "\"\\s*:\\s*(\"(?<s>(\\\\.|[^\"\\\\])*)\"|(?<v>[-\\w.+]+))");
            if (!match.Success)
                return null;
            if (match.Groups["s"].Success)
                return Regex.Unescape(match.Groups["s"].Value);
            return match.Groups["v"].Value == "null" ? null : match.Groups["v"].Value;
        }
    }
}
