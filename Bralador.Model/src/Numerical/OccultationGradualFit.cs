using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
    /// <summary>
	/// Fits the edge-transition widths W of an occultation light curve.
	///
	/// The geometric occultation is the first stage, a "box" that locates each edge
	/// of the occulted light. The time the flux spends crossing that edge is the
	/// second stage implemented here.
	///
	/// For each edge the crossing time is expressed as a width W centred on the
	/// edge. W is first assumed to be the same at a disappearance and a
	/// reappearance, and the two edges are also fitted with independent widths;
	/// the independent fit is adopted when it lowers chi-squared by
	/// MIN_DELTA_CHI_SQUARE. Exposure sampling is taken into account, and the fit is
	/// compared with a zero-width transition: a width that does not lower
	/// chi-squared by MIN_DELTA_CHI_SQUARE is consistent with an instantaneous edge.
	/// </summary>
    public static class OccultationGradualFit
    {
        /// <summary>
        /// The chi-squared improvement a width must give over the simpler model to be
        /// taken as real.
        /// </summary>
        public const double MIN_DELTA_CHI_SQUARE = 10.83;

        /// <summary>
        /// Transition widths shorter than this, measured in exposures, cannot be resolved.
        /// </summary>
        public const double MIN_RESOLVABLE_WIDTH = 1.0;

        /// <summary>
        /// The shortest Fresnel width, in exposures, that can be resolved.
        /// </summary>
        public const double MIN_RESOLVABLE_TAU = 0.25;

        /// <summary>
        /// A flat bottom needs enough points for the independent baseline estimates it
        /// provides to be meaningful.
        /// </summary>
        public const int MIN_FLAT_BOTTOM_POINTS = 3;

        private const double MAX_WIDTH = 30.0;   // light curve exposures
        private const int WINDOW_MARGIN = 3;     // exposure lengths either side of an edge
        private const double BRIGHTENING_SIGMAS = 3.0;
        private const int BRIGHTENING_POINTS = 4;

        /// <summary>
        /// Fills the second-stage fields of a box result in place. When a fit is quoted, its fitted
        /// centres replace the box edge positions.
        /// </summary>
        public static void ApplyEdgeModel(FluxPoint[] points, OccultationEventFitResult result, EdgeModelChoice choice, FluxStatistic statistic, double? widthLimit = null, bool? trialSeparateWidths = null, PhysicalEdgeParameters physicalParameters = null)
        {
            if (result == null)
                return;

            // Widths and the three fits are cleared before any return, so an early exit leaves
            // nothing from an earlier call. EdgeModel, CrossingLevel and the positions are
            // overwritten only when a fit is quoted.
            result.DWidth = 0;
            result.RWidth = 0;
            result.Gradual = null;
            result.Diffraction = null;
            result.Physical = null;

            // An unsuccessful box fit, or a forced instant disappearance, keeps the box edges with
            // zero widths.
            if (!result.Success || choice == EdgeModelChoice.InstantDisappearance)
                return;

            //  The physical model is fitted on its own and its result is never merged
            //  with the other profiles.
            if (choice == EdgeModelChoice.Physical)
            {
                // Without valid parameters Physical stays null and the box result stands.
                if (physicalParameters == null || !physicalParameters.IsValid)
                    return;

                result.Physical = FitPhysical(points, result, statistic, physicalParameters, trialSeparateWidths);
                if (result.Physical.Status != GradualFitStatus.NotChosen)
                {
                    result.EdgeModel = OccultationEdgeModel.Physical;
                    // The crossing level is the physical profile's intensity at the geometric
                    // edge.
                    result.CrossingLevel = result.Physical.EdgeLevel;
                    result.DPosition = result.Physical.D;
                    result.RPosition = result.Physical.R;
                    result.DWidth = result.Physical.DWidth;
                    result.RWidth = result.Physical.RWidth;
                }

                return;
            }

			// A forced choice fits only its own profile, and the selection below reads only the
			// profile fitted here.
			if (choice == EdgeModelChoice.Automatic || choice == EdgeModelChoice.StellarDiameter)
                result.Gradual = Fit(points, result, statistic, TransitionProfile.StellarDisk, widthLimit, trialSeparateWidths);

			if (choice == EdgeModelChoice.Automatic || choice == EdgeModelChoice.Diffraction)
                result.Diffraction = Fit(points, result, statistic, TransitionProfile.Diffraction, widthLimit, trialSeparateWidths);

            //  A forced run quotes the edge-transition shape the operator forced, whether or
            //  not it is significant.
            OccultationGradualFitResult chosen = null;
            if (choice == EdgeModelChoice.StellarDiameter)
                chosen = result.Gradual.Status != GradualFitStatus.NotChosen ? result.Gradual : null;
            else if (choice == EdgeModelChoice.Diffraction)
                chosen = result.Diffraction.Status != GradualFitStatus.NotChosen ? result.Diffraction : null;
            else
            {
                //  The automatic selection quotes a profile only when its width is significant
                //  and resolved; when both are, the lower chi-squared wins.
                bool gradual = result.Gradual.Status == GradualFitStatus.Gradual;
                bool diffraction = result.Diffraction.Status == GradualFitStatus.Gradual;
                if (gradual && diffraction)
                    chosen = result.Diffraction.ChiSquare < result.Gradual.ChiSquare ? result.Diffraction : result.Gradual;
                else if (gradual)
                    chosen = result.Gradual;
                else if (diffraction)
                    chosen = result.Diffraction;
            }

            if (chosen != null)
            {
                result.EdgeModel = chosen.Profile == TransitionProfile.Diffraction ? OccultationEdgeModel.Diffraction : OccultationEdgeModel.StellarDiameter;
                result.CrossingLevel = OccultationEdgeModels.CrossingLevel(result.EdgeModel);
                result.DPosition = chosen.D;
                result.RPosition = chosen.R;
                result.DWidth = chosen.DWidth;
                result.RWidth = chosen.RWidth;
            }
        }

        /// <summary>
        /// The fit behind an event's quoted edges, whichever second stage is in play.
        /// </summary>
        public static OccultationGradualFitResult ChosenFit(OccultationEventFitResult result)
        {
            if (result == null) return null;
            if (result.EdgeModel == OccultationEdgeModel.StellarDiameter) return result.Gradual;
            if (result.EdgeModel == OccultationEdgeModel.Diffraction) return result.Diffraction;
            if (result.EdgeModel == OccultationEdgeModel.Physical) return result.Physical;
            return null;
        }

        /// <summary>
        /// How far from an edge its transition significantly affects the light, in the
        /// frame's width unit.
        /// </summary>
        public static double TransitionReach(OccultationEventFitResult result, double width)
        {
            switch (result.EdgeModel)
            {
                case OccultationEdgeModel.Diffraction:
                    return 2.0 * width;
                case OccultationEdgeModel.Physical:
                    // With a ratio of 0 this matches the diffraction reach. Example: ratio 4 and
                    // width 0.1 give 0.4.
                    return (2.0 + OccultationGradualFit.StarToFresnelRatio(result) / 2.0) * width;
                default:
                    // The disk profile is flat beyond half its width either side of the edge.
                    return width / 2.0;
            }
        }

        //  0 for a non-physical fit.
        public static double StarToFresnelRatio(OccultationEventFitResult result)
        {
            if (result == null || result.EdgeModel != OccultationEdgeModel.Physical || result.Physical == null)
                return 0;
            return result.Physical.StarToFresnelRatio;
        }

        /// <summary>The fraction of an exposure of the given time and exposure occulted by the
        /// stellar disk, when the occulted edge is at d with boundary width dWidth and
        /// the occulting one at r with boundary width rWidth.</summary>
        public static double OccultedFraction(double time, double exposure, double d, double dWidth, double r, double rWidth)
        {
            return OccultedFraction(time, exposure, d, dWidth, r, rWidth, TransitionProfile.StellarDisk);
        }

        /// <summary>The fraction of a point's exposure occulted, for the given edges and profile.</summary>
        public static double OccultedFraction(FluxPoint p, double d, double dWidth, double r, double rWidth, TransitionProfile profile = TransitionProfile.StellarDisk, double starToFresnelRatio = 0)
        {
            return OccultedFraction(p.Time, p.Exposure, d, dWidth, r, rWidth, profile, starToFresnelRatio);
		}

        /// <summary>
        /// The fraction of an exposure occulted, for the given edges and profile.
        /// </summary>
        public static double OccultedFraction(double time, double exposure, double d, double dWidth, double r, double rWidth, TransitionProfile profile, double starToFresnelRatio = 0)
        {
            PhysicalEdgeProfile physical = profile == TransitionProfile.Physical
                ? PhysicalEdgeProfile.For(starToFresnelRatio) : null;
            // The light gone across the disappearance less the light back across the reappearance.
            // When the two transitions overlap, this can fall below zero.
            double fraction = AverageGone(time, exposure, d, dWidth, profile, physical)
                            - AverageBack(time, exposure, r, rWidth, profile, physical);
            //  Only the stellar disk profile is clamped at zero.
            return profile == TransitionProfile.StellarDisk ? System.Math.Max(0, fraction) : fraction;
        }

        /// <summary>The times at which the chosen fit's model curve is drawn, densest
        /// across its transitions.</summary>
        public static double[] ModelCurvePositions(OccultationEventFitResult result)
        {
            OccultationGradualFitResult gradual = ChosenFit(result);
            if (gradual == null)
                return new double[0];

            // Diffraction and physical curves span reach widths either side and are sampled in 240
            // intervals. Disk curves span only half a width and take 40.
            bool diffraction = gradual.Profile != TransitionProfile.StellarDisk;
            int points = diffraction ? 240 : 40;
            double reach = 6.0 + (gradual.Profile == TransitionProfile.Physical ? gradual.StarToFresnelRatio / 2.0 : 0);
            var times = new List<double>();
            foreach (var edge in new[] { new { C = result.DPosition, W = result.DWidth }, new { C = result.RPosition, W = result.RWidth } })
            {
                double half = diffraction ? reach * edge.W : edge.W / 2.0;
                // Samples 1e-6 beyond each end mark the level just outside the span. After
                // sorting, the times of overlapping edges interleave.
                times.Add(edge.C - half - 1e-6);
                for (int i = 0; i <= points; i++)
                    times.Add(edge.C - half + 2.0 * half * i / points);
                times.Add(edge.C + half + 1e-6);
            }
            times.Sort();
            return times.ToArray();
        }

        /// <summary>The model light level at time t.</summary>
        public static double ModelLight(double t, double baseline, double bottom, double d, double dWidth, double r, double rWidth, TransitionProfile profile = TransitionProfile.StellarDisk, double starToFresnelRatio = 0)
        {
            PhysicalEdgeProfile physical = profile == TransitionProfile.Physical
                ? PhysicalEdgeProfile.For(starToFresnelRatio) : null;
            double fraction = Gone(t, d, dWidth, profile, physical)
                            - Back(t, r, rWidth, profile, physical);
            if (profile == TransitionProfile.StellarDisk)
                fraction = System.Math.Max(0, fraction);
            // A fraction of 0 gives the baseline and 1 gives the bottom. Example: baseline 1000,
            // bottom 200 and fraction 0.25 give 800.
            return baseline - (baseline - bottom) * fraction;
        }

        /// <summary>
        /// Fits one profile's widths around the box edges. Every early return has Status
        /// EventTooShortToTest.
        /// </summary>
        internal static OccultationGradualFitResult Fit(FluxPoint[] points, OccultationEventFitResult box, FluxStatistic statistic, TransitionProfile profile, double? widthLimit = null, bool? trialSeparateWidths = null)
        {
            // Ordering by frame number is what PhysicalSse's binary search relies on for ascending
            // times.
            FluxPoint[] p = points.Where(x => x.IsValid).OrderBy(x => x.FrameNo).ToArray();
            var result = new OccultationGradualFitResult { Profile = profile };
            double exposure = FluxPoint.TypicalExposure(p);

            double d0 = box.DPosition;
            double r0 = box.RPosition;
            double duration = r0 - d0;

            //  Leave a flat mid-event to measure the bottom and baseline in, and keep the
            //  far windows off the other edge's transition.
            double maxWidth = System.Math.Min(widthLimit ?? MAX_WIDTH * exposure,
                              System.Math.Min(MAX_WIDTH * exposure, duration - 5.0 * exposure));
            // Example: an event lasting 0.22 with exposure 0.04 leaves 0.02, below one exposure,
            // so the event is not tested.
            if (maxWidth < MIN_RESOLVABLE_WIDTH * exposure)
            {
                result.Status = GradualFitStatus.EventTooShortToTest;
                return result;
            }

            // Baseline points lie more than windowNear outside the event and bottom points more
            // than windowNear inside it. Neither set therefore overlaps a transition of the widest
            // searched width.
            double windowNear = maxWidth / 2.0 + exposure;

            double[] before = p.Where(x => x.Time < d0 - windowNear || x.Time > r0 + windowNear).Select(x => x.Flux).ToArray();
            double[] after = p.Where(x => x.Time > d0 + windowNear && x.Time < r0 - windowNear).Select(x => x.Flux).ToArray();

            // Ten baseline points give the scatter estimate, and two bottom points give the depth.
            if (before.Length < 10 || after.Length < 2)
            {
                result.Status = GradualFitStatus.EventTooShortToTest;
                return result;
            }

            double mean = before.Average();
            // The scatter is the sample standard deviation about the mean, even when the median
            // sets the baseline level. It is the sigma behind every chi-squared below.
            result.Sigma = System.Math.Sqrt(before.Sum(v => (v - mean) * (v - mean)) / (before.Length - 1));
            result.BaselineFlux = statistic == FluxStatistic.Median ? Median(before) : mean;
            result.BottomFlux = statistic == FluxStatistic.Median ? Median(after) : after.Average();

			// A zero sigma would divide every chi-squared by zero, and a baseline not above the
			// bottom leaves no drop to fit.
			if (result.Sigma <= 0 || result.BaselineFlux <= result.BottomFlux)
            {
                result.Status = GradualFitStatus.EventTooShortToTest;
                return result;
            }

            // For diffraction the searched tau stops at half the maximum width, since its
            // transition is taken to reach one full tau either side of the centre (see dEnd
            // below).
            double tauLimit = profile == TransitionProfile.Diffraction ? maxWidth / 2.0 : maxWidth;
            // tauMinimum is passed on as the scan step of MinimiseOverWidth: a quarter of an
            // exposure for diffraction, half an exposure otherwise. Example: maxWidth 0.8 and
            // exposure 0.04 give 40 scanned disk widths after zero.
            double tauMinimum = (profile == TransitionProfile.Diffraction ? MIN_RESOLVABLE_TAU : 0.5) * exposure;

            //  Each edge is judged on a window wide enough to reach past the transition
            //  at the far end of the searched range of widths.
            double halfWindow = maxWidth / 2.0 + WINDOW_MARGIN * exposure;
            double mid = (d0 + r0) / 2.0;
            // Splitting at mid keeps each edge's window on its own side of the event. Passing no
            // physical profile leaves the prefix sums unset, so Sse models every point.
            var dEdge = new Edge(p.Where(x => Math.Abs(x.Time - d0) <= halfWindow && x.Time < mid).ToArray(), d0, true,
                                 result.BaselineFlux, result.BottomFlux, profile, null, exposure);
            var rEdge = new Edge(p.Where(x => Math.Abs(x.Time - r0) <= halfWindow && x.Time > mid).ToArray(), r0, false,
                                 result.BaselineFlux, result.BottomFlux, profile, null, exposure);
            //  The two edges are judged on separate windows, so the chi-squared of the
            //  combined fit is the sum of what each resolves.
            double sigma2 = result.Sigma * result.Sigma;

            //  A forced run evaluates its one model directly: the automatic tests below
            //  decide WHETHER the edge has a width, and a forced model has decided that already.
            if (trialSeparateWidths.HasValue)
            {
                // A forced fit fills only its chosen model: the instant, shared and separate
                // fields stay unset and both deltas are NaN. Status is NotSignificant whatever the
                // fit gives, and ApplyEdgeModel quotes any status other than NotChosen for a
                // forced run.
                result.UseSeparateWidths = trialSeparateWidths.Value;
                result.DeltaChiSquareGradual = double.NaN;
                result.DeltaChiSquareSeparate = double.NaN;

                double forcedD, forcedR;
                if (result.UseSeparateWidths)
                {
                    forcedD = MinimiseOverWidth(w => dEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
                    forcedR = MinimiseOverWidth(w => rEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
                }
                else
                {
                    forcedD = forcedR = MinimiseOverWidth(w => dEdge.BestCentre(w, out _) + rEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
                }

                double centreD, centreR;
                double forcedSse = dEdge.BestCentre(forcedD, out centreD) + rEdge.BestCentre(forcedR, out centreR);

                result.D = centreD;
                result.R = centreR;
                result.DWidth = forcedD;
                result.RWidth = forcedR;
                result.ChiSquare = forcedSse / sigma2;
                result.Status = GradualFitStatus.NotSignificant;
                return result;
            }

            //  A zero-width transition, and one width tied to both edges.
            double instantD, instantR;
            double sseInstant = dEdge.BestCentre(0, out instantD) + rEdge.BestCentre(0, out instantR);
            result.InstantD = instantD;
            result.InstantR = instantR;

            // MinimiseOverWidth starts from width 0 and replaces it only on a strict improvement,
            // and BestCentre gives the same value for the same inputs. So sharedSse never exceeds
            // sseInstant, and DeltaChiSquareGradual is never negative.
            double sharedWidth = MinimiseOverWidth(w => dEdge.BestCentre(w, out _) + rEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
            double sharedD, sharedR;
            double sharedSse = dEdge.BestCentre(sharedWidth, out sharedD) + rEdge.BestCentre(sharedWidth, out sharedR);
            result.SharedD = sharedD;
            result.SharedR = sharedR;
            result.SharedWidth = sharedWidth;

            //  And the two edges with a width of their own each.
            double dWidth = MinimiseOverWidth(w => dEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
            double rWidth = MinimiseOverWidth(w => rEdge.BestCentre(w, out _), tauLimit, tauMinimum, exposure);
            double centreD2, centreR2;
            double sseSeparate = dEdge.BestCentre(dWidth, out centreD2) + rEdge.BestCentre(rWidth, out centreR2);
            result.SeparateD = centreD2;
            result.SeparateR = centreR2;
            result.SeparateDWidth = dWidth;
            result.SeparateRWidth = rWidth;

            //  Two widths must buy a real improvement over one before the two are kept apart.
            result.DeltaChiSquareGradual = (sseInstant - sharedSse) / sigma2;
            result.DeltaChiSquareSeparate = (sharedSse - sseSeparate) / sigma2;
            result.UseSeparateWidths = result.DeltaChiSquareSeparate >= MIN_DELTA_CHI_SQUARE;

            if (result.UseSeparateWidths)
            {
                result.D = centreD2;
                result.R = centreR2;
                result.DWidth = dWidth;
                result.RWidth = rWidth;
                result.ChiSquare = sseSeparate / sigma2;
            }
            else
            {
                result.D = sharedD;
                result.R = sharedR;
                result.DWidth = sharedWidth;
                result.RWidth = sharedWidth;
                result.ChiSquare = sharedSse / sigma2;
            }

            //  The flat bottom lies between the ends of the two transitions.
            double dEnd = profile == TransitionProfile.Diffraction ? result.D + result.DWidth
                        : result.D + result.DWidth / 2.0;
            double rStart = profile == TransitionProfile.Diffraction ? result.R - result.RWidth
                          : result.R - result.RWidth / 2.0;
            // Only whole exposures between the two transition ends count, judged by Start and End
            // rather than by mid time.
            result.FlatBottomPoints = p.Count(x => x.Start >= dEnd && x.End <= rStart);

            if (profile == TransitionProfile.StellarDisk)
            {
                //  Light above the baseline just outside the edges is a brightening next
                //  to the edge.
                FluxPoint[] beforeEdge = p.Where(q => q.End <= result.D - result.DWidth / 2.0 && q.End > result.D - result.DWidth / 2.0 - 4.0 * exposure).ToArray();
                FluxPoint[] afterEdge = p.Where(q => q.Start >= result.R + result.RWidth / 2.0 && q.Start < result.R + result.RWidth / 2.0 + 4.0 * exposure).ToArray();
                result.BrighteningNextToEdge = IsAboveBaseline(beforeEdge, result) || IsAboveBaseline(afterEdge, result);
            }

            // A width is resolved when the larger of the two reaches a quarter of an exposure for
            // diffraction, or one exposure for the disk.
            double widthUnit = profile == TransitionProfile.Diffraction ? MIN_RESOLVABLE_TAU : MIN_RESOLVABLE_WIDTH;
            // The test is written as a negation so that a NaN delta also counts as not
            // significant. The tests run in order (significance, then resolution, then flat
            // bottom), and the first that fails sets the status.
            if (!(result.DeltaChiSquareGradual >= MIN_DELTA_CHI_SQUARE))
                result.Status = GradualFitStatus.NotSignificant;
            else if (System.Math.Max(result.DWidth, result.RWidth) < widthUnit * exposure)
                result.Status = GradualFitStatus.TooShortToResolve;
            else if (result.FlatBottomPoints < MIN_FLAT_BOTTOM_POINTS)
                result.Status = GradualFitStatus.NoFlatBottom;
            else
                result.Status = GradualFitStatus.Gradual;

            return result;
        }

        /// <summary>
        /// Fits the physical edge profile: the star to Fresnel ratio sets the profile, and
        /// the Fresnel width tau is searched over the range the parameters predict, shared
        /// by both edges or separate for each.
        /// </summary>
        internal static OccultationGradualFitResult FitPhysical(FluxPoint[] points, OccultationEventFitResult box, FluxStatistic statistic, PhysicalEdgeParameters parameters, bool? trialSeparateWidths = null)
        {
            // Ordered as in Fit, for PhysicalSse's binary search.
            FluxPoint[] p = points.Where(x => x.IsValid).OrderBy(x => x.FrameNo).ToArray();
            double exposure = FluxPoint.TypicalExposure(p);

            double d0 = box.DPosition;
            double r0 = box.RPosition;
            double duration = r0 - d0;

            PhysicalTauRange range = parameters.GetTauRange(duration);
            PhysicalEdgeProfile edgeProfile = PhysicalEdgeProfile.For(parameters.StarToFresnelRatio);
            var result = new OccultationGradualFitResult
            {
                Profile = TransitionProfile.Physical,
                PhysicalParameters = parameters,
                StarToFresnelRatio = edgeProfile.StarToFresnelRatio,
                EdgeLevel = edgeProfile.Intensity(0),
                TauRange = range,
                Status = GradualFitStatus.EventTooShortToTest
            };

            //  The baseline is taken clear of the widest predicted response of either edge.
            double beyond = range.Max * (3.0 + edgeProfile.StarToFresnelRatio / 2.0);

            double[] before = p.Where(x => x.Time < d0 - beyond - exposure || x.Time > r0 + beyond + exposure).Select(x => x.Flux).ToArray();
            if (before.Length < 10)
                return result;

            //  The flat bottom is taken clear of the largest predicted transition that
            //  still leaves points for it.
            double[] after = new double[0];
            // The largest tau is tried first, and a smaller one is used only when the larger
            // leaves fewer than two bottom points. After the last try one point is enough, since
            // only an empty set stops the fit.
            foreach (double tauInterior in new[] { range.Max, range.Predicted, range.Min })
            {
                double spanInterior = tauInterior * (1.0 + edgeProfile.StarToFresnelRatio / 2.0);
                after = p.Where(x => x.Start >= d0 + spanInterior && x.End <= r0 - spanInterior).Select(x => x.Flux).ToArray();
                if (after.Length >= 2)
                    break;
            }
            if (after.Length == 0)
                return result;

            double mean = before.Average();
            result.Sigma = System.Math.Sqrt(before.Sum(v => (v - mean) * (v - mean)) / (before.Length - 1));
            result.BaselineFlux = statistic == FluxStatistic.Median ? Median(before) : mean;
            result.BottomFlux = statistic == FluxStatistic.Median ? Median(after) : after.Average();

            if (result.Sigma <= 0 || result.BaselineFlux <= result.BottomFlux)
                return result;

            // The window reaches three exposures past the baseline exclusion.
            double halfWindow = beyond + 3.0 * exposure;
            double mid = (d0 + r0) / 2.0;
            var dEdge = new Edge(p.Where(x => Math.Abs(x.Time - d0) <= halfWindow && x.Time < mid).ToArray(), d0, true,
                                 result.BaselineFlux, result.BottomFlux, TransitionProfile.Physical, edgeProfile, exposure);
            var rEdge = new Edge(p.Where(x => Math.Abs(x.Time - r0) <= halfWindow && x.Time > mid).ToArray(), r0, false,
                                 result.BaselineFlux, result.BottomFlux, TransitionProfile.Physical, edgeProfile, exposure);
            double sigma2 = result.Sigma * result.Sigma;

            double sharedSse = 0, separateSse = 0;
            double sharedTau = 0, separateTauD = 0, separateTauR = 0, instantSse = 0;
            double sharedCentreD = 0, sharedCentreR = 0, separateCentreD = 0, separateCentreR = 0;
            bool sharedAtLimit = false, dAtLimit = false, rAtLimit = false;

            //  A forced run evaluates only the model it asked for.
            if (trialSeparateWidths != true)
            {
                sharedTau = FitTau(w => dEdge.BestCentre(w, out _) + rEdge.BestCentre(w, out _), range, sigma2, exposure, out sharedAtLimit);
                sharedSse = dEdge.BestCentre(sharedTau, out sharedCentreD) + rEdge.BestCentre(sharedTau, out sharedCentreR);
            }

            if (trialSeparateWidths != false)
            {
                separateTauD = FitTau(w => dEdge.BestCentre(w, out _), range, sigma2, exposure, out dAtLimit);
                separateTauR = FitTau(w => rEdge.BestCentre(w, out _), range, sigma2, exposure, out rAtLimit);
                separateSse = dEdge.BestCentre(separateTauD, out separateCentreD) + rEdge.BestCentre(separateTauR, out separateCentreR);
            }

            if (trialSeparateWidths.HasValue)
            {
                result.UseSeparateWidths = trialSeparateWidths.Value;
                result.DeltaChiSquareGradual = double.NaN;
                result.DeltaChiSquareSeparate = double.NaN;
            }
            else
            {
                // The instant fit and the deltas are computed only in the automatic run.
                double instantCentreD, instantCentreR;
                instantSse = dEdge.BestCentre(0, out instantCentreD) + rEdge.BestCentre(0, out instantCentreR);
                result.InstantD = instantCentreD;
                result.InstantR = instantCentreR;

                result.SharedD = sharedCentreD;
                result.SharedR = sharedCentreR;
                result.SharedWidth = sharedTau;
                result.SeparateD = separateCentreD;
                result.SeparateR = separateCentreR;
                result.SeparateDWidth = separateTauD;
                result.SeparateRWidth = separateTauR;
                result.DeltaChiSquareGradual = (instantSse - sharedSse) / sigma2;
                result.DeltaChiSquareSeparate = (sharedSse - separateSse) / sigma2;
                result.UseSeparateWidths = result.DeltaChiSquareSeparate >= MIN_DELTA_CHI_SQUARE;
            }

            if (result.UseSeparateWidths)
            {
                result.D = separateCentreD;
                result.R = separateCentreR;
                result.DWidth = separateTauD;
                result.RWidth = separateTauR;
                result.ChiSquare = separateSse / sigma2;
                result.DTauBeyondExpected = dAtLimit;
                result.RTauBeyondExpected = rAtLimit;
            }
            else
            {
                result.D = sharedCentreD;
                result.R = sharedCentreR;
                result.DWidth = sharedTau;
                result.RWidth = sharedTau;
                result.ChiSquare = sharedSse / sigma2;
                result.DTauBeyondExpected = sharedAtLimit;
                result.RTauBeyondExpected = sharedAtLimit;
            }

            result.DTauAtLimit = AtLimit(result.DWidth, range);
            result.RTauAtLimit = AtLimit(result.RWidth, range);

            // Each physical transition is taken to reach (1 + ratio / 2) taus past its centre, the
            // same span used when choosing the bottom.
            double dEnd = result.D + result.DWidth * (1.0 + edgeProfile.StarToFresnelRatio / 2.0);
            double rStart = result.R - result.RWidth * (1.0 + edgeProfile.StarToFresnelRatio / 2.0);
            result.FlatBottomPoints = p.Count(x => x.Start >= dEnd && x.End <= rStart);
            // Status is set to Gradual here without comparing the deltas with
            // MIN_DELTA_CHI_SQUARE.
            result.Status = GradualFitStatus.Gradual;

            return result;
        }

        //  Where a fitted tau lies in the range: -1 at its lower end, +1 at its upper end,
        //  within two per cent, and 0 in between.
        private static int AtLimit(double tau, PhysicalTauRange range)
        {
            // Example: with range.Min 0.02, any tau up to 0.0204 counts as at the lower end.
            if (tau <= range.Min * 1.02) return -1;
            if (tau >= range.Max / 1.02) return 1;
            return 0;
        }

        //  The grid ratio inside the expected range, and the coarser one beyond it.
        private const double TAU_GRID_RATIO = 1.12;
        private const double TAU_GRID_RATIO_BEYOND_EXPECTED = 1.25;

        /// <summary>
        /// Searches the Fresnel width tau over the whole range on a geometric grid, finer
        /// inside the expected part, and refines the best grid point. A minimum outside the
        /// expected range is taken only when it lowers chi-squared by MIN_DELTA_CHI_SQUARE
        /// against the best fit inside; beyondExpected then reports it.
        /// </summary>
        internal static double FitTau(Func<double, double> sse, PhysicalTauRange range, double sigma2, double unit, out bool beyondExpected)
        {
            beyondExpected = false;
            // An empty or inverted range gives its minimum, with beyondExpected false.
            if (range.Max <= range.Min)
                return range.Min;

            var grid = new List<double>();
            // Each call adds its start, so ExpectedMin is always on the grid and bestInside is
            // never left at -1. Ends shared by neighbouring calls are removed by Distinct only
            // when they are exactly equal.
            AddTauGrid(grid, range.Min, range.ExpectedMin, TAU_GRID_RATIO_BEYOND_EXPECTED, 0);
            AddTauGrid(grid, range.ExpectedMin, range.ExpectedMax, TAU_GRID_RATIO, 4);
            AddTauGrid(grid, range.ExpectedMax, range.Max, TAU_GRID_RATIO_BEYOND_EXPECTED, 0);

            double[] taus = grid.Distinct().OrderBy(t => t).ToArray();
            double[] sses = taus.Select(sse).ToArray();
            // The 1e-12 tolerance keeps grid ends computed through Math.Pow inside the expected
            // range.
            Func<double, bool> InExpected = t => t >= range.ExpectedMin - 1e-12 && t <= range.ExpectedMax + 1e-12;

            int best = 0;
            int bestInside = -1;
            for (int i = 0; i < taus.Length; i++)
            {
                if (sses[i] < sses[best]) best = i;
                if (InExpected(taus[i]) && (bestInside < 0 || sses[i] < sses[bestInside])) bestInside = i;
            }
            double sseInside;
            double tauInside = RefineTau(sse, taus, sses, bestInside, range.ExpectedMin, range.ExpectedMax, unit, out sseInside);

            //  A minimum inside the predicted range is the answer outright.
            if (InExpected(taus[best]))
                return tauInside;

            double sseOutside;
            double tauOutside = RefineTau(sse, taus, sses, best, range.Min, range.Max, unit, out sseOutside);
            double beyondDelta = (sseInside - sseOutside) / sigma2;
            beyondExpected = beyondDelta >= MIN_DELTA_CHI_SQUARE;

            //  Otherwise the best fit inside the expected range is quoted.
            return beyondExpected ? tauOutside : tauInside;
        }

        //  Adds a geometric grid from 'from' to 'to' with steps of at most the given ratio
        //  and at least minSteps of them.
        private static void AddTauGrid(List<double> grid, double from, double to, double ratio, int minSteps)
        {
            grid.Add(from);
            if (to <= from)
                return;

            // Example: 0.02 to 0.05 at ratio 1.12 gives ceil(ln 2.5 / ln 1.12) = ceil(8.09) = 9
            // steps of about 1.107 each. from must be positive for the logarithm.
            int steps = Math.Max(Math.Max(1, minSteps), (int)Math.Ceiling(Math.Log(to / from) / Math.Log(ratio)));
            double step = Math.Pow(to / from, 1.0 / steps);
            for (int i = 1; i <= steps; i++)
                grid.Add(from * Math.Pow(step, i));
        }

        /// <summary>
        /// Refines the grid point at index best and returns the better of it and the refined tau,
        /// with its misfit in bestSse.
        /// </summary>
        private static double RefineTau(Func<double, double> sse, double[] taus, double[] sses, int best, double lo, double hi, double unit, out double bestSse)
        {
            // The refinement is bracketed by the grid neighbours of the best point, clipped to
            // lo..hi. At either end of the grid, the best point itself is one bound.
            double a = Math.Max(lo, taus[Math.Max(0, best - 1)]);
            double b = Math.Min(hi, taus[Math.Min(taus.Length - 1, best + 1)]);
            // The tolerance is the smaller of one per cent of an exposure and half a per cent of
            // the tau.
            double tolerance = Math.Min(0.01 * unit, taus[best] * 0.005);

            double t = GoldenSection(sse, a, b, tolerance);
            double s = sse(t);
            // The refined tau is kept only when it is strictly better, so the misfit returned
            // never exceeds the best grid value.
            if (s < sses[best])
            {
                bestSse = s;
                return t;
            }

            bestSse = sses[best];
            return taus[best];
        }

        /// <summary>
        /// True when the mean of the points lies more than BRIGHTENING_SIGMAS standard errors
        /// above the baseline.
        /// </summary>
        private static bool IsAboveBaseline(FluxPoint[] points, OccultationGradualFitResult gradual)
        {
            if (points.Length == 0)
                return false;

            double mean = points.Average(p => p.Flux);
            // The mean must clear three standard errors of the baseline. Example: sigma 20 over
            // four points gives 3 * 20 / 2 = 30.
            return mean - gradual.BaselineFlux > BRIGHTENING_SIGMAS * gradual.Sigma / Math.Sqrt(points.Length);
        }

        /// <summary>
        /// Minimises the L2 misfit over the width, with the lower bound set to zero (so a
        /// fit that is consistent with an instantaneous edge returns a zero width) and the
        /// upper bound set to the width the event supports.
        /// </summary>
        private static double MinimiseOverWidth(Func<double, double> sse, double maxWidth, double step, double unit)
        {
            return MinimiseOverWidth(sse, minWidth: 0, maxWidth: maxWidth, step: step, unit: unit);
        }

        /// <summary>
        /// Minimises the L2 misfit over a width between the given bounds. The search is a
        /// coarse scan plus a golden-section refinement around the best scanned width.
        /// </summary>
        private static double MinimiseOverWidth(Func<double, double> sse, double minWidth, double maxWidth, double step, double unit)
        {
            double bestWidth = minWidth;
            double bestSse = sse(minWidth);
            // The step must be positive or the loop never ends. The 1e-9 lets the last step land
            // on maxWidth despite accumulated rounding.
            for (double width = minWidth + step; width <= maxWidth + 1e-9; width += step)
            {
                double s = sse(width);
                if (s < bestSse)
                {
                    bestSse = s;
                    bestWidth = width;
                }
            }

            // The bracket is one step either side of the best scanned width, clipped to the
            // bounds, and the refinement is kept only when strictly better.
            double refinedWidth = GoldenSection(sse, Math.Max(minWidth, bestWidth - step), Math.Min(maxWidth, bestWidth + step), Math.Min(0.01 * unit, step / 4.0));
            double refinedSse = sse(refinedWidth);
            return refinedSse < bestSse ? refinedWidth : bestWidth;
        }

        /// <summary>Golden-section search for the argument minimising f.</summary>
        private static double GoldenSection(Func<double, double> f, double a, double b, double tolerance)
        {
            // The golden-ratio conjugate: each pass narrows the bracket by this factor and reuses
            // one of the two evaluations. Example: a bracket of 0.04 with tolerance 0.0004 takes
            // 10 passes.
            const double phi = 0.6180339887498949;

            double x1 = b - phi * (b - a);
            double x2 = a + phi * (b - a);
            double f1 = f(x1);
            double f2 = f(x2);

            while (b - a > tolerance)
            {
                if (f1 < f2)
                {
                    b = x2;
                    x2 = x1;
                    f2 = f1;
                    x1 = b - phi * (b - a);
                    f1 = f(x1);
                }
                else
                {
                    a = x1;
                    x1 = x2;
                    f1 = f2;
                    x2 = a + phi * (b - a);
                    f2 = f(x2);
                }
            }

            return (a + b) / 2.0;
        }

        /// <summary>The fraction of light gone at time t across the occulted edge at c with
        /// the given width.</summary>
        private static double Gone(double t, double c, double width, TransitionProfile profile, PhysicalEdgeProfile physical)
        {
            // Widths up to 1e-9 are treated as a step, and a time exactly on the edge gets half
            // the light.
            if (width <= 1e-9)
                return t < c ? 0.0 : (t > c ? 1.0 : 0.5);

            if (profile == TransitionProfile.Physical)
                return 1.0 - physical.Intensity((c - t) / width);

            if (profile == TransitionProfile.Diffraction)
                return 1.0 - FresnelEdgeProfile.Intensity((c - t) / width);

            // Measured in half-widths, the disk goes from uncovered to covered across c ± width /
            // 2 and is flat outside that span.
            return DiskCovered((t - c) / (width / 2.0));
        }

        /// <summary>The fraction of light back at time t across the reappearance edge at c.</summary>
        private static double Back(double t, double c, double width, TransitionProfile profile, PhysicalEdgeProfile physical)
        {
            if (width <= 1e-9)
                return t < c ? 0.0 : (t > c ? 1.0 : 0.5);

            if (profile == TransitionProfile.Physical)
                return physical.Intensity((t - c) / width);

            if (profile == TransitionProfile.Diffraction)
                return FresnelEdgeProfile.Intensity((t - c) / width);

            return DiskCovered((t - c) / (width / 2.0));
        }

        /// <summary>The mean of Gone over a point's exposure, for the disk profile in closed form.</summary>
        private static double AverageGone(double time, double exposure, double c, double width, TransitionProfile profile, PhysicalEdgeProfile physical)
        {
            // A zero or negative exposure is sampled at its mid time instead of being averaged.
            if (exposure <= 0)
                return Gone(time, c, width, profile, physical);

            double a = time - exposure / 2.0;
            double b = time + exposure / 2.0;

            // A zero width is a step at c, and the mean is the share of the exposure lying after
            // c, clamped to 0..1. Example: an exposure of 0.04 ending 0.01 after c gives 0.25.
            if (width <= 1e-9)
                return Math.Max(0.0, Math.Min(1.0, (b - c) / exposure));

            if (profile == TransitionProfile.Physical)
                return 1.0 - width * (physical.Integral((c - a) / width) - physical.Integral((c - b) / width)) / exposure;

            if (profile == TransitionProfile.Diffraction)
                return 1.0 - width * (FresnelEdgeProfile.Integral((c - a) / width) - FresnelEdgeProfile.Integral((c - b) / width)) / exposure;

            double half = width / 2.0;
            // Substituting x = (t - c) / half turns the mean over [a, b] into half * (F(xb) -
            // F(xa)) / exposure, exact for any exposure. Example: width 0.08, exposure 0.04 and
            // time = c give half = 0.04 and x from -0.5 to 0.5, a mean of 0.5.
            return half * (DiskCoveredIntegral((b - c) / half) - DiskCoveredIntegral((a - c) / half)) / exposure;
        }

        /// <summary>The mean of Back over a point's exposure, for the disk profile in closed form.</summary>
        private static double AverageBack(double time, double exposure, double c, double width, TransitionProfile profile, PhysicalEdgeProfile physical)
        {
            if (exposure <= 0)
                return Back(time, c, width, profile, physical);

            double a = time - exposure / 2.0;
            double b = time + exposure / 2.0;

            if (width <= 1e-9)
                return Math.Max(0.0, Math.Min(1.0, (b - c) / exposure));

            // Here u = (t - c) / width rises with t, so the ends keep their order.
            if (profile == TransitionProfile.Physical)
                return width * (physical.Integral((b - c) / width) - physical.Integral((a - c) / width)) / exposure;

            if (profile == TransitionProfile.Diffraction)
                return width * (FresnelEdgeProfile.Integral((b - c) / width) - FresnelEdgeProfile.Integral((a - c) / width)) / exposure;

            double half = width / 2.0;
            return half * (DiskCoveredIntegral((b - c) / half) - DiskCoveredIntegral((a - c) / half)) / exposure;
        }

        /// <summary>The fraction of a circle, of diameter equal to the transition, occulted when
        /// the centre is at x half-widths from the transition.</summary>
        private static double DiskCovered(double x)
        {
            if (x <= -1.0)
                return 0.0;
            if (x >= 1.0)
                return 1.0;

            // The area of a unit circle lying left of the vertical line at x, divided by pi. It is
            // 0.5 at x = 0 and rises to 1 at x = 1.
            return (Math.Acos(-x) + x * Math.Sqrt(1.0 - x * x)) / Math.PI;
        }

        /// <summary>The integral of DiskCovered, so that its mean over a range is exact.</summary>
        private static double DiskCoveredIntegral(double x)
        {
            if (x <= -1.0)
                return 0.0;
            // Past the disk the covered fraction is 1, so the integral grows as x. At x = 1 this
            // matches the formula's value of 1.
            if (x >= 1.0)
                return x;

            double root = Math.Sqrt(1.0 - x * x);
            // The antiderivative of DiskCovered. Its derivative is acos(-x) + x * sqrt(1 - x * x),
            // and it equals 0 at x = -1 and 1 at x = 1, so it joins the flat pieces on either side
            // continuously.
            return (x * Math.Acos(-x) + root - root * root * root / 3.0) / Math.PI;
        }

        private static double Median(double[] values)
        {
            var v = values.OrderBy(x => x).ToArray();
            int n = v.Length;
            // An empty array would index out of range, so callers must pass at least one value.
            return n % 2 == 1 ? v[n / 2] : (v[n / 2 - 1] + v[n / 2]) / 2.0;
        }

        /// <summary>The misfit of a single edge, as a function of its width and centre position.</summary>
		private class Edge
        {
            private readonly FluxPoint[] m_Points;
            private readonly double m_Guess;
            private readonly bool m_IsDisappearance;
            private readonly double m_Baseline;
            /// <summary>
            /// m_Depth is positive, since both fits return before building an Edge when the
            /// baseline is not above the bottom.
            /// </summary>
            private readonly double m_Depth;
            private readonly TransitionProfile m_Profile;
            private readonly PhysicalEdgeProfile m_Physical;
            private readonly double m_Unit;
            //  Prefix sums of the squared flat-end deviations: see PhysicalSse.
            private readonly double[] m_FlatBeforeSums;
            private readonly double[] m_FlatAfterSums;
            /// <summary>
            /// How far past an edge, in tau, the physical response reaches.
            /// </summary>
            private const double PHYSICAL_REACH_TAUS = 6.0;

            public Edge(FluxPoint[] points, double guess, bool isDisappearance, double baseline, double bottom, TransitionProfile profile, PhysicalEdgeProfile physical, double unit)
            {
                m_Points = points;
                m_Guess = guess;
                m_IsDisappearance = isDisappearance;
                m_Baseline = baseline;
                m_Depth = baseline - bottom;
                m_Profile = profile;
                m_Physical = physical;
                m_Unit = unit;

                //  For the physical profile the squared residuals of the flat ends are summed
                //  once, so each misfit evaluation only models the points within reach of the edge.
                if (profile == TransitionProfile.Physical)
                {
                    // A disappearance goes from the baseline to the bottom, and a reappearance the
                    // other way.
                    double before = isDisappearance ? baseline : bottom;
                    double after = isDisappearance ? bottom : baseline;
                    // m_FlatBeforeSums[i] holds the squared residuals of points 0..i-1 about the
                    // level before the edge. m_FlatAfterSums[i] holds those of points i..n-1 about
                    // the level after it.
                    m_FlatBeforeSums = new double[points.Length + 1];
                    m_FlatAfterSums = new double[points.Length + 1];
                    for (int i = 0; i < points.Length; i++)
                        m_FlatBeforeSums[i + 1] = m_FlatBeforeSums[i] + (points[i].Flux - before) * (points[i].Flux - before);
                    for (int i = points.Length - 1; i >= 0; i--)
                        m_FlatAfterSums[i] = m_FlatAfterSums[i + 1] + (points[i].Flux - after) * (points[i].Flux - after);
                }
            }

            /// <summary>
            /// The summed squared residual of the window about the model for the given centre and
            /// width.
            /// </summary>
            private double Sse(double centre, double width)
            {
                if (m_FlatBeforeSums != null)
                    return PhysicalSse(centre, width);

                double total = 0.0;
                foreach (FluxPoint p in m_Points)
                {
                    double gone = m_IsDisappearance
						? OccultationGradualFit.AverageGone(p.Time, p.Exposure, centre, width, m_Profile, m_Physical)
						: 1.0 - OccultationGradualFit.AverageBack(p.Time, p.Exposure, centre, width, m_Profile, m_Physical);
                    double delta = p.Flux - (m_Baseline - m_Depth * gone);
                    total += delta * delta;
                }
                return total;
            }

            private double PhysicalSse(double centre, double width)
            {
                // The reach covers the profile's response plus one exposure, so an exposure
                // straddling the limit is still modelled. Example: width 0.02, ratio 4 and unit
                // 0.04 give 0.02 * 8 + 0.04 = 0.2.
                double reach = width * (PHYSICAL_REACH_TAUS + m_Physical.StarToFresnelRatio / 2.0) + m_Unit;
                int i0 = FirstIndexFrom(centre - reach);           // first window point inside the reach
                // The 1e-9 keeps a point lying exactly at centre + reach among the modelled
                // points.
                int i1 = FirstIndexFrom(centre + reach + 1e-9);    // first window point past it
                // Points before i0 are charged as if the model sat at the level before the edge,
                // and points from i1 on as if it sat at the level after it. Only the points in
                // between are modelled, which relies on m_Points ascending in time.
                double total = m_FlatBeforeSums[i0] + m_FlatAfterSums[i1];

                for (int i = i0; i < i1; i++)
                {
                    FluxPoint p = m_Points[i];
                    double gone = m_IsDisappearance
                        ? OccultationGradualFit.AverageGone(p.Time, p.Exposure, centre, width, m_Profile, m_Physical)
                        : 1.0 - OccultationGradualFit.AverageBack(p.Time, p.Exposure, centre, width, m_Profile, m_Physical);
                    double delta = p.Flux - (m_Baseline - m_Depth * gone);
                    total += delta * delta;
                }
                return total;
            }

            //  First index whose time is not below the given one (FluxPoint.Time ascends).
            private int FirstIndexFrom(double time)
            {
                int lo = 0, hi = m_Points.Length;
                while (lo < hi)
                {
                    int mid = (lo + hi) / 2;
                    if (m_Points[mid].Time < time) lo = mid + 1; else hi = mid;
                }
                // lo equals Length when every time lies below the given one, which makes the
                // flat-after sum zero.
                return lo;
            }

            /// <summary>The centre position that minimises the misfit for a given width, and
            /// that misfit.</summary>
            public double BestCentre(double width, out double centre)
            {
                // For the physical profile the step is at least width / 8, which bounds the number
                // of scanned centres as tau grows.
                double step = m_Profile == TransitionProfile.Physical
                    ? Math.Max(OccultationGradualFit.MIN_RESOLVABLE_TAU * m_Unit, width / 8.0)
                    : OccultationGradualFit.MIN_RESOLVABLE_TAU * m_Unit;

                //  The best centre moves with the width, so the scanned range around the
                //  guess grows with it.
                double range = m_Profile == TransitionProfile.Physical
                    ? 1.5 * m_Unit + width * (1.0 + m_Physical.StarToFresnelRatio / 2.0) / 2.0
                    : m_Profile == TransitionProfile.Diffraction
                        ? 1.5 * m_Unit + width / 2.0
                        : 1.5 * m_Unit + width / 4.0;

                //  Scan first, then refine around the best scanned centre, keeping the
                //  refinement only when it is better.
                double bestCentre = m_Guess;
                // Starting from the guess means the returned misfit is never worse than the misfit
                // at the box edge.
                double best = Sse(bestCentre, width);

                for (double c = m_Guess - range; c <= m_Guess + range + 1e-9; c += step)
                {
                    double s = Sse(c, width);
                    if (s < best)
                    {
                        best = s;
                        bestCentre = c;
                    }
                }

                double guess = bestCentre;
                // The bracket is one step either side of the best scanned centre, refined to 0.005
                // of an exposure.
                double refined = OccultationGradualFit.GoldenSection(c => Sse(c, width), guess - step, guess + step, 0.005 * m_Unit);
                double refinedSse = Sse(refined, width);
                if (refinedSse < best)
                {
                    bestCentre = refined;
                    best = refinedSse;
                }

                centre = bestCentre;
                return best;
            }
        }
    }
}
