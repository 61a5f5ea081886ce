namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>Where a part of the event's identity was read. Each place has two names, both in use.</summary>
    public enum EventIdentitySource
    {
        None = 0,
        // the object named inside the .lc file
        LightCurveFilePath = 1,
        LightCurveFile = LightCurveFilePath,
        // the .lc file's name, as a report names it
        LightCurveFileName = 2,
        LightCurveName = LightCurveFileName,
        // the folders the .lc file is in
        LightCurveFolderPath = 3,
        LightCurveFolder = LightCurveFolderPath,
        // the video's folders and file name
        VideoPath = 4,
        VideoFile = VideoPath
    }

    /// <summary>What a file's path tells of the event: a date, the local time the recording started, the objects.</summary>
    public class VideoPathInfo
    {
        private static readonly Regex s_Date = new Regex(@"(?<!\d)(?<y>(?:19|20)\d{2})(?<sep>[-_.]?)(?<m>0[1-9]|1[0-2])\k<sep>(?<d>0[1-9]|[12]\d|3[01])(?!\d)");
        private static readonly Regex s_Time = new Regex(@"(?<!\d)(?<h>[01]\d|2[0-3])(?<sep>[-_.:h]?)(?<m>[0-5]\d)\k<sep>(?<s>[0-5]\d)(?!\d)");
        private static readonly Regex s_NumberAndName = new Regex(@"^\(?(?<number>\d{1,7})\)?[ _-]+(?<name>[A-Za-z][A-Za-z'-]{1,})(?![A-Za-z])");

        public DateTime? Date;
        public bool DateFromFileName;
        public TimeSpan? LocalTime;
        public OccultationObjectNames Names = new OccultationObjectNames();

        /// <summary>The file name is read first, then the folders from the nearest up.</summary>
        public static VideoPathInfo Parse(string path)
        {
            var info = new VideoPathInfo();
            if (string.IsNullOrWhiteSpace(path))
                return info;

            string[] parts = path.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray();
            for (int i = 0; i < parts.Length; i++)
            {
                string part = i == 0 ? Path.GetFileNameWithoutExtension(parts[i]) : parts[i];
                Match date = s_Date.Match(part);
                if (info.Date == null && date.Success)
                {
                    info.Date = new DateTime(int.Parse(date.Groups["y"].Value, CultureInfo.InvariantCulture),
                        int.Parse(date.Groups["m"].Value, CultureInfo.InvariantCulture), int.Parse(date.Groups["d"].Value, CultureInfo.InvariantCulture));
                    info.DateFromFileName = i == 0;
                    // the recording's start, after the date
                    Match time = s_Time.Match(part, date.Index + date.Length);
                    if (time.Success)
                        info.LocalTime = new TimeSpan(int.Parse(time.Groups["h"].Value, CultureInfo.InvariantCulture),
                            int.Parse(time.Groups["m"].Value, CultureInfo.InvariantCulture), int.Parse(time.Groups["s"].Value, CultureInfo.InvariantCulture));
                }

                if (info.Names.IsEmpty)
                {
                    string text = s_Date.Replace(part, " ").Trim(' ', '_', '-');
                    OccultationObjectNames names = OccultationObjectNames.Parse(text.Replace('_', ' '));
                    Match numbered = s_NumberAndName.Match(text);
                    if (names.IsEmpty && numbered.Success)
                        names = new OccultationObjectNames { AsteroidNumber = numbered.Groups["number"].Value, AsteroidName = numbered.Groups["name"].Value };
                    info.Names = names;
                }
            }

            // with the date in a folder, the file name may still tell the time the recording started
            Match started = s_Time.Match(s_Date.Replace(Path.GetFileNameWithoutExtension(parts[0]), " "));
            if (info.Date != null && info.LocalTime == null && started.Success)
                info.LocalTime = new TimeSpan(int.Parse(started.Groups["h"].Value, CultureInfo.InvariantCulture),
                    int.Parse(started.Groups["m"].Value, CultureInfo.InvariantCulture), int.Parse(started.Groups["s"].Value, CultureInfo.InvariantCulture));
            return info;
        }
    }

    /// <summary>A light curve file named as a report names it: yyyyMMdd[_number][_name]_star(+|-)Surname.</summary>
    public class LcFileNameInfo
    {
        private static readonly Regex s_ReportName = new Regex(@"^(?<date>\d{8})_(?<objects>.+?)(?:(?<sign>[+-])|_)(?<observer>[A-Za-z][A-Za-z']*)$");

        public bool Matched;
        public DateTime? Date;
        public OccultationObjectNames Names = new OccultationObjectNames();
        public bool? IsPositive;
        public string Observer = string.Empty;

        public static LcFileNameInfo Parse(string lcPath)
        {
            var info = new LcFileNameInfo();
            if (string.IsNullOrWhiteSpace(lcPath))
                return info;

            Match match = s_ReportName.Match(Path.GetFileNameWithoutExtension(lcPath.Replace('\\', '/').Split('/').Last()));
            DateTime date;
            if (!match.Success || !DateTime.TryParseExact(match.Groups["date"].Value, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return info;

            string[] objects = match.Groups["objects"].Value.Split('_');
            bool numbered = objects[0].All(char.IsDigit);
            string rest = string.Join(" ", objects.Skip(numbered ? 1 : 0));
            OccultationObjectNames names = OccultationObjectNames.Parse(numbered ? "(" + objects[0] + ") " + rest : rest);
            // a name without a star stays the name
            if (!numbered && names.IsEmpty)
                names.AsteroidName = rest;

            info.Matched = true;
            info.Date = date;
            info.Names = names;
            info.IsPositive = match.Groups["sign"].Success ? match.Groups["sign"].Value == "+" : (bool?)null;
            info.Observer = match.Groups["observer"].Value;
            return info;
        }
    }

    /// <summary>
    /// The event a light curve is of, as far as its files tell: the object named in the .lc file, then the .lc
    /// file's name, its folders and the video's path.
    /// </summary>
    public class OccultationEventIdentity
    {
        public OccultationObjectNames FromLcFile = new OccultationObjectNames();
        public LcFileNameInfo FromLcFileName = new LcFileNameInfo();
        public VideoPathInfo FromLcPath = new VideoPathInfo();
        public VideoPathInfo FromVideoPath = new VideoPathInfo();

        public string BestAsteroidNumber = string.Empty;
        public string BestAsteroidName = string.Empty;
        public string BestStarName = string.Empty;
        public EventIdentitySource AsteroidSource;
        public DateTime? EventDate;
        public EventIdentitySource DateSource;

        /// <param name="objectInFile">the object named inside the .lc file, may be null or empty</param>
        public static OccultationEventIdentity Find(string objectInFile, string lcPath, string videoPath)
        {
            var identity = new OccultationEventIdentity
            {
                FromLcFile = OccultationObjectNames.Parse(objectInFile),
                FromLcFileName = LcFileNameInfo.Parse(lcPath),
                FromLcPath = VideoPathInfo.Parse(lcPath),
                FromVideoPath = VideoPathInfo.Parse(videoPath)
            };

            var sources = new[]
            {
                Tuple.Create(identity.FromLcFile, EventIdentitySource.LightCurveFilePath),
                Tuple.Create(identity.FromLcFileName.Names, EventIdentitySource.LightCurveFileName),
                Tuple.Create(identity.FromLcPath.Names, EventIdentitySource.LightCurveFolderPath),
                Tuple.Create(identity.FromVideoPath.Names, EventIdentitySource.VideoPath)
            };
            var best = sources.FirstOrDefault(x => !x.Item1.IsEmpty);
            if (best != null)
            {
                identity.BestAsteroidNumber = best.Item1.AsteroidNumber;
                identity.BestAsteroidName = best.Item1.AsteroidName;
                identity.BestStarName = best.Item1.StarName;
                identity.AsteroidSource = best.Item2;
                // a star found elsewhere completes an asteroid found alone
                if (identity.BestStarName.Length == 0)
                    identity.BestStarName = sources.Select(x => x.Item1.StarName).FirstOrDefault(x => x.Length > 0) ?? string.Empty;
            }

            if (identity.FromLcFileName.Date.HasValue)
            {
                identity.EventDate = identity.FromLcFileName.Date;
                identity.DateSource = EventIdentitySource.LightCurveFileName;
            }
            else if (identity.FromLcPath.Date.HasValue)
            {
                identity.EventDate = identity.FromLcPath.Date;
                identity.DateSource = EventIdentitySource.LightCurveFolderPath;
            }
            else if (identity.FromVideoPath.Date.HasValue)
            {
                identity.EventDate = identity.FromVideoPath.Date;
                identity.DateSource = EventIdentitySource.VideoPath;
            }
            return identity;
        }
    }
}
