/*
 * Looks for events in a light curve beyond those already fitted. It can find a gap that splits one
 * fitted event into two, further full events once known ones are masked, a short transient on a
 * detrended curve, and a short dip inside a wide event's floor. Masking marks points invalid with
 * WithFlux(flux, false) over an exclusion range. That range pads each event by its transition
 * reach and a fixed margin. The masked arrays are then handed to the OccultationEventFit locators.
 * The frame-lookup binary searches require points sorted by ascending Time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
    public static class OccultationEventFinder
    {
        public const int MAX_EVENTS = 3;

        /// <summary>
        /// FindSplit keeps a split only if it passes all three of these limits: false-alarm
        /// probability at most 1e-3, delta chi-square at least 9 (three sigma squared), and
        /// recovery at least one half.
        /// </summary>
        public const double MAX_SPLIT_FALSE_ALARM = 1e-3;
        public const double MIN_SPLIT_DELTA_CHI_SQUARE = 3.0 * 3.0;
        public const double MIN_SPLIT_RECOVERY = 0.5;

        private const int MIN_DIP_POINTS = 2;
        private const int MIN_GAP_POINTS = 2;

        /// <summary>
        /// Extra frames added to each end of every exclusion range, beyond the transition padding.
        /// </summary>
        private const int EXCLUSION_MARGIN = 2;

        public const int SHORT_EVENT_MAX_WINDOW = 7;

        /// <summary>
        /// Width in points of the running median that FindShortEvent detrends with.
        /// </summary>
        public const int SHORT_EVENT_TREND_POINTS = 25;

        public const int MIN_INNER_EVENT_POINTS = 2;

        /// <summary>
        /// Tests whether the points from fitted ingress to egress fit better as dip–gap–dip than as
        /// one flat level. In that model the gap is held at the fitted baseline, and both dip
        /// pieces share one free mean. It returns null on an unusable fit, on fewer than six
        /// points, or when any threshold fails.
        /// </summary>
        public static OccultationEventSplit FindSplit(FluxPoint[] points, OccultationEventFitResult fit)
        {
            if (fit == null || !fit.Success || fit.SigmaBaseline <= 0)
                return null;

            FluxPoint[] rel = points
                .Where(p => p.IsValid && p.FrameNo >= fit.IngressFrameNo && p.FrameNo <= fit.EgressFrameNo)
                .OrderBy(p => p.FrameNo)
                .ToArray();

            int n = rel.Length;
            // Six is the least that holds two dip points, two gap points and two more dip points.
            if (n < 6) return null;

            //  Prefix sums: the flux sum and sum of squares of each subset are then
            //  O(1) to evaluate, so the pair scan below is O(n^2) instead of O(n^3).
            double[] prefSum = new double[n + 1];
            double[] prefSq = new double[n + 1];
            for (int k = 0; k < n; k++)
            {
                prefSum[k + 1] = prefSum[k] + rel[k].Flux;
                prefSq[k + 1] = prefSq[k] + rel[k].Flux * rel[k].Flux;
            }

            // Sum of squared residuals about the single mean of all n points, written as Σx² −
            // (Σx)²/n.
            double chi2One = prefSq[n] - prefSum[n] * prefSum[n] / n;
            double baseline = fit.BaselineFlux;

            double chi2Three = double.PositiveInfinity;
            int bestI = -1, bestJ = -1;
            double bestDipMean = 0, bestGapMean = 0;

            int candidates = 0;

            // The bounds keep at least two points before the gap and two after it. For n = 6 there
            // is exactly one candidate: i = 2, j = 3, so points 2–3 form the gap and points 0, 1,
            // 4 and 5 form the dip.
            for (int i = MIN_DIP_POINTS; i <= n - MIN_DIP_POINTS - MIN_GAP_POINTS; i++)
            {
                for (int j = i + MIN_GAP_POINTS - 1; j <= n - MIN_DIP_POINTS - 1; j++)
                {
                    candidates++;

                    int nGap = j - i + 1;
                    int nDip = n - nGap;

                    double gapSum = prefSum[j + 1] - prefSum[i];
                    double gapSq = prefSq[j + 1] - prefSq[i];

                    double dipSum = prefSum[n] - gapSum;
                    double dipSq = prefSq[n] - gapSq;

                    double dipMean = dipSum / nDip;
                    double gapMean = gapSum / nGap;

                    // Σ(x − baseline)² expanded so that it can be read from the prefix sums.
                    double gapChi2 = gapSq - 2 * baseline * gapSum + nGap * baseline * baseline;
                    double dipChi2 = dipSq - dipSum * dipSum / nDip;

                    double chi2 = gapChi2 + dipChi2;
                    if (chi2 < chi2Three)
                    {
                        chi2Three = chi2;
                        bestI = i;
                        bestJ = j;
                        bestDipMean = dipMean;
                        bestGapMean = gapMean;
                    }
                }
            }

            // A dip mean at or above baseline would make the recovery denominator zero or
            // negative.
            if (bestI < 0 || baseline <= bestDipMean)
                return null;

            double nEff = bestJ - bestI + 1;
            // The gap's rise over the dip, in units of the standard error of a mean over the gap's
            // points.
            double zScore = (bestGapMean - bestDipMean) * Math.Sqrt(nEff) / fit.SigmaBaseline;
            // One-sided Gaussian tail 0.5·erfc(z/√2), multiplied by the number of (i, j) pairs
            // tried as a trial correction and capped at 1.
            double far = Math.Min(1.0, candidates * 0.5 * ShortEventTest.Erfc(zScore / Math.Sqrt(2.0)));
            // Fraction of the drop that the gap climbs back. For example, with baseline 100, dip
            // 40 and gap 70 it is 30/60 = 0.5, which just passes.
            double recovery = (bestGapMean - bestDipMean) / (baseline - bestDipMean);

            var split = new OccultationEventSplit
            {
                GapFromFrame = rel[bestI].FrameNo,
                GapToFrame = rel[bestJ].FrameNo,
                DeltaChiSquare = (chi2One - chi2Three) / (fit.SigmaBaseline * fit.SigmaBaseline),
                FalseAlarmProbability = far,
                Recovery = recovery
            };

            // The negated comparisons make a NaN value fail each check.
            if (!(split.FalseAlarmProbability <= MAX_SPLIT_FALSE_ALARM)) return null;
            if (!(split.DeltaChiSquare >= MIN_SPLIT_DELTA_CHI_SQUARE)) return null;
            if (!(split.Recovery >= MIN_SPLIT_RECOVERY)) return null;

            return split;
        }

        /// <summary>
        /// Masks every successful known event, then repeatedly locates the next event on what
        /// remains. Each find is added to known and masked before the next search. The loop stops
        /// at maxCount, when nothing reaches minVerdict, or when a new fit strictly encloses a
        /// known event.
        /// </summary>
        public static List<OccultationEventFitResult> FindOtherEvents(FluxPoint[] points, IEnumerable<OccultationEventFitResult> knownEvents, OccultationEventVerdict minVerdict, FluxStatistic statistic, int maxCount)
        {
            List<OccultationEventFitResult> found = new List<OccultationEventFitResult>();
            List<OccultationEventFitResult> known = knownEvents.Where(e => e != null && e.Success).ToList();

            FluxPoint[] remaining = points;
            foreach (OccultationEventFitResult e in known)
                remaining = ExcludeEvent(remaining, e);

            while (found.Count < maxCount)
            {
                OccultationEventFitResult fit = OccultationEventFit.Locate(remaining, statistic, null, false);
                if (!fit.Success || fit.Verdict < minVerdict)
                    break;

                // A fit spanning a known event on both sides ends the whole search; it is not
                // skipped.
                if (known.Any(e => fit.IngressFrameNo < e.IngressFrameNo && fit.EgressFrameNo > e.EgressFrameNo))
                    break;

                found.Add(fit);
                known.Add(fit);
                remaining = ExcludeEvent(remaining, fit);
            }

            return found;
        }

        /// <summary>
        /// Returns null when the short locator fails, falls below minVerdict, or touches any known
        /// event's exclusion range.
        /// </summary>
        public static OccultationEventFitResult FindShortEvent(FluxPoint[] points, IEnumerable<OccultationEventFitResult> knownEvents, OccultationEventVerdict minVerdict, FluxStatistic statistic)
        {
            List<OccultationEventFitResult> known = knownEvents.Where(e => e != null && e.Success).ToList();

            //	Only the known events are excluded, so the detrending below
            //	measures the transient's own neighbourhood.
            FluxPoint[] work = points;
            foreach (OccultationEventFitResult e in known)
                work = ExcludeEvent(work, e);

            //	The detrending removes the night's gradient: without it the window
            //	locator reads the gradient as one side's floor and lands on a
            //	one-sided corner that is no event at all.
            OccultationEventFitResult fit = OccultationEventFit.LocateShort(
                Detrend(work, SHORT_EVENT_TREND_POINTS), SHORT_EVENT_MAX_WINDOW, statistic);

            if (!fit.Success || fit.Verdict < minVerdict)
                return null;

            //	A window already taken by a known event is not a second one.
            foreach (OccultationEventFitResult e in known)
            {
                int exclFrom, exclTo;
                // The range comes from the original points, not the detrended ones.
                GetExclusionRange(points, e, out exclFrom, out exclTo);

                // Overlap test widened by one frame on each side, so a window merely adjacent to a
                // range is also rejected.
                if (fit.IngressFrameNo <= exclTo + 1 && fit.EgressFrameNo >= exclFrom - 1)
                    return null;
            }

            return fit;
        }

        //	A short dip inside a wide event's own floor: the deepest run of two to five
        //	points below the event's fitted floor is located on its own.
        public static OccultationEventFitResult FindInnerShortEvent(FluxPoint[] points, OccultationEventFitResult fit, FluxStatistic statistic)
        {
            // Written as !(EventDepth > 0) so a NaN depth is rejected too.
            if (fit == null || !fit.Success || !(fit.EventDepth > 0))
                return null;

            // Only points strictly below BottomFlux − EventDepth count. For example, with
            // BottomFlux 100 and depth 40, only flux under 60 counts.
            double maxFloor = fit.BottomFlux - fit.EventDepth;
            FluxPoint[] window = points
                .Where(p => p.IsValid && p.FrameNo >= fit.IngressFrameNo && p.FrameNo <= fit.EgressFrameNo)
                .OrderBy(p => p.FrameNo)
                .ToArray();

            // Groups consecutive window points, in frame order, that lie below the threshold; any
            // point at or above it ends the current run.
            List<List<FluxPoint>> runs = new List<List<FluxPoint>>();
            List<FluxPoint> currentRun = null;

            foreach (FluxPoint point in window)
            {
                if (point.Flux < maxFloor)
                {
                    if (currentRun == null)
                    {
                        currentRun = new List<FluxPoint>();
                        runs.Add(currentRun);
                    }

                    currentRun.Add(point);
                }
                else
                {
                    currentRun = null;
                }
            }

            var innerRun = runs
                .Where(r => r.Count >= MIN_INNER_EVENT_POINTS && r.Count <= 5 && r.Count <= window.Length - 2)
                .OrderBy(r => r.Average(p => p.Flux))
                .FirstOrDefault();

            if (innerRun == null)
                return null;

            // Refits over the run's first to last frame against all points, not only the window.
            var innerFit = OccultationEventFit.LocateWithin(
                points, innerRun[0].FrameNo, innerRun[innerRun.Count - 1].FrameNo, statistic, null, false);
            if (!innerFit.Success)
                return null;

            return innerFit;
        }

        //	Removes the slow trend with a running median over the given number of
        //	points and puts back the overall median level.
        public static FluxPoint[] Detrend(FluxPoint[] points, int window)
        {
          FluxPoint[] valid = points
              .Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();

          if (valid.Length == 0)
              return points;

          double level = Median(valid.Select(p => p.Flux));
          int half = window / 2;
          // Keyed by FrameNo, so valid points need distinct frame numbers for each to get its own
          // value.
          Dictionary<int, double> detrended = new Dictionary<int, double>();

          for (int i = 0; i < valid.Length; i++)
          {
              int from = Math.Max(0, i - half);
              int to = Math.Min(valid.Length - 1, i + half);

              double local = Median(Enumerable.Range(from, to - from + 1).Select(j => valid[j].Flux));
              detrended[valid[i].FrameNo] = valid[i].Flux - local + level;
          }

          return points.Select(p => p.IsValid ? p.WithFlux(detrended[p.FrameNo], true) : p).ToArray();
        }

        private static double Median(IEnumerable<double> values)
        {
            double[] sorted = values.OrderBy(v => v).ToArray();
            int n = sorted.Length;

            // For an even count the two middle values are averaged: {1, 2, 3, 4} gives 2.5. An
            // empty input would index out of range.
            return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
        }

        /// <summary>
        /// Returns a new array in which points inside the event's padded range are marked invalid
        /// but keep their flux.
        /// </summary>
        public static FluxPoint[] ExcludeEvent(FluxPoint[] points, OccultationEventFitResult fit)
        {
            if (fit == null || !fit.Success)
                return points;

            int from, to;
            GetExclusionRange(points, fit, out from, out to);

            return points.Select(p => p.FrameNo >= from && p.FrameNo <= to ? p.WithFlux(p.Flux, false) : p).ToArray();
        }

        //	One event may not take away the other's ingress or egress: the excluded
        //	range is held off the kept range on the side that faces it.
        public static FluxPoint[] ExcludeEvent(
            FluxPoint[] points, OccultationEventFitResult fit, int keepFrom, int keepTo)
        {
            if (fit == null || !fit.Success)
                return points;

            int from, to;
            GetExclusionRange(points, fit, out from, out to);

            // Only the side facing the kept range is clipped. For example, with keep range 200–260
            // and an earlier event whose range runs to 205, the range is cut to end at 199.
            if (fit.EgressFrameNo < keepFrom)
                to = Math.Min(to, keepFrom - 1);
            else if (fit.IngressFrameNo > keepTo)
                from = Math.Max(from, keepTo + 1);

            return points.Select(p => p.FrameNo >= from && p.FrameNo <= to ? p.WithFlux(p.Flux, false) : p).ToArray();
        }

        /// <summary>
        /// Each end reaches whichever is further out: the fitted ingress or egress frame, or the
        /// frame at the transition position moved out by its reach. The margin is then added on
        /// top.
        /// </summary>
        public static void GetExclusionRange(FluxPoint[] points, OccultationEventFitResult fit, out int fromFrame, out int toFrame)
        {
            double dPad = OccultationGradualFit.TransitionReach(fit, fit.DWidth);
            double rPad = OccultationGradualFit.TransitionReach(fit, fit.RWidth);

            fromFrame = Math.Min(fit.IngressFrameNo, LastFrameAtOrBefore(points, fit.DPosition - dPad)) - EXCLUSION_MARGIN;
            toFrame = Math.Max(fit.EgressFrameNo, FirstFrameAtOrAfter(points, fit.RPosition + rPad)) + EXCLUSION_MARGIN;
        }

        /// <summary>
        /// Binary search for the first index whose Time exceeds time, returning the frame just
        /// before it. If every point is later, it returns one frame before the first. With no
        /// points it falls back to floor(time).
        /// </summary>
        private static int LastFrameAtOrBefore(FluxPoint[] points, double time)
        {
            if (points == null || points.Length == 0)
                return (int)Math.Floor(time);

            int low = 0;
            int high = points.Length;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (points[mid].Time <= time)
                    low = mid + 1;
                else
                    high = mid;
            }

            return low <= 0 ? points[0].FrameNo - 1 : points[low - 1].FrameNo;
        }

        /// <summary>
        /// Mirror of the search above: finds the first Time at or after time, and returns last
        /// frame + 1 when none is.
        /// </summary>
        private static int FirstFrameAtOrAfter(FluxPoint[] points, double time)
        {
            if (points == null || points.Length == 0)
                return (int)Math.Ceiling(time);

            int low = 0;
            int high = points.Length;
            while (low < high)
            {
                int mid = (low + high) / 2;
                if (points[mid].Time < time)
                    low = mid + 1;
                else
                    high = mid;
            }

            return low >= points.Length ? points[points.Length - 1].FrameNo + 1 : points[low].FrameNo;
        }
    }
}
