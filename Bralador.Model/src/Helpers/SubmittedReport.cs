namespace Bralador.Model.Helpers
{
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.Serialization;

    /// <summary>
    /// One report on the user's list of submitted reports (SubmittedReports.json).
    /// </summary>
    [DataContract]
    public class SubmittedReport
    {
        public const string OCCREP = "OccRep";
        public const string IOTA_HUB = "IotaHub";

        [DataMember(Order = 1)] public string System;
        [DataMember(Order = 2)] public string Region;
        [DataMember(Order = 3)] public string ReportId;
        [DataMember(Order = 4)] public int? SubmissionNo;
        [DataMember(Order = 5)] public int? AstNo;
        [DataMember(Order = 6)] public string AstName;
        [DataMember(Order = 7)] public string StarName;
        [DataMember(Order = 8)] public string ObserverEmail;
        [DataMember(Order = 9)] public string SiteName;
        [DataMember(Order = 10)] public string EventDate;
        [DataMember(Order = 11)] public string Status;
        [DataMember(Order = 12)] public string Result;
        [DataMember(Order = 13)] public string SubmittedUtc;
        [DataMember(Order = 14)] public string ProcessedUtc;
        [DataMember(Order = 15)] public string ViewUrl;
        [DataMember(Order = 16)] public string LcPath;
        [DataMember(Order = 17)] public string CheckedUtc;

        /// <summary>
        /// The North American region reports to IOTA Hub; every other region to OccRep.
        /// </summary>
        public static string SystemOf(string region)
        {
            return region == "NorthAmerica" ? IOTA_HUB : OCCREP;
        }

        /// <summary>
        /// The same report whether it was recorded on submission or listed by the system: the
        /// system and the report's id; without an id, the observation it reports.
        /// </summary>
        public string Key
        {
            get
            {
                if (!string.IsNullOrEmpty(ReportId))
                    return System + "|" + ReportId;

                return string.Join("|", new[]
                {
                    System, AstNo.HasValue ? AstNo.Value.ToString(CultureInfo.InvariantCulture) : string.Empty,
                    (AstName ?? string.Empty).ToUpperInvariant(), (StarName ?? string.Empty).ToUpperInvariant(),
                    (ObserverEmail ?? string.Empty).ToUpperInvariant(), (SiteName ?? string.Empty).ToUpperInvariant(), EventDate
                });
            }
        }
    }

    /// <summary>The content of SubmittedReports.json.</summary>
    [DataContract]
    public class SubmittedReportsFile
    {
        [DataMember]
        public List<SubmittedReport> Reports = new List<SubmittedReport>();
    }
}
