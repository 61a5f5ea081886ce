using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
    // Looks for stretches of points just before D or just after R that are significantly fainter than the baseline,
    // as a limb partly covering the star would cause.
    // The stretch lengths follow the number of points the star's diameter takes to cross, and are at least 2 points.
    public static class LimbCoverageCheck
    {
        public const double MIN_SIGMA = 2.75;
        public const int REACH_POINTS = 18;
        public const int MAX_STRETCH_POINTS = 12;
        // a point takes part only once the model puts it within 5% of the depth from the baseline.
        private const double CLEAR_FRACTION = 0.05;
        private const int MIN_BASELINE_STRETCHES = 30;

        // The class is stateless.
        public static List<LimbCoverageFinding> Run(FluxPoint[] points, OccultationEventFitResult fit,
                                                    PhysicalEdgeParameters parameters)
        {
            List<LimbCoverageFinding> findings = new List<LimbCoverageFinding>();
            // Any missing, failed or invalid input gives an empty list rather than an error.
            if (points == null || fit == null || !fit.Success) { return findings; }
            if (parameters == null || !parameters.IsValid || parameters.StarDiameterMas <= 0d) { return findings; }

            FluxPoint[] valid = points.Where(p => p.IsValid).OrderBy(p => p.Time).ToArray();
            if (valid.Length < 10) { return findings; }

            double exposure = FluxPoint.TypicalExposure(valid);
            double pointSeconds = exposure * parameters.SecondsPerPoint; // seconds one point covers
            if (exposure <= 0d || pointSeconds <= 0d) { return findings; }

            double gapPointsToCross = parameters.StarDiameterKm / parameters.ShadowSpeedKmPerSec / pointSeconds;
            // The small tolerance stops a count that is whole except for rounding from going up by
            // one. For example, 2 km at 5 km/s with 0.1 s points gives 4 points, not 5.
            int minLength = Math.Max(2, (int)Math.Ceiling(gapPointsToCross - 1e-9));
            // Stretch lengths run from the crossing count to three times it, but never past 12. A
            // count of 3 gives lengths 3 to 9; a count of 5 gives 5 to 12.
            int maxLength = Math.Min(MAX_STRETCH_POINTS, 3 * minLength);
            if (minLength > maxLength) { return findings; } // the star takes too many points to cross

            // Uses the winning profile's fit.
            OccultationGradualFitResult winner = OccultationGradualFit.ChosenFit(fit);
            // When there is no chosen gradual fit, the levels and edges come from the plain fit,
            // modelled with zero widths.
            double baseline = winner != null ? winner.BaselineFlux : fit.BaselineFlux;
            double bottom = winner != null ? winner.BottomFlux : fit.BottomFlux;
            double depth = baseline - bottom;
            if (depth <= 0d) { return findings; }

            Func<FluxPoint, double> expected = p => winner != null
                ? baseline - depth * OccultationGradualFit.OccultedFraction(p, fit.DPosition, fit.DWidth,
                                                                            fit.RPosition, fit.RWidth, winner.Profile,
                                                                            winner.StarToFresnelRatio)
                : baseline - depth * OccultationGradualFit.OccultedFraction(p, fit.DPosition, 0d, fit.RPosition, 0d,
                                                                            TransitionProfile.StellarDisk, 0d);

            // Residuals are taken against the baseline, so a covered stretch has a negative mean.
            double[] residual = valid.Select(p => p.Flux - baseline).ToArray();
            double reach = REACH_POINTS * exposure;
            // Baseline stretches use only points more than 18 exposures from D or R. They
            // therefore never overlap the searched runs, which lie within that reach.
            int[] before = Enumerable.Range(0, valid.Length).Where(i => valid[i].Time < fit.DPosition - reach).ToArray();
            int[] after = Enumerable.Range(0, valid.Length).Where(i => valid[i].Time > fit.RPosition + reach).ToArray();

            Func<int, bool> clear = i => baseline - expected(valid[i]) < CLEAR_FRACTION * depth;

            // the points within reach after R or before D, leaving out those the model still puts near the edge.
            int[] afterRun = Enumerable.Range(0, valid.Length)
                .Where(i => valid[i].Time > fit.RPosition && valid[i].Time <= fit.RPosition + reach)
                .SkipWhile(i => !clear(i)).ToArray();
            // The run is reversed twice so that the dropped points are the ones next to D, not the
            // earliest ones.
            int[] beforeRun = Enumerable.Range(0, valid.Length)
                .Where(i => valid[i].Time < fit.DPosition && valid[i].Time >= fit.DPosition - reach)
                .Reverse().SkipWhile(i => !clear(i)).Reverse().ToArray();

            foreach (bool afterR in new[] { true, false })
            {
                int[] run = afterR ? afterRun : beforeRun;
                LimbCoverageFinding worst = null;
                int worstLength = 0;

                for (int m = minLength; m <= maxLength && m <= run.Length; m++)
                {
                    // Scatter is measured over baseline stretches of the same length m, so each
                    // length is judged against its own noise.
                    double scatter = StretchScatter(residual, before, after, m);
                    if (double.IsNaN(scatter) || scatter <= 0d) { continue; }

                    for (int start = 0; start + m <= run.Length; start++)
                    {
                        double mean = 0d;
                        for (int k = 0; k < m; k++) { mean += residual[run[start + k]]; }
                        mean = mean / m;
                        double sigma = mean / scatter; // average in sigmas; negative means fainter
                        if (sigma > -MIN_SIGMA) { continue; }
                        // Within one length, the faintest stretch wins. A qualifying stretch of a
                        // longer length replaces the finding whatever its sigma.
                        if (worst != null && worstLength == m && sigma >= worst.Sigma) { continue; }

                        worstLength = m;
                        // trim the ends that lie above half the mean
                        int s = start, en = start + m - 1;
                        // The mean is negative, so this drops end points that are less than half
                        // as faint as the mean. At least one point always stays, and Sigma keeps
                        // the untrimmed value.
                        while (s < en && residual[run[s]] > mean / 2d) { s++; }
                        while (en > s && residual[run[en]] > mean / 2d) { en--; }
                        int kept = en - s + 1;
                        double keptMean = 0d;
                        for (int k = s; k <= en; k++) { keptMean += residual[run[k]]; }
                        keptMean = keptMean / kept;

                        worst = new LimbCoverageFinding
                        {
                            AfterR = afterR,
                            FromFrame = valid[run[s]].FrameNo,
                            ToFrame = valid[run[en]].FrameNo,
                            Points = kept,
                            CoveredFraction = -keptMean / depth,
                            DurationSec = kept * pointSeconds,
                            LengthKm = kept * pointSeconds * parameters.ShadowSpeedKmPerSec,
                            Sigma = sigma
                        };
                    }
                }

                // There is at most one finding per side, and the after-R finding comes first.
                if (worst != null) { findings.Add(worst); }
            }

            return findings;
        }

        // The scatter of means of stretches of the given length over the baseline.
        // Only points farther than the reach from D and R are used.
        private static double StretchScatter(double[] residual, int[] before, int[] after, int length)
        {
            List<double> means = new List<double>();
            foreach (int[] baseline in new[] { before, after })
            {
                for (int start = 0; start + length <= baseline.Length; start++)
                {
                    double sum = 0d;
                    for (int k = 0; k < length; k++) { sum += residual[baseline[start + k]]; }
                    means.Add(sum / length);
                }
            }
            // With fewer than 30 baseline stretches, that length is skipped.
            if (means.Count < MIN_BASELINE_STRETCHES) { return double.NaN; }

            double average = means.Average();
            double ss = 0d;
            foreach (double m in means) { ss += (m - average) * (m - average); }
            // This divides by the count, not by the count minus one.
            return Math.Sqrt(ss / means.Count);
        }
    }
}
