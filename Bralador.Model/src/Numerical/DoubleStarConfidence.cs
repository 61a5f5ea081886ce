/*
 * Tests whether a fitted double-star step, a middle light level between full light and the bottom
 * of an occultation, could have come from noise alone, and runs checks that could explain the step
 * another way. Run lays block-resampled residuals on a plain single-star occultation model and
 * counts how often the hinted gain reaches the observed one. It then lays residuals on the step
 * model to see how far refitted step times wander. The resulting verdict can be lowered by a slow
 * edge fitting as well or a step found elsewhere, raised by FullDisappearanceTest, and turned
 * Doubtful by RunChecks, whose checks all work on the segments built by SegmentsOf and each add a
 * reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bralador.Model.Helpers;

namespace Bralador.Model.Numerical
{
    public static class DoubleStarConfidence
    {
        public static readonly double[] LARGE_APERTURE_GROWTH = new double[] { 1, 1.25, 1.5, 2 };

        /// <summary>
        /// TRIALS null trials feed the p-value and COMPANION_TRIALS trials measure the spread of
        /// the step times. The null loop stops once EARLY_STOP_AS_GOOD trials have reached the
        /// observed gain: stopping at trial 100, for example, gives a p-value of 41/101, about
        /// 0.41.
        /// </summary>
        public const int TRIALS = 500;
        public const int COMPANION_TRIALS = 40;
        public const int EARLY_STOP_AS_GOOD = 40;
        /// <summary>
        /// Residuals are copied in runs of this many neighbours so that correlated noise keeps its
        /// shape, and a pool needs at least this many residuals to supply one run.
        /// </summary>
        public const int BLOCK_POINTS = 4;

        private const int LEVEL_FULL = 0;
        private const int LEVEL_BOTTOM = 1;
        private const int LEVEL_MIDDLE = 2;
        /// <summary>
        /// A bottom or middle level with fewer residuals than this draws from the bottom and middle
        /// residuals pooled together.
        /// </summary>
        private const int MIN_LEVEL_POOL_POINTS = 8;

        /// <summary>
        /// A refitted step edge counts as elsewhere when it moves by at least ELSEWHERE_POINTS
        /// typical exposures, and the step is flagged when either edge does so in at least
        /// ELSEWHERE_SHARE of the trials that found a step.
        /// </summary>
        public const double ELSEWHERE_POINTS = 3;
        public const double ELSEWHERE_SHARE = 0.25;

        /// <summary>
        /// A p-value below 0.01 gives Probable, below 0.10 Possible, and anything else Preliminary.
        /// </summary>
        public const double PROBABLE_PROBABILITY = 0.01;
        public const double POSSIBLE_PROBABILITY = 0.10;

        /// <summary>
        /// Each side of the event's outer edges gets an extra stretch of LOCAL_EVENT_LENGTHS event
        /// widths or LOCAL_MIN_POINTS typical exposures, whichever is longer.
        /// </summary>
        private const double LOCAL_EVENT_LENGTHS = 2.0;
        private const int LOCAL_MIN_POINTS = 100;

        /// <summary>
        /// A comparison star explains the step when its drop over the middle level is at least 4σ
        /// and at least 0.3 of the target's relative drop.
        /// </summary>
        public const double COMPARISON_MIN_SIGMA = 4.0;
        public const double COMPARISON_MIN_RATIO = 0.3;
        public const double INTEGRATION_MIN_SCORE = 1.5;

        /// <summary>
        /// The aperture check flags the step when the middle points sit at least 5σ off the
        /// small-against-large line and the two apertures' shares of Star 2 differ by at least 0.1.
        /// </summary>
        public const double APERTURE_MIN_SIGMA = 5.0;
        public const double APERTURE_MIN_SHARE_DIFFERENCE = 0.1;
        public const double APERTURE_SMALL_SHARE = 0.6;
        public const double APERTURE_SMALL_MIN_RADIUS = 1.5;

        /// <summary>
        /// LargeApertureFor accepts a growth profile only when the first aperture holds under 0.85
        /// of the plateau, and it takes the first radius reaching 0.98 of the plateau as the large
        /// one.
        /// </summary>
        public const double LARGE_APERTURE_MAX_SHARE = 0.85;
        public const double LARGE_APERTURE_LEVELLED = 0.98;
        public const double LARGE_APERTURE_MAX_RADIUS = 10.0;
        /// <summary>
        /// The larger-aperture check needs the middle level to move up by at least 0.1 of the drop
        /// and by at least one combined σ.
        /// </summary>
        public const double LARGE_APERTURE_MIN_SHIFT = 0.1;
        public const double LARGE_APERTURE_MIN_SHIFT_SIGMA = 1.0;

        /// <summary>
        /// The full-light stretches used by the checks reach out by the event width, clamped to
        /// between these two counts of exposures.
        /// </summary>
        private const int CHECK_FULL_LIGHT_MIN_POINTS = 20;
        private const int CHECK_FULL_LIGHT_MAX_POINTS = 100;

        /// <summary>
        /// FullDisappearanceTest only goes ahead when the bottom is under 20% of full light.
        /// </summary>
        public const double FULL_DISAPPEARANCE_MAX_BOTTOM = 0.20;
        public const int FULL_DISAPPEARANCE_MIN_POINTS = 3;
        public const double FULL_DISAPPEARANCE_PROBABILITY = 0.01;
        /// <summary>
        /// The full-disappearance null draws its residuals in runs of two neighbours.
        /// </summary>
        private const int FULL_DISAPPEARANCE_BLOCK = 2;

        /// <summary>
        /// Returns with Completed false and a Reason when there is no found fit with a hint, too
        /// few residuals, or a cancel; the same seed and input always give the same draws.
        /// </summary>
        public static DoubleStarConfidenceResult Run(FluxPoint[] points, OccultationEventFitResult fit,
            DoubleStarFitResult ds, int trials = TRIALS, int companionTrials = COMPANION_TRIALS,
            Func<bool> cancelled = null, Action<double> progress = null, int seed = 20261110,
            DoubleStarCheckInput checks = null)
        {
            // HintOf turns the fitted pattern into the hint that HintGain and RunWithHint work
            // with, and a missing fit is read as pattern None.
            var result = new DoubleStarConfidenceResult { Hint = DoubleStarFit.HintOf(ds != null ? ds.Pattern : DoubleStarPattern.None) };
            if (ds == null || !ds.Found || result.Hint == DoubleStarHint.None || fit == null || !fit.Success)
            {
                result.Reason = "no double-star fit";
                return result;
            }

            // The observed gain is the figure every null trial is compared against.
            result.ObservedGain = DoubleStarFit.HintGain(points, fit, result.Hint);
            // The typical exposure is the time unit for the margins and thresholds below; a zero,
            // negative or NaN value falls back to 1.
            var unit = FluxPoint.TypicalExposure(points.Where(p => p.IsValid).ToArray());
            if (!(unit > 0)) unit = 1;

            // Simulate inside and a little beyond the event.
            var width = ds.OuterR - ds.OuterD;
            // Example: an event 1.0 long with exposures of 0.04 gives max(2.0, 4.0) = 4.0, so
            // points from OuterD − 4 to OuterR + 4 are simulated.
            var extra = Math.Max(LOCAL_EVENT_LENGTHS * width, LOCAL_MIN_POINTS * unit);
            var inFrom = ds.OuterD - extra;
            var inTo = ds.OuterR + extra;

            // What the noise is drawn from depends on the light level there.
            var simulated = new List<int>();
            // model holds the single-star occultation that the null trials use, and levelModel
            // holds the fitted step model that the companion trials use.
            var model = new Dictionary<int, double>();
            var levelModel = new Dictionary<int, double>();
            var residualsFull = new List<double>();
            var residualsBottom = new List<double>();
            var residualsMiddle = new List<double>();
            var levelOf = new Dictionary<int, int>();
            // occulted maps each point to pool index 1 (the bottom pool) when at least half the
            // star is hidden, and to 0 (the full-light pool) otherwise, so the null trials' noise
            // follows the plain model's light level.
            var occulted = new Dictionary<int, int>();
            // The midpoint of the D and R positions decides whether the before or after baseline
            // is taken as full light.
            var edge = (fit.DPosition + fit.RPosition) / 2;
            for (var i = 0; i < points.Length; i++)
            {
                var p = points[i];
                if (!p.IsValid || p.Time < inFrom || p.Time > inTo) continue;
                simulated.Add(i);

                // The fraction covers the star's disk with the fitted D and R positions; both edge
                // widths are passed as zero.
                var fraction = OccultationGradualFit.OccultedFraction(p, fit.DPosition, 0, fit.RPosition, 0,
                    TransitionProfile.StellarDisk, 0);
                var full = p.Time < edge ? ds.BaselineBefore : ds.BaselineAfter;
                // The plain model falls from full light to the fitted bottom in proportion to the
                // hidden fraction.
                model[i] = full - (full - fit.BottomFlux) * fraction;
                // A point without its own exposure is modelled over the typical exposure.
                levelModel[i] = DoubleStarFit.ModelLightAny(ds, p.Time,
                    p.Exposure > 0 ? p.Exposure : unit);
                // Points at or beyond the outer edges are full light, points strictly inside the
                // bottom window are bottom, and everything else in between is middle.
                var level = p.Time <= ds.OuterD || p.Time >= ds.OuterR ? LEVEL_FULL
                    : p.Time > ds.BottomFrom && p.Time < ds.BottomTo ? LEVEL_BOTTOM : LEVEL_MIDDLE;
                levelOf[i] = level;
                occulted[i] = fraction >= 0.5 ? 1 : 0;

                (level == LEVEL_BOTTOM ? residualsBottom : level == LEVEL_FULL ? residualsFull : residualsMiddle)
                    .Add(p.Flux - levelModel[i]);
            }

            // A level with too few residuals of its own draws from the in-event ones pooled.
            var pooled = residualsBottom.Concat(residualsMiddle).ToList();
            // Both the full-light pool and the pooled in-event residuals must hold at least one
            // block, or the draw in resample could not fit.
            if (pooled.Count < BLOCK_POINTS || residualsFull.Count < BLOCK_POINTS)
            {
                result.Reason = "too few points to draw the noise from";
                return result;
            }
            // The array is indexed by LEVEL_FULL, LEVEL_BOTTOM and LEVEL_MIDDLE, so the pool
            // indexes in levelOf and occulted point straight into it.
            var pools = new[]
            {
                residualsFull,
                residualsBottom.Count >= MIN_LEVEL_POOL_POINTS ? residualsBottom : pooled,
                residualsMiddle.Count >= MIN_LEVEL_POOL_POINTS ? residualsMiddle : pooled
            };

            var random = new Random(seed);
            // Only the simulated indexes are overwritten in each trial, so points outside the
            // window keep their observed values in every trial.
            var sim = (FluxPoint[])points.Clone();

            // Residuals are drawn in blocks of neighbours, each block from the pool of its points' level.
            Action<Dictionary<int, double>, Dictionary<int, int>> resample = (levels, poolOf) =>
            {
                // block counts down the points left in the current run, and pool remembers which
                // pool that run is being copied from.
                var block = 0;
                var start = 0;
                var pool = -1;
                foreach (var index in simulated)
                {
                    var residuals = pools[poolOf[index]];
                    // A new run starts when the last one is used up or when the pool changes, so a
                    // run never mixes levels and never reads past the end of its pool.
                    if (block == 0 || pool != poolOf[index])
                    {
                        // The start is chosen so that a whole block fits: with 10 residuals and
                        // blocks of 4, starts 0 to 6 can be drawn.
                        start = random.Next(residuals.Count - BLOCK_POINTS + 1);
                        block = BLOCK_POINTS;
                        pool = poolOf[index];
                    }
                    // Each simulated point is forced valid and gets the model level plus a drawn
                    // residual.
                    sim[index] = points[index].WithFlux(levels[index] + residuals[start], isValid: true);
                    start++;
                    block--;
                }
            };

            // Progress runs over both loops together, so an early stop in the first loop leaves a
            // jump when the second loop begins.
            var totalTrials = trials + companionTrials;
            var done = 0;
            var beyond = 0;
            var run = 0;
            for (var t = 0; t < trials && beyond < EARLY_STOP_AS_GOOD; t++)
            {
                if (cancelled != null && cancelled())
                {
                    result.Reason = "cancelled";
                    return result;
                }

                resample(model, occulted);
                // A trial counts against the step when noise laid on a plain occultation gives at
                // least the observed gain.
                if (DoubleStarFit.HintGain(sim, fit, result.Hint) >= result.ObservedGain) beyond++;
                run++;

                if (progress != null) progress(++done / (double)totalTrials);
            }

            result.Trials = run;
            // Adding one to both counts keeps the p-value above zero: no trial beyond in 500 gives
            // 1/501, about 0.002, which is Probable.
            result.PValue = (beyond + 1.0) / (run + 1);
            // The flag is set when no trial reached the observed gain.
            result.BeyondEveryTrial = beyond == 0;
            result.PValueVerdict = result.PValue < PROBABLE_PROBABILITY ? ShortEventTestVerdict.Probable
                : result.PValue < POSSIBLE_PROBABILITY ? ShortEventTestVerdict.Possible : ShortEventTestVerdict.Preliminary;
            result.Verdict = result.PValueVerdict;

            #region How well a plain fitted edge does

            result.DeltaChiSquareOverEdgeModel = ds.DeltaChiSquareOverEdgeModel;
            // The verdict is lowered below when the step model improves chi-square over the edge
            // model by less than 9.2.
            result.SlowEdgeFitsAsWell = ds.DeltaChiSquareOverEdgeModel < 9.2;

            #endregion

            #region Wherever else in the light curve a step of the fitted height could be found

            // Progress restarts from the full trial count whatever the early stop did, so the
            // second loop reports from trials/totalTrials onwards.
            done = trials;
            var dbShifts = new List<double>();
            var rbShifts = new List<double>();
            for (var t = 0; t < companionTrials; t++)
            {
                if (cancelled != null && cancelled())
                {
                    result.Reason = "cancelled";
                    return result;
                }

                // These trials lay noise on the step model itself, drawn from each point's own
                // level, to see how firmly the step times are pinned.
                resample(levelModel, levelOf);
                // Physical parameters and error estimates are skipped in these refits.
                var recovered = DoubleStarFit.RunWithHint(sim, fit, result.Hint, withPhysical: false, withErrors: false);
                if (recovered.Found)
                {
                    // Only trials that found a step add shifts, so CompanionTrials can be fewer
                    // than companionTrials.
                    dbShifts.Add(recovered.DB - ds.DB);
                    rbShifts.Add(recovered.RB - ds.RB);
                }

                if (progress != null) progress(++done / (double)totalTrials);
            }

            result.CompanionTrials = dbShifts.Count;
            if (dbShifts.Count > 0)
            {
                result.DBSpread = HalfRange68(dbShifts);
                result.RBSpread = HalfRange68(rbShifts);
                // Example: with 0.04 exposures a shift of 0.12 or more counts, so 12 of 40 such DB
                // shifts give 0.30, which is at least 0.25 and flags StepElsewhere.
                result.DBElsewhere = (double)dbShifts.Count(d => Math.Abs(d) >= ELSEWHERE_POINTS * unit) / dbShifts.Count;
                result.RBElsewhere = (double)rbShifts.Count(d => Math.Abs(d) >= ELSEWHERE_POINTS * unit) / rbShifts.Count;
            }
            result.StepElsewhere = Math.Max(result.DBElsewhere, result.RBElsewhere) >= ELSEWHERE_SHARE;

            // Either doubt lowers Probable to Possible but leaves Possible and Preliminary as they
            // are.
            if (result.SlowEdgeFitsAsWell || result.StepElsewhere)
            {
                if (result.Verdict == ShortEventTestVerdict.Probable) result.Verdict = ShortEventTestVerdict.Possible;
            }

            #endregion

            #region A clear Star 2 with no disappearance left to name one from

            // Only when nothing else has spoken.
            if (result.Verdict == ShortEventTestVerdict.Preliminary)
            {
                // This test runs only when Preliminary is left, and a p-value below 0.01 lifts the
                // verdict to Possible.
                result.FullDisappearance = FullDisappearanceTest(points, fit, ds, trials, cancelled, seed: 20261114);
                if (result.FullDisappearance.Checked && result.FullDisappearance.PValue < PROBABLE_PROBABILITY)
                {
                    result.FullDisappearance.Lifted = true;
                    result.Verdict = ShortEventTestVerdict.Possible;
                }
            }

            #endregion

            #region What people could see on the screen

            if (checks != null)
            {
                // The larger-aperture refit inside RunChecks only runs for a step that is passing
                // at this point.
                var passing = result.Verdict == ShortEventTestVerdict.Probable || result.Verdict == ShortEventTestVerdict.Possible;
                result.Checks = RunChecks(points, ds, checks, passing, trials, cancelled);
                // Doubtful checks replace only a passing verdict.
                if (result.Checks.Doubtful && (result.Verdict == ShortEventTestVerdict.Probable
                    || result.Verdict == ShortEventTestVerdict.Possible))
                    result.Verdict = ShortEventTestVerdict.Doubtful;
            }

            #endregion

            result.Completed = true;
            return result;
        }

        /// <summary>The half width of the central 68% (1σ if the spread is normal).</summary>
        private static double HalfRange68(List<double> values)
        {
            // Example: with 10 sorted values the 84% point is index round(7.56) = 8 and the 16%
            // point index round(1.44) = 1, so the result is (sorted[8] − sorted[1]) / 2.
            var sorted = values.OrderBy(v => v).ToList();
            Func<double, double> at = q => sorted[Math.Max(0, Math.Min(sorted.Count - 1, (int)Math.Round(q * (sorted.Count - 1))))];
            return (at(0.84) - at(0.16)) / 2;
        }

        /// <summary>The star's share of the light in the first aperture of a growth profile, and the first radius where the profile levels off.</summary>
        public static bool LargeApertureFor(double[] radii, double[] fullLight,
            out double share, out double largeRadius)
        {
            share = double.NaN;
            largeRadius = double.NaN;
            // The profile needs at least two radii, one light value per radius, and a positive
            // first value.
            if (radii == null || fullLight == null || radii.Length < 2 || fullLight.Length != radii.Length
                || !(fullLight[0] > 0)) return false;

            // NaN values are left out of the plateau, and a profile with no other value gives NaN
            // and returns false.
            var plateau = fullLight.Where(v => !double.IsNaN(v)).DefaultIfEmpty(double.NaN).Max();
            if (!(plateau > 0)) return false;

            // Example: light of 60, 90, 99 and 100 at radii 2, 3, 4 and 5 gives a share of 0.6;
            // the first radius at or above 98 is 4, so the method returns true.
            share = Math.Min(1, fullLight[0] / plateau);
            for (var i = 1; i < radii.Length; i++)
                if (fullLight[i] >= LARGE_APERTURE_LEVELLED * plateau) { largeRadius = radii[i]; break; }

            // When the largest value is the first one, share is 1 and largeRadius may stay NaN,
            // and either makes the result false.
            return share < LARGE_APERTURE_MAX_SHARE && largeRadius > radii[0];
        }

        /// <summary>
        /// Indexes into the points array, split by which level each point's whole exposure falls
        /// in.
        /// </summary>
        private class Segments
        {
            public List<int> Before = new List<int>();
            public List<int> After = new List<int>();
            public List<int> Bottom = new List<int>();
            public List<Middle> Middles = new List<Middle>();
        }

        /// <summary>
        /// A middle level's points together with the fitted middle flux and the full light on its
        /// own side of the event; First marks the middle between D and the bottom.
        /// </summary>
        private class Middle
        {
            public List<int> Points;
            public double Flux;
            public double FullLight;
            public bool First;
        }

        /// <summary>
        /// Returns an empty result when there is no found fit, no input or no middle level; the
        /// other checks run only when their inputs are present, and each adds a reason when it
        /// explains the step.
        /// </summary>
        public static DoubleStarCheckResult RunChecks(FluxPoint[] points, DoubleStarFitResult ds,
            DoubleStarCheckInput input, bool passing = true, int trials = TRIALS, Func<bool> cancelled = null)
        {
            var result = new DoubleStarCheckResult();
            if (points == null || ds == null || !ds.Found || input == null) return result;

            result.LightCurveApertureShare = input.LightCurveApertureShare;
            var segments = SegmentsOf(points, ds);
            if (segments.Middles.Count == 0) return result;

            var reasons = new List<string>();

            #region Comparisons

            if (input.Comparisons != null && input.Comparisons.Count > 0)
                CheckComparisons(points, ds, segments, input, result, reasons);

            #endregion

            #region Exposure-aliased integration period

            // Binned light curves skip the integration check.
            if (!input.Binned) CheckIntegration(points, segments, result, reasons);

            #endregion

            #region Aperture growth and shape

            if (input.SmallApertureFlux != null && input.ApertureFlux != null)
                CheckApertures(ds, segments, input, result, reasons);

            #endregion

            #region Re-measured in a larger aperture

            if (passing && input.LargeApertureFlux != null)
                CheckLargeAperture(points, ds, segments, input, result, reasons, trials, cancelled);

            #endregion

            // The reasons are joined into one string, which is empty when no check explained the
            // step.
            result.Reason = string.Join("; ", reasons);
            return result;
        }

        private static Segments SegmentsOf(FluxPoint[] points, DoubleStarFitResult ds)
        {
            var segments = new Segments();
            var valid = points.Where(p => p.IsValid).ToArray();
            // With one or no valid point, or a typical exposure that is not positive, the unit is
            // 1.
            var unit = valid.Length > 1 ? FluxPoint.TypicalExposure(valid) : 1;
            if (!(unit > 0)) unit = 1;

            // The full-light levels reach out by the event's width, kept between 20 and 100 exposures.
            var width = ds.OuterR - ds.OuterD;
            // Example: an event 2 long with exposures of 0.04 gives min(4, max(2, 0.8)) = 2, so
            // the full-light stretches reach 2 out from each outer edge.
            var localSpan = Math.Min(CHECK_FULL_LIGHT_MAX_POINTS * unit, Math.Max(width, CHECK_FULL_LIGHT_MIN_POINTS * unit));
            var firstMiddle = new List<int>();
            var secondMiddle = new List<int>();
            for (var i = 0; i < points.Length; i++)
            {
                var p = points[i];
                if (!p.IsValid) continue;
                var half = (p.Exposure > 0 ? p.Exposure : unit) / 2;
                var from = p.Time - half;
                var to = p.Time + half;

                // The first match wins, and each exposure must lie wholly inside its stretch, with
                // a slack of 0.01 unit; an exposure that straddles an edge joins no segment.
                if (to <= ds.OuterD + 0.01 * unit && from >= ds.OuterD - localSpan) segments.Before.Add(i);
                else if (from >= ds.OuterR - 0.01 * unit && to <= ds.OuterR + localSpan) segments.After.Add(i);
                else if (from >= ds.BottomFrom - 0.01 * unit && to <= ds.BottomTo + 0.01 * unit) segments.Bottom.Add(i);
                else if (ds.FirstMiddlePoints > 0 && from >= ds.OuterD - 0.01 * unit && to <= ds.BottomFrom + 0.01 * unit) firstMiddle.Add(i);
                else if (ds.SecondMiddlePoints > 0 && from >= ds.BottomTo - 0.01 * unit && to <= ds.OuterR + 0.01 * unit) secondMiddle.Add(i);
            }

            // A middle is added only when it has points, so Middles can hold none, one or two
            // entries.
            if (firstMiddle.Count > 0)
                segments.Middles.Add(new Middle { Points = firstMiddle, Flux = ds.FirstMiddleFlux, FullLight = ds.BaselineBefore, First = true });
            if (secondMiddle.Count > 0)
                segments.Middles.Add(new Middle { Points = secondMiddle, Flux = ds.SecondMiddleFlux, FullLight = ds.BaselineAfter, First = false });

            return segments;
        }

        /// <summary>The noise of a single point, from the median step between neighbours.</summary>
        private static double PointToPointNoise(IList<double> values)
        {
            // With fewer than three values there are too few steps for a median, so the result is
            // NaN.
            if (values.Count < 3) return double.NaN;
            var steps = new List<double>();
            for (var i = 1; i < values.Count; i++) steps.Add(Math.Abs(values[i] - values[i - 1]));
            steps.Sort();
            // For Gaussian noise of σ the difference of two points has spread √2σ, and its median
            // absolute value is about 0.954σ, so dividing recovers σ; with an even count the upper
            // middle step is taken.
            return steps[steps.Count / 2] / 0.954;
        }

        #region Comparisons

        /// <summary>
        /// Each comparison's flux is matched to the target by frame number, and the comparison and
        /// middle with the strongest contrast fill the result fields.
        /// </summary>
        private static void CheckComparisons(FluxPoint[] points, DoubleStarFitResult ds, Segments segments,
            DoubleStarCheckInput input, DoubleStarCheckResult result, List<string> reasons)
        {
            // The full-light points on both sides give the comparison's expected flux.
            var everyone = segments.Before.Concat(segments.After).ToList();
            var bestContrast = double.NegativeInfinity;
            for (var c = 0; c < input.Comparisons.Count; c++)
            {
                var comparison = input.Comparisons[c];
                if (comparison == null) continue;

                var byFrame = new Dictionary<int, FluxPoint>();
                foreach (var p in comparison)
                    if (p.IsValid && !byFrame.ContainsKey(p.FrameNo)) byFrame.Add(p.FrameNo, p);

                // Frames missing from the comparison are dropped, so each list can be shorter than
                // its index list.
                Func<IEnumerable<int>, List<double>> fluxAt = indexes => indexes
                    .Where(i => byFrame.ContainsKey(points[i].FrameNo)).Select(i => byFrame[points[i].FrameNo].Flux).ToList();

                var before = fluxAt(everyone);
                // A comparison with fewer than five matched full-light frames is skipped.
                if (before.Count < 5) continue;
                var expected = before.Average();
                // The noise comes from the comparison over the event and one event width on each
                // side of it.
                var noise = PointToPointNoise(fluxAt(Enumerable.Range(0, points.Length).Where(i =>
                    points[i].IsValid && points[i].Time >= ds.OuterD - (ds.OuterR - ds.OuterD)
                    && points[i].Time <= ds.OuterR + (ds.OuterR - ds.OuterD)).ToList()));
                // A comparison with no usable level or noise is skipped before it can mark the
                // check as done.
                if (!(expected > 0) || !(noise > 0)) continue;

                result.ComparisonChecked = true;
                foreach (var middle in segments.Middles)
                {
                    var seen = fluxAt(middle.Points);
                    if (seen.Count < 2 || !(middle.FullLight > 0)) continue;

                    var drop = 1 - seen.Average() / expected;
                    // The drop's significance uses the noise of a difference of two means, one
                    // over the middle frames and one over the full-light frames.
                    var sigma = (expected - seen.Average()) / (noise * Math.Sqrt(1.0 / seen.Count + 1.0 / before.Count));
                    // Example: a middle flux of 50 against full light of 100 gives a target drop
                    // of 0.5, so a comparison down 0.3 has a ratio of 0.6.
                    var targetDrop = 1 - middle.Flux / middle.FullLight;
                    var ratio = targetDrop > 0 ? drop / targetDrop : double.NaN;

                    // Adding 1000 when the ratio is met ranks every middle that meets it above
                    // every middle that doesn't, and sigma orders them within each group.
                    var contrast = (ratio >= COMPARISON_MIN_RATIO ? 1000 : 0) + sigma;
                    if (contrast > bestContrast)
                    {
                        bestContrast = contrast;
                        result.ComparisonStar = input.ComparisonNames != null && c < input.ComparisonNames.Count
                            ? input.ComparisonNames[c] : "comparison " + (c + 1);
                        result.ComparisonDrop = drop;
                        result.TargetDrop = targetDrop;
                        result.ComparisonRatio = ratio;
                        result.ComparisonSigma = sigma;
                    }
                }
            }

            // Both thresholds must hold for the contrast chosen above.
            if (result.ComparisonChecked && result.ComparisonSigma >= COMPARISON_MIN_SIGMA
                && result.ComparisonRatio >= COMPARISON_MIN_RATIO)
            {
                result.FromComparison = true;
                reasons.Add(string.Format("{0} is {1:0%} down over Star 2's level too ({2:0.0}σ, {3:0%} of the occulted star's drop): a cloud",
                    result.ComparisonStar, result.ComparisonDrop, result.ComparisonSigma, result.ComparisonRatio));
            }
        }

        #endregion

        #region Integration

        /// <summary>
        /// Looks for a middle level whose length in frames matches one integration interval, and
        /// scores how clearly the light curve shows that interval at a matching phase.
        /// </summary>
        private static void CheckIntegration(FluxPoint[] points, Segments segments, DoubleStarCheckResult result,
            List<string> reasons)
        {
            var valid = points.Where(p => p.IsValid).ToArray();

            foreach (var middle in segments.Middles)
            {
                // The duration counts frames from the first to the last middle point inclusive, so
                // gaps inside it are counted too.
                var frames = middle.Points.Select(i => points[i].FrameNo).OrderBy(f => f).ToList();
                var duration = frames[frames.Count - 1] - frames[0] + 1;
                if (duration < 2) continue;

                foreach (var interval in IntegrationDetector.CANDIDATE_INTERVALS)
                {
                    // An interval is tried when it is within a quarter of itself, or one frame, of
                    // the duration: a duration of 9 tries 8 since 1 ≤ 2.
                    if (Math.Abs(duration - interval) > Math.Max(1, interval / 4)) continue;

                    // Either end could be the one the star went in or out part way through.
                    var score = 0.0;
                    // Starts from either end, each shifted by up to one frame, are reduced to a
                    // phase between 0 and interval − 1; the double modulo keeps negative starts in
                    // range.
                    foreach (var start in new[] { frames[0], frames[frames.Count - 1] + 1 - interval })
                        for (var shift = -1; shift <= 1; shift++)
                            score = Math.Max(score, IntegrationDetector.Score(valid, interval, ((start + shift) % interval + interval) % interval));

                    result.IntegrationChecked = true;
                    if (score > result.IntegrationScore)
                    {
                        result.IntegrationScore = score;
                        result.IntegrationInterval = interval;
                        result.MiddleLevelFrames = duration;
                    }
                }
            }

            // The integration explains the step when the best score over all middles and intervals
            // is at least 1.5.
            if (result.IntegrationScore >= INTEGRATION_MIN_SCORE)
            {
                result.FromIntegration = true;
                reasons.Add(string.Format("Star 2's level is {0} frames, one exposure of x{1} integrated video (the light curve shows it: {2:0.0}) - the exposure the star went in part way through; bin the light curve",
                    result.MiddleLevelFrames, result.IntegrationInterval, result.IntegrationScore));
            }
        }

        #endregion

        #region Apertures

        /// <summary>
        /// Compares Star 2's share of the light in the small aperture with its share in the
        /// light-curve aperture; light from the star itself should keep the same share in both.
        /// </summary>
        private static void CheckApertures(DoubleStarFitResult ds, Segments segments,
            DoubleStarCheckInput input, DoubleStarCheckResult result, List<string> reasons)
        {
            var small = input.SmallApertureFlux;
            var large = input.ApertureFlux;
            // A point is usable only when both apertures have a value for it.
            Func<int, bool> usable = i => i < small.Length && i < large.Length
                && !double.IsNaN(small[i]) && !double.IsNaN(large[i]);
            var fullLevel = segments.Before.Concat(segments.After).Where(usable).ToList();
            var bottom = segments.Bottom.Where(usable).ToList();
            // At least five full-light points and two bottom points are needed for a line and a
            // drop.
            if (fullLevel.Count < 5 || bottom.Count < 2) return;

            Func<List<int>, double> averageOf = indexes => indexes.Average(i => large[i]);
            Func<List<int>, double> averageOfSmall = indexes => indexes.Average(i => small[i]);

            #region How the small aperture grows with the large one

            // The residual around the line they share, measured on the full-light and
            // bottom points.
            var points = fullLevel.Concat(bottom).ToList();
            double meanX = points.Average(i => large[i]);
            double meanY = points.Average(i => small[i]);
            var sxx = points.Sum(i => (large[i] - meanX) * (large[i] - meanX));
            var sxy = points.Sum(i => (large[i] - meanX) * (small[i] - meanY));
            if (!(sxx > 0)) return;
            // Least squares of small-aperture flux on light-curve-aperture flux over the
            // full-light and bottom points.
            var slope = sxy / sxx;
            var intercept = meanY - slope * meanX;
            var residuals = points.Select(i => small[i] - (slope * large[i] + intercept)).OrderBy(r => r).ToList();
            // The residuals are sorted so that the middle one is their median, and 1.4826 times
            // the median absolute deviation gives σ for Gaussian noise.
            var sigma = 1.4826 * residuals.Select(r => Math.Abs(r - residuals[residuals.Count / 2])).OrderBy(r => r).ElementAt(residuals.Count / 2);
            // A flat or falling line, or zero scatter, leaves the check undone.
            if (!(sigma > 0) || !(slope > 0)) return;

            #endregion

            #region The target's share in each level

            var fullTarget = averageOf(fullLevel);
            var bottomTarget = averageOf(bottom);
            var fullSmall = averageOfSmall(fullLevel);
            var bottomSmall = averageOfSmall(bottom);
            // Both apertures must show the occultation as a drop, or the shares below would have
            // no scale.
            if (!(fullTarget - bottomTarget > 0) || !(fullSmall - bottomSmall > 0)) return;

            result.ApertureChecked = true;
            result.SmallApertureRadius = input.SmallApertureRadius;
            result.ApertureRadius = input.ApertureRadius;

            var bestSigma = 0.0;
            foreach (var middle in segments.Middles)
            {
                var seen = middle.Points.Where(usable).ToList();
                if (seen.Count < 2) continue;
                // The middle's mean offset from the line is divided by the standard error of a
                // mean of that many points.
                var offset = seen.Average(i => small[i] - (slope * large[i] + intercept)) / (sigma / Math.Sqrt(seen.Count));
                // The middle furthest from the line in either direction is kept, and its sign is
                // kept too.
                if (Math.Abs(offset) >= Math.Abs(bestSigma))
                {
                    bestSigma = offset;
                    result.ApertureSigma = offset;
                    // Shares run from 0 at the bottom to 1 at full light: a middle at 70 with
                    // bottom 20 and full 120 has a share of 0.5.
                    result.ApertureShare = (averageOf(seen) - bottomTarget) / (fullTarget - bottomTarget);
                    result.SmallApertureShare = (averageOfSmall(seen) - bottomSmall) / (fullSmall - bottomSmall);
                }
            }

            #endregion

            // Both the offset and the difference in shares must pass for the aperture to explain
            // the step.
            if (Math.Abs(result.ApertureSigma) >= APERTURE_MIN_SIGMA
                && Math.Abs(result.SmallApertureShare - result.ApertureShare) >= APERTURE_MIN_SHARE_DIFFERENCE)
            {
                result.FromAperture = true;
                reasons.Add(string.Format("Star 2's share of the light is {0:0%} in a {1:0.0} px aperture and {2:0%} in the light curve's {3:0.0} px ({4:0.0}σ): light from elsewhere in the aperture, not a star at the star's place",
                    result.SmallApertureShare, result.SmallApertureRadius, result.ApertureShare, result.ApertureRadius, Math.Abs(result.ApertureSigma)));
            }
        }

        #endregion

        /// <summary>The same event measured again in a bigger aperture: whatever the first one lost was not a second star.</summary>
        private static void CheckLargeAperture(FluxPoint[] points, DoubleStarFitResult ds, Segments segments,
            DoubleStarCheckInput input, DoubleStarCheckResult result, List<string> reasons,
            int trials, Func<bool> cancelled)
        {
            // Measures the middle level's share of the drop in the light-curve aperture and in the
            // larger one, then refits and retests the event in the larger aperture.
            var large = input.LargeApertureFlux;
            // A point is usable only when it is valid and has a larger-aperture value.
            Func<int, bool> usable = i => points[i].IsValid && i < large.Length && !double.IsNaN(large[i]);
            var fullLevel = segments.Before.Concat(segments.After).Where(usable).ToList();
            var bottom = segments.Bottom.Where(usable).ToList();
            if (fullLevel.Count < 5 || bottom.Count < 2) return;

            Func<Func<int, double>, IEnumerable<int>, double> averageOf = (value, indexes) => indexes.Average(value);
            Func<int, double> summedFlux = i => points[i].Flux;
            Func<int, double> summedLarge = i => large[i];

            var fullTarget = averageOf(summedFlux, fullLevel);
            var bottomTarget = averageOf(summedFlux, bottom);
            var fullLarge = averageOf(summedLarge, fullLevel);
            var bottomLarge = averageOf(summedLarge, bottom);
            // Both apertures must show a drop, or the shares have no scale.
            if (!(fullTarget - bottomTarget > 0) || !(fullLarge - bottomLarge > 0)) return;

            // Either noise is NaN when fewer than three full-light points remain, which makes the
            // shift's σ NaN as well.
            var noiseSmall = PointToPointNoise(fullLevel.Select(summedFlux).ToList());
            var noiseLarge = PointToPointNoise(fullLevel.Select(summedLarge).ToList());

            var bestOffset = double.NegativeInfinity;
            foreach (var middle in segments.Middles)
            {
                var seen = middle.Points.Where(usable).ToList();
                if (seen.Count == 0) continue;
                // Both levels are shares of the drop, 0 at the bottom and 1 at full light, so they
                // can be compared across apertures.
                var atSmall = (averageOf(summedFlux, seen) - bottomTarget) / (fullTarget - bottomTarget);
                var atLarge = (averageOf(summedLarge, seen) - bottomLarge) / (fullLarge - bottomLarge);
                // Only the middle that rises most in the larger aperture is kept.
                if (atLarge - atSmall <= bestOffset) continue;

                bestOffset = atLarge - atSmall;
                result.LargeApertureLightCurveLevel = atSmall;
                result.LargeApertureLevel = atLarge;
                // Each aperture's noise is scaled to a share of its drop and to a mean over the
                // middle's points, and the two are added in quadrature.
                var smallSigma = noiseSmall / (fullTarget - bottomTarget) / Math.Sqrt(seen.Count);
                var largeSigma = noiseLarge / (fullLarge - bottomLarge) / Math.Sqrt(seen.Count);
                var sigma = Math.Sqrt(smallSigma * smallSigma + largeSigma * largeSigma);
                result.LargeApertureShiftSigma = sigma > 0 ? bestOffset / sigma : double.NaN;
            }
            // No middle had usable points, so there is nothing to report.
            if (double.IsNegativeInfinity(bestOffset)) return;

            // The larger-aperture light curve keeps only usable points, so its indexes no longer
            // match the original array.
            var largePoints = Enumerable.Range(0, points.Length).Where(usable)
                .Select(i => points[i].WithFlux(large[i], isValid: true)).ToArray();
            var largeFit = OccultationEventFit.Locate(largePoints, FluxStatistic.Median);
            // The larger-aperture event must still overlap the fitted event's outer edges.
            if (largeFit == null || !largeFit.Success || !(largeFit.DPosition < ds.OuterR)
                || !(largeFit.RPosition > ds.OuterD)) return; // the aperture has moved the star past an end

            // The edge model is applied to largeFit before the step refit.
            OccultationGradualFit.ApplyEdgeModel(largePoints, largeFit, EdgeModelChoice.Auto, FluxStatistic.Median);
            var hint = DoubleStarFit.HintOf(ds.Pattern);
            var refit = DoubleStarFit.RunWithHint(largePoints, largeFit, hint);
            bool failed;
            if (refit == null || !refit.Found)
            {
                result.LargeApertureVerdict = "no middle level";
                failed = true;
            }
            else
            {
                // No companion trials and no checks are run here, so this call cannot come back
                // into RunChecks.
                var confirmed = Run(largePoints, largeFit, refit, trials, 0, cancelled, seed: 20261110);
                if (!confirmed.Completed) return;
                result.LargeAperturePValue = confirmed.PValue;
                result.LargeApertureVerdict = confirmed.PValueVerdict.ToString();
                // The larger aperture fails the step when no middle level is found or its p-value
                // is 0.10 or above.
                failed = confirmed.PValue >= POSSIBLE_PROBABILITY;
            }

            result.LargeApertureChecked = true;
            result.LargeApertureRadius = input.LargeApertureRadius;

            // The step is put down to light the smaller aperture lost only when the larger
            // aperture fails it and the middle level also rises by enough.
            if (failed && bestOffset >= LARGE_APERTURE_MIN_SHIFT
                && result.LargeApertureShiftSigma >= LARGE_APERTURE_MIN_SHIFT_SIGMA)
            {
                result.FromLargeAperture = true;
                reasons.Add(string.Format("re-measured in a {0:0.0} px aperture (the light curve's {1:0.0} px holds {2:0%} of the star's light), Star 2 is {3} and its level {4:0%} of the drop instead of {5:0%}: the step is light the smaller aperture lost, not a second star",
                    result.LargeApertureRadius, input.ApertureRadius, input.LightCurveApertureShare,
                    double.IsNaN(result.LargeAperturePValue) ? "not found" : string.Format("Fail (p {0:0.00})", result.LargeAperturePValue),
                    result.LargeApertureLevel, result.LargeApertureLightCurveLevel));
            }
        }

        #region Full disappearance with signs of Star 2

        /// <summary>
        /// How clearly a middle level stands apart from both the bottom and the full light.
        /// </summary>
        private class Contrast
        {
            /// <summary>
            /// Mean levels of the bottom, full light and middle, the t-like contrasts of the middle
            /// against the bottom and against full light, and the smaller of the two as Score.
            /// </summary>
            public double Bottom, Full, Middle, TBottom, TFull, Score;
            public double BottomShare;
            public int Points;
        }

        /// <summary>
        /// Asks whether a middle level this distinct could appear when the whole inside of a deep
        /// event is really at the bottom level; Checked stays false when the bottom is not deep or
        /// there are too few residuals.
        /// </summary>
        public static DoubleStarFullDisappearanceResult FullDisappearanceTest(FluxPoint[] points,
            OccultationEventFitResult fit, DoubleStarFitResult ds, int trials = TRIALS,
            Func<bool> cancelled = null, int seed = 20261114)
        {
            var result = new DoubleStarFullDisappearanceResult();
            var hint = DoubleStarFit.HintOf(ds != null ? ds.Pattern : DoubleStarPattern.None);
            if (points == null || fit == null || !fit.Success || ds == null || !ds.Found
                || hint == DoubleStarHint.None) return result;

            // The wider of the two fitted edges is trimmed from each end of a middle, and a NaN or
            // negative width counts as zero.
            var edgeWidth = Math.Max(fit.DWidth, fit.RWidth);
            if (double.IsNaN(edgeWidth) || edgeWidth < 0) edgeWidth = 0;

            var observed = ContrastOf(points, ds, edgeWidth);
            // The bottom must be under 20% of full light; a missing contrast, or a NaN share,
            // fails the test.
            if (observed == null || !(observed.BottomShare < FULL_DISAPPEARANCE_MAX_BOTTOM)) return result;
            result.Checked = true;
            result.BottomShare = observed.BottomShare;
            // The middle level is given as a share of full light.
            result.MiddleShare = observed.Middle / observed.Full;
            result.MiddlePoints = observed.Points;
            result.TBottom = observed.TBottom;
            result.TFull = observed.TFull;
            result.Score = observed.Score;

            var segments = SegmentsOf(points, ds);
            // The null overwrites every bottom and middle point, in time order, so that runs of
            // neighbours stay neighbours.
            var halfInside = segments.Bottom.Concat(segments.Middles.SelectMany(m => m.Points)).OrderBy(i => i).ToList();

            var residuals = new List<double>();
            // Residuals are taken around each level's own mean, so the step itself is not carried
            // into the noise.
            var bottomLevel = segments.Bottom.Count > 0
                ? segments.Bottom.Average(i => points[i].Flux) : observed.Bottom;
            foreach (var i in segments.Bottom) residuals.Add(points[i].Flux - bottomLevel);
            foreach (var middle in segments.Middles)
            {
                var level = middle.Points.Average(i => points[i].Flux);
                foreach (var i in middle.Points) residuals.Add(points[i].Flux - level);
            }
            // Fewer residuals than one pair cannot be drawn from.
            if (residuals.Count < FULL_DISAPPEARANCE_BLOCK) { result.Checked = false; return result; }

            var rng = new Random(seed);
            var trial = (FluxPoint[])points.Clone();
            var beyond = 0;
            var run = 0;
            for (var t = 0; t < trials && beyond < EARLY_STOP_AS_GOOD; t++)
            {
                // A cancel returns the result with whatever the fields hold so far, before Trials
                // and PValue are set.
                if (cancelled != null && cancelled()) return result;

                // Everything inside is put at the bottom level, with residuals drawn in pairs of neighbours.
                var block = 0;
                var start = 0;
                foreach (var i in halfInside)
                {
                    if (block == 0)
                    {
                        // Each pair starts at a random residual that leaves room for both.
                        start = rng.Next(residuals.Count - FULL_DISAPPEARANCE_BLOCK + 1);
                        block = FULL_DISAPPEARANCE_BLOCK;
                    }
                    // Every inside point is set to the observed bottom plus a drawn residual, so
                    // any middle level in the trial comes from noise.
                    trial[i] = points[i].WithFlux(observed.Bottom + residuals[start], isValid: true);
                    start++;
                    block--;
                }

                // The trial is refitted with the same hint, and a trial with no step found does
                // not count as beyond.
                var refit = DoubleStarFit.RunWithHint(trial, fit, hint, withPhysical: false, withErrors: false);
                if (refit != null && refit.Found)
                {
                    var score = ContrastOf(trial, refit, edgeWidth);
                    // The trial's contrast is measured on its own refitted edges and compared with
                    // the observed score.
                    if (score != null && score.Score >= observed.Score) beyond++;
                }
                run++;
            }

            result.Trials = run;
            // As in Run, adding one keeps the p-value above zero, so 500 trials with none beyond
            // give 1/501.
            result.PValue = (beyond + 1.0) / (run + 1);
            return result;
        }

        /// <summary>
        /// Scores each middle level by how far it stands from both the bottom and the full light,
        /// after trimming points near its edges, and returns the highest-scoring middle or null.
        /// </summary>
        private static Contrast ContrastOf(FluxPoint[] points, DoubleStarFitResult ds, double edgeWidth)
        {
            var segments = SegmentsOf(points, ds);
            var fullLevel = segments.Before.Concat(segments.After).ToList();
            // At least five full-light points, one bottom point and one middle are needed.
            if (fullLevel.Count < 5 || segments.Bottom.Count < 1 || segments.Middles.Count == 0) return null;

            var full = fullLevel.Average(i => points[i].Flux);
            var bottom = segments.Bottom.Average(i => points[i].Flux);
            // The full-light noise comes from neighbour steps, so a slow drift in the baseline
            // adds little to it.
            var noise = PointToPointNoise(fullLevel.Select(i => points[i].Flux).ToList());
            if (!(full > 0) || !(noise > 0)) return null;

            var all = points.Where(p => p.IsValid).ToArray();
            var typicalExposure = all.Length > 1 ? FluxPoint.TypicalExposure(all) : 1;
            if (!(typicalExposure > 0)) typicalExposure = 1;

            Contrast best = null;
            foreach (var middle in segments.Middles)
            {
                var from = middle.First ? ds.OuterD : ds.BottomTo;
                var to = middle.First ? ds.BottomFrom : ds.OuterR;
                // A middle point is kept only when its exposure, taken as the typical one, lies an
                // edge width or more inside its middle window.
                var seen = middle.Points.Where(i => points[i].Time - typicalExposure / 2 >= from + edgeWidth
                    && points[i].Time + typicalExposure / 2 <= to - edgeWidth).ToList();
                if (seen.Count < 3) continue;

                var level = seen.Average(i => points[i].Flux);
                var squares = segments.Bottom.Sum(i => (points[i].Flux - bottom) * (points[i].Flux - bottom))
                    + seen.Sum(i => (points[i].Flux - level) * (points[i].Flux - level));
                // The bottom and middle scatters are pooled with two degrees of freedom removed
                // for their two means, and at least two degrees must remain.
                var dof = segments.Bottom.Count + seen.Count - 2;
                if (dof < 2) continue;
                var s = Math.Sqrt(squares / dof);
                if (!(s > 0)) continue;

                var contrast = new Contrast
                {
                    Bottom = bottom, Full = full, Middle = level,
                    Points = seen.Count,
                    BottomShare = bottom / full,
                    TBottom = (level - bottom) / (s * Math.Sqrt(1.0 / seen.Count + 1.0 / segments.Bottom.Count)),
                    TFull = (full - level) / (noise * Math.Sqrt(1.0 / seen.Count + 1.0 / fullLevel.Count))
                };
                // Taking the smaller contrast means a middle scores well only when it stands clear
                // of both the bottom and the full light.
                contrast.Score = Math.Min(contrast.TBottom, contrast.TFull);
                if (best == null || contrast.Score > best.Score) best = contrast;
            }
            return best;
        }

        #endregion
    }
}
