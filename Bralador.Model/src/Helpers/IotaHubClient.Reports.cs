namespace Bralador.Model.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;

    /// <summary>One observation as the hub holds it.</summary>
    [DataContract]
    public class IotaHubObservation
    {
        [DataMember(Name = "id")]
        public string Id;
        // draft, submitted, amended, in_review or processed
        [DataMember(Name = "status")]
        public string Status;
        [DataMember(Name = "web_url")]
        public string WebUrl;
        [DataMember(Name = "submitted_at")]
        public string SubmittedAt;
        [DataMember(Name = "amendment_count")]
        public int AmendmentCount;

        public bool IsSubmitted
        {
            get { return Status == "submitted" || Status == "amended"; }
        }

        /// <summary>Taken up by the hub's reviewers: it can no longer be changed.</summary>
        public bool IsLocked
        {
            get { return Status == "in_review" || Status == "processed"; }
        }

        public DateTime? SubmittedUtc
        {
            get { return OccRepClient.ParseUtc(SubmittedAt); }
        }
    }

    /// <summary>The hub's answer about an observation: none, the observer's own, or another observer's.</summary>
    [DataContract]
    public class IotaHubCheck
    {
        [DataMember(Name = "is_yours")]
        public bool IsYours;
        [DataMember(Name = "observation")]
        public IotaHubObservation Observation;
    }

    public enum IotaHubOutcome
    {
        Submitted,
        Amended,
        // the files are on the hub, but the hub didn't take the submission: the draft waits there
        DraftLeft,
        // the observer chose not to amend the earlier report
        Declined
    }

    public class IotaHubSubmitResult
    {
        public IotaHubOutcome Outcome;
        public string Message;
        public IotaHubObservation Observation;
    }

    /// <summary>One file of a report and the slot the hub keeps it in.</summary>
    public class IotaHubFile
    {
        public string Slot;
        public string Path;
        public string UploadName;
    }

    /// <summary>A report for the hub: the observation's identity and its files.</summary>
    [DataContract]
    public class IotaHubReport
    {
        [DataMember(Name = "asteroid_number")]
        public string AsteroidNumber;
        [DataMember(Name = "asteroid_name")]
        public string AsteroidName;
        [DataMember(Name = "star_catalogue")]
        public string StarCatalogue;
        [DataMember(Name = "star_number")]
        public string StarNumber;
        // yyyy-MM-dd
        [DataMember(Name = "event_date")]
        public string EventDate;
        [DataMember(Name = "station")]
        public string Station;

        public List<IotaHubFile> Files = new List<IotaHubFile>();

        // the slots, by the ending of the bundle's file names (the longest endings first)
        private static readonly string[][] SLOTS =
        {
            new[] { ".tota.png", "screenshot" },
            new[] { ".tota.txt", "fit_log" },
            new[] { ".tota.xml", "sidecar" },
            new[] { ".lc.png", "light_curve_image" },
            new[] { ".json", "report" },
            new[] { ".csv", "light_curve_csv" },
            new[] { ".lc", "light_curve" }
        };

        /// <summary>
        /// The report of a bundle's folder (as ReportBundle.Create lays it out: prefix.json and the files named from prefix):
        /// the identity from the report file, each file in its slot; the user's attachments go as attachments.
        /// </summary>
        public static IotaHubReport FromBundleFolder(string folder, string prefix)
        {
            string reportPath = System.IO.Path.Combine(folder, prefix + ".json");
            if (!File.Exists(reportPath))
                throw new FileNotFoundException("The report file " + System.IO.Path.GetFileName(reportPath) + " isn't in the report's folder.", reportPath);
            TotaReport report = TotaReportJson.Read(File.ReadAllText(reportPath));

            string catalogue, number;
            TotaReportJson.SplitStar(string.Join(" ", new[] { report.StarCatalogue, report.StarNumber }.Where(x => !string.IsNullOrWhiteSpace(x))), out catalogue, out number);
            var hubReport = new IotaHubReport
            {
                AsteroidNumber = report.AsteroidNumber.HasValue ? report.AsteroidNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                AsteroidName = report.AsteroidName,
                StarCatalogue = string.IsNullOrEmpty(catalogue) ? null : catalogue,
                StarNumber = number,
                EventDate = report.EventDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Station = string.IsNullOrWhiteSpace(report.Station) ? null : report.Station.Trim()
            };

            foreach (string path in Directory.GetFiles(folder).OrderBy(x => x, StringComparer.Ordinal))
            {
                string name = System.IO.Path.GetFileName(path);
                string[] slot = name.IndexOf("_attch", StringComparison.Ordinal) >= 0
                    ? new[] { string.Empty, "attachment" }
                    : SLOTS.FirstOrDefault(x => name.EndsWith(x[0], StringComparison.OrdinalIgnoreCase));
                if (slot != null)
                    hubReport.Files.Add(new IotaHubFile { Slot = slot[1], Path = path, UploadName = name });
            }
            return hubReport;
        }
    }
}
