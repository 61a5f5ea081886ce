namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;
    using System.Runtime.Serialization;

    /// <summary>
    /// The observation a report is about: object, star, observer, site and event date
    /// (yyyy-MM-dd). Kept in the .tota.xml beside the light curve (XmlSerializer).
    /// </summary>
    [DataContract]
    public class OccRepObservation
    {
        [DataMember] public int? AstNo;
        [DataMember] public string AstName;
        [DataMember] public string StarName;
        [DataMember] public string ObserverEmail;
        [DataMember] public string SiteName;
        [DataMember] public string EventDate;
        [DataMember] public string ObserverNames;

        /// <summary>
        /// The asteroid number is given as text; one that isn't a positive whole number leaves
        /// AstNo null. Blank names are kept as null.
        /// </summary>
        public static OccRepObservation Create(string asteroidNumber, string asteroidName, string starName,
            string email, string siteName, DateTime eventDate, string observerNames)
        {
            int number;
            return new OccRepObservation
            {
                AstNo = int.TryParse((asteroidNumber ?? string.Empty).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number) && number > 0
                    ? number : (int?)null,
                AstName = Trimmed(asteroidName),
                StarName = Trimmed(starName),
                ObserverEmail = Trimmed(email),
                SiteName = Trimmed(siteName),
                EventDate = eventDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                ObserverNames = Trimmed(observerNames)
            };
        }

        private static string Trimmed(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }
    }

    /// <summary>
    /// OccRep's state of a report of an observation: None (no report), Draft, Submitted,
    /// Amended, InReview, InProcess or Processed.
    /// </summary>
    [DataContract]
    public class OccRepReport
    {
        [DataMember] public string Id;
        [DataMember] public string Status;
        [DataMember] public int? SubmissionNo;
        [DataMember] public string SubmittedUtc;
        [DataMember] public string ViewUrl;
        [DataMember] public bool? Yours;
        [DataMember] public int? YourReports;
        [DataMember] public string[] YourSites;

        public bool IsYours { get { return Yours == true; } }

        public DateTime? SubmittedTimeUtc { get { return OccRepClient.ParseUtc(SubmittedUtc); } }

        public bool HasStatus(string status)
        {
            return string.Equals(Status, status, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>One of the user's reports as OccRep lists them.</summary>
    [DataContract]
    public class OccRepMyReport
    {
        [DataMember] public string Region;
        [DataMember] public string Id;
        [DataMember] public int? SubmissionNo;
        [DataMember] public int? AstNo;
        [DataMember] public string AstName;
        [DataMember] public string StarName;
        [DataMember] public string ObserverEmail;
        [DataMember] public string SiteName;
        [DataMember] public string EventDate;
        [DataMember] public string Status;
        [DataMember] public string Result;
        [DataMember] public string SubmittedUtc;
        [DataMember] public string ProcessedUtc;
        [DataMember] public string ViewUrl;
    }
}
