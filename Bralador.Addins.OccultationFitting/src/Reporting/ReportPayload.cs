using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting.Reporting
{
    internal class ReportedOccultation
    {
        public string Title;
        public string Details;
        public string Url;
        public OwcMyStation[] MyStations;
        public string OwcEventId;
        public DateTime? RecordingStartUtc;
        public DateTime? RecordingEndUtc;
        public string RecordingStart;
        public string RecordingEnd;
        public double? PredictedDropFraction;

        // The occultation's prediction, when there is one.
        public OccelmntPrediction Prediction;
    }

    // A change to the occultation being reported, and whether it needs the fit redone.
    internal class ReportedOccultationChange
    {
        public ReportedOccultation Occultation;
        public bool RefitNeeded;
    }

    internal class ReportConditions
    {
        public string Clouds;
        public string Stability;
        public string ArchivedComments;
        public string ReviewerComments;
        // Corrections to the recording's timing, carried in the report alongside the times.
        public TotaReportTimingCorrections TimingCorrections;
        // The exact wording of the messages already shown, so the same messages are not
        // shown again.
        public string[] AcknowledgedMessages;
    }

    internal class ReportedEvent
    {
        public int Number;
        public string DTime;
        public string RTime;
        public DateTime? DTimeUtc;
        public DateTime? RTimeUtc;
        // The timing errors in seconds; NaN when not known.
        public double DErrorSeconds = double.NaN;
        public double RErrorSeconds = double.NaN;
        public double? DurationSeconds;
        public string Duration;
        public string Verdict;
        public Color VerdictColour;
        public bool TestFailed;
        public bool HighConfidence;
        public bool Doubtful;
        public bool Possible;
        public double? DropFraction;
        public bool Confident;
        public int FromPoint;
        public int ToPoint;
        public bool UserSelected;
        public List<ReportedStar> Stars;
        public string DoubleStarNotReported;
        public string ReviewerNote;
    }

    // The formatting of reported times, so a preview shows what is going to be sent.
    internal static class ReportedTimes
    {
        // The error is given with the precision of its own leading digit (at least two
        // decimals, at most seven), and the time's seconds with the same number of decimals.
        internal static string Format(DateTime time, double errorSeconds)
        {
            int decimals = 2;
            // Only an error below 0.01 s gains decimals, enough to reach its first digit. For
            // 0.0034, log10 is -2.47, the floor is -3, so three decimals give "0.003". Zero,
            // negative and NaN errors keep two decimals.
            if (errorSeconds > 0 && errorSeconds < 0.01)
            {
                decimals = Math.Min(7, (int)-Math.Floor(Math.Log10(errorSeconds)));
                // Rounding can carry the digit up: 0.0096 at three decimals is 0.010, so two
                // decimals are used instead and it shows as "0.01".
                if (Math.Round(errorSeconds, decimals) >= 0.01) decimals = 2;
            }
            string error = "0." + new string('0', decimals);
            // The fraction comes from the ticks (ten million a second), keeping the digits below
            // the millisecond that DateTime.Millisecond would drop.
            double seconds = time.Second + (time.Ticks % 10000000) / 1e7;
            // The seconds are padded to two integer digits, so 5.123 shows as " 5.123" and times
            // line up under each other.
            return string.Format("{0:00} {1:00} {2} ± {3}",
                time.Hour, time.Minute, seconds.ToString(error).PadLeft(decimals + 3), errorSeconds.ToString(error));
        }

        // The times a person gave, with the timing corrections applied when there are any.
        internal static string Shown(string asGiven, DateTime? time, double errorSeconds, TotaReportTimingCorrections corrections)
        {
            // The text as given is kept whenever a corrected time can't be built: no corrections,
            // no UTC time, or an unknown (NaN) error.
            if (corrections == null || !corrections.Any || !time.HasValue || double.IsNaN(errorSeconds)) return asGiven;
            return Format(corrections.Apply(time.Value), corrections.ApplyToError(errorSeconds));
        }
    }

    internal class ReportedStar
    {
        public ReportedEvent Event;
        public string Letter;
        public string DTime;
        public string RTime;
        // The timing errors in seconds; NaN when not known.
        public double DErrorSeconds = double.NaN;
        public double RErrorSeconds = double.NaN;
        public string Duration;
        public DateTime? DTimeUtc;
        public DateTime? RTimeUtc;
        public string Note;
    }
}
