namespace Bralador.Model.Helpers
{
    using System;
    using System.Globalization;

    /// <summary>
    /// The client of OccRep, the Australasian observation reports.
    /// </summary>
    public class OccRepClient
    {
        /// <summary>
        /// An ISO 8601 time as UTC; a time without a zone is taken as UTC. Blank or unreadable
        /// text gives null.
        /// </summary>
        public static DateTime? ParseUtc(string text)
        {
            DateTime time;
            if (string.IsNullOrWhiteSpace(text)
                || !DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out time))
                return null;

            return DateTime.SpecifyKind(time, DateTimeKind.Utc);
        }
    }
}
