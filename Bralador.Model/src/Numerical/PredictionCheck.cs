namespace Bralador.Model.Numerical
{
    using System;
    using Bralador.Model.Helpers;

    /// <summary>What a prediction check does to the fit's verdict, mildest first.</summary>
    public enum PredictionCheckEffect
    {
        None,
        /// <summary>The drop is long for the body: a note only.</summary>
        CaveatOnly,
        /// <summary>The drop is too long even for a very elongated body.</summary>
        AmendDuration,
        /// <summary>The drop is outside the time the shadow is on the Earth: not the predicted event.</summary>
        ExposeMiscalculation
    }

    /// <summary>
    /// The check of a fit against the event's prediction: the duration against the longest chord
    /// (the body's diameter crossed at the shadow's speed), and the time against the time the
    /// shadow is on the Earth, widened by three times the prediction's time error.
    /// </summary>
    public class PredictionCheck
    {
        public const double LONG_CHORD_RATIO = 1.5;
        public const double TOO_LONG_CHORD_RATIO = 2.0;
        public const double TIME_ERROR_FACTOR = 3.0;

        public bool DurationChecked;
        public double DurationSec;
        public double MaxDurationSec;
        public double ChordRatio;
        public double ChordKm;
        public double DiameterKm;
        public double? DiameterUncertaintyKm;
        public bool LongChord;
        public bool TooLongChord;

        public bool TimeChecked;
        public DateTime EventMidUtc;
        public DateTime ShadowOnEarthFrom;
        public DateTime ShadowOnEarthTo;
        public double TimeErrorSec;
        public bool OutsideWindow;
        public double OutsideBySec;

        public PredictionCheckEffect Effect;
        public string Reason = string.Empty;

        /// <summary>
        /// durationSec is the fit's duration; dTimeUtc and rTimeUtc its times, DateTime.MinValue
        /// where there are none. A time without a date (year 1) is put on the prediction's day.
        /// </summary>
        public static PredictionCheck Run(OccelmntPrediction prediction, double durationSec, DateTime dTimeUtc, DateTime rTimeUtc)
        {
            var check = new PredictionCheck();
            if (prediction == null)
                return check;

            check.DurationSec = durationSec;
            check.MaxDurationSec = prediction.MaxDurationSec;
            check.DiameterKm = prediction.AsteroidDiameterKm;
            if (check.MaxDurationSec > 0 && durationSec > 0)
            {
                check.DurationChecked = true;
                check.ChordRatio = durationSec / check.MaxDurationSec;
                check.ChordKm = durationSec * prediction.ShadowSpeedKmPerSec;
                check.TooLongChord = check.ChordRatio > TOO_LONG_CHORD_RATIO;
                check.LongChord = !check.TooLongChord && check.ChordRatio > LONG_CHORD_RATIO;
            }

            if (prediction.ShadowSpeedEarthRadiiPerHour > 0 && dTimeUtc != DateTime.MinValue && rTimeUtc != DateTime.MinValue)
            {
                check.TimeChecked = true;
                DateTime mid = dTimeUtc.AddTicks((rTimeUtc - dTimeUtc).Ticks / 2);
                if (mid.Year <= 1)
                    mid = OnThePredictionsDay(mid, prediction.EventTimeUtc);
                check.EventMidUtc = mid;
                prediction.GetShadowOnEarth(out check.ShadowOnEarthFrom, out check.ShadowOnEarthTo);
                check.TimeErrorSec = prediction.TimeErrorSec;
                double margin = TIME_ERROR_FACTOR * Math.Max(0, prediction.TimeErrorSec);
                DateTime from = check.ShadowOnEarthFrom.AddSeconds(-margin);
                DateTime to = check.ShadowOnEarthTo.AddSeconds(margin);
                if (mid < from) check.OutsideBySec = (from - mid).TotalSeconds;
                else if (mid > to) check.OutsideBySec = (mid - to).TotalSeconds;
                check.OutsideWindow = check.OutsideBySec > 0;
            }

            if (check.OutsideWindow)
            {
                check.Effect = PredictionCheckEffect.ExposeMiscalculation;
                check.Reason = string.Format("the drop is {0:0.0} s outside the time the shadow is on the Earth", check.OutsideBySec);
            }
            else if (check.TooLongChord)
            {
                check.Effect = PredictionCheckEffect.AmendDuration;
                check.Reason = string.Format("the drop lasts {0:0.00}x the predicted maximum of {1:0.00} s", check.ChordRatio, check.MaxDurationSec);
            }
            else if (check.LongChord)
            {
                check.Effect = PredictionCheckEffect.CaveatOnly;
                check.Reason = string.Format("the drop lasts {0:0.00}x the predicted maximum of {1:0.00} s", check.ChordRatio, check.MaxDurationSec);
            }

            return check;
        }

        /// <summary>
        /// The verdict a test is shown with after the check: outside the shadow's time it fails;
        /// a chord too long even for an elongated body is at most Doubtful; a long chord shows a
        /// Probable as Possible. Without a check the verdict is shown as it is.
        /// </summary>
        public static ShortEventTestVerdict Shown(PredictionCheck check, ShortEventTestVerdict verdict)
        {
            if (check == null)
                return verdict;
            if (check.OutsideWindow)
                return ShortEventTestVerdict.Fail;
            if (check.TooLongChord && verdict > ShortEventTestVerdict.Doubtful)
                return ShortEventTestVerdict.Doubtful;
            if (check.LongChord && verdict == ShortEventTestVerdict.Probable)
                return ShortEventTestVerdict.Possible;
            return verdict;
        }

        /// <summary>
        /// A time of day with no date (as a light curve without dates gives) put on the date that
        /// brings it nearest the predicted event time: 23:58 against an event at 00:03 goes on the
        /// day before the event.
        /// </summary>
        public static DateTime OnThePredictionsDay(DateTime timeOfDay, DateTime eventTime)
        {
            DateTime sameDay = eventTime.Date.Add(timeOfDay.TimeOfDay);
            DateTime best = sameDay;
            foreach (DateTime candidate in new[] { sameDay.AddDays(-1), sameDay.AddDays(1) })
            {
                if (Math.Abs((candidate - eventTime).Ticks) < Math.Abs((best - eventTime).Ticks))
                    best = candidate;
            }

            return DateTime.SpecifyKind(best, eventTime.Kind);
        }
    }
}
