/*
 * Estimates how far the D and R positions of a successful occultation fit could move under the
 * light curve's own noise. Run builds the fitted model curve and splits the residuals of valid
 * points into an outside pool and an inside pool. Each trial adds residuals drawn at random to the
 * model, locates the event again near the original ingress and egress, and reapplies the fit's
 * edge model unless that model is instant disappearance. The positions, depths and widths of the
 * successful refits are reduced by Spread to medians and 68% and 95% ranges in an
 * OccultationMonteCarloResult. SeedFor derives a seed from the data, so a rerun with that seed
 * draws the same trials.
 */
namespace Bralador.Model.Numerical
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// The spread of a fit's D and R times: the fitted model with the light curve's own residuals
    /// drawn at random (from the baseline's residuals outside the event and the bottom's inside),
    /// fitted again as the event was, trial after trial.
    /// </summary>
    public static class OccultationMonteCarlo
    {
        /// <summary>Where the 68% range is wider than this share of the duration, the timing is imprecise.</summary>
        public const double IMPRECISE_DURATION_PERCENT = 25;
        /// <summary>Below this share of successful trials the run fails.</summary>
        public const double MIN_SUCCESS_SHARE = 0.5;
        /// <summary>
        /// The fewest residuals a pool may hold: fewer in total fails the run, and a side pool
        /// smaller than this is replaced by both pools together.
        /// </summary>
        private const int MIN_POOL = 5;

        /// <summary>
        /// Every return carries TrialCount, and Success is set only at the very end, so each early
        /// return has Success false and a FailureReason. isCancelled is polled before each trial
        /// and reportProgressPercent is called after it; either may be null.
        /// </summary>
        public static OccultationMonteCarloResult Run(FluxPoint[] points, OccultationEventFitResult fit, FluxStatistic statistic, int trials,
            Action<int> reportProgressPercent, int seed, Func<bool> isCancelled)
        {
            var result = new OccultationMonteCarloResult { TrialCount = trials };
            if (points == null || fit == null || !fit.Success || trials <= 0)
            {
                result.FailureReason = "There is no fitted event to run the Monte Carlo on.";
                return result;
            }

            // With no chosen gradual fit, the model uses the StellarDisk profile with a ratio of
            // 0.
            OccultationGradualFitResult chosen = OccultationGradualFit.ChosenFit(fit);
            TransitionProfile profile = chosen != null ? chosen.Profile : TransitionProfile.StellarDisk;
            double ratio = chosen != null ? chosen.StarToFresnelRatio : 0;
            // Any edge model not listed in ChoiceOf maps to InstantDisappearance, and then the
            // edge model is never reapplied to a refit.
            EdgeModelChoice choice = ChoiceOf(fit.EdgeModel);
            PhysicalEdgeParameters physical = fit.Physical != null ? fit.Physical.PhysicalParameters : null;

            // The model and the residuals about it, pooled outside and inside the event
            var model = new double[points.Length];
            var outside = new List<double>();
            var inside = new List<double>();
            var isInside = new bool[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                // Model flux is the baseline less the depth times the occulted fraction: baseline
                // 1000, bottom 200 and fraction 0.25 give 800.
                double fraction = OccultationGradualFit.OccultedFraction(points[i], fit.DPosition, fit.DWidth, fit.RPosition, fit.RWidth, profile, ratio);
                model[i] = fit.BaselineFlux - (fit.BaselineFlux - fit.BottomFlux) * fraction;
                // A point counts as inside when it is at least half occulted. This is set for
                // invalid points too, because every point gets a simulated flux later.
                isInside[i] = fraction >= 0.5;
                // Invalid or NaN points add no residual, but they keep their model value and their
                // side.
                if (!points[i].IsValid || double.IsNaN(points[i].Flux))
                    continue;
                (isInside[i] ? inside : outside).Add(points[i].Flux - model[i]);
            }

            if (outside.Count + inside.Count < MIN_POOL)
            {
                result.FailureReason = "Too few valid points for the Monte Carlo.";
                return result;
            }
            // Example: with 3 inside residuals and 40 outside, the inside pool becomes all 43, so
            // noise at the bottom is drawn from the whole curve.
            List<double> all = outside.Concat(inside).ToList();
            if (outside.Count < MIN_POOL) outside = all;
            if (inside.Count < MIN_POOL) inside = all;

            // The search margin is half the frames from ingress to egress, but at least 5. Ingress
            // 100 and egress 130 give 15; 100 and 104 give 2, which is raised to 5.
            int margin = Math.Max(5, (fit.EgressFrameNo - fit.IngressFrameNo) / 2);
            // A fixed seed makes the sequence of draws repeat, so the same inputs give the same
            // spread.
            var random = new Random(seed);
            // Reused by every trial: each element is overwritten before the refit.
            var sim = new FluxPoint[points.Length];
            var d = new List<double>();
            var r = new List<double>();
            var depth = new List<double>();
            var dWidth = new List<double>();
            var rWidth = new List<double>();

            for (int t = 0; t < trials; t++)
            {
                if (isCancelled != null && isCancelled())
                {
                    result.Cancelled = true;
                    result.FailureReason = "Cancelled.";
                    return result;
                }

                for (int i = 0; i < points.Length; i++)
                {
                    List<double> pool = isInside[i] ? inside : outside;
                    // Each point keeps its frame and validity, and its flux becomes the model plus
                    // one residual drawn with replacement from its side's pool.
                    sim[i] = points[i].WithFlux(model[i] + pool[random.Next(pool.Count)], points[i].IsValid);
                }

                bool atEdge;
                OccultationEventFitResult refit = OccultationEventFit.LocateAround(sim, fit.IngressFrameNo, fit.EgressFrameNo, margin, statistic, out atEdge);
                if (refit != null && refit.Success)
                {
                    // The positions are read after the edge model is applied, so whatever
                    // ApplyEdgeModel sets on refit is what the trial records.
                    if (choice != EdgeModelChoice.InstantDisappearance)
                        OccultationGradualFit.ApplyEdgeModel(sim, refit, choice, statistic, null, null, physical);
                    // These five lists grow together, so index i in each belongs to the same
                    // trial; the durations and Correlation pair them by index.
                    d.Add(refit.DPosition);
                    r.Add(refit.RPosition);
                    depth.Add(refit.EventDepth);
                    dWidth.Add(refit.DWidth);
                    rWidth.Add(refit.RWidth);
                }

                if (reportProgressPercent != null)
                    reportProgressPercent((int)(100L * (t + 1) / trials));
            }

            result.SuccessfulTrialCount = d.Count;
            // At least two successes are needed, and at least half of the trials: 100 trials need
            // 50, and a single trial can never pass.
            if (d.Count < 2 || d.Count < MIN_SUCCESS_SHARE * trials)
            {
                result.FailureReason = string.Format("Only {0} of {1} trials found the event again.", d.Count, trials);
                return result;
            }

            // Each trial's duration is its own R less its own D.
            var duration = d.Select((x, i) => r[i] - x).ToList();
            Spread(d, out result.IngressFrameMedian, out result.IngressFrameLow68, out result.IngressFrameHigh68, out result.IngressFrameLow95, out result.IngressFrameHigh95);
            Spread(r, out result.EgressFrameMedian, out result.EgressFrameLow68, out result.EgressFrameHigh68, out result.EgressFrameLow95, out result.EgressFrameHigh95);
            // These take the 95% bounds of the sets whose 95% range is not kept.
            double low95, high95;
            Spread(duration, out result.DurationMedian, out result.DurationLow68, out result.DurationHigh68, out low95, out high95);
            Spread(depth, out result.DepthMedian, out result.DepthLow68, out result.DepthHigh68, out low95, out high95);
            Spread(dWidth, out result.DWidthMedian, out result.DWidthLow68, out result.DWidthHigh68, out low95, out high95);
            Spread(rWidth, out result.RWidthMedian, out result.RWidthLow68, out result.RWidthHigh68, out low95, out high95);
            result.IngressEgressCorrelation = Correlation(d, r);

            // Half the 68% width as a percentage of the median. A range of 18 to 22 with median 20
            // gives 100 × 4 / 2 / 20 = 10%. A median of 0 or below gives infinity.
            result.DurationPrecisionPercent = result.DurationMedian > 0
                ? 100 * (result.DurationHigh68 - result.DurationLow68) / 2 / result.DurationMedian : double.PositiveInfinity;
            // Written as a negation so that infinity and NaN both count as imprecise.
            result.ImpreciseTiming = !(result.DurationPrecisionPercent <= IMPRECISE_DURATION_PERCENT);
            if (result.ImpreciseTiming)
                result.Warning = string.Format("Monte Carlo: the D and R times are imprecise - the duration is known only to {0:0}%.", result.DurationPrecisionPercent);
            result.Success = true;
            return result;
        }

        /// <summary>The same light curve, event and trial count give the same seed, so a rerun draws the same trials.</summary>
        public static int SeedFor(FluxPoint[] points, OccultationEventFitResult fit, int trials)
        {
            // Unchecked, so the long arithmetic wraps instead of throwing.
            unchecked
            {
                long hash = 17;
                if (points != null)
                {
                    foreach (FluxPoint p in points)
                        hash = hash * 31 + p.FrameNo * 7919 + BitConverter.DoubleToInt64Bits(p.Flux);
                }
                if (fit != null)
                    hash = hash * 31 + fit.IngressFrameNo * 131 + fit.EgressFrameNo;
                hash = hash * 31 + trials;
                // Folds the high 32 bits into the low ones and clears the sign bit, so the seed is
                // never negative.
                return (int)(hash ^ (hash >> 32)) & int.MaxValue;
            }
        }

        private static EdgeModelChoice ChoiceOf(OccultationEdgeModel model)
        {
            switch (model)
            {
                case OccultationEdgeModel.StellarDiameter: return EdgeModelChoice.StellarDiameter;
                case OccultationEdgeModel.Diffraction: return EdgeModelChoice.Diffraction;
                case OccultationEdgeModel.Physical: return EdgeModelChoice.Physical;
                default: return EdgeModelChoice.InstantDisappearance;
            }
        }

        // The median and the central 68% and 95% ranges.
        private static void Spread(List<double> values, out double median, out double low68, out double high68, out double low95, out double high95)
        {
            // A sorted copy; the caller's list keeps its trial order, which the pairing by index
            // needs.
            double[] sorted = values.OrderBy(x => x).ToArray();
            median = Percentile(sorted, 0.5);
            // 0.158655 and 0.841345 lie one standard deviation either side of a normal median;
            // 0.02275 and 0.97725 lie two.
            low68 = Percentile(sorted, 0.158655);
            high68 = Percentile(sorted, 0.841345);
            low95 = Percentile(sorted, 0.02275);
            high95 = Percentile(sorted, 0.97725);
        }

        private static double Percentile(double[] sorted, double share)
        {
            // Linear interpolation at share × (n − 1). With n = 11 and share 0.158655, at =
            // 1.58655, which lies 58.655% of the way from sorted[1] to sorted[2].
            double at = share * (sorted.Length - 1);
            int below = (int)Math.Floor(at);
            // The clamp keeps the upper index in range when share is 1.
            int above = Math.Min(sorted.Length - 1, below + 1);
            return sorted[below] + (sorted[above] - sorted[below]) * (at - below);
        }

        /// <summary>
        /// The Pearson correlation of paired values; it is 0 when either set has no spread, for
        /// example when every trial found the same D.
        /// </summary>
        private static double Correlation(List<double> a, List<double> b)
        {
            double meanA = a.Average();
            double meanB = b.Average();
            double sab = 0, saa = 0, sbb = 0;
            for (int i = 0; i < a.Count; i++)
            {
                sab += (a[i] - meanA) * (b[i] - meanB);
                saa += (a[i] - meanA) * (a[i] - meanA);
                sbb += (b[i] - meanB) * (b[i] - meanB);
            }

            return saa > 0 && sbb > 0 ? sab / Math.Sqrt(saa * sbb) : 0;
        }
    }

    /// <summary>The spread of the D and R times (positions, as the fit's) over the Monte Carlo trials.</summary>
    public class OccultationMonteCarloResult
    {
        /// <summary>
        /// True only when a run finishes with enough successful trials; cancelled and failed runs
        /// leave it false.
        /// </summary>
        public bool Success;
        public bool Cancelled;
        public string FailureReason;
        public string Warning;
        /// <summary>
        /// The requested count, kept even when the run stops early.
        /// </summary>
        public int TrialCount;
        public int SuccessfulTrialCount;

        public double IngressFrameMedian;
        public double IngressFrameLow68;
        public double IngressFrameHigh68;
        public double IngressFrameLow95;
        public double IngressFrameHigh95;

        public double EgressFrameMedian;
        public double EgressFrameLow68;
        public double EgressFrameHigh68;
        public double EgressFrameLow95;
        public double EgressFrameHigh95;

        public double DurationMedian;
        public double DurationLow68;
        public double DurationHigh68;
        public double DurationPrecisionPercent;
        public bool ImpreciseTiming;

        public double DepthMedian;
        public double DepthLow68;
        public double DepthHigh68;

        public double DWidthMedian;
        public double DWidthLow68;
        public double DWidthHigh68;
        public double RWidthMedian;
        public double RWidthLow68;
        public double RWidthHigh68;

        public double IngressEgressCorrelation;
    }
}
