namespace Bralador.Model.Numerical
{
    using System;

    /// <summary>
    /// The check of a fit against the event's prediction.
    /// </summary>
    public class PredictionCheck
    {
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
