using System;
using System.Linq;

namespace Bralador.Model.Numerical
{
	public static class OccultationEventFit
    {
		/// <summary>
		/// Windows shorter than this, or leaving fewer than MIN_OUT_OF_EVENT_POINTS outside, are
		/// never scored.
		/// </summary>
		const int MIN_IN_EVENT_POINTS = 2;
        const int MIN_OUT_OF_EVENT_POINTS = 10;
        public const int END_POINTS = 2;
        /// <summary>
        /// Degrees of freedom used by the edge model in reduced χ² and the F statistic.
        /// </summary>
        const int MODEL_PARAMETER_COUNT = 4;

        const double TWO_POINT_PARTIAL_SIGMAS = 1.96;
        /// <summary>
        /// Fraction of an exposure by which the spacing between neighbours must exceed it to count
        /// as a gap.
        /// </summary>
        const double GAP_TOLERANCE = 0.05;

		public static OccultationEventFitResult Locate(FluxPoint[] points, FluxStatistic statistic = FluxStatistic.Mean, Action<int> reportProgressPercent = null, bool requireBaselineEachSide = false)
        {
            return LocateCore(points, statistic, reportProgressPercent, null, null, null, requireBaselineEachSide, int.MaxValue);
        }

        // True when an edge of the located event falls within the first or the last
        // END_POINTS measurements of the light curve.
        public static bool IsAtLightCurveEnd(FluxPoint[] points, OccultationEventFitResult result)
        {
            if (result == null || !result.Success)
                return false;

            FluxPoint[] valid = points.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();
            // With 4 or fewer measurements every edge counts as at an end.
            if (valid.Length <= 2 * END_POINTS)
                return true;

			// Index 1 and Length − 2 mark the boundaries of the first and last END_POINTS (2)
			// measurements.
			double dataStart = valid[1].End;
			double dataEnd = valid[valid.Length - 2].Start;

			return result.DPosition < dataStart || result.RPosition > dataEnd;
        }

        // As Locate, but the event must lie within the given frame span.
        public static OccultationEventFitResult LocateWithin(FluxPoint[] points, int searchFromFrame, int searchToFrame, FluxStatistic statistic = FluxStatistic.Mean, Action<int> reportProgressPercent = null, bool requireBaselineEachSide = false)
        {
            return LocateCore(points, statistic, reportProgressPercent, searchFromFrame, searchToFrame, null, requireBaselineEachSide, int.MaxValue);
        }

        // As Locate, but restricted to windows containing the measurement nearest to the given frame.
        public static OccultationEventFitResult LocateContaining(FluxPoint[] points, int frameNo, FluxStatistic statistic = FluxStatistic.Mean, Action<int> reportProgressPercent = null)
        {
            return LocateCore(points, statistic, reportProgressPercent, null, null, frameNo, false, int.MaxValue);
        }

        // As Locate, but restricted to short drops that keep END_POINTS measurements
        // of baseline on each side.
        public static OccultationEventFitResult LocateShort(FluxPoint[] points, int maxWindowPoints, FluxStatistic statistic = FluxStatistic.Mean)
        {
            // The cap is raised to at least MIN_IN_EVENT_POINTS so that a window can fit.
            return LocateCore(points, statistic, null, null, null, null, true, Math.Max(MIN_IN_EVENT_POINTS, maxWindowPoints));
        }

        // As Locate, but searching only within frames that overlap a planned event
        // window - this avoids being drawn into fitting a drop in a far away part
        // of the light curve instead.
        public static OccultationEventFitResult LocateNear(FluxPoint[] points, int approxIngressFrame, int approxEgressFrame, int searchMarginFrames, FluxStatistic statistic = FluxStatistic.Mean, Action<int> reportProgressPercent = null)
        {
            // The whole window, start and end, must lie within the widened span.
            return LocateCore(points, statistic, reportProgressPercent, approxIngressFrame - searchMarginFrames, approxEgressFrame + searchMarginFrames);
        }

        public static OccultationEventFitResult LocateAround(FluxPoint[] points, int ingressFrame, int egressFrame, int marginFrames, FluxStatistic statistic, out bool atSearchEdge)
        {
            // The window must start within the ingress margin and end within the egress margin.
            OccultationEventFitResult result = LocateCore(points, statistic, null, ingressFrame - marginFrames, ingressFrame + marginFrames, null, false, int.MaxValue, egressFrame - marginFrames, egressFrame + marginFrames);

            atSearchEdge = false;
            if (result.Success)
            {
                FluxPoint[] valid = points.Where(p => p.IsValid).ToArray();

                // An edge is at the search edge when no valid measurement lies between it
                // and the limit of its search margin.
                bool RangeHasValidFrame(int frame, int lo, int hi)
                {
                    return !valid.Any(p => p.FrameNo >= lo && p.FrameNo < frame);
                }
                bool RangeHasValidFrameAfter(int frame, int lo, int hi)
                {
                    return !valid.Any(p => p.FrameNo > frame && p.FrameNo <= hi);
                }

                atSearchEdge = RangeHasValidFrame(result.IngressFrameNo, ingressFrame - marginFrames, ingressFrame + marginFrames)
                            || RangeHasValidFrameAfter(result.IngressFrameNo, ingressFrame - marginFrames, ingressFrame + marginFrames)
                            || RangeHasValidFrame(result.EgressFrameNo, egressFrame - marginFrames, egressFrame + marginFrames)
                            || RangeHasValidFrameAfter(result.EgressFrameNo, egressFrame - marginFrames, egressFrame + marginFrames);
            }

            return result;
        }

        // Searches for the window of measurements whose mean flux best separates it from
        // the rest of the light curve (smallest sum of squared residuals about the two means),
        // within the optional frame bounds, and then measures the levels, edge positions and
        // significance of the event found.
        static OccultationEventFitResult LocateCore(FluxPoint[] points, FluxStatistic statistic, Action<int> reportProgressPercent, int? searchLoFrame, int? searchHiFrame, int? mustContainFrame = null, bool requireBaselineEachSide = false, int maxWindowPoints = int.MaxValue, int? egressLoFrame = null, int? egressHiFrame = null)
        {
            OccultationEventFitResult result = new OccultationEventFitResult();

            // Sorted by frame so that index ranges are contiguous time windows.
            FluxPoint[] valid = points.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();

            // 12 = MIN_IN_EVENT_POINTS + MIN_OUT_OF_EVENT_POINTS, the smallest data set in which
            // any window can be scored.
            if (valid.Length < 12)
            {
                result.Success = false;
                result.FailureReason = "Not enough valid measurements to locate an event.";
                return result;
            }

            // Index 2 (END_POINTS) leaves two baseline measurements before and after any drop.
            int firstDropFrame = requireBaselineEachSide ? valid[0 + 2].FrameNo : int.MinValue;
            int lastDropFrame = requireBaselineEachSide ? valid[valid.Length - 1 - 2].FrameNo : int.MaxValue;

            int ingressFrameNo;
            int egressFrameNo;
            double bestBottom;
            double bestBaseline;
            // Any cap makes the first search drops-only.
            bool boundedSearch = maxWindowPoints != int.MaxValue;
            if (!SearchWindow(valid, searchLoFrame, searchHiFrame, mustContainFrame, boundedSearch, firstDropFrame, lastDropFrame, reportProgressPercent, out ingressFrameNo, out egressFrameNo, out bestBottom, out bestBaseline, maxWindowPoints, egressLoFrame, egressHiFrame))
            {
                result.Success = false;
                result.FailureReason = "Could not find a candidate event window given the available measurements.";
                return result;
            }

            // The best window is a brightening: search again for drops only.
            bool fitFoundWindowToo = true;
            // A flat window (bottom equal to baseline) counts as a brightening too.
            if (bestBottom >= bestBaseline)
            {
                // The brightening's own measurements are left out, unless too few
                // measurements would remain, so that they do not distort the baseline.
                FluxPoint[] outsideWindow = valid.Where(p => p.FrameNo < ingressFrameNo || p.FrameNo > egressFrameNo).ToArray();
                FluxPoint[] searched = outsideWindow.Length >= 12 ? outsideWindow : valid;
                // True only when the retry had to search all measurements anyway.
                fitFoundWindowToo = (searched == valid);

                if (!SearchWindow(searched, searchLoFrame, searchHiFrame, mustContainFrame, true, firstDropFrame, lastDropFrame, null, out ingressFrameNo, out egressFrameNo, out bestBottom, out bestBaseline, maxWindowPoints, egressLoFrame, egressHiFrame))
                {
                    // A retry over all measurements is made only if the previous search left some
                    // out.
                    if (fitFoundWindowToo || !SearchWindow(valid, searchLoFrame, searchHiFrame, mustContainFrame, true, firstDropFrame, lastDropFrame, null, out ingressFrameNo, out egressFrameNo, out bestBottom, out bestBaseline, maxWindowPoints, egressLoFrame, egressHiFrame))
                    {
                        result.Success = false;
                        result.FailureReason = "The only features found are brightenings, not drops - occultations must be flux decreases.";
                        return result;
                    }
                    fitFoundWindowToo = true;
                }
            }

            result.Success = true;
            result.IngressFrameNo = ingressFrameNo;
            result.EgressFrameNo = egressFrameNo;

            ComputeLevelsAndScore(points, result, statistic);

            // A drop found with the brightening left out that shows no depth once measured
            // against all the data: retry the drops-only search over all measurements.
            if (!fitFoundWindowToo && !(result.EventDepth > 0d)
                && SearchWindow(valid, searchLoFrame, searchHiFrame, mustContainFrame, true, firstDropFrame, lastDropFrame, null, out ingressFrameNo, out egressFrameNo, out bestBottom, out bestBaseline, maxWindowPoints, egressLoFrame, egressHiFrame))
            {
                // A fresh result, so that no value from the first measurement carries over.
                result = new OccultationEventFitResult { Success = true, IngressFrameNo = ingressFrameNo, EgressFrameNo = egressFrameNo };
                ComputeLevelsAndScore(points, result, statistic);
            }

            // Occultations are flux decreases only: a window with no measured depth is refused.
            if (result.Success && !(result.EventDepth > 0d))
            {
                result.Success = false;
                result.FailureReason = "No drop found: the best candidate is not below the baseline once its levels are measured - occultations must be flux decreases.";
            }

            return result;
        }

        // Searches for the best-scoring window over the given data and search bounds - Locate
        // makes up to 3 such rounds (a full search, a drops-only retry without the brightening's
        // measurements, and a drops-only search over all measurements).
        static bool SearchWindow(FluxPoint[] valid, int? searchLoFrame, int? searchHiFrame, int? mustContainFrame, bool dropsOnly, int firstDropFrame, int lastDropFrame, Action<int> reportProgressPercent, out int inFrame, out int egFrame, out double bottom, out double baseline, int maxWindowPoints = int.MaxValue, int? egressLoFrame = null, int? egressHiFrame = null)
        {
            inFrame = egFrame = 0;
            bottom = baseline = 0d;

            // The frame bounds are turned into indices into the sorted measurements.

            int n = valid.Length;
            int searchLoIdx = 0;
            int searchHiIdx = n - 1;
            if (searchLoFrame != null)
            {
                int idx = Array.FindIndex(valid, p => p.FrameNo >= searchLoFrame.Value);
                // No frame at or after the bound gives an index past the end, so the search fails
                // below.
                searchLoIdx = idx >= 0 ? idx : n;
            }
            if (searchHiFrame != null)
            {
                int idx = Array.FindLastIndex(valid, p => p.FrameNo <= searchHiFrame.Value);
                searchHiIdx = idx >= 0 ? idx : -1;
            }

            // If a specific measurement must lie inside the found window (the nearest one
            // to mustContainFrame), then the window may only start at or before that
            // measurement - the smallest-χ² window elsewhere must not win.
            int containIdx = -1;
            if (mustContainFrame != null)
            {
                for (int i = 0; i < n; i++)
                {
                    // On ties the earlier measurement is kept.
                    if (containIdx == -1 || Math.Abs(valid[i].FrameNo - mustContainFrame.Value) < Math.Abs(valid[containIdx].FrameNo - mustContainFrame.Value))
                        containIdx = i;
                }
            }

            int egressLoIdx = -1;
            int egressHiIdx = -1;
            if (egressLoFrame != null && egressHiFrame != null)
            {
                int idx = Array.FindIndex(valid, p => p.FrameNo >= egressLoFrame.Value);
                egressLoIdx = idx >= 0 ? idx : n;
                int idx2 = Array.FindLastIndex(valid, p => p.FrameNo <= egressHiFrame.Value);
                egressHiIdx = idx2;
                // An empty egress span means no window can qualify.
                if (egressLoIdx > egressHiIdx) return false;
            }

			if (searchLoIdx > searchHiIdx
                || !FindBestWindow(valid, searchLoIdx, searchHiIdx, containIdx, dropsOnly, firstDropFrame, lastDropFrame, reportProgressPercent, out int bestInIdx, out int bestEgIdx, out bottom, out baseline, maxWindowPoints, egressLoIdx, egressHiIdx))
				return false;

			inFrame = valid[bestInIdx].FrameNo;
			egFrame = valid[bestEgIdx].FrameNo;
			return true;
		}

		// Scores every candidate window by the sum of squared residuals of the in-window
		// and out-of-window fluxes about their own means, and keeps the smallest. A drop
		// must lie between firstDropFrame and lastDropFrame; with dropsOnly set,
		// brightenings are skipped.
		static bool FindBestWindow(FluxPoint[] valid, int searchLoIdx, int searchHiIdx, int containIdx, bool dropsOnly, int firstDropFrame, int lastDropFrame, Action<int> reportProgressPercent, out int bestInIdx, out int bestEgIdx, out double bestBottom, out double bestBaseline, int maxWindowPoints = int.MaxValue, int egressLoIdx = -1, int egressHiIdx = -1)
		{
			bool useEgressBounds = egressLoIdx >= 0 && egressHiIdx >= 0;

			// Out-of-window sums are whole-array totals minus in-window sums: prefix sums
			// over the full light curve are built once, so each candidate is scored in constant time.
			int totalPoints = valid.Length;
			// Index 0 stays zero, so the sum over firstIn..lastIn is prefix[lastIn + 1] −
			// prefix[firstIn].
			double[] prefixFlux = new double[totalPoints + 1];
			double[] prefixFluxSquared = new double[totalPoints + 1];
			for (int k = 0; k < totalPoints; k++)
			{
				prefixFlux[k + 1] = prefixFlux[k] + valid[k].Flux;
				prefixFluxSquared[k + 1] = prefixFluxSquared[k] + valid[k].Flux * valid[k].Flux;
			}
			double totalFlux = prefixFlux[totalPoints];
			double totalFluxSquared = prefixFluxSquared[totalPoints];

			double bestFChi = double.PositiveInfinity;
			bestInIdx = -1;
            bestEgIdx = -1;
            bestBottom = 0d;
            bestBaseline = 0d;

            // Zero when only one start index exists, in which case progress reports 100.
            int totalScanned = searchHiIdx - searchLoIdx;

            for (int firstIn = searchLoIdx; firstIn <= searchHiIdx; firstIn++)
            {
				if (reportProgressPercent != null)
					reportProgressPercent(totalScanned > 0 ? (int)(100d * (firstIn - searchLoIdx) / totalScanned) : 100);
				// The window must start at or before containIdx. Later starts cannot contain it.
				if (containIdx >= 0 && firstIn > containIdx) break;

                // A cap at or above the number of measurements does not bind.
                int scanLimit = (maxWindowPoints >= totalPoints) ? searchHiIdx : Math.Min(searchHiIdx, firstIn + maxWindowPoints - 1);
                // The window must also end at or after containIdx. When there is no containIdx
                // (-1), this is just firstIn.
                int firstEg = Math.Max(firstIn, containIdx);
                if (useEgressBounds)
                {
                    firstEg = Math.Max(firstEg, egressLoIdx);
                    // With egress bounds, the window's last point ranges over the egress span
                    // only, and maxWindowPoints no longer applies.
                    scanLimit = egressHiIdx;
                }

                for (int lastIn = firstEg; lastIn <= scanLimit; lastIn++)
				{
					int nIn = lastIn - firstIn + 1;
					int nOut = totalPoints - nIn;
					// nOut counts every measurement outside the window, including those outside
					// the search bounds, so a short search span can still pass.
					if (nIn < MIN_IN_EVENT_POINTS || nOut < MIN_OUT_OF_EVENT_POINTS)
						continue;

					double sumFluxIn = prefixFlux[lastIn + 1] - prefixFlux[firstIn];
					double sumFluxSquaredIn = prefixFluxSquared[lastIn + 1] - prefixFluxSquared[firstIn];
					double sumFluxOut = totalFlux - sumFluxIn;
					double sumFluxSquaredOut = totalFluxSquared - sumFluxSquaredIn;

					double fluxInAvg = sumFluxIn / nIn;
					double fluxOutAvg = sumFluxOut / nOut;

					if (dropsOnly && fluxInAvg >= fluxOutAvg)
						continue;

					// Drops must keep the required baseline points on each side. Brightenings are
					// never held to these frames.
					if (fluxInAvg < fluxOutAvg && (valid[firstIn].FrameNo < firstDropFrame || valid[lastIn].FrameNo > lastDropFrame))
						continue;

					// Sum of squares about the mean, as Σx² − Σx·mean. Example: fluxes 2 and 4
					// give 20 − 6·3 = 2, which equals (2−3)² + (4−3)².
					double residualSquaredIn = sumFluxSquaredIn - sumFluxIn * fluxInAvg;
					double residualSquaredOut = sumFluxSquaredOut - sumFluxOut * fluxOutAvg;
					double fChi = residualSquaredIn + residualSquaredOut;

					if (fChi < bestFChi)
					{
						bestFChi = fChi;
						bestInIdx = firstIn;
						bestEgIdx = lastIn;
						bestBottom = fluxInAvg;
						bestBaseline = fluxOutAvg;
					}
				}
			}

			if (reportProgressPercent != null)
				reportProgressPercent(100);

			// Stays -1 when every candidate was skipped: too short, too long, not a drop, or
			// outside the drop frames.
			return bestInIdx != -1;
		}

		public static void ComputeLevelsAndScore(FluxPoint[] points, OccultationEventFitResult result, FluxStatistic statistic = FluxStatistic.Mean)
		{
			FluxPoint[] valid = points.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();

			double[] outOfEventFluxes = valid.Where(p => p.FrameNo < result.IngressFrameNo || p.FrameNo > result.EgressFrameNo).Select(p => p.Flux).ToArray();
			double[] inEventFluxes = valid.Where(p => p.FrameNo >= result.IngressFrameNo && p.FrameNo <= result.EgressFrameNo).OrderBy(p => p.FrameNo).Select(p => p.Flux).ToArray();

			// The sample deviation below divides by n − 1, so at least 2 baseline points are
			// needed.
			if (outOfEventFluxes.Length < 2 || inEventFluxes.Length == 0)
			{
				result.Success = false;
				result.FailureReason = "Event window spans almost the whole data set - cannot estimate baseline noise.";
				return;
			}

			double avgBaseline = outOfEventFluxes.Average();
			double sigma = Math.Sqrt(outOfEventFluxes.Sum(v => (v - avgBaseline) * (v - avgBaseline)) / (outOfEventFluxes.Length - 1));
			result.BaselineFlux = statistic == FluxStatistic.Median ? Median(outOfEventFluxes) : avgBaseline;
			result.BottomFlux = FullyOccultedLevel(inEventFluxes, statistic, sigma);
			result.SigmaBaseline = sigma;

			result.EventDepth = result.BaselineFlux - result.BottomFlux;
			// Zero noise gives an SNR of 0, not infinity.
			result.EventSNR = sigma > 0 ? result.EventDepth / sigma : 0;

			// The edges are placed at fractional positions within the exposures around them,
			// rather than at whole-exposure boundaries.
			ComputeEdgePositions(valid, result);

			if (inEventFluxes.Length > 1)
			{
				double avgBottom = inEventFluxes.Average();
				double sigmaBottom = Math.Sqrt(inEventFluxes.Sum(v => (v - avgBottom) * (v - avgBottom)) / (inEventFluxes.Length - 1));
				result.SigmaBottom = sigmaBottom;
				// A perfectly flat bottom gives infinite SNR. A single in-event point gives NaN.
				result.EventSNRBottom = sigmaBottom > 0 ? result.EventDepth / sigmaBottom : double.PositiveInfinity;
			}
			else
			{
				result.SigmaBottom = 0;
				result.EventSNRBottom = double.NaN;
			}

			// χ² of the event model (each point dimmed by the fraction of its exposure inside
			// the event) and of a flat baseline, both in units of the baseline noise.
			int pointCount = valid.Length;
			double chiSquareModel = 0d;
			double chiSquareFlat = 0d;
			foreach (FluxPoint p in valid)
			{
				double modelFlux = result.BaselineFlux - InstantOccultedFraction(p, result.DPosition, result.RPosition) * result.EventDepth;
				// With zero baseline noise both χ² values stay 0, so FStatistic is NaN and the
				// verdict is Unreliable.
				if (sigma > 0)
				{
					double modelResidual = (p.Flux - modelFlux) / sigma;
					double flatResidual = (p.Flux - result.BaselineFlux) / sigma;
					chiSquareModel += modelResidual * modelResidual;
					chiSquareFlat += flatResidual * flatResidual;
				}
			}

			// The model's χ² is divided by N − MODEL_PARAMETER_COUNT and the flat χ² by N. The
			// ratio is NaN when the model's reduced χ² is 0 or NaN.
			result.ReducedChiSquareModel = pointCount > MODEL_PARAMETER_COUNT ? chiSquareModel / (pointCount - MODEL_PARAMETER_COUNT) : double.NaN;
			result.ReducedChiSquareFlat = pointCount > 0 ? chiSquareFlat / pointCount : double.NaN;
			result.ChiSquareImprovementRatio = result.ReducedChiSquareModel > 0 ? result.ReducedChiSquareFlat / result.ReducedChiSquareModel : double.NaN;

			// Comparing the flat-level fit (1 parameter) against the edge model fit (MODEL_PARAMETER_COUNT parameters).
			const int parameterCount = 1;
			const int parameterDelta = MODEL_PARAMETER_COUNT - parameterCount;
			int degreesOfFreedom = pointCount - MODEL_PARAMETER_COUNT;
			// Example: 20 points, flat χ² 60 and model χ² 16 give (44 / 3) / (16 / 16) ≈ 14.7,
			// above the detection threshold.
			result.FStatistic = degreesOfFreedom > 0 && chiSquareModel > 0 ? (chiSquareFlat - chiSquareModel) / parameterDelta / (chiSquareModel / degreesOfFreedom) : double.NaN;

			const double detectionFStatisticThreshold = 5.4;
			const double candidateFStatisticThreshold = 2.6;
			const double highConfidenceDepthSnr = 2.0;
			const double marginalDepthSnr = 1.0;

			bool seemsSignificant = !double.IsNaN(result.FStatistic) && result.FStatistic >= detectionFStatisticThreshold;
			bool seemsDetected = !double.IsNaN(result.FStatistic) && result.FStatistic >= candidateFStatisticThreshold;

			// Both the F statistic and the depth SNR must pass. A large F with a shallow depth
			// still grades lower.
			if (seemsSignificant && result.EventSNR >= highConfidenceDepthSnr)
				result.Verdict = OccultationEventVerdict.HighConfidence;
			else if (seemsDetected && result.EventSNR >= marginalDepthSnr)
				result.Verdict = OccultationEventVerdict.Marginal;
			else
				result.Verdict = OccultationEventVerdict.Unreliable;
		}

		// The flux of the fully-occulted part of the window: the lower of the average over
		// the whole window and the average without its first and last points, which may be
		// only partly occulted. A two-point window whose points differ by more than
		// TWO_POINT_PARTIAL_SIGMAS of the noise takes the lower point.
		static double FullyOccultedLevel(double[] windowFluxes, FluxStatistic statistic, double sigma)
		{
			// dropping the oldest and newest whole-exposures can mean dropping everything else:
			// a window spanning too few whole exposures to trim both ends safely falls back to all of it.
			const int MIN_WINDOW_POINTS_TO_TRIM_BOTH_ENDS = 3;

			// The difference of two points with noise sigma has noise sigma·√2. With sigma 10, the
			// points must differ by more than about 27.7.
			if (windowFluxes.Length == 2 && Math.Abs(windowFluxes[0] - windowFluxes[1]) > TWO_POINT_PARTIAL_SIGMAS * Math.Sqrt(2) * sigma)
				return windowFluxes.Min();

			Func<double[], double> avg = values => statistic == FluxStatistic.Median ? Median(values) : values.Average();

			double all = avg(windowFluxes);
			if (windowFluxes.Length < MIN_WINDOW_POINTS_TO_TRIM_BOTH_ENDS)
				return all;

			// For a 3-point window this is just the middle point.
			double middle = avg(windowFluxes.Skip(1).Take(windowFluxes.Length - 2).ToArray());
			return Math.Min(all, middle);
		}

		static double InstantOccultedFraction(FluxPoint p, double d, double r)
		{
			if (!(p.Exposure > 0d)) return 0d;
			// Overlap of the exposure with [d, r] as a fraction of the exposure. Example: exposure
			// 10–12 with d = 11 and r = 20 gives 0.5. A zero exposure counts as unocculted.
			return Math.Max(0d, Math.Min(p.End, r) - Math.Max(p.Start, d)) / p.Exposure;
		}

        // The edges are placed within the exposures on either side of the window's first
        // and last points, in proportion to the fraction of the drop each of those points
        // shows; gaps between exposures around the window are recorded.
		static void ComputeEdgePositions(FluxPoint[] valid, OccultationEventFitResult result)
		{
			result.EdgeModel = OccultationEdgeModel.InstantDisappearance;
			result.CrossingLevel = OccultationEdgeModels.CrossingLevel(result.EdgeModel);

			int inIdx = Array.FindIndex(valid, p => p.FrameNo == result.IngressFrameNo);
			int egIdx = Array.FindIndex(valid, p => p.FrameNo == result.EgressFrameNo);
			if (inIdx < 0 || egIdx < 0)
			{
				// Fallback when an edge frame is not among the valid measurements: half a frame
				// outside each end.
				result.DPosition = result.IngressFrameNo - 0.5;
				result.RPosition = result.EgressFrameNo + 0.5;
				return;
			}

			FluxPoint p1 = valid[inIdx];
			FluxPoint p4 = valid[egIdx];
			result.DPosition = p1.Start;
			result.RPosition = p4.End;
			// NaN means no gap was found on that side.
			result.DGapStart = result.DGapEnd = result.RGapStart = result.RGapEnd = double.NaN;

			// A gap is recorded only when the spacing exceeds 5% of the exposure. For an exposure
			// of 0.04 that is 0.002.
			if (inIdx > 0 && p1.Start - valid[inIdx - 1].End > GAP_TOLERANCE * p1.Exposure)
			{
				result.DGapStart = valid[inIdx - 1].End;
				result.DGapEnd = p1.Start;
			}
			if (egIdx < valid.Length - 1 && valid[egIdx + 1].Start - p4.End > GAP_TOLERANCE * p4.Exposure)
			{
				result.RGapStart = p4.End;
				result.RGapEnd = valid[egIdx + 1].Start;
			}

			double depth = result.BaselineFlux - result.BottomFlux;
			if (depth <= 0d) return;

			// Despite its name, this is the visible fraction, clamped to 0..1: 1 at the baseline,
			// 0 at the bottom. For example, baseline 100, bottom 20 and flux 60 give 0.5.
			Func<FluxPoint, double> occultedFraction = p => Math.Max(0d, Math.Min(1d, (p.Flux - result.BottomFlux) / depth));
			double p1Occulted = occultedFraction(p1);

			if (inIdx > 0)
			{
				FluxPoint p0 = valid[inIdx - 1];
				// measuring the "occulted duration" to make arithmetics easier.
				double durationOccultedBeforeP1 = occultedFraction(p0) * p0.Exposure + p1Occulted * p1.Exposure;
				result.DPosition = durationOccultedBeforeP1 <= p0.Exposure
					? p0.Start + durationOccultedBeforeP1
					: p1.Start + (durationOccultedBeforeP1 - p0.Exposure);
			}
			else
			{
				result.DPosition = p1.Start + p1Occulted * p1.Exposure;
			}

			double p4Visible = 1d - occultedFraction(p4);
			if (egIdx < valid.Length - 1)
			{
				FluxPoint p5 = valid[egIdx + 1];
				// The dark part of p4 plus the dark part of p5, measured from p4.Start. Example:
				// p4 fully dark from t=20 and p5 a quarter visible, both with exposure 2. That
				// gives 2 + 1.5 = 3.5, so the edge lands 1.5 into p5, at 23.5.
				double durationOccultedAtEnd = p4Visible * p4.Exposure + (1 - occultedFraction(p5)) * p5.Exposure;
				result.RPosition = durationOccultedAtEnd <= p4.Exposure
					? p4.Start + durationOccultedAtEnd
					: p5.Start + (durationOccultedAtEnd - p4.Exposure);
			}
			else
			{
				result.RPosition = p4.Start + p4Visible * p4.Exposure;
			}

			// Estimates from neighbouring points can cross for short windows, so the reappearance
			// is held at or after the disappearance.
			if (result.RPosition < result.DPosition)
				result.RPosition = result.DPosition;
		}

        static double Median(double[] values)
        {
            double[] sorted = (double[])values.Clone();
            Array.Sort(sorted);

            int n = sorted.Length;
            if (n == 0) return double.NaN;
            if (n % 2 == 1) return sorted[n / 2];
            return (sorted[n / 2 - 1] + sorted[n / 2]) / 2d;
        }
    }
}
