using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// Assesses a short event by a parametric bootstrap that allows for the points not being
	/// independent.
	///
	/// <para>
	/// An AR(p) model is fitted to the light curve away from the event. Curves are then simulated
	/// from that model, and each is searched for its best <see cref="DropScore"/> over a range of
	/// run lengths around the event's own. The false alarm probability is the share of simulated
	/// curves that score at least as high as the observed event. The number of simulated curves
	/// is raised in stages when the probability is small or close to a verdict threshold.
	/// </para>
	///
	/// <para>
	/// Where usable comparison stars exist, their smoothed ensemble is divided out of the target
	/// first, unless the ensemble is too noisy for this. Comparison stars, the ensemble, the
	/// background, a second dip, an inner event and an interruption inside the event can each
	/// make a Probable or Possible verdict Doubtful.
	/// </para>
	/// </summary>
	public static class AutoregressiveVerdict
	{
		public const double USER_EVENT_LIFT_MIN_F = 5.4;
		public const double USER_EVENT_LIFT_MAX_SNR = 1.0;

		/// <summary>
		/// True for a fit that succeeded with an F statistic of at least
		/// <see cref="USER_EVENT_LIFT_MIN_F"/> and was judged unreliable, with an SNR below
		/// <see cref="USER_EVENT_LIFT_MAX_SNR"/>.
		/// </summary>
		public static bool IsUnreliableOnlyBySnr(OccultationEventFitResult fit)
		{
			// A NaN F statistic never qualifies.
			return fit != null
				&& fit.Success
				&& fit.Verdict == OccultationEventVerdict.Unreliable
				&& !double.IsNaN(fit.FStatistic)
				&& fit.FStatistic >= USER_EVENT_LIFT_MIN_F
				&& fit.EventSNR < USER_EVENT_LIFT_MAX_SNR;
		}

		/// <summary>Whether a fit unreliable only by its SNR is backed by a Probable verdict of this test.</summary>
		public static bool LiftsUserEventToMarginal(OccultationEventFitResult fit, ShortEventTestResult test)
		{
			return IsUnreliableOnlyBySnr(fit)
				&& test != null && test.Completed && test.Autoregressive
				&& test.Verdict == ShortEventTestVerdict.Probable;
		}

		public const int MIN_EVENT_POINTS = 6;
		/// <summary>Above this the event takes too much of the record to learn the background from.</summary>
		public const double MAX_EVENT_SHARE = 0.25;
		public const int EDGE_MARGIN = 2;
		/// <summary>The order is chosen by AIC up to this.</summary>
		public const int MAX_AR_ORDER = 10;
		public const int TRIALS = 500;
		/// <summary>
		/// The count the ensemble is extended to when the probability after the first stage is at
		/// most <see cref="AT_THE_LIMIT_PROBABILITY"/> or close to a verdict threshold.
		/// </summary>
		public const int TRIALS_AT_THE_LIMIT = 2000;
		public const double AT_THE_LIMIT_PROBABILITY = 0.02;
		/// <summary>
		/// The count after that, for a probability that still lies close to a verdict threshold.
		/// </summary>
		public const int TRIALS_AT_A_BOUNDARY = 8000;
		/// <summary>
		/// How many standard errors of a threshold a probability may lie from it to count as close to it.
		/// </summary>
		public const double BOUNDARY_SIGMAS = 2.0;
		/// <summary>
		/// The most the extra trials of a stage may cost, counted as trials times points times run lengths.
		/// </summary>
		private const double MAX_EXTRA_WORK = 6.0e8;
		/// <summary>The false alarm probabilities below which the verdict is Probable and Possible.</summary>
		public const double PROBABLE_PROBABILITY = 0.01;
		public const double POSSIBLE_PROBABILITY = 0.05;
		/// <summary>
		/// A comparison star or the ensemble dropping by at least this share of the target's drop
		/// during the event makes the event doubtful.
		/// </summary>
		public const double SHARED_DROP_SHARE = 0.5;
		public const double SECOND_DIP_STRENGTH = 0.5;
		public const double BACKGROUND_SHARE = 0.5;
		public const double SIGNIFICANT_BACKGROUND_SHARE = 0.25;
		public const double BACKGROUND_SIGMAS = 3.0;
		public const int INTERRUPTION_MIN_POINTS = 4;
		public const int INTERRUPTION_MIN_PIECE = 2;
		/// <summary>A run within this many standard errors below the baseline is taken as back at the baseline.</summary>
		public const double INTERRUPTION_SIGMAS = 1.0;
		/// <summary>
		/// The smoothing half-width is at least this, and is widened with the square of the
		/// ensemble's noise ratio when that ratio is above one.
		/// </summary>
		public const int MIN_SMOOTHING_HALF = 2;
		public const double SMOOTHING_NOISE_FACTOR = 2.0;
		/// <summary>
		/// Above this noise ratio the ensemble is not divided out of the target.
		/// </summary>
		public const double MAX_ENSEMBLE_NOISE_RATIO = 3.0;
		private const int MIN_VALID_POINTS = 20;
		private const int MIN_BASELINE_POINTS = 10;
		private const int SEED = 20261019;

		/// <summary>
		/// <paramref name="eventFrames"/> are the frames the event occupies - the ingress through to
		/// the egress the fit settled on - and <paramref name="comparisonsUsed"/> says which of the
		/// comparison stars are usable and is parallel to <paramref name="comparisons"/>; <c>null</c>
		/// means each star's usability by brightness.
		/// </summary>
		public static ShortEventTestResult Run(FluxPoint[] target, IList<FluxPoint[]> comparisons, int[] eventFrames,
			bool[] comparisonsUsed = null, double[] targetBackground = null,
			OccultationEventFitResult fit = null, IList<OccultationEventFitResult> otherEvents = null,
			Action<int> reportProgress = null, ApertureCheckInput apertures = null, int[] innerEventFrames = null)
		{
			var result = new ShortEventTestResult { Autoregressive = true, EventFrames = eventFrames ?? new int[0], FromFittedEvent = true, Trials = TRIALS };
			result.PointCount = target != null ? target.Length : 0;

			if (target == null || eventFrames == null || eventFrames.Length == 0)
			{
				result.Message = "no event";
				return result;
			}

			// Indices into inside and values refer to this frame-ordered list of valid points.
			FluxPoint[] valid = target.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();
			result.ValidPointCount = valid.Length;

			var eventSet = new HashSet<int>(eventFrames);
			bool[] inside = valid.Select(p => eventSet.Contains(p.FrameNo)).ToArray();
			int n = valid.Length;
			int pointsInEvent = inside.Count(x => x);
			result.EventShare = n > 0 ? (double)pointsInEvent / n : double.NaN;

			if (pointsInEvent < MIN_EVENT_POINTS)
			{
				result.Message = string.Format("the event has {0} data points - the STE test's", pointsInEvent);
				return result;
			}
			if (n < MIN_VALID_POINTS || n - pointsInEvent < MIN_BASELINE_POINTS)
			{
				result.Message = string.Format("too few data points ({0}, {1} outside the event)", n, n - pointsInEvent);
				return result;
			}
			if (pointsInEvent > MAX_EVENT_SHARE * n)
			{
				result.Message = string.Format("the event is {0} of the light curve's {1} points - too little baseline to learn the noise from (at most {2:0}%)", pointsInEvent, n, MAX_EVENT_SHARE * 100);
				return result;
			}

			double meanOut = valid.Where((p, i) => !inside[i]).Average(p => p.Flux);
			double meanIn = valid.Where((p, i) => inside[i]).Average(p => p.Flux);
			double deepestDrop = meanOut - meanIn;
			double drop = meanOut > 0 ? deepestDrop / meanOut : double.NaN;
			double sigmaOut = meanOut > 0 ? RobustSigma(valid.Where((p, i) => !inside[i]).Select(p => p.Flux - meanOut).ToArray()) / meanOut : double.NaN;

			result.DeepestDepth = drop;

			var usableComparisons = new List<FluxPoint[]>();
			var outputComparisons = new List<ShortEventTestComparison>();
			int count = comparisons != null ? comparisons.Count : 0;
			for (int i = 0; i < count; i++)
			{
				FluxPoint[] comparison = comparisons[i];
				var record = new ShortEventTestComparison { Index = i };
				outputComparisons.Add(record);
				// A record is kept for every index, so Comparisons stays parallel to the input
				// even for stars that are skipped.
				if (comparison == null) continue;
				if (comparison.Count(p => p.IsValid) < MIN_VALID_POINTS) continue;

				record.BrightnessRatio = ShortEventTest.BrightnessRatio(target, comparison);
				record.UsableByBrightness = ShortEventTest.IsUsableBrightness(record.BrightnessRatio);
				// The caller's flags are used only when there is one per comparison star.
				record.Usable = (comparisonsUsed != null && comparisonsUsed.Length == count)
					? comparisonsUsed[i] : record.UsableByBrightness;

				// The comparison's baseline is taken only over the span of the target's valid
				// frames.
				double outside = comparison.Where(p => p.IsValid && !eventSet.Contains(p.FrameNo) && p.FrameNo >= valid[0].FrameNo && p.FrameNo <= valid[n - 1].FrameNo).Select(p => p.Flux).DefaultIfEmpty(double.NaN).Average();
				double inEvent = comparison.Where(p => p.IsValid && eventSet.Contains(p.FrameNo)).Select(p => p.Flux).DefaultIfEmpty(double.NaN).Average();
				if (double.IsNaN(outside) || double.IsNaN(inEvent) || !(outside > 0))
				{
					record.Usable = false;
					continue;
				}

				// For example, a target drop of 20% and a comparison drop of 12% give 0.6, which
				// is at least SHARED_DROP_SHARE.
				record.SameTimeDropShare = drop > 0 ? ((outside - inEvent) / outside) / drop : double.NaN;
				if (record.Usable)
					usableComparisons.Add(comparison);
			}
			result.Comparisons = outputComparisons.ToArray();
			result.UsableComparisons = usableComparisons.Count;

			var valid2 = target;
			result.EnsembleStars = usableComparisons.Count;

			if (usableComparisons.Count > 0)
			{
				var ensemble = new Dictionary<int, double>();
				var members = new Dictionary<int, int>();
				foreach (var comparison in usableComparisons)
				{
					double cmeanOut = comparison.Where(p => p.IsValid && !eventSet.Contains(p.FrameNo)).Average(p => p.Flux);
					foreach (var p in comparison.Where(p => p.IsValid))
					{
						double e;
						ensemble.TryGetValue(p.FrameNo, out e);
						int memberCount;
						members.TryGetValue(p.FrameNo, out memberCount);
						// Each star is divided by its own mean outside the event, so the ensemble
						// averages relative fluxes near 1 and bright stars do not dominate.
						ensemble[p.FrameNo] = e + (p.Flux / cmeanOut);
						members[p.FrameNo] = memberCount + 1;
					}
				}

				Func<int, double> ensembleAt = frame => ensemble[frame] / members[frame];
				var valid3 = valid.Where(p => ensemble.ContainsKey(p.FrameNo)).ToArray();
				var outside3 = valid3.Where(p => !eventSet.Contains(p.FrameNo)).Select(p => ensembleAt(p.FrameNo)).ToArray();
				double ensembleMeanOut = outside3.Length > 0 ? outside3.Average() : double.NaN;
				double ensembleMeanIn = valid3.Where(p => eventSet.Contains(p.FrameNo)).Select(p => ensembleAt(p.FrameNo)).DefaultIfEmpty(double.NaN).Average();
				result.EnsembleDropShare = (drop > 0 && ensembleMeanOut > 0) ? ((ensembleMeanOut - ensembleMeanIn) / ensembleMeanOut) / drop : double.NaN;
				result.EnsembleNoiseRatio = (outside3.Length > 10 && sigmaOut > 0 && ensembleMeanOut > 0)
					? RobustSigma(outside3.Select(v => v - ensembleMeanOut).ToArray()) / ensembleMeanOut / sigmaOut
					: double.NaN;

				// For example, an event of 12 points gives a half-width of 3. A noise ratio of 2
				// raises it to ceil(2 * 4) = 8, capped at the event's 12 points, which gives a
				// window of 17.
				int ensembleHalf = Math.Max(MIN_SMOOTHING_HALF, pointsInEvent / 4);
				if (result.EnsembleNoiseRatio > 1)
				{
					ensembleHalf = Math.Min(pointsInEvent, Math.Max(ensembleHalf,
						(int)Math.Ceiling(SMOOTHING_NOISE_FACTOR * result.EnsembleNoiseRatio * result.EnsembleNoiseRatio)));
				}
				result.EnsembleSmoothing = 2 * ensembleHalf + 1;

				// The negated test still divides out the ensemble when its noise ratio is NaN.
				if (valid3.Length >= MIN_VALID_POINTS && !(result.EnsembleNoiseRatio > MAX_ENSEMBLE_NOISE_RATIO))
				{
					double[] smoothed = RunningMedian(valid3.Select(p => ensembleAt(p.FrameNo)).ToArray(), ensembleHalf);
					var smoothedAt = new Dictionary<int, double>();
					for (int i = 0; i < valid3.Length; i++)
						smoothedAt[valid3[i].FrameNo] = smoothed[i];

					var rescaled = target
						.Select(p => {
							double s;
							// Target points with no positive smoothed ensemble value are marked
							// invalid rather than left unscaled.
							return p.IsValid && smoothedAt.TryGetValue(p.FrameNo, out s) && s > 0
								? p.WithFlux(p.Flux / s, true)
								: p.WithFlux(p.Flux, false);
						})
						.ToArray();

					int validCount = rescaled.Count(p => p.IsValid);
					int insideCount = rescaled.Count(p => p.IsValid && eventSet.Contains(p.FrameNo));
					if (validCount >= MIN_VALID_POINTS && insideCount >= 6 && validCount - insideCount >= MIN_BASELINE_POINTS)
					{
						valid2 = rescaled;
						result.EnsembleUsed = true;
					}
				}
			}

			// The tested curve may be the ensemble-divided one, so its indices can differ from
			// those of valid.
			FluxPoint[] tested = valid2.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();
			double[] values2 = tested.Select(p => p.Flux).ToArray();
			bool[] testedInside = tested.Select(p => eventSet.Contains(p.FrameNo)).ToArray();
			int first = Array.IndexOf(testedInside, true);
			int last = Array.LastIndexOf(testedInside, true);
			int length = last - first + 1;
			int m = values2.Length;

			double meanRunIn = tested.Where((p, i) => !testedInside[i]).Average(p => p.Flux);
			double meanRunIn2 = tested.Where((p, i) => testedInside[i]).Average(p => p.Flux);
			result.NormalisedRunDepths = new[] { meanRunIn > 0 ? (meanRunIn - meanRunIn2) / meanRunIn : double.NaN };
			// A run that is not lower than its surroundings fails outright with probability 1 and
			// nothing is simulated.
			if (!(meanRunIn2 < meanRunIn))
			{
				result.Completed = true;
				result.FalseAlarmProbability = 1;
				result.Verdict = ShortEventTestVerdict.Fail;
				result.DropScore = 0;
				ShortEventTest.CheckAperture(result, eventFrames, apertures, false, true);
				return result;
			}

			// Leaving EDGE_MARGIN points out on either side of the event keeps the ingress and
			// egress out of the noise model.
			var baseline = new List<double>();
			for (int i = 0; i < m; i++)
				if (i < first - EDGE_MARGIN || i > last + EDGE_MARGIN)
					baseline.Add(values2[i] - meanRunIn);
			if (baseline.Count < MIN_BASELINE_POINTS)
			{
				result.Message = "too few baseline points";
				return result;
			}

			double observed = DropScore(values2, first, length);
			result.DropScore = observed;

			// For example, an event of 12 points is searched over runs of 6 to 24 points, capped
			// so that at least MIN_BASELINE_POINTS remain.
			int lengthFrom = Math.Max(2, length / 2);
			int lengthTo = Math.Min(2 * length, m - MIN_BASELINE_POINTS);
			result.EventLengthFrom = lengthFrom;
			result.EventLengthTo = lengthTo;

			int innerLength = 0;
			int innerHalf2 = 0;
			int innerHalf = lengthFrom;
			int innerTo = lengthTo;
			double observedInner = 0;

			if (innerEventFrames != null && innerEventFrames.Length > 0)
			{
				var innerSet = new HashSet<int>(innerEventFrames);
				var innerInside = tested.Select((p, i) => testedInside[i] && innerSet.Contains(p.FrameNo)).ToArray();
				innerLength = innerInside.Count(x => x);

				if (innerLength > 0)
				{
					double[] outsideInner = values2.Where((v, i) => !innerInside[i]).ToArray();
					innerHalf2 = length - innerLength;
					// With the inner points removed, the rest of the event is scored as a run
					// starting at the same index first.
					observedInner = innerHalf2 >= 2 ? DropScore(outsideInner, first, innerHalf2) : 0;

					innerHalf = Math.Max(2, innerHalf2 / 2);
					innerTo = Math.Max(innerHalf, Math.Min(2 * innerHalf2, lengthTo));

					result.InnerEventFrom = innerEventFrames.Min();
					result.InnerEventTo = innerEventFrames.Max();
					result.InnerEventPoints = innerLength;
					result.WithoutInnerDropScore = observedInner;
				}
			}

			double[] values = valid.Select(p => p.Flux).ToArray();
			int xFirst = Array.IndexOf(inside, true);
			int xLast = Array.LastIndexOf(inside, true);
			var baseline2 = new List<double>();
			for (int i = 0; i < values.Length; i++)
				if (i < xFirst - EDGE_MARGIN || i > xLast + EDGE_MARGIN)
					baseline2.Add(values[i] - meanOut);
			double sigma = RobustSigma(baseline2.ToArray());

			int innerHalf3 = 0;
			int interruptionHalf = lengthFrom;
			int interruptionTo = lengthTo;
			double interruptionDropScore = 0;

			// The interruption is searched in the undivided values with the undivided baseline
			// mean and noise. Its frames are then mapped onto the tested curve by frame number,
			// because the tested curve may have dropped points.
			ShapeRun run = FindInterruptionRun(values, xFirst, xLast, meanOut, sigma);
			if (run != null)
			{
				result.InterruptionFrom = valid[xFirst + run.Start].FrameNo;
				result.InterruptionTo = valid[xFirst + run.Start + run.Length - 1].FrameNo;
				result.InterruptionPoints = run.Length;
				result.InterruptionSigmas = run.Sigmas;
				result.InterruptionBackAtBaseline = run.Back;
				result.InterruptionRecovery = run.Recovery;

				int firstStart = -1, lastEnd = -1;
				for (int i = first; i <= last; i++)
				{
					if (tested[i].FrameNo >= result.InterruptionFrom && tested[i].FrameNo <= result.InterruptionTo)
					{
						if (firstStart < 0) firstStart = i;
						lastEnd = i;
					}
				}
				// A piece is only scored when the run leaves at least two event points on either
				// side in the tested curve. Otherwise innerHalf3 stays 0 and no interruption
				// probability is made.
				if (firstStart >= first + 2 && lastEnd <= last - 2)
				{
					interruptionDropScore = ScorePiece(result, tested, values2, first, last, firstStart - first, lastEnd - firstStart + 1, out innerHalf3);
					interruptionHalf = Math.Max(2, innerHalf3 / 2);
					interruptionTo = Math.Max(interruptionHalf, Math.Min(2 * innerHalf3, lengthTo));
				}
			}

			// The three pairs are the full event, the event without the inner event, and the
			// longer piece beside the interruption. A pair that is not in use repeats the main
			// range, so it adds no extra run lengths.
			int[] lengthFrom2 = { lengthFrom, innerLength > 0 ? innerHalf : lengthFrom, innerHalf3 >= 2 ? interruptionHalf : lengthFrom };
			int[] lengthTo2 = { lengthTo, innerLength > 0 ? innerTo : lengthTo, innerHalf3 >= 2 ? interruptionTo : lengthTo };

			// The order is capped at a tenth of the baseline. For example, 60 baseline points
			// allow at most order 6.
			FitAr(baseline.ToArray(), Math.Min(MAX_AR_ORDER, baseline.Count / 10), out int arOrder, out double[] coefficients, out double[] innovations);
			result.ArOrder = arOrder;
			result.ArPhi1 = coefficients.Length > 0 ? coefficients[0] : 0;

			// A fixed seed makes the same input always give the same probability and verdict.
			var random = new Random(SEED);
			int count2 = 0, count1Inner = 0, count2Inner = 0;
			int trialsDone = 0;
			var stageTrials = new List<int>();
			var stageProbabilities = new List<double>();
			foreach (int target2 in new[] { TRIALS, TRIALS_AT_THE_LIMIT, TRIALS_AT_A_BOUNDARY })
			{
				if (trialsDone > 0)
				{
					// This is the add-one estimate, so the probability is never zero. For example,
					// 0 hits in 500 trials gives 1/501, about 0.002.
					double probabilitySoFar = (count2 + 1.0) / (trialsDone + 1);
					// Being at the limit only counts when moving to the second stage. The third
					// stage is reached only through nearness to a threshold.
					bool atTheLimit = target2 == TRIALS_AT_THE_LIMIT
						&& probabilitySoFar <= AT_THE_LIMIT_PROBABILITY;
					double boundary = BoundaryNear(probabilitySoFar, trialsDone);
					// && binds tighter than ||, so the loop stops when the probability is neither
					// at the limit nor near a threshold, or when the extra trials would cost more
					// than MAX_EXTRA_WORK. The cost cap applies even at the limit. For example,
					// going from 500 to 2000 trials with 400 points and 20 run lengths costs 1500
					// * 400 * 20 = 1.2e7.
					if (!atTheLimit && double.IsNaN(boundary)
						|| (double)(target2 - trialsDone) * m * (lengthTo - lengthFrom + 1) > MAX_EXTRA_WORK)
						break;
					if (!atTheLimit)
					{
						result.RefinedAtBoundary = true;
						result.BoundaryRefinedAt = boundary;
					}
				}

				for (int i = trialsDone; i < target2; i++)
				{
					// Each simulated curve is scored against all three pairs of bounds at once, so
					// the full event, the event without its inner part and the piece beside the
					// interruption are judged on the same curves.
					double[] result2 = BestDropScores(SimulateAr(coefficients, innovations, m, random), lengthFrom2, lengthTo2);
					if (result2[0] >= observed) count2++;
					if (innerLength > 0 && result2[1] >= observedInner) count1Inner++;
					if (innerHalf3 >= 2 && result2[2] >= interruptionDropScore) count2Inner++;
					Report(reportProgress, i, target2);
				}
				trialsDone = target2;
				stageTrials.Add(trialsDone);
				stageProbabilities.Add((count2 + 1.0) / (trialsDone + 1));
			}

			result.Trials = trialsDone;
			result.StageTrials = stageTrials.ToArray();
			result.StageProbabilities = stageProbabilities.ToArray();

			result.FalseAlarmProbability = (count2 + 1.0) / (trialsDone + 1);
			// This is the binomial standard error of the estimated probability.
			result.ProbabilityStandardError = Math.Sqrt(result.FalseAlarmProbability * (1 - result.FalseAlarmProbability) / trialsDone);
			if (innerLength > 0)
				result.WithoutInnerProbability = innerHalf2 >= 2 ? (count1Inner + 1.0) / (trialsDone + 1) : 1;
			if (innerHalf3 >= 2)
				result.WithoutInterruptionProbability = (count2Inner + 1.0) / (trialsDone + 1);

			result.Completed = true;
			result.Verdict = result.FalseAlarmProbability < PROBABLE_PROBABILITY ? ShortEventTestVerdict.Probable
				: result.FalseAlarmProbability < POSSIBLE_PROBABILITY ? ShortEventTestVerdict.Possible
				: ShortEventTestVerdict.Fail;

			if (targetBackground != null && targetBackground.Length == target.Length && deepestDrop > 0)
			{
				var bgIn = new List<double>();
				var bgOut = new List<double>();
				for (int i = 0; i < target.Length; i++)
				{
					if (!target[i].IsValid) continue;
					(eventSet.Contains(target[i].FrameNo) ? bgIn : bgOut).Add(targetBackground[i]);
				}
				if (bgIn.Count > 0 && bgOut.Count > 0)
				{
					double meanOutBackground = bgOut.Average();
					double bgDeepestDrop = bgIn.Average() - meanOutBackground;
					double sigmaBackground = RobustSigma(bgOut.Select(b => b - meanOutBackground).ToArray());
					// This compares the background's change during the event with the target's
					// drop, and EventBackgroundSigma measures that change in standard errors of
					// the in-event mean.
					result.EventBackgroundShare = bgDeepestDrop / deepestDrop;
					result.EventBackgroundSigma = sigmaBackground > 0
						? bgDeepestDrop / (sigmaBackground / Math.Sqrt(bgIn.Count))
						: double.NaN;
				}
			}

			if (otherEvents != null &&
			    fit != null && fit.Success && fit.FStatistic > 0)
			{
				foreach (var other in otherEvents.Where(x => x != null && !ReferenceEquals(x, fit) && x.Success))
				{
					int inside1 = target.Count(p => p.FrameNo >= other.IngressFrameNo && p.FrameNo <= other.EgressFrameNo);
					double strength = other.FStatistic / fit.FStatistic;
					// Only other dips of half to twice the event's point count qualify. The
					// negated test keeps the strongest one, and it also holds when the stored
					// strength is NaN.
					if (inside1 >= pointsInEvent / 2.0 && inside1 <= 2.0 * pointsInEvent && !(strength <= result.SecondDipStrength))
					{
						result.SecondDipFrom = other.IngressFrameNo;
						result.SecondDipTo = other.EgressFrameNo;
						result.SecondDipStrength = strength;
					}
				}
			}

			if (result.Verdict != ShortEventTestVerdict.Fail)
			{
				result.DoubtfulComparison = result.Comparisons.Where(c => c.Usable && c.SameTimeDropShare >= SHARED_DROP_SHARE).OrderByDescending(c => c.SameTimeDropShare).FirstOrDefault();
				result.DoubtfulFromEnsembleDrop = result.EnsembleDropShare >= SHARED_DROP_SHARE;
				result.DoubtfulFromSecondDip = result.SecondDipStrength >= SECOND_DIP_STRENGTH;
				result.DoubtfulFromBackground = result.EventBackgroundShare >= BACKGROUND_SHARE || (result.EventBackgroundShare >= SIGNIFICANT_BACKGROUND_SHARE && result.EventBackgroundSigma >= BACKGROUND_SIGMAS);
				// The negated comparisons let a NaN probability count as doubtful.
				result.DoubtfulFromInnerEvent = innerLength > 0 && !(result.WithoutInnerProbability < POSSIBLE_PROBABILITY);
				// An interruption only counts when its run got back to the baseline and the longer
				// remaining piece on its own is not below PROBABLE_PROBABILITY.
				result.DoubtfulFromInterruption = result.InterruptionBackAtBaseline && innerHalf3 >= 2 && !(result.WithoutInterruptionProbability < PROBABLE_PROBABILITY);
				if (result.DoubtfulComparison != null || result.DoubtfulFromEnsembleDrop || result.DoubtfulFromSecondDip || result.DoubtfulFromBackground || result.DoubtfulFromInnerEvent || result.DoubtfulFromInterruption)
					result.Verdict = ShortEventTestVerdict.Doubtful;
			}
			ShortEventTest.CheckAperture(result, eventFrames, apertures, result.FalseAlarmProbability < POSSIBLE_PROBABILITY, true);

			if (reportProgress != null)
				reportProgress(100);
			return result;
		}

		private static void Report(Action<int> reportProgress, int trial, int of)
		{
			// Progress is reported every 50 trials and capped at 99, so 100 is only reported when
			// the run finishes.
			if (reportProgress != null && trial % 50 == 0)
				reportProgress(Math.Min(99, 100 * trial / of));
		}

		private class ShapeRun
		{
			public int Start;
			public int Length;
			public double Sigmas;
			public double Recovery;
			public bool Back;
		}

		/// <summary>
		/// Finds a run of at least <see cref="INTERRUPTION_MIN_POINTS"/> points inside the event,
		/// leaving at least <see cref="INTERRUPTION_MIN_PIECE"/> points on either side, or
		/// <c>null</c> if the event is too short or the noise unknown.
		///
		/// <para>
		/// The longest run that is back within <see cref="INTERRUPTION_SIGMAS"/> standard errors
		/// of the baseline is taken; failing any such run, the run of any length that comes
		/// closest to the baseline.
		/// </para>
		/// </summary>
		private static ShapeRun FindInterruptionRun(double[] values, int first, int last, double baseline, double sigma)
		{
			int n = last - first + 1;
			// For example, an event of 20 points needs a run of at least 5 points, and the event
			// must have at least 9 points.
			int minLength = Math.Max(INTERRUPTION_MIN_POINTS, n / 4);
			if (!(sigma > 0) || n < minLength + 2 * INTERRUPTION_MIN_PIECE)
				return null;

			var prefix = new double[n + 1];
			for (int i = 0; i < n; i++)
				prefix[i + 1] = prefix[i] + values[first + i];

			int bestStart = -1;
			int bestLength = 0;
			double bestSigmas = double.PositiveInfinity;
			bool backAtBaseline = false;

			// Longer runs are tried first. The search stops after the first length that has a run
			// back at the baseline, so the longest such run wins. Within that length, the run with
			// the fewest standard errors below the baseline wins.
			for (int length = n - 2 * INTERRUPTION_MIN_PIECE; length >= minLength; length--)
			{
				for (int start = INTERRUPTION_MIN_PIECE; start + length <= n - INTERRUPTION_MIN_PIECE; start++)
				{
					double runMean = (prefix[start + length] - prefix[start]) / length;
					double sigmas = (baseline - runMean) / (sigma / Math.Sqrt(length));
					bool atBaseline = sigmas <= INTERRUPTION_SIGMAS;
					if (atBaseline && !backAtBaseline)
					{
						backAtBaseline = true;
						bestSigmas = double.PositiveInfinity;
					}
					if (backAtBaseline && !atBaseline) continue;

					if (sigmas < bestSigmas)
					{
						bestStart = start;
						bestLength = length;
						bestSigmas = sigmas;
					}
				}
				if (backAtBaseline) break;
			}

			if (bestStart < 0) return null;

			double inRun = prefix[bestStart + bestLength] - prefix[bestStart];
			double inRunMean = inRun / bestLength;
			double outSide = (prefix[n] - inRun) / (n - bestLength);
			return new ShapeRun
			{
				Start = bestStart,
				Length = bestLength,
				Sigmas = bestSigmas,
				Back = backAtBaseline,
				Recovery = baseline > outSide ? (inRunMean - outSide) / (baseline - outSide) : double.NaN,
			};
		}

		/// <summary>Scores the longer of the two pieces of the event that the run splits the points into.</summary>
		private static double ScorePiece(ShortEventTestResult result, FluxPoint[] testedValid, double[] values, int first, int last, int runStart, int runLength, out int piecePoints)
		{
			int n = last - first + 1;
			int before = runStart;
			int after = n - runStart - runLength;
			// A tie keeps the piece before the run.
			bool useBefore = before >= after;

			int runFirst = first + runStart;
			int runLast = runFirst + runLength - 1;
			int pieceFirst = useBefore ? first : runLast + 1;
			int pieceLast = useBefore ? runFirst - 1 : last;
			piecePoints = pieceLast - pieceFirst + 1;

			// Whichever piece is kept, after removing the other points it starts at index first.
			var piece = values.Where((v, i) => i < first || i > last || (i >= pieceFirst && i <= pieceLast)).ToArray();
			double score = piecePoints >= 2 ? DropScore(piece, first, piecePoints) : 0;

			result.InterruptionPieceFrom = testedValid[pieceFirst].FrameNo;
			result.InterruptionPieceTo = testedValid[pieceLast].FrameNo;
			result.InterruptionPiecePoints = piecePoints;
			result.WithoutInterruptionDropScore = score;
			return score;
		}

		public static double BoundaryNear(double p, int trials)
		{
			foreach (double verdict in new[] { PROBABLE_PROBABILITY, POSSIBLE_PROBABILITY })
			{
				// The standard error is that of the threshold itself. At 0.01 with 500 trials it
				// is sqrt(0.01 * 0.99 / 500), about 0.0045, so p from about 0.0011 to 0.0189
				// counts as near.
				if (Math.Abs(p - verdict) <= BOUNDARY_SIGMAS * Math.Sqrt(verdict * (1 - verdict) / trials))
					return verdict;
			}
			return double.NaN;
		}

		/// <summary>
		/// Scores one run of <paramref name="length"/> points starting at <paramref name="first"/> as if it
		/// were the event: the between-group sum of squares of the run against the remaining points, over
		/// the within-group variance with N - 2 degrees of freedom. A run that is not lower than the
		/// remaining points scores 0.
		/// </summary>
		public static double DropScore(double[] values, int first, int length)
		{
			int n = values.Length;
			double total = 0, totalSquares = 0;
			for (int i = 0; i < n; i++)
			{
				total += values[i];
				totalSquares += values[i] * values[i];
			}
			double inside = 0;
			for (int i = first; i < first + length; i++)
				inside += values[i];
			return DropScore(n, total, totalSquares, inside, length);
		}

		private static double DropScore(int n, double total, double totalSquares, double inside, int length)
		{
			double mean = inside / length;
			double meanOut = (total - inside) / (n - length);
			if (!(mean < meanOut)) return 0; // an event has to be a dip, not a bump
			double sumOfSquares = totalSquares - total * total / n;
			// For example, with n = 10, a run of 2 and means differing by 1, this is 2 * 8 / 10 *
			// 1 = 1.6.
			double betweenGroups = (double)length * (n - length) / n * (meanOut - mean) * (meanOut - mean);
			double withinGroups = sumOfSquares - betweenGroups;
			// A zero within-group variance means the run separates perfectly, so the score is
			// infinite.
			if (!(withinGroups > 0)) return double.PositiveInfinity;
			return betweenGroups / (withinGroups / (n - 2));
		}

		/// <summary>
		/// The highest <see cref="DropScore"/> among runs of between
		/// <paramref name="lengthFrom"/> and <paramref name="lengthTo"/> points.
		/// </summary>
		public static double BestDropScore(double[] values, int lengthFrom, int lengthTo)
		{
			double ignored;
			return BestDropScore(values, lengthFrom, lengthTo, lengthFrom, lengthTo, out ignored);
		}

		public static double BestDropScore(double[] values, int lengthFrom, int lengthTo, int lengthFrom2, int lengthTo2, out double best2)
		{
			double[] scores = BestDropScores(values, new[] { lengthFrom, lengthFrom2 }, new[] { lengthTo, lengthTo2 });
			best2 = scores[1];
			return scores[0];
		}

		/// <summary>
		/// The highest <see cref="DropScore"/> for each pair of bounds; <paramref name="lengthFrom"/>
		/// and <paramref name="lengthTo"/> are <b>inclusive</b>.
		/// </summary>
		public static double[] BestDropScores(double[] values, int[] lengthFrom, int[] lengthTo)
		{
			int n = values.Length;
			int lengths = lengthFrom.Length;
			var prefix = new double[n + 1];
			double totalSquares = 0;
			for (int i = 0; i < n; i++)
			{
				prefix[i + 1] = prefix[i] + values[i];
				totalSquares += values[i] * values[i];
			}

			var best = new double[lengths];
			var active = new bool[lengths];
			for (int length = lengthFrom.Min(); length <= lengthTo.Max(); length++)
			{
				bool any = false;
				for (int j = 0; j < lengths; j++)
				{
					active[j] = length >= lengthFrom[j] && length <= lengthTo[j];
					any |= active[j];
				}
				if (!any) continue;

				for (int first = 0; first + length <= n; first++)
				{
					double s = DropScore(n, prefix[n], totalSquares, prefix[first + length] - prefix[first], length);
					for (int j = 0; j < lengths; j++)
						if (active[j] && s > best[j]) best[j] = s;
				}
			}
			return best;
		}

		/// <summary>
		/// Fits X_t = phi1 X_(t-1) + ... + phip X_(t-p) + E_t to the centred values.
		///
		/// <para>
		/// The coefficients are estimated by Burg's method for every order up to
		/// <paramref name="maxOrder"/>, the order is chosen by AIC, and the residuals of that
		/// fit, centred, are returned as the innovations.
		/// </para>
		/// </summary>
		public static void FitAr(double[] values, int maxOrder, out int order, out double[] coefficients, out double[] innovations)
		{
			int n = values.Length;
			double mean = values.Average();
			var centred = values.Select(v => v - mean).ToArray();
			// Capping the order at n - 2 leaves at least two terms in each reflection sum and at
			// least two residuals to centre.
			maxOrder = Math.Max(0, Math.Min(maxOrder, n - 2));

			var forward = (double[])centred.Clone();
			var backward = (double[])centred.Clone();
			var coefAt = new double[maxOrder + 1][];
			coefAt[0] = new double[0];
			double variance = centred.Sum(v => v * v) / n;
			var variances = new double[maxOrder + 1];
			variances[0] = variance;

			for (int m = 1; m <= maxOrder; m++)
			{
				double num = 0, den = 0;
				for (int t = m; t < n; t++)
				{
					num += forward[t] * backward[t - 1];
					den += forward[t] * forward[t] + backward[t - 1] * backward[t - 1];
				}
				// Because 2|ab| <= a^2 + b^2, the reflection lies in [-1, 1], so the variance
				// below never turns negative.
				double reflection = den > 0 ? 2 * num / den : 0;

				var previous = coefAt[m - 1];
				var current = new double[m];
				for (int k = 0; k < m - 1; k++)
					current[k] = previous[k] - reflection * previous[m - 2 - k];
				current[m - 1] = reflection;
				coefAt[m] = current;

				// This runs downwards so that backward[t - 1] still holds the previous order's
				// value when forward[t] and backward[t] are updated.
				for (int t = n - 1; t >= m; t--)
				{
					double f = forward[t], b = backward[t - 1];
					forward[t] = f - reflection * b;
					backward[t] = b - reflection * f;
				}
				variance *= 1 - reflection * reflection;
				variances[m] = variance;
			}

			order = 0;
			double best = double.PositiveInfinity;
			for (int m = 0; m <= maxOrder; m++)
			{
				// A zero variance would make the log undefined. Higher orders cannot improve on
				// it, so the search stops there.
				if (!(variances[m] > 0)) break;
				double ic = n * Math.Log(variances[m]) + 2 * m;
				// The small tolerance makes a tie go to the lower order.
				if (ic < best - 1e-9)
				{
					best = ic;
					order = m;
				}
			}

			coefficients = coefAt[order];
			var e = new List<double>();
			for (int t = order; t < n; t++)
			{
				double predicted = 0;
				for (int k = 0; k < order; k++)
					predicted += coefficients[k] * centred[t - 1 - k];
				e.Add(centred[t] - predicted);
			}
			double eMean = e.Average();
			innovations = e.Select(v => v - eMean).ToArray(); // centred so the simulated curves have zero mean
		}

		/// <summary>
		/// Simulates the AR process with innovations drawn with replacement, starting from zero far
		/// enough back that nothing of the starting point survives.
		/// </summary>
		public static double[] SimulateAr(double[] coefficients, double[] innovations, int n, Random random)
		{
			int order = coefficients.Length;
			// The first 100 + 10p values are discarded as burn-in.
			int burnIn = 100 + 10 * order;
			var x = new double[n + burnIn];
			for (int t = 0; t < x.Length; t++)
			{
				double value = innovations[random.Next(innovations.Length)];
				// Values before the start of the series count as zero.
				for (int k = 0; k < order && t - 1 - k >= 0; k++)
					value += coefficients[k] * x[t - 1 - k];
				x[t] = value;
			}
			var result = new double[n];
			Array.Copy(x, burnIn, result, 0, n);
			return result;
		}

		/// <summary>
		/// The running median over a window of 2*half+1 points, shrunk at either end to the
		/// points available.
		/// </summary>
		public static double[] RunningMedian(double[] values, int half)
		{
			int n = values.Length;
			var result = new double[n];
			var window = new List<double>(2 * half + 1);
			int out0 = 0, in0 = -1;
			for (int i = 0; i < n; i++)
			{
				int from = Math.Max(0, i - half);
				int to = Math.Min(n - 1, i + half);
				while (in0 < to)
				{
					in0++;
					int at = window.BinarySearch(values[in0]);
					window.Insert(at < 0 ? ~at : at, values[in0]);
				}
				while (out0 < from)
				{
					// Every value removed was inserted earlier, so it is found. Any equal element
					// can be removed, since equal values are indistinguishable.
					window.RemoveAt(window.BinarySearch(values[out0]));
					out0++;
				}
				int size = window.Count;
				result[i] = size % 2 == 1 ? window[size / 2] : 0.5 * (window[size / 2 - 1] + window[size / 2]);
			}
			return result;
		}

		public static double RobustSigma(double[] values)
		{
			double median = Median(values);
			// 1.4826 scales the median absolute deviation to a standard deviation for normal
			// noise. An empty input gives NaN.
			return 1.4826 * Median(values.Select(v => Math.Abs(v - median)).ToArray());
		}

		private static double Median(double[] values)
		{
			var sorted = values.OrderBy(v => v).ToArray();
			int n = sorted.Length;
			if (n == 0) return double.NaN;
			return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
		}
	}
}
