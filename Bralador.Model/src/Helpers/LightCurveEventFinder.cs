/*
 * Picks out which of a list of predicted occultation events a light curve belongs to, using
 * whatever is known about it: asteroid number or name, star, day and UTC time. Find is the entry
 * point and filters the events through IsTheLightCurvesEvent. When that leaves no single
 * candidate, or when the asteroid is unknown, the time-based lookup in OccultWatcherCloud picks
 * the event. The public fields must be set before Find is called.
 */
using System;
using System.Linq;

namespace Bralador.Model.Helpers
{
    public class LightCurveEventFinder
    {
        /// <summary>
        /// The minutes value passed to every time-based lookup in Find.
        /// </summary>
        public const double MATCH_MINUTES = 30;

        public string AsteroidName = string.Empty;
        public int? AsteroidNumber;
        public string StarName = string.Empty;
        public DateTime? Day;
        public DateTime? TimeUtc;

        /// <summary>
        /// True when there is a number or a non-blank name; a name that is only spaces counts as
        /// unknown.
        /// </summary>
        public bool AsteroidKnown { get { return AsteroidNumber != null || (AsteroidName ?? string.Empty).Trim().Length > 0; } }

        // Finds the index of the light curve's event among the predicted events, or -1.
        public int Find(OwcEvent[] events)
        {
            if (events == null || events.Length == 0)
                return -1;

            // Without an asteroid, only the time can pick an event, so a missing TimeUtc gives -1.
            if (!AsteroidKnown)
                return TimeUtc == null ? -1 : OccultWatcherCloud.FindTheEventAt(events, TimeUtc.Value, MATCH_MINUTES, Day);

            // Collects the indexes of all events that agree with the known star, day and asteroid.
            int[] matching = Enumerable.Range(0, events.Length).Where(i => IsTheLightCurvesEvent(events[i])).ToArray();
            if (matching.Length == 1)
                return matching[0];

            // Several candidates with no time to split them give -1, not a guess.
            if (matching.Length > 1 && TimeUtc != null)
            {
                // The lookup works on the subset, so its index is mapped back. For example,
                // matching {2, 5, 7} and a subset result of 1 returns event 5; a negative result
                // falls through to -1.
                int bestInSubset = OccultWatcherCloud.FindTheEventAt(matching.Select(i => events[i]).ToArray(),
                                                                     TimeUtc.Value, MATCH_MINUTES, Day);
                if (bestInSubset >= 0)
                    return matching[bestInSubset];
            }

            return -1;
        }

        /// <summary>
        /// Each known detail acts as a filter. A blank star, a missing day or a missing event time
        /// is skipped, not treated as a mismatch.
        /// </summary>
        public bool IsTheLightCurvesEvent(OwcEvent ev)
        {
            if (ev == null)
                return false;

            string star = (StarName ?? string.Empty).Trim();
            if (star.Length > 0 && !OccultationObjectNames.IsSameStar(star, ev.Star))
                return false;

            // Only the dates are compared, so events up to one calendar day before or after Day
            // still pass.
            if (Day != null && ev.EventTimeUtc != null &&
                Math.Abs((ev.EventTimeUtc.Value.Date - Day.Value.Date).TotalDays) > 1)
                return false;

            if (AsteroidNumber != null)
            {
                // A stored event number decides the match outright. Otherwise a number is read
                // from the event's asteroid text. If neither gives a number, the name test below
                // decides.
                if (ev.AsteroidNumber != null)
                    return ev.AsteroidNumber.Value == AsteroidNumber.Value;

                int number;
                if (OccultWatcherCloud.TryParseAsteroidNumber(ev.Asteroid ?? string.Empty, out number))
                    return number == AsteroidNumber.Value;
            }

            string name = (AsteroidName ?? string.Empty).Trim();
            // A case-insensitive substring test, so a name such as "Eros" also matches event text
            // like "(433) Eros".
            if (name.Length > 0)
                return (ev.Asteroid ?? string.Empty).IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;

            // Reached when neither number nor name could be checked, so an event is never accepted
            // on star and day alone.
            return false;
        }
    }
}
