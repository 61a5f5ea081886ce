/*
 * Holds the data of an occultation timing report as plain public fields, plus a few helpers that
 * compute derived values from them. TotaReport is the root: it carries observer, site, equipment,
 * recording and light-curve details, lists of D/R event timings and of double-star analyses, and
 * an optional set of timing corrections. TotaReportTimingCorrections turns its nullable fields
 * into one signed time shift, an enlarged error, and a one-line text summary; each member reads
 * the current field values when called, so fields must be set first. TotaReportMagnitudeHint.From
 * derives magnitudes for two stars from their fractional light drops, and TotaReportEventCheck
 * records which parts of a reported event differ from a fitted one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Bralador.Model.Helpers
{
    /// <summary>
    /// Root of the report; most fields are nullable or null by default so that unknown values stay
    /// distinguishable from zero, while the list fields start empty and never null.
    /// </summary>
    public class TotaReport
    {
        public const int FORMAT_VERSION = 1;

        public DateTime EventDate;
        public List<string> ObserverNames = new List<string>();
        public DateTime? PredictedTimeAtSiteUtc;
        public int? AsteroidNumber;
        public string AsteroidName;
        public string StarCatalogue;
        public string StarNumber;
        public bool MoreObserversThanListed;
        public string SiteLocation;
        public double? Longitude;
        public double? Latitude;
        public double? AltitudeMetres;
        public string Datum;
        public double? ApertureCm;
        public string TelescopeType;
        public string TimingSource;
        public string TimingDevice;
        public string Stability;
        public string Transparency;
        public string Comments;
        public string GeneratorVersion;
        public string Email;
        public string ReviewerComments;

        public string Region;
        public string Station;
        public int? StationNo;
        public double? StationLongitude;
        public double? StationLatitude;
        public double? StationAltitudeM;

        /// <summary>
        /// Defaults to true, so a report that never sets this field counts as positive.
        /// </summary>
        public bool Positive = true;
        public string Camera;
        public string CameraModelForDelays;
        public string InstrumentalDelays;
        public int? IntegratedFrames;
        public double? ExposureSeconds;
        public string VideoSystem;
        public string VideoFileFormat;
        public bool? EmbeddedTimestamps;
        public bool? ReliableTimeBase;
        public bool FittedInTime;
        public bool? WindowsClockTimestamps;
        public double? AcquisitionDelayMs;
        public double? ReferenceTimeToUtcOffsetMs;
        public bool? DelaysEnteredAtReport;
        public double? TimestampJitter3SigmaMs;
        public int? TimestampJitterFrames;
        public string Shutter;
        public string RollingCorrections;
        public double? LineDelayMs;
        public double? TotalTimingCorrectionMs;
        public int? StarLine;
        public int? FrameHeight;
        public double? ReadoutTimeMs;
        public double? ReadoutErrorMs;
        public double? ReadoutCorrectionMs;
        /// <summary>
        /// Starts empty rather than null, like the other lists on this class.
        /// </summary>
        public List<string> AcknowledgedMessages = new List<string>();

        public const string SHUTTER_GLOBAL = "Global";
        public const string SHUTTER_ROLLING = "Rolling";

        public const string ROLLING_LINE_DELAY = "LineDelay";
        public const string ROLLING_TOTAL_TIMING_CORRECTION = "TotalTimingCorrection";
        public const string ROLLING_COMBINED_LINE_DELAY = "CombinedLineDelay";
        public const string ROLLING_SEPARATE_LINE_DELAY = "SeparateLineDelay";
        public const string ROLLING_FRAME_CENTER = "FrameCenter";
        public const string ROLLING_READOUT_CORRECTION = "ReadoutCorrection";

        public string LightCurveFile;
        public int? LightCurvePoints;
        public int? ComparisonStars;
        public int? LightCurveFramesFrom;
        public int? LightCurveFramesTo;

        public DateTime? RecordingStartUtc;
        public DateTime? RecordingEndUtc;

        public string PredictionSource;
        public string OwcEventId;

        /// <summary>
        /// Has no initializer and stays null until assigned, so it must be checked before use.
        /// </summary>
        public TotaReportTimingCorrections TimingCorrections;

        public string GeneratorApplication = "Bralador";
        public string GeneratorAddin = "TOTA";

        /// <summary>
        /// Each entry pairs a D and an R time with their errors; the DoubleStars entries hold their
        /// own EventA and EventB numbers.
        /// </summary>
        public List<TotaReportEvent> Events = new List<TotaReportEvent>();
        public string TimingMethod = "VideoFrameAnalysis";

        public List<TotaReportDoubleStar> DoubleStars = new List<TotaReportDoubleStar>();
    }

    public class TotaReportTimingCorrections
    {
        public const string ERRORS_COMBINED = "quadrature";

        public System.Nullable<double> OffsetSeconds;       // signed, added to every event time
        public string OffsetReason;
        public System.Nullable<double> ExtraErrorMs;        // added in quadrature to each error, never replacing
        public string ExtraErrorReason;
        public System.Nullable<double> AcquisitionDelayMs;
        public System.Nullable<double> ReferenceTimeToUtcOffsetMs;

        /// <summary>
        /// AcquisitionDelayMs counts once it has a value, even zero, whereas the other three count
        /// only when non-zero (or positive for ExtraErrorMs); Describe follows the same rules.
        /// </summary>
        public bool Any =>
            (OffsetSeconds.HasValue && OffsetSeconds.Value != 0) ||
            (ExtraErrorMs.HasValue && ExtraErrorMs.Value > 0) ||
            AcquisitionDelayMs.HasValue ||
            (ReferenceTimeToUtcOffsetMs.HasValue && ReferenceTimeToUtcOffsetMs.Value != 0);

        /// <summary>The one signed shift to apply to a timestamp, in seconds — OffsetSeconds
        /// plus the acquisition delay and reference-time offset corrections.</summary>
        public double ShiftSeconds =>
            (OffsetSeconds ?? 0) +
            (-(AcquisitionDelayMs ?? 0) + (ReferenceTimeToUtcOffsetMs ?? 0)) / 1000.0;

        public DateTime Apply(DateTime time)
        {
            // Example: OffsetSeconds 0.5, AcquisitionDelayMs 40 and ReferenceTimeToUtcOffsetMs 10
            // give 0.5 + (-40 + 10) / 1000 = 0.47 s, so the time moves 4,700,000 ticks later.
            double shift = ShiftSeconds;
            // A zero shift returns the input untouched; otherwise the shift is rounded to whole
            // ticks, with Math.Round's default banker's rounding at exact halves.
            return shift == 0 ? time : time.AddTicks((long)System.Math.Round(shift * TimeSpan.TicksPerSecond));
        }

        /// <summary>
        /// Errors are in seconds here while ExtraErrorMs is in milliseconds, hence the division
        /// below.
        /// </summary>
        public double ApplyToError(double errorSeconds)
        {
            // A missing, zero or negative extra error leaves the error unchanged.
            if (!(ExtraErrorMs.HasValue && ExtraErrorMs.Value > 0)) return errorSeconds;
            double e = ExtraErrorMs.Value / 1000.0;
            // Adds in quadrature: 0.03 s with 40 ms extra gives sqrt(0.0009 + 0.0016) = 0.05 s.
            return System.Math.Sqrt(errorSeconds * errorSeconds + e * e);
        }

        public string Describe()
        {
            // Phrases are added in a fixed order and joined with "; ", so no corrections yield an
            // empty string.
            var bits = new List<string>();
            if (AcquisitionDelayMs.HasValue)
            {
                // A zero delay is still listed, matching Any.
                bits.Add(string.Format(CultureInfo.InvariantCulture,
                    "Acquisition Delay {0:0.0##} ms entered at report", AcquisitionDelayMs.Value));
            }
            if (ReferenceTimeToUtcOffsetMs.HasValue && ReferenceTimeToUtcOffsetMs.Value != 0)
            {
                // The section format forces an explicit sign: 3 prints "+3.0" and -12.5 prints
                // "-12.5".
                bits.Add(string.Format(CultureInfo.InvariantCulture,
                    "Windows Clock Correction {0:+0.0##;-0.0##} ms entered at report", ReferenceTimeToUtcOffsetMs.Value));
            }
            if (OffsetSeconds.HasValue && OffsetSeconds.Value != 0)
            {
                // 0.25 prints "+0.250"; the reason is trimmed and added in parentheses only when
                // it is not blank.
                bits.Add(string.Format(CultureInfo.InvariantCulture, "times {0:+0.000;-0.000} s", OffsetSeconds.Value)
                    + (string.IsNullOrWhiteSpace(OffsetReason) ? string.Empty : " (" + OffsetReason.Trim() + ")"));
            }
            if (ExtraErrorMs.HasValue && ExtraErrorMs.Value > 0)
            {
                // One decimal at most, so 12.34 prints "12.3".
                bits.Add(string.Format(CultureInfo.InvariantCulture, "± {0:0.#} ms added to the errors", ExtraErrorMs.Value)
                    + (string.IsNullOrWhiteSpace(ExtraErrorReason) ? string.Empty : " (" + ExtraErrorReason.Trim() + ")"));
            }
            return string.Join("; ", bits);
        }
    }

    public class TotaReportDoubleStar
    {
        public const string ARRANGEMENT_OVERLAPPING = "ABAB";
        public const string ARRANGEMENT_NESTED = "ABBA";
        public const string ARRANGEMENT_BACK_TOGETHER = "AB-together-at-R";
        public const string ARRANGEMENT_GONE_TOGETHER = "AB-together-at-D";
        public const string ARRANGEMENT_SEPARATE = "AABB";

        public const string FOUND_BY_TOTA = "TOTA";
        public const string FOUND_BY_USER_ARRANGEMENT = "UserArrangement";
        public const string FOUND_BY_USER_BOTTOM = "UserBottom";
        public const string FOUND_BY_USER_ASSISTED = "UserAssisted";

        public const string EDGES_INSTANT = "Instant";
        public const string EDGES_PHYSICAL = "Physical";

        public int EventA;
        public int EventB;
        public string Arrangement;

        public double? LightA;
        public double? LightB;
        public double? DeltaMagnitude;
        public double? LightBAtD;
        public double? LightBAtR;
        public double? DropA;
        public double? DropB;
        public double? MeasuredDrop;
        public double? PredictedDrop;

        public bool OrderingAmbiguous;
        public string FoundBy;
        public string Edges;

        public double? StarBPValue;
        public bool StarBPValueIsBound;
        public double? StarBZ;
        public int? StarBTrials;
        public string StarBVerdict;
        public bool StarBSlowEdgeFitsAsWell;
        public bool StarBStepElsewhere;
        public double? StarBDSpreadPoints;
        public double? StarBRSpreadPoints;
        public double? StarBDElsewhere;
        public double? StarBRElsewhere;
        public string StarBDoubtful;
        public double? StarBFullDisappearancePValue;
        public bool StarBFullDisappearanceLifted;

        public int? BrighterEvent;
        public int? FainterEvent;

        public List<TotaReportMagnitudeHint> MagnitudeHints = new List<TotaReportMagnitudeHint>();
    }

    public class TotaReportMagnitudeHint
    {
        public const string BAND_V = "V";
        public const string BAND_R = "R";

        public string Band;
        public double MagA;
        public double MagB;
        public double MagTogether;
        public double CatalogueMag;

        // 1.0857362047581294 × relative error; null when the relative error is missing or not finite.
        public double? MagAError;
        /// <summary>
        /// Follows the same rule as MagAError, computed from the other star's relative error.
        /// </summary>
        public double? MagBError;

        /// <summary>
        /// Builds one band's hint, or null when either drop is not positive or the star magnitude is not a number.
        /// </summary>
        /// <param name="aIsStar1">
        /// Whether the first drop is at least as deep as the second.
        /// </param>
        public static TotaReportMagnitudeHint From(
            string band, double starMag, double? asteroidMag, double drop1, double drop2,
            double? relativeError1, double? relativeError2, out bool aIsStar1)
        {
            // Assigned before the early return, so callers get a value even when the result is
            // null.
            aIsStar1 = drop1 >= drop2;
            // The negated comparisons also reject NaN drops, since any comparison with NaN is
            // false.
            if (!(drop1 > 0) || !(drop2 > 0) || double.IsNaN(starMag)) return null;

            // Sums the star's flux with the asteroid's, when its magnitude is given, so the
            // baseline is the magnitude of their combined light.
            double flux = System.Math.Pow(10, -0.4 * starMag)
                + (asteroidMag.HasValue ? System.Math.Pow(10, -0.4 * asteroidMag.Value) : 0);
            double baseline = -2.5 * System.Math.Log10(flux);

            // 1.0857362047581294 equals 2.5 / ln 10, which turns a relative flux error into a
            // magnitude error; non-finite or missing input gives null rather than a NaN error.
            System.Func<double?, double?> sigma = r =>
                r.HasValue && !double.IsNaN(r.Value) && !double.IsInfinity(r.Value)
                    ? 1.0857362047581294 * r.Value
                    : (double?)null;

            // Each drop is read as that star's share of the baseline light. With starMag 10, no
            // asteroid, and drops 0.6 and 0.4, the stars come out at about 10.555 and 10.995.
            double magStar1 = baseline - 2.5 * System.Math.Log10(drop1);
            double magStar2 = baseline - 2.5 * System.Math.Log10(drop2);
            // Star A is the deeper drop, that is the brighter star, and its error follows it;
            // MagTogether uses the summed drop, so drops of 0.6 and 0.4 give back the baseline of
            // 10.
            return new TotaReportMagnitudeHint
            {
                Band = band,
                MagA = aIsStar1 ? magStar1 : magStar2,
                MagB = aIsStar1 ? magStar2 : magStar1,
                MagAError = sigma(aIsStar1 ? relativeError1 : relativeError2),
                MagBError = sigma(aIsStar1 ? relativeError2 : relativeError1),
                MagTogether = baseline - 2.5 * System.Math.Log10(drop1 + drop2),
                CatalogueMag = starMag
            };
        }
    }

    /// <summary>
    /// Times are UTC and errors are in seconds, the unit ApplyToError expects.
    /// </summary>
    public class TotaReportEvent
    {
        public bool SecondStar;
        public DateTime DTimeUtc;
        public DateTime RTimeUtc;
        public double DErrorSeconds;
        public double RErrorSeconds;
        public double? Snr;
        public bool UserSelected;
    }

    /// <summary>
    /// Compares one reported event, identified by ReportedIndex, with a fitted counterpart through
    /// per-field flags.
    /// </summary>
    public class TotaReportEventCheck
    {
        public int ReportedIndex;
        public TotaReportEvent Fitted;
        public bool DTimeChanged;
        public bool DErrorChanged;
        public bool RTimeChanged;
        public bool RErrorChanged;
        public bool SnrChanged;

        /// <summary>
        /// A missing fitted event counts as a change, as does any single flag being set.
        /// </summary>
        public bool Changed =>
            Fitted == null || DTimeChanged || DErrorChanged || RTimeChanged || RErrorChanged || SnrChanged;
    }
}
