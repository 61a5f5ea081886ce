/*
 * Decides whether a short dip in a target star's light curve stands out from the curve's own
 * noise, and grades it Probable, Possible, Noise or Doubtful. Run passes the target and the first
 * three comparison series to RunRaw. RunRaw drops frames read out twice, aligns each comparison to
 * the target's frames, folds in the background and standardises each series. RunStudentT then
 * measures the deepest runs of one to five points in the event and compares them with Monte Carlo
 * trials of Student-t noise fitted outside the event. CheckEnsemble and CheckAperture afterwards
 * can turn a passing verdict into Doubtful. Progress goes through thread-static fields that Run
 * sets and restores, and fixed seeds make every run repeatable.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	public static class ShortEventTest
	{
		/// <summary>
		/// The running-average window in points. HighPass uses half of it on each side, so 25 gives
		/// 12 neighbours either way.
		/// </summary>
		public const int DEFAULT_RUNNING_AVERAGE = 25;

		public const int MAX_EVENT_POINTS = 5;

		/// <summary>
		/// In EventFrames a point counts as an event point once the fitted transition hides at
		/// least this fraction of the star.
		/// </summary>
		public const double EVENT_POINT_OCCULTED_FRACTION = 0.5;

		/// <summary>
		/// The fewest valid target points RunRaw works with. It is also the fewest noise points
		/// Depths accepts and the fewest quiet points the weighted background fit needs.
		/// </summary>
		private const int MIN_VALID_POINTS = 8;

		/// <summary>
		/// Comparisons whose mean flux is from 0.2 to 5 times the target's, both ends included, are
		/// usable by brightness.
		/// </summary>
		private const double MIN_COMPARISON_RATIO = 0.2;

		private const double MAX_COMPARISON_RATIO = 5.0;

		/// <summary>
		/// In the Vetoed mode a point is dropped when its high-passed background is at least this
		/// many robust sigmas high.
		/// </summary>
		public const double VETO_SIGMA = 4.0;

		/// <summary>
		/// The background rise also has to be at least this share of the flux's fall at that point.
		/// </summary>
		public const double VETO_SHARE = 0.5;

		/// <summary>
		/// Points further than this many robust sigmas from the median, in flux or in background,
		/// stay out of the weighted background fit.
		/// </summary>
		private const double WEIGHT_CLIP_SIGMA = 3.0;

		/// <summary>
		/// The progress callback and its mapping are per thread, so concurrent tests on different
		/// threads don't mix their reports; Run saves the caller's callback and restores it in its
		/// finally block.
		/// </summary>
		[ThreadStatic] private static Action<int> t_ReportProgress;
		/// <summary>
		/// The percent range the current phase maps onto; Run uses 0–80 for the probability test
		/// and 80–100 for the later checks.
		/// </summary>
		[ThreadStatic] private static double t_RangeFrom;
		[ThreadStatic] private static double t_RangeTo;
		/// <summary>
		/// The fraction of the current range taken by the step now running, such as one star's
		/// trials.
		/// </summary>
		[ThreadStatic] private static double t_StepFrom;
		[ThreadStatic] private static double t_StepTo;
		/// <summary>
		/// The last whole percent reported, so that the same value is never sent twice in a row.
		/// </summary>
		[ThreadStatic] private static int t_LastReported;

		/// <summary>
		/// A series that repeats its value on more than this share of the frames where the target's
		/// flux changed repeats by itself too often to confirm a repeat of the target.
		/// </summary>
		private const double REPEAT_CONFIRMATION_RATE = 0.05;

		/// <summary>
		/// An object counts as off its aperture when its offset exceeds the larger of half the
		/// aperture radius and one pixel.
		/// </summary>
		public const double APERTURE_OFF_RADIUS_SHARE = 0.5;

		public const double APERTURE_OFF_MIN_PIXELS = 1.0;

		/// <summary>
		/// The fewest clean reference readings JudgeObject needs before it judges anything.
		/// </summary>
		public const int APERTURE_MIN_REFERENCE = 5;

		public const int APERTURE_CHECK_WINDOW = 50;

		/// <summary>
		/// Fixed bright pixels below this share are not checked.
		/// </summary>
		public const double FIXED_PIXEL_MIN_SHARE = 0.5;

		/// <summary>
		/// A pixel whose median distance from the aperture centre is below this is taken for the
		/// star itself and skipped.
		/// </summary>
		public const double HOT_PIXEL_MIN_DISTANCE = 2.0;

		/// <summary>
		/// A pixel that crosses the edge counts as on the edge when, at some event frame, it lies
		/// within this many pixels of the aperture radius.
		/// </summary>
		public const double HOT_PIXEL_EDGE_BAND = 1.5;

		/// <summary>
		/// In a long event at least this share of the judged frames must be off for the object to
		/// count as off.
		/// </summary>
		public const double APERTURE_OFF_MIN_EVENT_SHARE = 0.5;

		/// <summary>
		/// In a long event fewer judged frames than this leave the object unjudged.
		/// </summary>
		public const int APERTURE_LONG_MIN_JUDGED_FRAMES = 3;

		/// <summary>
		/// In a long event the pixel counts as having left when the share of frames with it inside
		/// falls by at least this much at the event.
		/// </summary>
		public const double HOT_PIXEL_LEFT_SHARE = 0.5;

		/// <summary>
		/// The ensemble check downgrades only when the normalised curve's false alarm probability
		/// is at least this high.
		/// </summary>
		public const double NORMALISED_DOUBTFUL_PROBABILITY = 0.2;

		/// <summary>
		/// The ensemble is used only when its noise is at most this many times the target's
		/// relative noise.
		/// </summary>
		public const double ENSEMBLE_MAX_NOISE_RATIO = 3.0;

		/// <summary>
		/// The ensemble's expected drop must be at least this many of its standard errors to count
		/// against the event.
		/// </summary>
		public const double ENSEMBLE_DROP_SIGMA = 1.645;

		/// <summary>Where fewer of the comparisons than this are left, the ratio isn't to be kept</summary>
		public const double ENSEMBLE_MIN_WEIGHT_SHARE = 0.5;

		/// <summary>How many simulated series the short dip search runs over</summary>
		public const int SEARCH_TRIALS = 1000;

		/// <summary>
		/// A fixed seed, so that repeated searches on the same series report the same probability.
		/// </summary>
		private const int SEARCH_SEED = 20261008;

		/// <summary>
		/// A false alarm probability below this gives Probable, and below POSSIBLE_PROBABILITY
		/// gives Possible.
		/// </summary>
		public const double PROBABLE_PROBABILITY = 0.01;

		public const double POSSIBLE_PROBABILITY = 0.05;

		/// <summary>The precision of the whole test, as trials run</summary>
		public const int TRIALS = 2000;

		/// <summary>The precision once it settles down on a probability near the limit</summary>
		public const int TRIALS_AT_THE_LIMIT = 10000;

		/// <summary>
		/// When the first pass on the target gives a probability below this, it is rerun with
		/// TRIALS_AT_THE_LIMIT trials.
		/// </summary>
		public const double AT_THE_LIMIT_PROBABILITY = 0.002;

		/// <summary>
		/// A usable comparison whose own false alarm probability is at most this many times the
		/// target's makes the event doubtful.
		/// </summary>
		public const double COMPARISON_PROBABILITY_FACTOR = 2.0;

		/// <summary>
		/// The longest run length measured in the event.
		/// </summary>
		public const int MAX_RUN = 5;

		/// <summary>
		/// A comparison drops with the event when the chance of its own dip at the event's time is
		/// at most this.
		/// </summary>
		public const double SAME_TIME_PROBABILITY = 0.01;

		public const double NOISE_TAIL_MARGIN = 0.0;

		public const ShortEventTestBackground START_BACKGROUND = ShortEventTestBackground.Weighted;

		/// <summary>
		/// When the background makes at least this share of the target's deepest event drop, the
		/// event is doubtful.
		/// </summary>
		public const double EVENT_BACKGROUND_SHARE = 0.5;

		/// <summary>
		/// The comparison's fractional drop must be at least this share of the target's for it to
		/// drop with the event.
		/// </summary>
		public const double SAME_TIME_DROP_SHARE = 0.5;

		/// <summary>
		/// Two sessions on the same series print the same probability, so a change in the score can be
		/// told apart from a change in the dice throw
		/// </summary>
		private const int SEED = 20261006;

		/// <summary>
		/// The uncorrelated simulation looks only at points in the upper 20 % tail of the fitted
		/// noise; shallower depths are not simulated.
		/// </summary>
		private const double MAX_TAIL = 0.2;

		/// <summary>
		/// One star's series laid on the target's frames. Values is the working flux that
		/// ApplyBackground rewrites, Flux keeps the measured flux, Valid marks the points that
		/// count, and Z holds the standardised residuals.
		/// </summary>
		class StarSeries
		{
			public double[] Values;
			public double[] Flux;
			public double[] Background;
			public bool[] Valid;
			public int[] Frames;
			public double[] Z;
			/// <summary>
			/// Stays NaN unless ApplyBackground runs in the None or Weighted mode.
			/// </summary>
			public double BackgroundWeight = double.NaN;
			public bool[] Vetoed;
			/// <summary>
			/// -1 for the target; a comparison keeps its position in the caller's list, even when
			/// earlier entries were skipped.
			/// </summary>
			public int Index = -1;

			/// <summary>
			/// Builds a series either in the star's own order, when alignTo is null, or with one
			/// slot per frame of alignTo. Frames the star lacks keep flux 0 and stay invalid.
			/// </summary>
			public static StarSeries Create(FluxPoint[] points, FluxPoint[] alignTo, double[] background,
				bool trackingFailed = false)
			{
				// A point counts when it is valid, or when it lost tracking and such points are
				// allowed, and its flux isn't NaN.
				Func<FluxPoint, bool> counts = p => (p.IsValid || (trackingFailed && p.TrackingFailed)) &&
				                                    !double.IsNaN(p.Flux);

				// A background of the wrong length can't be lined up with the points, so the star
				// is treated as having none.
				if (background != null && background.Length != points.Length)
					background = null;

				StarSeries series;
				if (alignTo == null)
					series = new StarSeries
					{
						Values = points.Select(p => p.Flux).ToArray(),
						Background = background != null ? (double[]) background.Clone() : null,
						Valid = points.Select(counts).ToArray(),
						Frames = points.Select(p => p.FrameNo).ToArray()
					};
				else
				{
					// If a frame number occurs twice, the later point wins.
					var framePositions = new Dictionary<int, int>();
					for (int i = 0; i < points.Length; i++)
						framePositions[points[i].FrameNo] = i;

					series = new StarSeries
					{
						Values = new double[alignTo.Length],
						Background = background != null ? new double[alignTo.Length] : null,
						Valid = new bool[alignTo.Length],
						Frames = alignTo.Select(p => p.FrameNo).ToArray()
					};

					for (int i = 0; i < alignTo.Length; i++)
					{
						int position;
						if (framePositions.TryGetValue(alignTo[i].FrameNo, out position))
						{
							series.Values[i] = points[position].Flux;
							series.Valid[i] = counts(points[position]);
							if (background != null)
								series.Background[i] = background[position];
						}
					}
				}

				// Flux is copied before any background is folded in, so level and drop measures
				// later see the measured flux.
				series.Flux = (double[]) series.Values.Clone();
				// Only valid slots are checked, so a NaN background at an invalid point doesn't
				// remove the background.
				if (series.Background != null &&
				    Enumerable.Range(0, series.Values.Length).Any(i => series.Valid[i] && double.IsNaN(series.Background[i])))
					series.Background = null;	// a star which wasn't measured everywhere has no usable background

				return series;
			}
		}

		/// <summary>
		/// What JudgeObject found for one object at the event's frames; the NaN and -1 values mean
		/// the quantity wasn't measured.
		/// </summary>
		private class ApertureJudgement
		{
			/// <summary>
			/// Set once an event frame has a clean reading; in a long event it also needs
			/// APERTURE_LONG_MIN_JUDGED_FRAMES of them.
			/// </summary>
			public bool Judged;
			public bool Off;
			public int ReferenceReadings;
			public int JudgedFrames;
			public int OffFrames;
			public double TypicalScatter = double.NaN;
			public double OffsetAtEvent = double.NaN;
			public int StarsAtEvent = -1;
			public double Radius = double.NaN;
			public int OffFrame = -1;
		}

		#region Running the test

		/// <summary>
		/// Returns the frame numbers of the points the fitted event hides by at least half, or an
		/// empty array when there is no successful fit.
		/// </summary>
		public static int[] EventFrames(FluxPoint[] points, OccultationEventFitResult fit)
		{
			if (points == null || fit == null || !fit.Success)
				return new int[0];

			// Without a gradual fit the transitions are taken as sharp, with zero width and no
			// Fresnel term.
			var gradual = OccultationGradualFit.ChosenFit(fit);
			Func<FluxPoint, double> occulted = p => gradual != null
				? OccultationGradualFit.OccultedFraction(p, fit.DPosition, fit.DWidth, fit.RPosition, fit.RWidth,
					gradual.Profile, gradual.StarToFresnelRatio)
				: OccultationGradualFit.OccultedFraction(p, fit.DPosition, 0.0, fit.RPosition, 0.0,
					TransitionProfile.StellarDisk, 0.0);

			// The fitted transition with its ingress and egress widths and a margin of one exposure either
			// side. Every point which is more than half occulted is an event point.
			double exposure = FluxPoint.TypicalExposure(points);
			// For example, D at 100.0 with a width of 0.3 and an exposure of 0.1 starts the window
			// at 99.6.
			double from = fit.DPosition - Math.Max(0.0, fit.DWidth) - exposure;
			double to = fit.RPosition + Math.Max(0.0, fit.RWidth) + exposure;

			var inTransition = points.Where(p => p.Time >= from && p.Time <= to)
				.Select(p => new {p.FrameNo, Occulted = occulted(p)}).ToList();

			var eventFrames = inTransition.Where(x => x.Occulted >= EVENT_POINT_OCCULTED_FRACTION)
				.Select(x => x.FrameNo).ToArray();

			// When no point reaches half, the single most occulted point in the window is taken,
			// unless even that one is not occulted at all.
			if (eventFrames.Length == 0 && inTransition.Count > 0)
			{
				var deepest = inTransition.OrderByDescending(x => x.Occulted).First();
				if (deepest.Occulted > 0.0)
					eventFrames = new[] {deepest.FrameNo};
			}

			return eventFrames;
		}

		/// <summary>
		/// Runs the whole test and returns its result. The verdict from RunRaw can be downgraded by
		/// CheckEnsemble and then by CheckAperture, in that order; neither runs unless RunRaw
		/// completed.
		/// </summary>
		public static ShortEventTestResult Run(FluxPoint[] target, IList<FluxPoint[]> comparisons,
			int runningAverage = DEFAULT_RUNNING_AVERAGE, int[] fittedEventFrames = null, bool[] comparisonsUsed = null,
			ShortEventTestBackground background = ShortEventTestBackground.Weighted, double[] targetBackground = null,
			IList<double[]> comparisonBackgrounds = null, Action<int> reportProgress = null,
			ApertureCheckInput apertures = null)
		{
			// A nested call on the same thread gets its own callback and hands the outer one back
			// in the finally block.
			var previous = t_ReportProgress;
			t_ReportProgress = reportProgress;
			// -1 can't equal any percent, so the first report always goes out.
			t_LastReported = -1;

			try
			{
				SetProgressRange(0.0, 80.0);
				var result = RunRaw(target, comparisons, runningAverage, fittedEventFrames, comparisonsUsed,
					background, targetBackground, comparisonBackgrounds);

				SetProgressRange(80.0, 100.0);
				if (result.Completed)
					CheckEnsemble(result, target, comparisons, runningAverage, fittedEventFrames, background,
						targetBackground);

				// Only an event which passes on its own probability is downgraded by the frames
				if (result.Completed)
					CheckAperture(result, result.EventFrames, apertures, PassesOnItsProbability(result), false);

				// Ends the bar at 100 % even when a check returned early.
				ReportProgress(1.0);
				return result;
			}
			finally
			{
				t_ReportProgress = previous;
			}
		}

		/// <summary>
		/// Sets the percent range of a phase and resets the step to the whole of it.
		/// </summary>
		private static void SetProgressRange(double fromPercent, double toPercent)
		{
			t_RangeFrom = fromPercent;
			t_RangeTo = toPercent;
			SetProgressStep(0.0, 1.0);
		}

		/// <summary>
		/// Narrows the report to a fraction of the current range, such as one star's share, and
		/// reports its start.
		/// </summary>
		private static void SetProgressStep(double from, double to)
		{
			t_StepFrom = from;
			t_StepTo = to;
			ReportProgress(0.0);
		}

		/// <summary>
		/// Maps a fraction done within the step onto the step, then onto the range. With range
		/// 0–80, step 0.5–1 and done 0.5, withinRun is 0.75 and the report is 60 %.
		/// </summary>
		private static void ReportProgress(double done)
		{
			if (t_ReportProgress == null)
				return;

			double withinRun = t_StepFrom + (t_StepTo - t_StepFrom) * Math.Max(0.0, Math.Min(1.0, done));
			int percent = (int) (t_RangeFrom + (t_RangeTo - t_RangeFrom) * withinRun);
			if (percent != t_LastReported)
			{
				t_LastReported = percent;
				t_ReportProgress(percent);
			}
		}

		/// <summary>
		/// Reports every hundredth trial, to keep the callback cheap within the loops.
		/// </summary>
		private static void ReportTrial(int trial, int trialCount)
		{
			if (t_ReportProgress != null && trial % 100 == 0)
				ReportProgress(trial / (double) trialCount);
		}

		/// <summary>
		/// Prepares the series and hands them to RunStudentT; returns early with a message when
		/// there are no points, too few valid ones or no noise. CheckEnsemble calls it again on the
		/// normalised curve, without comparisons or refinement.
		/// </summary>
		private static ShortEventTestResult RunRaw(FluxPoint[] target, IList<FluxPoint[]> comparisons,
			int runningAverage, int[] fittedEventFrames, bool[] comparisonsUsed,
			ShortEventTestBackground background, double[] targetBackground, IList<double[]> comparisonBackgrounds,
			bool refineAtTheLimit = true)
		{
			var result = new ShortEventTestResult {RunningAverage = runningAverage};

			if (target == null || target.Length == 0)
			{
				result.Message = "no data points";
				return result;
			}

			// A frame which duplicates the preceding flux of the target is a repeat of data which was read
			// out twice, not an independent measurement
			int[] repeated = RepeatedFrames(target, comparisons, targetBackground, comparisonBackgrounds);
			// Repeated frames are removed from every series before anything is aligned, so a point
			// read out twice is neither noise nor event.
			if (repeated.Length > 0)
			{
				result.RepeatedFrames = repeated;

				var drop = new HashSet<int>(repeated);
				// A background of matching length is thinned with its points; any other is passed
				// on as it is, and Create later drops it.
				Func<FluxPoint[], double[], double[]> thin = (points, back) =>
					back != null && back.Length == points.Length
						? back.Where((b, i) => !drop.Contains(points[i].FrameNo)).ToArray()
						: back;

				targetBackground = thin(target, targetBackground);
				target = target.Where(p => !drop.Contains(p.FrameNo)).ToArray();

				if (comparisons != null)
				{
					var comparisonBacks = new List<double[]>();
					var thinned = new List<FluxPoint[]>();
					for (int i = 0; i < comparisons.Count; i++)
					{
						FluxPoint[] c = comparisons[i];
						double[] cb = comparisonBackgrounds != null && i < comparisonBackgrounds.Count
							? comparisonBackgrounds[i]
							: null;
						// The backgrounds stay in step with the comparisons by index, a null
						// comparison keeping its slot.
						comparisonBacks.Add(c == null ? cb : thin(c, cb));
						thinned.Add(c == null ? null : c.Where(p => !drop.Contains(p.FrameNo)).ToArray());
					}

					comparisons = thinned;
					if (comparisonBackgrounds != null)
						comparisonBackgrounds = comparisonBacks;
				}
			}

			// The point count after the repeats are gone; the target series and the background
			// arrays below all have this length.
			int total = target.Length;

			var stars = new List<StarSeries>
			{
				StarSeries.Create(target, null, targetBackground, trackingFailed: true)
			};

			// Points where the target lost the track but still has a flux
			result.TrackingFailedPoints = target.Count(p => !p.IsValid && p.TrackingFailed && !double.IsNaN(p.Flux));

			// Only the first three comparisons are tested; a null or empty one is skipped.
			if (comparisons != null)
				for (int i = 0; i < comparisons.Count && i < 3; i++)
					if (comparisons[i] != null && comparisons[i].Length > 0)
					{
						double[] back = comparisonBackgrounds != null && i < comparisonBackgrounds.Count
							? comparisonBackgrounds[i]
							: null;
						// Each comparison is laid on the target's frames, so index i means the
						// same frame in every star.
						var star = StarSeries.Create(comparisons[i], target, back, trackingFailed: true);
						star.Index = i;
						stars.Add(star);
					}

			// When the target has no background, the mode is the enum's default value, which
			// ApplyBackground treats as leaving the flux unchanged.
			result.Background = stars[0].Background != null ? background : default(ShortEventTestBackground);
			if (stars[0].Background != null)
			{
				// The event points aren't background - refitting the flux on its own background there
				// would erase part of the event
				var eventSet = new HashSet<int>(fittedEventFrames ?? new int[0]);
				// Marks the fitted event's points on the target; an empty or null list marks none.
				bool[] inEvent = stars[0].Frames.Select(f => eventSet.Contains(f)).ToArray();

				EventBackground(stars[0], inEvent, runningAverage, result);

				// A star which wasn't measured everywhere has no background of its own, so its flux stands
				foreach (StarSeries star in stars.Where(s => s.Background != null))
					ApplyBackground(star, result.Background,
						ReferenceEquals(star, stars[0]) ? inEvent : null,
						runningAverage);

				result.BackgroundWeight = stars[0].BackgroundWeight;
				// Frame numbers of the target points the veto removed; the mask is allocated by
				// ApplyBackground for every star it is called on.
				result.VetoedFrames = Enumerable.Range(0, total)
					.Where(i => stars[0].Vetoed[i])
					.Select(i => stars[0].Frames[i])
					.ToArray();
			}

			// Counted after the veto, which can clear points.
			int validCount = stars[0].Valid.Count(v => v);
			result.ValidPointCount = validCount;

			if (validCount < MIN_VALID_POINTS)
			{
				result.Message = string.Format("only {0} valid data points (at least {1} needed)", validCount,
					MIN_VALID_POINTS);
				return result;
			}

			// Z is null when a star has fewer than two valid points or no spread.
			foreach (StarSeries star in stars)
				star.Z = Standardise(star.Values, star.Valid, runningAverage);

			if (stars[0].Z == null)
			{
				result.Message = "no noise in the light curve (σ = 0)";
				return result;
			}

			return RunStudentT(result, stars, target, fittedEventFrames, comparisonsUsed, runningAverage,
				refineAtTheLimit);
		}

		/// <summary>
		/// Measures the event and works out the probabilities, the comparison checks and the
		/// verdict. The target's depths are standardised on the points outside the event, and
		/// comparisons are judged both anywhere in their series and at the event's time.
		/// </summary>
		private static ShortEventTestResult RunStudentT(ShortEventTestResult result, List<StarSeries> stars,
			FluxPoint[] target, int[] fittedEventFrames, bool[] comparisonsUsed, int runningAverage,
			bool refineAtTheLimit)
		{
			var primary = stars[0];
			int total = primary.Values.Length;
			var valid = primary.Valid;

			result.PointCount = valid.Count(v => v);

			// The event points are those of the fitted event. Failing that, the single deepest point of
			// the light curve is taken.
			var eventSet = new HashSet<int>(fittedEventFrames ?? new int[0]);
			var inEvent = Enumerable.Range(0, total).Select(i => eventSet.Contains(primary.Frames[i])).ToArray();
			// Only an event that marks some but not all points counts as fitted.
			result.FromFittedEvent = inEvent.Any(e => e) && inEvent.Count(e => e) < total;

			double[] depth;
			double[] pool;
			if (!result.FromFittedEvent)
			{
				// DropOrder puts the most negative standardised point first, so without a fitted
				// event the lowest point of the curve is the event.
				int first = DropOrder(primary, valid).First();
				inEvent = new bool[total];
				inEvent[first] = true;
			}

			// The depths are judged against the spread of the light curve outside the event
			bool[] outerValid = Enumerable.Range(0, total).Select(i => valid[i] && !inEvent[i]).ToArray();

			// Depths high-passes using only the outer points as neighbours and gives each drop a
			// positive depth in units of their spread.
			if (!Depths(primary.Values, valid, outerValid, runningAverage, out depth, out pool))
			{
				result.Message = "no noise in the light curve (σ = 0)";
				return result;
			}

			// For every run length, the deepest run of that length inside the event
			int first1 = Array.IndexOf(inEvent, true);
			int last1 = Array.LastIndexOf(inEvent, true);

			// For example, an event on indices 40 to 42 allows runs of one to three points.
			int maxRun = Math.Min(MAX_RUN, last1 - first1 + 1);
			var observed = new List<double>();
			// For each length, the deepest run is the largest over all windows of the window's
			// shallowest point; an invalid point makes its window -∞.
			for (int run = 1; run <= maxRun; run++)
			{
				double deepest = double.NegativeInfinity;
				for (int from = first1; from + run - 1 <= last1; from++)
				{
					double shallowest = double.PositiveInfinity;
					for (int i = from; i < from + run; i++)
						shallowest = valid[i] ? Math.Min(shallowest, depth[i]) : double.NegativeInfinity;

					deepest = Math.Max(deepest, shallowest);
				}

				// When no window of this length is free of invalid points, no longer one is, so
				// the search stops.
				if (double.IsNegativeInfinity(deepest))
					break;

				observed.Add(deepest);
			}

			if (observed.Count == 0)
			{
				result.Message = "no valid data point in the event";
				return result;
			}

			// The noise of the light curve, Student's t-distribution with ν degrees of freedom
			double nu, scale;
			// The noise is fitted on the standardised outer residuals; ν may be infinite, meaning
			// normal noise.
			FitStudentT(pool, out nu, out scale);
			result.NoiseDegreesOfFreedom = nu;
			result.NoiseScale = scale;
			result.NoiseCorrelation = Correlation(depth, outerValid, runningAverage);

			// The progress is split equally between the target and each comparison.
			int comparisonTests = stars.Count - 1;
			int perStar = 1 + comparisonTests;

			// Each star's share of the progress, in the order the tests are run: the target's false
			// alarm probability first, then the same for each comparison
			int trialCount = TRIALS;
			SetProgressStep(0.0, 1.0 / perStar);
			// The seed is fixed, so the same series gives the same probability.
			result.FalseAlarmProbability = EventFalseAlarmProbability(observed.ToArray(), valid, first1, last1 - first1 + 1,
				runningAverage, nu, result.NoiseCorrelation, trialCount, new Random(SEED), out double[] runProbabilities);

			double probabilityEnds = 1.0 / perStar;
			// Near the limit the run is repeated with more trials and takes part of the
			// comparisons' share: with three comparisons the target has 0–0.25 and the rerun
			// 0.25–0.4375.
			if (refineAtTheLimit && result.FalseAlarmProbability < AT_THE_LIMIT_PROBABILITY)
			{
				double step = (1.0 - 1.0 / perStar) / perStar;
				SetProgressStep(1.0 / perStar, 1.0 / perStar + step);

				trialCount = TRIALS_AT_THE_LIMIT;
				result.FalseAlarmProbability = EventFalseAlarmProbability(observed.ToArray(), valid, first1, last1 - first1 + 1,
					runningAverage, nu, result.NoiseCorrelation, trialCount, new Random(SEED), out runProbabilities);
				probabilityEnds = 1.0 / perStar + step;
			}

			// The comparisons' trials use the same count as the target's final pass.
			result.Trials = trialCount;
			double progressEnds = 1.0;

			result.RunDepths = observed.ToArray();
			result.RunProbabilities = runProbabilities;
			// A valid event point exists here, because observed would otherwise be empty and the
			// method would have returned.
			int deepestIndex = Enumerable.Range(0, total)
				.Where(i => inEvent[i] && valid[i])
				.OrderByDescending(i => depth[i])
				.First();
			result.DeepestDepth = depth[deepestIndex];
			result.DeepestFrame = target[deepestIndex].FrameNo;
			// After thinning, target and the series share their index, so target[i] gives the
			// frame of slot i.
			result.EventFrames = Enumerable.Range(0, total).Where(i => inEvent[i]).Select(i => target[i].FrameNo)
				.ToArray();

			// The deepest point outside the event
			var outside = Enumerable.Range(0, total).Where(i => outerValid[i]).OrderByDescending(i => depth[i]).ToArray();
			if (outside.Length > 0)
			{
				result.NextDepth = depth[outside[0]];
				result.NextFrame = target[outside[0]].FrameNo;
			}

			// The level is the mean of the measured flux, before any background.
			double targetLevel = MeanOver(primary.Flux, valid);
			double eventDrop = FractionalDrop(primary, outerValid, first1, last1, runningAverage);

			var comparisonResult = new List<ShortEventTestComparison>();
			for (int c = 1; c < stars.Count; c++)
			{
				var comparison = stars[c];
				// Each comparison gets an equal slice of what is left after the target's passes.
				SetProgressStep(probabilityEnds + (progressEnds - probabilityEnds) * (c - 1) / comparisonTests,
					probabilityEnds + (progressEnds - probabilityEnds) * c / comparisonTests);

				double level = MeanOver(comparison.Flux, comparison.Valid);
				// Divides by the mean of the target's measured flux.
				double brightness = level / targetLevel;
				// A comparison far brighter or fainter than the target isn't usable
				bool usableByBrightness = IsUsableBrightness(brightness);
				// The caller's flags win when given; otherwise the brightness decides.
				bool usable = comparisonsUsed != null && comparison.Index < comparisonsUsed.Length
					? comparisonsUsed[comparison.Index]
					: usableByBrightness;

				var entry = new ShortEventTestComparison
				{
					Index = comparison.Index,
					BrightnessRatio = brightness,
					Usable = usable,
					UsableByBrightness = usableByBrightness,
					BackgroundWeight = comparison.BackgroundWeight,
					VetoedPoints = comparison.Vetoed?.Count(v => v) ?? 0
				};

				double[] compDepth, compPool;
				// Here the comparison's depths are standardised on all its valid points, as it has
				// no event of its own to leave out.
				if (comparison.Z != null && Depths(comparison.Values, comparison.Valid, comparison.Valid,
					runningAverage, out compDepth, out compPool))
				{
					int deepest = Enumerable.Range(0, compDepth.Length).Where(i => comparison.Valid[i])
						.OrderByDescending(i => compDepth[i]).First();
					entry.DeepestDepth = compDepth[deepest];
					entry.DeepestFrame = comparison.Frames[deepest];

					// The comparison is tested for the same run lengths as the target; invalid
					// points are -∞, so no run spans a gap.
					var compObserved = new double[observed.Count];
					for (int run = 1; run <= compObserved.Length; run++)
						compObserved[run - 1] = DeepestRun(compDepth, run);

					double compNu, compScale;
					FitStudentT(compPool, out compNu, out compScale);

					// A comparison has no event of its own, so its falls are looked for anywhere
					double compCorrelation = Correlation(compDepth, comparison.Valid, runningAverage);
					double[] compProbabilities;
					// Correlated noise is simulated in full, high-passed like the series;
					// otherwise only the deep tail of uncorrelated noise is simulated. Each
					// comparison has its own seed.
					entry.FalseAlarmProbability = compCorrelation > 0.0
						? AnywhereFalseAlarmProbability(compObserved, comparison.Valid, runningAverage, compNu,
							compCorrelation, trialCount, new Random(SEED + comparison.Index + 1),
							out compProbabilities)
						: FalseAlarmProbability(compObserved, comparison.Valid, compNu, compScale, trialCount,
							new Random(SEED + comparison.Index + 1),
							out compProbabilities);
				}
				else
					entry.DeepestDepth = double.NaN;

				// Does the comparison drop at the time of the event as well?
				bool[] comparisonOuter = Enumerable.Range(0, total).Select(i => comparison.Valid[i] && !inEvent[i]).ToArray();
				double[] comparisonDepth, comparisonPool;
				if (comparison.Z != null && Depths(comparison.Values, comparison.Valid, comparisonOuter,
					runningAverage, out comparisonDepth, out comparisonPool))
				{
					double comparisonNu, comparisonScale;
					FitStudentT(comparisonPool, out comparisonNu, out comparisonScale);
					entry.SameTimeProbability = SameTimeProbability(comparisonDepth, first1, last1, observed.Count,
						comparisonNu, comparisonScale);

					double dropsTogether = FractionalDrop(comparison, comparisonOuter, first1, last1, runningAverage);
					// The share is left unset when the target shows no drop or the comparison's
					// drop can't be measured.
					if (eventDrop > 0.0 && !double.IsNaN(dropsTogether))
						entry.SameTimeDropShare = dropsTogether / eventDrop;
				}

				comparisonResult.Add(entry);
			}

			result.Comparisons = comparisonResult.ToArray();
			result.UsableComparisons = comparisonResult.Count(c => c.Usable);

			double probability = result.FalseAlarmProbability;
			// For example, 0.003 gives Probable, 0.02 Possible and 0.06 Noise.
			var verdict = probability < PROBABLE_PROBABILITY
				? ShortEventTestVerdict.Probable
				: probability < POSSIBLE_PROBABILITY
					? ShortEventTestVerdict.Possible
					: ShortEventTestVerdict.Noise;

			// A usable comparison which drops with the event, or which is about as unlikely on its own,
			// makes the event doubtful
			if (verdict != ShortEventTestVerdict.Noise)
			{
				// A usable comparison dropping with the event is preferred; failing that, one
				// about as unlikely by itself. With a target probability of 0.004, a comparison at
				// 0.008 qualifies.
				result.DoubtfulComparison =
					comparisonResult.FirstOrDefault(c => c.Usable && DropsWithTheEvent(c)) ??
					comparisonResult.FirstOrDefault(c => c.Usable &&
					                                     c.FalseAlarmProbability <=
					                                     COMPARISON_PROBABILITY_FACTOR * probability);

				if (result.DoubtfulComparison != null)
					verdict = ShortEventTestVerdict.Doubtful;
			}

			// The background can only be to blame where it was used
			bool backgroundUsed = result.Background != ShortEventTestBackground.None &&
			                      !(result.BackgroundWeight == 0.0);

			// A dip which the background makes as well isn't the star's
			if (verdict != ShortEventTestVerdict.Noise && backgroundUsed &&
			    result.EventBackgroundShare >= EVENT_BACKGROUND_SHARE)
			{
				verdict = ShortEventTestVerdict.Doubtful;
				result.DoubtfulFromBackground = true;
			}

			result.Verdict = verdict;
			result.Completed = true;
			return result;
		}

		#endregion

		#region Repeated frames

		/// <summary>
		/// Returns the target frames whose flux, and background when trusted, exactly repeat the
		/// previous point. Every comparison that has both frames must repeat too, and at least one
		/// series that seldom repeats by itself must confirm it.
		/// </summary>
		public static int[] RepeatedFrames(FluxPoint[] target, IList<FluxPoint[]> comparisons = null,
			double[] targetBackground = null, IList<double[]> comparisonBackgrounds = null)
		{
			var repeated = new List<int>();
			if (target == null)
				return repeated.ToArray();

			if (targetBackground != null && targetBackground.Length != target.Length)
				targetBackground = null;

			// Where the target's flux changed, a series which repeats anyway can't confirm a repeat
			bool[] changed = Enumerable.Range(0, target.Length)
				.Select(i => i > 0 && !(target[i].Flux == target[i - 1].Flux)).ToArray();

			// The target's background is a confirming series only when it seldom repeats where the
			// flux changed.
			if (targetBackground != null &&
			    RepeatRate(targetBackground.Select(b => new[] {b}).ToArray(), changed) > REPEAT_CONFIRMATION_RATE)
				targetBackground = null;

			var byFrames = new List<Dictionary<int, double[]>>();
			var confirms = new List<bool>();
			if (comparisons != null)
			{
				for (int c = 0; c < comparisons.Count; c++)
				{
					FluxPoint[] comparison = comparisons[c];
					if (comparison == null)
						continue;

					double[] back = comparisonBackgrounds != null && c < comparisonBackgrounds.Count
						? comparisonBackgrounds[c]
						: null;

					// Each frame maps to a pair of flux and background, the background being NaN
					// when missing or of the wrong length.
					var byFrame = new Dictionary<int, double[]>();
					for (int i = 0; i < comparison.Length; i++)
						byFrame[comparison[i].FrameNo] = new[]
						{
							comparison[i].Flux, back != null && back.Length == comparison.Length ? back[i] : double.NaN
						};

					byFrames.Add(byFrame);

					double[][] aligned = target
						.Select(x => byFrame.ContainsKey(x.FrameNo) ? byFrame[x.FrameNo] : new[] {double.NaN, double.NaN})
						.ToArray();
					// A comparison that repeats in at most 5 % of the target's changes can
					// confirm; one that can't be checked gets rate 1 and can't.
					confirms.Add(RepeatRate(aligned, changed) <= REPEAT_CONFIRMATION_RATE);
				}
			}

			// Two NaNs count as equal, so a missing value doesn't stop a repeat.
			Func<double, double, bool> same = (a, b) => a == b || double.IsNaN(a) && double.IsNaN(b);

			for (int n = 1; n < target.Length; n++)
			{
				if (double.IsNaN(target[n].Flux) || target[n].Flux != target[n - 1].Flux)
					continue;

				if (targetBackground != null && !same(targetBackground[n], targetBackground[n - 1]))
					continue;

				int frame = target[n].FrameNo;
				int previousFrame = target[n - 1].FrameNo;
				bool allRepeat = true;
				// A trusted target background that repeats as well counts as one confirmation.
				int confirmations = targetBackground != null ? 1 : 0;

				for (int s = 0; s < byFrames.Count; s++)
				{
					double[] now, before;
					// A comparison lacking either frame neither blocks nor confirms the repeat.
					if (byFrames[s].TryGetValue(frame, out now) && byFrames[s].TryGetValue(previousFrame, out before))
					{
						if (!same(now[0], before[0]) || !same(now[1], before[1]))
						{
							allRepeat = false;
							break;
						}

						if (confirms[s])
							confirmations++;
					}
				}

				if (allRepeat && confirmations > 0)
					repeated.Add(frame);
			}

			return repeated.ToArray();
		}

		/// <summary>
		/// The share of the marked steps on which every entry of a row equals the previous row. For
		/// example, 1 repeat out of 40 compared steps gives 0.025.
		/// </summary>
		private static double RepeatRate(double[][] values, bool[] at)
		{
			int repeats = 0;
			int compared = 0;
			for (int i = 1; i < values.Length; i++)
			{
				// Steps where either row is all NaN are not compared.
				if (at[i] && !values[i].All(double.IsNaN) && !values[i - 1].All(double.IsNaN))
				{
					compared++;
					if (values[i].Zip(values[i - 1], (a, b) => a == b || double.IsNaN(a) && double.IsNaN(b)).All(x => x))
						repeats++;
				}
			}

			// With nothing compared the rate is 1, so such a series never confirms.
			return compared != 0 ? (double) repeats / compared : 1.0;
		}

		#endregion

		#region Comparisons and the background

		public static bool IsUsableBrightness(double brightnessRatio)
		{
			return brightnessRatio >= MIN_COMPARISON_RATIO && brightnessRatio <= MAX_COMPARISON_RATIO;
		}

		/// <summary>
		/// The mean valid flux of the comparison over that of the target; NaN when either is null
		/// or has no valid point.
		/// </summary>
		public static double BrightnessRatio(FluxPoint[] target, FluxPoint[] comparison)
		{
			if (target == null || comparison == null)
				return double.NaN;

			double targetLevel = MeanOver(target.Select(p => p.Flux).ToArray(),
				target.Select(p => p.IsValid && !double.IsNaN(p.Flux)).ToArray());

			return MeanOver(comparison.Select(p => p.Flux).ToArray(),
				comparison.Select(p => p.IsValid && !double.IsNaN(p.Flux)).ToArray()) / targetLevel;
		}

		/// <summary>
		/// Records how much of the target's deepest event drop its background shows, in high-passed
		/// terms. A flux residual of -100 with a background residual of 60 gives a share of 0.6.
		/// </summary>
		private static void EventBackground(StarSeries target, bool[] inEvent, int window, ShortEventTestResult result)
		{
			if (!inEvent.Any(e => e))
				return;

			double[] flux = HighPass(target.Flux, target.Valid, window);
			double[] back = HighPass(target.Background, target.Valid, window);
			double backSigma = RobustSigma(back, target.Valid);

			int deepest = Enumerable.Range(0, inEvent.Length)
				.Where(i => inEvent[i] && target.Valid[i])
				.OrderBy(i => flux[i])
				.DefaultIfEmpty(-1)
				.First();

			// Nothing is recorded when no event point is valid or the deepest one isn't below its
			// surroundings.
			if (deepest < 0 || !(flux[deepest] < 0.0))
				return;

			result.EventBackgroundShare = back[deepest] / -flux[deepest];
			// The background's rise in robust sigmas of the background itself.
			result.EventBackgroundSigma = backSigma > 0.0 ? back[deepest] / backSigma : double.NaN;
		}

		/// <summary>
		/// Folds the background into Values as Flux + (1 − weight) · Background, or vetoes points.
		/// A weight of 1 leaves the measured flux and 0 adds the whole background.
		/// </summary>
		private static void ApplyBackground(StarSeries star, ShortEventTestBackground background, bool[] inEvent, int window)
		{
			int total = star.Values.Length;
			// The veto mask exists for every star that gets here, even when nothing is vetoed.
			star.Vetoed = new bool[total];

			if (background == default(ShortEventTestBackground))
				return;

			if (background == ShortEventTestBackground.None)
			{
				star.BackgroundWeight = 0.0;
				for (int i = 0; i < total; i++)
					star.Values[i] = star.Flux[i] + star.Background[i];
				return;
			}

			double[] flux = HighPass(star.Flux, star.Valid, window);
			double[] back = HighPass(star.Background, star.Valid, window);
			bool[] outside = Enumerable.Range(0, total)
				.Select(i => star.Valid[i] && (inEvent == null || !inEvent[i])).ToArray();

			// The weight is 1 plus the regression slope of the flux on the background over quiet
			// points, kept within 0 to 1. A slope of -0.3 gives 0.7, so 0.3 of the background is
			// added back and cancels the flux's dependence on it.
			if (background == ShortEventTestBackground.Weighted)
			{
				double fluxSigma = RobustSigma(flux, outside);
				double backSigma = RobustSigma(back, outside);
				double fluxMid = RobustCentre(flux, outside);
				double backMid = RobustCentre(back, outside);

				// A NaN sigma fails every comparison, leaving no quiet point and a weight of 1.
				bool[] quiet = Enumerable.Range(0, total)
					.Select(i => outside[i] &&
					             Math.Abs(flux[i] - fluxMid) <= WEIGHT_CLIP_SIGMA * fluxSigma &&
					             Math.Abs(back[i] - backMid) <= WEIGHT_CLIP_SIGMA * backSigma)
					.ToArray();

				double weight = 1.0;
				// With fewer than 8 quiet points, or a background without spread, the weight stays
				// 1.
				if (quiet.Count(q => q) >= MIN_VALID_POINTS)
				{
					double fluxMean = MeanOver(flux, quiet);
					double backMean = MeanOver(back, quiet);
					double covariance = 0.0;
					double variance = 0.0;
					for (int i = 0; i < total; i++)
					{
						if (quiet[i])
						{
							covariance += (flux[i] - fluxMean) * (back[i] - backMean);
							variance += (back[i] - backMean) * (back[i] - backMean);
						}
					}

					if (variance > 0.0)
						weight = Math.Max(0.0, Math.Min(1.0, 1.0 + covariance / variance));
				}

				star.BackgroundWeight = weight;
				for (int i = 0; i < total; i++)
					star.Values[i] = star.Flux[i] + (1.0 - weight) * star.Background[i];
				return;
			}

			if (background == ShortEventTestBackground.Vetoed)
			{
				double backSigma = RobustSigma(back, star.Valid);
				// A NaN or zero spread vetoes nothing.
				if (!(backSigma > 0.0))
					return;

				for (int i = 0; i < total; i++)
				{
					// Only points outside the event, with the flux below its surroundings and the
					// background high in both senses, are vetoed.
					if (star.Valid[i] && (inEvent == null || !inEvent[i]) &&
					    flux[i] < 0.0 && back[i] >= VETO_SIGMA * backSigma && back[i] >= VETO_SHARE * -flux[i])
					{
						star.Vetoed[i] = true;
						// Clearing Valid takes the point out of the standardisation and the
						// depths.
						star.Valid[i] = false;
					}
				}
			}
		}

		/// <summary>
		/// Subtracts from each point the mean of the valid points within half a window either side,
		/// the point itself included. Invalid points get residuals too; where no neighbour is
		/// valid, the mean of all valid points is used.
		/// </summary>
		private static double[] HighPass(double[] values, bool[] valid, int window)
		{
			int total = values.Length;
			var residuals = new double[total];
			double mean = MeanOver(values, valid);

			if (window > 0)
			{
				int half = window / 2;
				for (int i = 0; i < total; i++)
				{
					double sum = 0.0;
					int count = 0;
					// With a window of 25 the neighbourhood spans up to 25 points, fewer near the
					// ends.
					for (int j = Math.Max(0, i - half); j <= Math.Min(total - 1, i + half); j++)
					{
						if (valid[j])
						{
							sum += values[j];
							count++;
						}
					}

					residuals[i] = values[i] - (count > 0 ? sum / count : mean);
				}
			}

			return residuals;
		}

		/// <summary>
		/// The median of the valid values; NaN when none is valid.
		/// </summary>
		private static double RobustCentre(double[] values, bool[] valid)
		{
			double[] sorted = values.Where((x, i) => valid[i]).OrderBy(x => x).ToArray();
			if (sorted.Length == 0)
				return double.NaN;

			return sorted.Length % 2 == 1
				? sorted[sorted.Length / 2]
				: 0.5 * (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]);
		}

		/// <summary>
		/// Scales the median absolute deviation by 1.4826, which matches the standard deviation for
		/// normal noise.
		/// </summary>
		private static double RobustSigma(double[] values, bool[] valid)
		{
			double centre = RobustCentre(values, valid);
			if (double.IsNaN(centre))
				return double.NaN;

			double[] deviations = values.Select(x => Math.Abs(x - centre)).ToArray();
			return 1.4826 * RobustCentre(deviations, valid);
		}

		/// <summary>
		/// Valid indices from the lowest standardised value upwards; needs Z to be set.
		/// </summary>
		private static int[] DropOrder(StarSeries star, bool[] valid)
		{
			return Enumerable.Range(0, star.Z.Length).Where(i => valid[i]).OrderBy(i => star.Z[i]).ToArray();
		}

		/// <summary>
		/// NaN when no point is valid; valid must be at least as long as values.
		/// </summary>
		private static double MeanOver(double[] values, bool[] valid)
		{
			double sum = 0.0;
			int count = 0;
			for (int i = 0; i < values.Length; i++)
			{
				if (valid[i])
				{
					sum += values[i];
					count++;
				}
			}

			return count > 0 ? sum / count : double.NaN;
		}

		/// <summary>
		/// High-passes the series and divides by the sample standard deviation of the valid
		/// residuals; null with fewer than two valid points or no spread.
		/// </summary>
		private static double[] Standardise(double[] values, bool[] valid, int window)
		{
			int total = values.Length;
			double[] residuals = HighPass(values, valid, window);
			int count = valid.Count(v => v);
			if (count < 2)
				return null;

			double mean = MeanOver(residuals, valid);
			double squares = 0.0;
			for (int i = 0; i < total; i++)
				if (valid[i])
					squares += (residuals[i] - mean) * (residuals[i] - mean);

			double sigma = Math.Sqrt(squares / (count - 1));
			return ToZ(residuals, mean, sigma);
		}

		private static double[] ToZ(double[] residuals, double mean, double sigma)
		{
			if (!(sigma > 0.0))
				return null;

			return residuals.Select(r => (r - mean) / sigma).ToArray();
		}

		#endregion

		#region Checks on which a `probable' verdict is not acted

		/// <summary>
		/// Completed with a probability below 0.05, that is Possible or Probable before any
		/// downgrade.
		/// </summary>
		private static bool PassesOnItsProbability(ShortEventTestResult result)
		{
			return result.Completed && result.FalseAlarmProbability < POSSIBLE_PROBABILITY;
		}

		/// <summary>
		/// Needs both a same-time probability at most 0.01 and a drop share not below 0.5; a NaN
		/// share doesn't block it.
		/// </summary>
		public static bool DropsWithTheEvent(ShortEventTestComparison comparison)
		{
			return comparison.SameTimeProbability <= SAME_TIME_PROBABILITY &&
			       !(comparison.SameTimeDropShare < SAME_TIME_DROP_SHARE);
		}

		/// <summary>The fractional drop of a star over the event, below its surroundings</summary>
		private static double FractionalDrop(StarSeries star, bool[] noisePoints, int first, int last, int window)
		{
			// Only the noise points serve as neighbours, so the event doesn't pull down the
			// running mean it is measured against.
			double[] residuals = HighPass(star.Values, noisePoints, window);

			double lost = 0.0;
			int counted = 0;
			for (int i = first; i <= last; i++)
				if (star.Valid[i])
				{
					lost += residuals[i];
					counted++;
				}

			double level = MeanOver(star.Flux, star.Valid);
			// A mean residual of -50 on a level of 1000 gives a drop of 0.05; NaN without a valid
			// event point or a positive level.
			return counted > 0 && level > 0.0 ? -(lost / counted) / level : double.NaN;
		}

		#endregion

		#region Whether the aperture stayed with the star

		/// <summary>
		/// Unpacks the aperture readings; does nothing when none are given.
		/// </summary>
		internal static void CheckAperture(ShortEventTestResult result, int[] eventPoints, ApertureCheckInput apertures,
			bool passing, bool longEvent)
		{
			if (apertures == null)
				return;

			CheckAperture(result, eventPoints, apertures.Binning, apertures.FirstBinStartFrame, apertures.BinStartFrames,
				apertures.TargetApertures, apertures.OtherApertures, apertures.TargetFixedPixels, passing, longEvent);
		}

		/// <summary>
		/// Whether the aperture stayed with the star at the event's frames, whether other objects moved off
		/// their apertures at the same frames, and whether a fixed hot pixel crossed the aperture's edge.
		/// Only an event which passes on its probability is made doubtful for it.
		/// </summary>
		private static void CheckAperture(ShortEventTestResult result, int[] eventPoints,
			int binning, int firstBinStartFrame, int[] binStartFrames, ApertureReading[] targetApertures,
			IList<ApertureReading[]> otherApertures, FixedBrightPixel[] targetFixedPixels,
			bool passing, bool longEvent)
		{
			if (targetApertures == null || targetApertures.Length == 0 || eventPoints == null ||
			    eventPoints.Length == 0)
				return;

			// Each event point is expanded to the frames it was read off, so binned points are
			// checked on every frame.
			var eventFrames = new HashSet<int>(eventPoints.SelectMany(
				k => FramesOfPoint(k, binning, firstBinStartFrame, binStartFrames)));

			result.ApertureChecked = true;

			var target = JudgeObject(targetApertures, eventFrames, longEvent);
			result.ApertureReferenceReadings = target.ReferenceReadings;
			result.ApertureOffsetTypical = target.TypicalScatter;
			result.ApertureOffsetAtEvent = target.OffsetAtEvent;
			result.ApertureStarsAtEvent = target.StarsAtEvent;
			result.ApertureRadius = target.Radius;
			result.ApertureOffFrame = target.OffFrame;
			result.ApertureJudgedFrames = target.JudgedFrames;
			result.ApertureOffFrames = target.OffFrames;
			// Off counts only when the target could be judged.
			result.ApertureOffStar = target.Judged && target.Off;

			int otherJudged = 0;
			int otherOff = 0;
			// The tracking-jump flag is only worked out when other objects were given.
			if (otherApertures != null)
			{
				foreach (var readings in otherApertures)
				{
					if (readings == null || readings.Length == 0)
						continue;

					var other = JudgeObject(readings, eventFrames, longEvent);
					if (!other.Judged)
						continue;

					otherJudged++;
					if (other.Off)
						otherOff++;
				}

				result.OtherObjectsJudged = otherJudged;
				result.OtherObjectsOff = otherOff;
				// Every other object off its aperture too is a jump of the tracking
				result.ApertureTrackingJump = otherJudged > 0 && otherOff == otherJudged;
			}

			// A failing event isn't changed, as it is already Noise.
			if ((result.ApertureOffStar || result.ApertureTrackingJump) && passing)
			{
				result.Verdict = ShortEventTestVerdict.Doubtful;
				result.DoubtfulFromAperture = true;
			}

			CheckHotPixel(result, targetApertures, eventFrames, targetFixedPixels, longEvent);

			// A long event is judged on whether the pixel left the aperture, a short one on
			// whether it stood on the edge.
			bool hotPixelLeft = longEvent ? result.HotPixelLeftTheAperture : result.HotPixelOnEdge;
			if (hotPixelLeft && passing)
			{
				result.Verdict = ShortEventTestVerdict.Doubtful;
				result.DoubtfulFromHotPixel = true;
			}
		}

		/// <summary>The frame(s) a point of a series was read off - its point itself, when unbinned</summary>
		private static IEnumerable<int> FramesOfPoint(int point, int binning, int firstBinStartFrame,
			int[] binStartFrames)
		{
			// For example, with binning 4 and the first bin at frame 10, point 3 covers frames 22
			// to 25.
			if (binning <= 1)
				return new[] {point};

			if (binStartFrames != null && point >= 0 && point < binStartFrames.Length)
			{
				int from = binStartFrames[point];
				// A point runs to the frame before the next bin's start; the last bin is taken as
				// binning frames long, and every point covers at least one frame.
				int to = point + 1 < binStartFrames.Length ? binStartFrames[point + 1] - 1 : from + binning - 1;
				return Enumerable.Range(from, Math.Max(1, to - from + 1));
			}

			return Enumerable.Range(firstBinStartFrame + point * binning, binning);
		}

		/// <summary>Whether an object was off its aperture at the event's frames</summary>
		private static ApertureJudgement JudgeObject(ApertureReading[] readings, HashSet<int> eventFrames,
			bool longEvent)
		{
			var result = new ApertureJudgement();

			// Reference readings are measured, hold a star, exactly one, and lie outside the
			// event.
			var reference = readings
				.Where(r => r.IsMeasured && r.HasStar && r.StarsInArea == 1 && !eventFrames.Contains(r.FrameNo))
				.ToList();

			result.ReferenceReadings = reference.Count;

			var atEvent = readings
				.Where(r => eventFrames.Contains(r.FrameNo))
				.OrderBy(r => r.FrameNo)
				.ToArray();

			if (atEvent.Length > 0)
			{
				// The largest radius and the largest star count among the event's frames, kept
				// even when the object can't be judged.
				result.Radius = atEvent.Max(r => r.ApertureRadius);
				result.StarsAtEvent = atEvent.Max(r => r.HasStar ? r.StarsInArea : 0);
			}

			// How the star is usually centred, and how far off it was at the event
			if (reference.Count < APERTURE_MIN_REFERENCE || atEvent.Length == 0)
				return result;

			// The typical position is the median offset on each axis, and the scatter the median
			// distance from it.
			double typicalX = MedianOf(reference.Select(r => r.OffsetX));
			double typicalY = MedianOf(reference.Select(r => r.OffsetY));
			result.TypicalScatter = MedianOf(reference.Select(
				r => Math.Sqrt(Square(r.OffsetX - typicalX) + Square(r.OffsetY - typicalY))));

			// How many of the event's frames have the star outside the tolerance
			foreach (var r in atEvent)
			{
				// Event frames with no star, several stars or no measurement are not judged.
				if (!r.IsMeasured || !r.HasStar || r.StarsInArea != 1)
					continue;

				result.Judged = true;
				result.JudgedFrames++;

				double offset = Math.Sqrt(Square(r.OffsetX - typicalX) + Square(r.OffsetY - typicalY));
				// The largest offset and its frame are kept for the report.
				if (double.IsNaN(result.OffsetAtEvent) || offset > result.OffsetAtEvent)
				{
					result.OffsetAtEvent = offset;
					result.OffFrame = r.FrameNo;
				}

				// A radius of 4 gives a tolerance of 2 pixels; a radius of 1.5 gives the 1-pixel
				// floor.
				double tolerance = Math.Max(APERTURE_OFF_MIN_PIXELS, APERTURE_OFF_RADIUS_SHARE * r.ApertureRadius);
				if (offset > tolerance)
					result.OffFrames++;
			}

			// In a long event one bad frame is not enough - a share of the judged frames has to be off
			if (longEvent)
			{
				// For example, 3 off frames out of 5 judged reach half and count as off.
				result.Judged = result.JudgedFrames >= APERTURE_LONG_MIN_JUDGED_FRAMES;
				result.Off = result.Judged && result.OffFrames >= APERTURE_OFF_MIN_EVENT_SHARE * result.JudgedFrames;
			}
			else
				result.Off = result.OffFrames > 0;

			return result;
		}
		#endregion

		#region The read-out area and a hot pixel in it

		/// <summary>
		/// Whether one of the fixed hot pixels stood on the aperture's edge at the event, or moved out of
		/// the aperture compared with the other frames
		/// </summary>
		private static void CheckHotPixel(ShortEventTestResult result, ApertureReading[] targetApertures,
			HashSet<int> eventFrames, FixedBrightPixel[] fixedPixels, bool longEvent)
		{
			result.HotPixelChecked = fixedPixels != null;
			if (fixedPixels == null)
				return;

			// All measured frames, split into the event's frames and the rest.
			var target = targetApertures.Where(r => r.IsMeasured).ToArray();
			var atEvent = target.Where(r => eventFrames.Contains(r.FrameNo)).ToArray();
			var reference = target.Where(r => !eventFrames.Contains(r.FrameNo)).ToArray();

			if (target.Length == 0 || atEvent.Length == 0)
				return;

			foreach (var pixel in fixedPixels.Where(p => p.Share >= FIXED_PIXEL_MIN_SHARE)
				.OrderByDescending(p => p.Share))
			{
				// A pixel right at the aperture's centre is the star's own
				Func<ApertureReading, double> distance = r =>
					Math.Sqrt(Square(pixel.X - r.ApertureX) + Square(pixel.Y - r.ApertureY));
				double medianDistance = MedianOf(target.Select(distance));
				if (medianDistance < HOT_PIXEL_MIN_DISTANCE)
					continue;

				// The pixel crosses the edge when it is inside the radius on some frames and
				// outside on others; a distance exactly equal to the radius counts as neither.
				bool inside = false;
				bool outside = false;
				foreach (var r in target)
				{
					double d = distance(r);
					if (d < r.ApertureRadius)
						inside = true;
					else if (d > r.ApertureRadius)
						outside = true;
				}

				// How close to the aperture's edge the pixel came at the event
				double closest = double.NaN;
				int closestFrame = -1;
				foreach (var r in atEvent)
				{
					double difference = Math.Abs(distance(r) - r.ApertureRadius);
					if (double.IsNaN(closest) || difference < closest)
					{
						closest = difference;
						closestFrame = r.FrameNo;
					}
				}

				// NaN when every measured frame is in the event.
				double insideShareAround = reference.Length > 0
					? (double) reference.Count(r => distance(r) < r.ApertureRadius) / reference.Length
					: double.NaN;
				double insideShareAtEvent = atEvent.Count(r => distance(r) < r.ApertureRadius) /
				                            (double) atEvent.Length;

				bool crossesEdge = inside && outside;
				bool onEdge = crossesEdge && closest <= HOT_PIXEL_EDGE_BAND;
				// For example, inside on 80 % of the frames around but 20 % at the event is a fall
				// of 0.6, which counts as having left.
				bool movedOff = inside && outside && insideShareAround - insideShareAtEvent >= HOT_PIXEL_LEFT_SHARE;
				bool left = longEvent ? movedOff : onEdge;

				// The pixel most to the point is reported even when it didn't move
				if (!result.HotPixelFound || (left && !(longEvent ? result.HotPixelLeftTheAperture : result.HotPixelOnEdge)))
				{
					result.HotPixelFound = true;
					result.HotPixelX = pixel.X;
					result.HotPixelY = pixel.Y;
					result.HotPixelShare = pixel.Share;
					result.HotPixelExcess = pixel.Excess;
					result.HotPixelMedianDistance = medianDistance;
					result.HotPixelCrossesEdge = crossesEdge;
					result.HotPixelEdgeDistanceAtEvent = closest;
					result.HotPixelEdgeFrame = closestFrame;
					result.HotPixelOnEdge = onEdge;
					result.HotPixelInsideShareAround = insideShareAround;
					result.HotPixelInsideShareAtEvent = insideShareAtEvent;
					result.HotPixelLeftTheAperture = movedOff;
				}

				if (left)
					return;
			}
		}

		private static double Square(double x)
		{
			return x * x;
		}

		/// <summary>
		/// The median without NaN values, averaging the middle two; NaN when none remain.
		/// </summary>
		private static double MedianOf(IEnumerable<double> values)
		{
			double[] v = values.Where(x => !double.IsNaN(x)).OrderBy(x => x).ToArray();
			if (v.Length == 0)
				return double.NaN;

			int p = v.Length;
			return p % 2 == 1 ? v[p / 2] : 0.5 * (v[p / 2 - 1] + v[p / 2]);
		}
		#endregion

		#region Comparing the target with the comparisons

		/// <summary>
		/// Divides the target by the comparisons' ensemble and retests the result without
		/// comparisons or refinement. The event is doubtful when the target passes, the normalised
		/// curve doesn't (probability at least 0.2), and the ensemble shows at least half the drop
		/// at 1.645 of its standard errors or more.
		/// </summary>
		private static void CheckEnsemble(ShortEventTestResult result, FluxPoint[] target,
			IList<FluxPoint[]> comparisons, int runningAverage, int[] fittedEventFrames,
			ShortEventTestBackground background, double[] targetBackground)
		{
			double ensembleNoise;
			int stars;
			double[] ensemble;
			var normalised = NormaliseByEnsemble(target, comparisons, out double noiseRatio, out stars, out ensemble,
				out ensembleNoise);
			result.EnsembleStars = stars;
			result.EnsembleNoiseRatio = noiseRatio;

			// Without a usable ensemble only the star count and noise ratio are reported.
			if (normalised == null)
				return;

			EnsembleDrop(result, target, ensemble, ensembleNoise, runningAverage);

			// The normalised light curve is tested on its own, without comparisons
			var comparison = RunRaw(normalised, new FluxPoint[0][], runningAverage, fittedEventFrames, null,
				background, targetBackground, null, refineAtTheLimit: false);
			if (!comparison.Completed)
				return;

			result.EnsembleUsed = true;
			result.NormalisedFalseAlarmProbability = comparison.FalseAlarmProbability;
			result.NormalisedRunDepths = comparison.RunDepths;

			if (PassesOnItsProbability(result) &&
			    comparison.FalseAlarmProbability >= NORMALISED_DOUBTFUL_PROBABILITY &&
			    result.EnsembleDropShare >= 0.5 &&
			    result.EnsembleDropSigma >= ENSEMBLE_DROP_SIGMA)
			{
				result.Verdict = ShortEventTestVerdict.Doubtful;
				result.DoubtfulFromNormalisation = true;
			}
		}

		/// <summary>How much of the target's drop at the event the ensemble of comparisons shows as well</summary>
		private static void EnsembleDrop(ShortEventTestResult result, FluxPoint[] target, double[] ensemble,
			double ensembleNoise, int runningAverage)
		{
			// Uses the event frames found by the main test, matched against the unthinned target.
			var eventFrames = new HashSet<int>(result.EventFrames ?? new int[0]);
			var eventAt = Enumerable.Range(0, target.Length).Where(i => eventFrames.Contains(target[i].FrameNo))
				.ToArray();
			if (eventAt.Length == 0)
				return;

			// The surroundings reach one running-average window either side of the event.
			int beginning = Math.Max(0, eventAt[0] - runningAverage);
			int ending = Math.Min(target.Length - 1, eventAt[eventAt.Length - 1] + runningAverage);

			// The points on either side of the event, the event itself left out
			var elsewhere = Enumerable.Range(beginning, ending - beginning + 1)
				.Where(i => !eventFrames.Contains(target[i].FrameNo)).ToArray();

			Func<FluxPoint, bool> measured = p => (p.IsValid || p.TrackingFailed) && !double.IsNaN(p.Flux);
			var atEvent = eventAt.Where(i => measured(target[i])).Select(i => target[i].Flux).ToArray();
			var expectedAtEvent = eventAt.Select(i => ensemble[i]).Where(e => !double.IsNaN(e)).ToArray();
			double level = Median(elsewhere.Where(i => measured(target[i])).Select(i => target[i].Flux));
			double expectedLevel = Median(elsewhere.Select(i => ensemble[i]).Where(e => !double.IsNaN(e)));

			if (atEvent.Length == 0 || expectedAtEvent.Length == 0 || !(level > 0.0) || !(expectedLevel > 0.0))
				return;

			// A target level of 1000 with an event mean of 900 is a drop of 0.1; an ensemble going
			// from 1.0 to 0.96 expects 0.04, a share of 0.4.
			double observedDrop = 1.0 - atEvent.Average() / level;
			double expectedDrop = 1.0 - expectedAtEvent.Average() / expectedLevel;

			if (!(observedDrop > 0.0))
				return;

			result.EnsembleDropShare = expectedDrop / observedDrop;
			// The ensemble's noise per point is divided by the root of the event's point count. A
			// noise of 0.01 over 4 points gives 0.005, so 0.04 is 8 sigmas.
			result.EnsembleDropSigma = expectedDrop /
			                           (ensembleNoise / Math.Sqrt(expectedAtEvent.Length));
		}

		/// <summary>
		/// Takes the upper of the two middle values for an even count; NaN when empty. Calls with a
		/// double array go to the other overload, which averages.
		/// </summary>
		private static double Median(IEnumerable<double> values)
		{
			var v = values.OrderBy(x => x).ToArray();
			return v.Length == 0 ? double.NaN : v[v.Length / 2];
		}

		/// <summary>
		/// Returns a copy of the target, every point divided by the noise-weighted average of the
		/// comparisons, with the ensemble's own flux at every point and how many comparisons it was made of.
		/// <c>null</c> where the ensemble isn't quiet enough compared with the target.
		/// </summary>
		public static FluxPoint[] NormaliseByEnsemble(FluxPoint[] target, IList<FluxPoint[]> comparisons,
			out double noiseRatio, out int stars, out double[] ensemble, out double ensembleNoise)
		{
			noiseRatio = double.NaN;
			ensembleNoise = double.NaN;
			ensemble = null;
			stars = 0;

			if (target == null || target.Length == 0 || comparisons == null)
				return null;

			int total = target.Length;
			var framePositions = new Dictionary<int, int>();
			for (int i = 0; i < total; i++)
				framePositions[target[i].FrameNo] = i;

			var ratios = new List<double[]>();
			var weights = new List<double>();
			foreach (var c in comparisons)
			{
				if (c == null)
					continue;

				// The comparison on the target's frames, NaN where it has no valid point.
				var index = new double[total];
				for (int i = 0; i < total; i++)
					index[i] = double.NaN;

				foreach (var p in c)
				{
					int position;
					if (p.IsValid && framePositions.TryGetValue(p.FrameNo, out position))
						index[position] = p.Flux;
				}

				double noise = RelativeNoise(index);
				var defined = index.Where(v => !double.IsNaN(v)).ToArray();
				double level = defined.Length > 0 ? defined.Average() : 0.0;
				// A comparison with too few steps for a noise estimate, or no positive level, is
				// left out.
				if (noise > 0.0 && level > 0.0)
				{
					// Each comparison is scaled to a mean of 1 and weighted by its inverse
					// variance.
					ratios.Add(index.Select(v => v / level).ToArray());
					weights.Add(1.0 / (noise * noise));
				}
			}

			stars = ratios.Count;
			if (stars == 0)
				return null;

			double totalWeight = weights.Sum();
			double targetNoise = RelativeNoise(target.Select(p => p.IsValid || p.TrackingFailed ? p.Flux : double.NaN)
				.ToArray());
			// The noise of the weighted mean. Two comparisons of noise 0.01 give weights of 10000
			// each, so 1/√20000 ≈ 0.0071.
			ensembleNoise = 1.0 / Math.Sqrt(totalWeight);
			noiseRatio = ensembleNoise / targetNoise;

			// A NaN ratio, from a target without a noise estimate, fails the test as well.
			if (!(noiseRatio <= ENSEMBLE_MAX_NOISE_RATIO))
				return null;

			var normalised = new FluxPoint[total];
			ensemble = new double[total];

			for (int i = 0; i < total; i++)
			{
				double sum = 0.0, w = 0.0;
				for (int s = 0; s < stars; s++)
				{
					if (!double.IsNaN(ratios[s][i]))
					{
						sum += weights[s] * ratios[s][i];
						w += weights[s];
					}
				}

				// Where too few of the comparisons were measured, the ensemble is undefined
				ensemble[i] = w >= ENSEMBLE_MIN_WEIGHT_SHARE * totalWeight ? sum / w : double.NaN;

				normalised[i] = target[i];
				// A point without a positive ensemble value is taken out of the test, its tracking
				// flag cleared too, so it counts nowhere.
				if (ensemble[i] > 0.0)
					normalised[i].Flux = target[i].Flux / ensemble[i];
				else
				{
					normalised[i].IsValid = false;
					normalised[i].TrackingFailed = false;
				}
			}

			return normalised;
		}

		/// <summary>The point-to-point scatter of a series, relative to its median level</summary>
		private static double RelativeNoise(double[] values)
		{
			// Steps are taken only between neighbouring defined values.
			double[] steps = Enumerable.Range(1, values.Length - 1)
				.Where(i => !double.IsNaN(values[i]) && !double.IsNaN(values[i - 1]))
				.Select(i => Math.Abs(values[i] - values[i - 1]))
				.OrderBy(d => d)
				.ToArray();
			double[] sorted = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();

			if (steps.Length < 10 || sorted.Length == 0)
				return double.NaN;

			double level = sorted[sorted.Length / 2];
			if (!(level > 0.0))
				return double.NaN;

			// The median step, scaled by 1.4826 and divided by √2 because a difference of two
			// points has twice the variance of one, per unit of level. A median step of 14.1 at
			// level 1000 gives about 0.0148.
			return 1.4826 * steps[steps.Length / 2] / Math.Sqrt(2.0) / level;
		}

		#endregion

		#region The probability a dip of its own shape has

		/// <summary>
		/// Scores a fitted dip of up to seven points by an F statistic against running-median
		/// residuals, then counts how often simulated correlated Student-t noise reaches that score
		/// anywhere in the series.
		/// </summary>
		public static ShortDipSearchResult ShortDipSearchProbability(FluxPoint[] points, OccultationEventFitResult dip,
			Action<int> reportProgress = null)
		{
			var result = new ShortDipSearchResult();
			if (dip == null || !dip.Success)
			{
				result.Message = "no dip";
				return result;
			}

			// Only valid points, in frame order.
			FluxPoint[] validPoints = points.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();
			int total = validPoints.Length;
			if (total < 15)
			{
				result.Message = "too few data points";
				return result;
			}

			// A running median over up to 25 points.
			int half = 12;
			double[] flux = validPoints.Select(p => p.Flux).ToArray();
			double[] residuals = RunningMedianResiduals(flux, half);
			// Points outside the dip's ingress to egress frames are the noise.
			bool[] noise = validPoints
				.Select(p => p.FrameNo < dip.IngressFrameNo || p.FrameNo > dip.EgressFrameNo).ToArray();

			int first = Array.IndexOf(noise, false);
			int last = Array.LastIndexOf(noise, false);
			// The span from the first to the last dip point can be at most seven points.
			if (first < 0 || last - first + 1 > 7)
			{
				result.Message = "the dip isn't a short dip";
				return result;
			}

			// The score uses the whole series, so the dip's span is compared with all the other
			// points.
			double score = DropScore(residuals, first, last - first + 1);
			result.FStatistic = score;
			if (!(score > 0.0))
			{
				result.Message = "the dip isn't a drop";
				return result;
			}

			double[] noiseResiduals = Enumerable.Range(0, total).Where(i => noise[i]).Select(i => residuals[i]).ToArray();
			double mean = noiseResiduals.Average();
			double sigma = Math.Sqrt(noiseResiduals.Sum(r => (r - mean) * (r - mean)) / (noiseResiduals.Length - 1));
			if (!(sigma > 0.0))
			{
				result.Message = "no noise in the light curve (σ = 0)";
				return result;
			}

			double nu, scale;
			FitStudentT(noiseResiduals.Select(r => (r - mean) / sigma).ToArray(), out nu, out scale);
			// Residuals are standardised and negated so a drop is positive; only pairs of noise
			// points count, and the 25-point window shifts the correlation as in Correlation.
			double correlation = Correlation(residuals.Select(r => -(r - mean) / sigma).ToArray(), noise,
				DEFAULT_RUNNING_AVERAGE);
			result.NoiseDegreesOfFreedom = nu;
			result.NoiseCorrelation = correlation;

			// How often a noise series of the same spread and correlation has a drop as strong somewhere
			var sampler = new NoiseSampler(nu);
			var random = new Random(SEARCH_SEED);
			// Mixing the previous value by ρ and the new draw by √(1 − ρ²) keeps the draws'
			// variance while giving neighbours a correlation of ρ.
			double root = Math.Sqrt(1.0 - correlation * correlation);
			var simulated = new double[total];
			int asStrong = 0;

			for (int trial = 0; trial < SEARCH_TRIALS; trial++)
			{
				if (reportProgress != null && trial % 50 == 0)
					reportProgress(100 * trial / SEARCH_TRIALS);

				double drawn = 0.0;
				for (int i = 0; i < total; i++)
				{
					drawn = correlation > 0.0 ? correlation * drawn + root * sampler.Draw(random) : sampler.Draw(random);
					simulated[i] = sigma * drawn;
				}

				// Each trial takes its best score over every run up to 7 points anywhere, so the
				// search over positions is paid for.
				if (BestDropScore(RunningMedianResiduals(simulated, half), 7) >= score)
					asStrong++;
			}

			result.Trials = SEARCH_TRIALS;
			// Never zero: 0 out of 1000 trials gives 1/1001.
			result.FalseAlarmProbability = (asStrong + 1.0) / (SEARCH_TRIALS + 1.0);
			result.Completed = true;
			return result;
		}

		/// <summary>
		/// Sums the series and the run, then scores the run against the rest.
		/// </summary>
		private static double DropScore(double[] values, int first, int length)
		{
			int n = values.Length;
			double total = 0.0;
			double totalSquares = 0.0;
			double inside = 0.0;
			for (int i = 0; i < n; i++)
			{
				total += values[i];
				totalSquares += values[i] * values[i];
			}

			for (int i = first; i < first + length; i++)
				inside += values[i];

			return DropScore(n, total, totalSquares, inside, length);
		}

		/// <summary>The F statistic of a run of points lower than the rest of the series</summary>
		private static double DropScore(int n, double total, double totalSquares, double inside, int length)
		{
			double insideMean = inside / length;
			double outsideMean = (total - inside) / (n - length);
			// A run not below the rest scores 0.
			if (!(insideMean < outsideMean))
				return 0.0;

			double spread = totalSquares - total * total / n;
			double between = (double) length * (n - length) / n * (outsideMean - insideMean) * (outsideMean - insideMean);
			double within = spread - between;
			// With no spread left within the groups the score is infinite.
			if (!(within > 0.0))
				return double.PositiveInfinity;

			return between / (within / (n - 2));
		}

		/// <summary>
		/// Scores every run of 1 to maxLength points at every position, using prefix sums so each
		/// run costs a constant amount; 0 when none is lower than the rest.
		/// </summary>
		private static double BestDropScore(double[] values, int maxLength)
		{
			int n = values.Length;
			var prefix = new double[n + 1];
			double squares = 0.0;
			for (int i = 0; i < n; i++)
			{
				prefix[i + 1] = prefix[i] + values[i];
				squares += values[i] * values[i];
			}

			double best = 0.0;
			for (int length = 1; length <= maxLength; length++)
				for (int from = 0; from + length <= n; from++)
				{
					double score = DropScore(n, prefix[n], squares, prefix[from + length] - prefix[from], length);
					if (score > best)
						best = score;
				}

			return best;
		}

		/// <summary>
		/// Subtracts a running median over up to 2·half + 1 points, kept in a sorted list that
		/// gains the value entering the window and loses the one leaving it. At the ends the window
		/// is cut short, so point 0 with half 12 sees 13 values.
		/// </summary>
		private static double[] RunningMedianResiduals(double[] values, int half)
		{
			int n = values.Length;
			var residuals = new double[n];
			var sorted = new List<double>(2 * half + 1);
			int removed = 0;
			int added = -1;

			for (int i = 0; i < n; i++)
			{
				int from = Math.Max(0, i - half);
				int to = Math.Min(n - 1, i + half);

				while (added < to)
				{
					added++;
					double value = values[added];
					int at = sorted.BinarySearch(value);
					sorted.Insert(at < 0 ? ~at : at, value);
				}

				for (; removed < from; removed++)
					sorted.RemoveAt(sorted.BinarySearch(values[removed]));

				int count = sorted.Count;
				double median = count % 2 == 1 ? sorted[count / 2] : 0.5 * (sorted[count / 2 - 1] + sorted[count / 2]);
				residuals[i] = values[i] - median;
			}

			return residuals;
		}

		#endregion

		#region Depths and the probabilities

		/// <summary>
		/// Turns a series into depths, its drops positive in units of the noise points' standard
		/// deviation. A residual of -30 with noise mean 0 and sigma 10 gives depth 3. Returns false
		/// with fewer than 8 noise points or no spread.
		/// </summary>
		private static bool Depths(double[] values, bool[] valid, bool[] noisePoints, int window,
			out double[] depth, out double[] pool)
		{
			int total = values.Length;
			// Only the noise points serve as neighbours, so the event doesn't pull down its own
			// surroundings.
			double[] residuals = HighPass(values, noisePoints, window);
			double[] noise = Enumerable.Range(0, total).Where(i => noisePoints[i]).Select(i => residuals[i]).ToArray();

			depth = null;
			pool = null;
			if (noise.Length < MIN_VALID_POINTS)
				return false;

			double mean = noise.Average();
			double sigma = Math.Sqrt(noise.Sum(r => (r - mean) * (r - mean)) / (noise.Length - 1));
			if (!(sigma > 0.0))
				return false;

			depth = residuals.Select(r => -(r - mean) / sigma).ToArray();
			// The pool keeps the noise residuals unflipped; FitStudentT centres them on their
			// median.
			pool = noise.Select(r => (r - mean) / sigma).ToArray();

			for (int i = 0; i < total; i++)
				if (!valid[i])
					depth[i] = double.NegativeInfinity;

			return true;
		}

		/// <summary>
		/// How likely the comparison's own noise is to give a run as deep as its depth at the event's
		/// points, at the event's time
		/// </summary>
		private static double SameTimeProbability(double[] depth, int first, int last, int runs, double nu, double scale)
		{
			double bestProbability = 1.0;

			for (int length = 1; length <= runs; length++)
			{
				double deepest = double.NegativeInfinity;
				for (int from = first; from + length - 1 <= last; from++)
				{
					double shallowest = double.PositiveInfinity;
					for (int i = from; i < from + length; i++)
						shallowest = Math.Min(shallowest, depth[i]);

					deepest = Math.Max(deepest, shallowest);
				}

				// A length whose every window holds an invalid point is skipped.
				if (double.IsNegativeInfinity(deepest))
					continue;

				double probability = Survival(deepest / scale, nu);
				// Entry k is the chance that the last k points were all that deep without a full
				// run having occurred yet.
				var chanceOfSampleExactly = new double[length];
				chanceOfSampleExactly[0] = 1.0;

				for (int point = first; point <= last; point++)
				{
					var next = new double[length];
					// A valid point has finite depth; an invalid one ends any streak with
					// certainty.
					bool shallow = !double.IsNegativeInfinity(depth[point]);

					for (int k = 0; k < length; k++)
					{
						if (chanceOfSampleExactly[k] == 0.0)
							continue;

						next[0] += chanceOfSampleExactly[k] * (shallow ? 1.0 - probability : 1.0);

						if (shallow && k + 1 < length)
							next[k + 1] += chanceOfSampleExactly[k] * probability;
					}

					chanceOfSampleExactly = next;
				}

				// One minus the chance of never completing a run. For one point over a span of
				// three with a tail chance of 0.01, that is 1 − 0.99³ ≈ 0.0297.
				bestProbability = Math.Min(bestProbability, 1.0 - chanceOfSampleExactly.Sum());
			}

			return Math.Min(1.0, bestProbability * runs);
		}

		/// <summary>
		/// The largest, over all windows of the given length, of the window's shallowest depth; -∞
		/// when the series is shorter than the length.
		/// </summary>
		private static double DeepestRun(double[] depth, int length)
		{
			double deepest = double.NegativeInfinity;
			for (int from = 0; from + length <= depth.Length; from++)
			{
				double shallowest = double.PositiveInfinity;
				for (int i = from; i < from + length; i++)
					if (depth[i] < shallowest)
						shallowest = depth[i];

				if (shallowest > deepest)
					deepest = shallowest;
			}

			return deepest;
		}

		/// <summary>
		/// How often uncorrelated noise has runs as deep as the observed ones anywhere among the valid
		/// points - only the deep tail of the distribution is simulated
		/// </summary>
		private static double FalseAlarmProbability(double[] observed, bool[] valid, double nu, double scale,
			int trialCount, Random random, out double[] runProbabilities)
		{
			int runs = observed.Length;
			runProbabilities = Enumerable.Repeat(1.0, runs).ToArray();

			// Depths shallower than this aren't looked at
			double floor = InverseSurvival(MAX_TAIL, nu) * scale;

			// The level counted from is the shallowest observed depth, but never below the 20 %
			// tail.
			double level = Math.Max(observed.Min(), floor);
			var counted = observed.Select(d => d >= level).ToArray();
			// Runs shallower than the tail are not counted; with none counted the probability is
			// 1.
			if (!counted.Any(c => c))
				return 1.0;

			double observedSum = Survival(level / scale, nu);
			var tail = new TailTable(level / scale, observedSum, nu);
			var valid2 = Enumerable.Range(0, valid.Length).Where(i => valid[i]).ToArray();

			// The logarithm of the chance a point isn't in the tail, for the gaps between tail points
			double shortLength = observedSum < 1e-8 ? -observedSum : Math.Log(1.0 - observedSum);

			var trials = new double[runs][];
			for (int r = 0; r < runs; r++)
				trials[r] = Enumerable.Repeat(double.NegativeInfinity, trialCount).ToArray();

			var exclusion = new List<int>();
			var quantiles = new List<double>();

			for (int trial = 0; trial < trialCount; trial++)
			{
				ReportTrial(trial, trialCount);

				exclusion.Clear();
				quantiles.Clear();

				int index = -1;
				while (true)
				{
					// The number of points skipped before the next tail point follows a geometric
					// law. With p = 0.05 and a uniform draw of 0.5, ln 0.5 / ln 0.95 ≈ 13.5, so 13
					// are skipped.
					double number = Math.Floor(Math.Log(1.0 - random.NextDouble()) / shortLength);
					if (index + 1 + number >= valid2.Length)
						break;

					index += 1 + (int) number;
					exclusion.Add(valid2[index]);
					// A tail point's depth is drawn from beyond the level only.
					quantiles.Add(scale * tail.Draw(random));
				}

				// Tail points next to each other in the original indices form a block; an invalid
				// point between them breaks it, and non-tail points are too shallow for any
				// counted run.
				int block = 0;
				while (block < exclusion.Count)
				{
					int anyway = block;
					while (anyway + 1 < exclusion.Count && exclusion[anyway + 1] == exclusion[anyway] + 1)
						anyway++;

					int atEvent = anyway - block + 1;

					// The deepest run of every length within the block of adjacent tail points
					for (int n = 1; n <= Math.Min(runs, atEvent); n++)
						for (int from = block; from + n - 1 <= anyway; from++)
						{
							double shallowest = double.PositiveInfinity;
							for (int i = from; i < from + n; i++)
								if (quantiles[i] < shallowest)
									shallowest = quantiles[i];

							if (shallowest > trials[n - 1][trial])
								trials[n - 1][trial] = shallowest;
						}

					block = anyway + 1;
				}
			}

			return CombinedProbability(observed, trials, counted, runProbabilities, trialCount);
		}

		/// <summary>
		/// The probability of every run length on its own, and how often a trial's smallest probability
		/// is no larger than the observed smallest one
		/// </summary>
		private static double CombinedProbability(double[] observed, double[][] trials, bool[] counted,
			double[] runProbabilities, int trialCount)
		{
			int runs = observed.Length;

			for (int m = 0; m < runs; m++)
				if (counted[m])
					runProbabilities[m] = (trials[m].Count(x => x >= observed[m]) + 1.0) / (trialCount + 1.0);

			var smallest = Enumerable.Repeat(1.0, trialCount).ToArray();
			for (int m = 0; m < runs; m++)
			{
				if (!counted[m])
					continue;

				int[] order = Enumerable.Range(0, trialCount).OrderByDescending(t => trials[m][t]).ToArray();
				for (int rank = 0; rank < trialCount; rank++)
				{
					// Ranks the trials from deepest with the observed depth among them. With
					// trials 5, 4, 3, 2 and an observed 3.5, they get 0.2, 0.4, 0.8 and 1.0, and
					// the observed depth 0.6.
					double position = rank + 1.0 + (observed[m] > trials[m][order[rank]] ? 1.0 : 0.0);
					smallest[order[rank]] = Math.Min(smallest[order[rank]], position / (trialCount + 1.0));
				}
			}

			double observedSmallest = runProbabilities.Min();
			return (smallest.Count(x => x <= observedSmallest) + 1.0) / (trialCount + 1.0);
		}

		/// <summary>
		/// How often correlated noise, high-passed the same way as the light curve, has runs as deep as the
		/// observed ones inside its lowest stretch of the event's length
		/// </summary>
		private static double EventFalseAlarmProbability(double[] observed, bool[] valid, int first, int length,
			int window, double nu, double correlation, int trialCount, Random random, out double[] runProbabilities)
		{
			double root = Math.Sqrt(1.0 - correlation * correlation);
			double drawn = 0.0;
			int total = valid.Length;
			int runs = observed.Length;
			int half = window / 2;

			var trials = new double[runs][];
			for (int r = 0; r < runs; r++)
				trials[r] = Enumerable.Repeat(double.NegativeInfinity, trialCount).ToArray();

			var sampler = new NoiseSampler(nu);
			var residuals = new double[total];
			var highPassed = new double[total];
			var prefix = new double[total + 1];
			var valids = new int[total + 1];
			var eventValues = new double[length];

			for (int trial = 0; trial < trialCount; trial++)
			{
				ReportTrial(trial, trialCount);

				for (int i = 0; i < total; i++)
				{
					// Invalid slots don't draw; the correlated value carries over the gap.
					if (valid[i])
						drawn = correlation > 0.0 ? correlation * drawn + root * sampler.Draw(random) : sampler.Draw(random);

					residuals[i] = valid[i] ? drawn : 0.0;
					prefix[i + 1] = prefix[i] + residuals[i];
					valids[i + 1] = valids[i] + (valid[i] ? 1 : 0);
				}

				int validCount = valids[total];
				double sum = 0.0, squares = 0.0;
				for (int i = 0; i < total; i++)
				{
					if (!valid[i])
						continue;

					int from = Math.Max(0, i - half), to = Math.Min(total - 1, i + half);
					// The running mean over valid neighbours, the point included, as in HighPass;
					// the divisor is at least 1 because the point itself is valid.
					double value = residuals[i] - (prefix[to + 1] - prefix[from]) / (valids[to + 1] - valids[from]);
					highPassed[i] = value;
					sum += value;
					squares += value * value;
				}

				// The lowest stretch of the event's length with no gap in it
				int start = -1;
				int gaps = 0;
				double lowest = double.PositiveInfinity;
				double windowSum = 0.0;
				for (int i = 0; i < total; i++)
				{
					if (valid[i])
						windowSum += highPassed[i];
					else
						gaps++;

					// A sliding sum over the last length points, counting the invalid ones, so
					// that only gap-free stretches can be chosen.
					if (i >= length)
					{
						if (valid[i - length])
							windowSum -= highPassed[i - length];
						else
							gaps--;
					}

					if (i >= length - 1 && gaps == 0 && windowSum < lowest)
					{
						lowest = windowSum;
						start = i - length + 1;
					}
				}

				// A trial without a stretch, or with fewer than two points besides it, keeps -∞ in
				// every length.
				if (start < 0 || validCount - length < 2)
					continue;

				// The stretch is then treated as the event: high-passed without its own points and
				// standardised on the rest
				int end = start + length - 1;
				double eventSum = prefix[end + 1] - prefix[start];
				// Only points within half a window of the stretch have neighbours in it, so only
				// they are high-passed again.
				for (int i = Math.Max(0, start - half); i <= Math.Min(total - 1, end + half); i++)
				{
					if (!valid[i])
						continue;

					int from = Math.Max(0, i - half), to = Math.Min(total - 1, i + half);
					int overlapFrom = Math.Max(from, start), overlapTo = Math.Min(to, end);
					double outsideSum = prefix[to + 1] - prefix[from] - (prefix[overlapTo + 1] - prefix[overlapFrom]);
					int outsideCount = valids[to + 1] - valids[from] - (overlapTo - overlapFrom + 1);
					// The stretch's own points are left out of the mean; with no other neighbour,
					// the mean of all points outside the stretch is used.
					double value = residuals[i] - (outsideCount > 0
						? outsideSum / outsideCount
						: (prefix[total] - eventSum) / (validCount - length));

					// Each recomputed point replaces its old value in the sums, and the stretch's
					// points leave the sums altogether.
					sum -= highPassed[i];
					squares -= highPassed[i] * highPassed[i];
					if (i >= start && i <= end)
						eventValues[i - start] = value;
					else
					{
						sum += value;
						squares += value * value;
					}
				}

				int remaining = validCount - length;
				double mean = sum / remaining;
				// The sample variance from the sums; the floor at 0 guards against rounding.
				double sigma = Math.Sqrt(Math.Max(0.0, (squares - sum * mean) / (remaining - 1)));
				if (sigma > 0.0)
				{
					for (int k = 0; k < length; k++)
						eventValues[k] = -(eventValues[k] - mean) / sigma;

					for (int n = 1; n <= runs; n++)
						trials[n - 1][trial] = DeepestRun(eventValues, n);
				}
			}

			runProbabilities = new double[runs];
			return CombinedProbability(observed, trials, Enumerable.Repeat(true, runs).ToArray(), runProbabilities,
				trialCount);
		}

		/// <summary>The lag-one correlation of neighbouring depths, or nought where it isn't significant</summary>
		private static double Correlation(double[] depth, bool[] use, int window)
		{
			double sumX = 0.0, sumY = 0.0, sumXX = 0.0, sumYY = 0.0, sumXY = 0.0;
			int pairs = 0;
			for (int i = 0; i + 1 < depth.Length; i++)
			{
				if (use[i] && use[i + 1] && !double.IsInfinity(depth[i]) && !double.IsInfinity(depth[i + 1]))
				{
					double x = depth[i];
					double y = depth[i + 1];
					sumX += x;
					sumY += y;
					sumXX += x * x;
					sumYY += y * y;
					sumXY += x * y;
					pairs++;
				}
			}

			if (pairs < 20)
				return 0.0;

			double covariance = sumXY / pairs - sumX / pairs * sumY / pairs;
			double varianceX = sumXX / pairs - sumX / pairs * sumX / pairs;
			double varianceY = sumYY / pairs - sumY / pairs * sumY / pairs;
			if (!(varianceX > 0.0) || !(varianceY > 0.0))
				return 0.0;

			double correlation = covariance / Math.Sqrt(varianceX * varianceY) + (window > 0 ? 1.0 / window : 0.0);
			return correlation < 2.0 / Math.Sqrt(pairs) ? 0.0 : Math.Min(0.9, correlation);
		}

		/// <summary>
		/// How often correlated noise, high-passed the same way as the light curve, has runs as deep as the
		/// observed ones anywhere in the series
		/// </summary>
		private static double AnywhereFalseAlarmProbability(double[] observed, bool[] valid, int window, double nu,
			double correlation, int trialCount, Random random, out double[] runProbabilities)
		{
			int total = valid.Length;
			int runs = observed.Length, half = window / 2;

			var trials = new double[runs][];
			for (int r = 0; r < runs; r++)
				trials[r] = new double[trialCount];

			var sampler = new NoiseSampler(nu);

			var residuals = new double[total];
			var standardised = new double[total];
			var prefix = new double[total + 1];
			var valids = new int[total + 1];

			double root = Math.Sqrt(1.0 - correlation * correlation);

			for (int trial = 0; trial < trialCount; trial++)
			{
				ReportTrial(trial, trialCount);

				double drawn = 0.0;
				for (int i = 0; i < total; i++)
				{
					if (valid[i])
						drawn = correlation * drawn + root * sampler.Draw(random);

					residuals[i] = valid[i] ? drawn : 0.0;
					prefix[i + 1] = prefix[i] + residuals[i];
					valids[i + 1] = valids[i] + (valid[i] ? 1 : 0);
				}

				double sum = 0.0, squares = 0.0;
				int counted = 0;
				for (int i = 0; i < total; i++)
				{
					if (!valid[i])
					{
						standardised[i] = double.NegativeInfinity;
						continue;
					}

					int from = Math.Max(0, i - half), to = Math.Min(total - 1, i + half);
					double value = residuals[i] - (prefix[to + 1] - prefix[from]) / (valids[to + 1] - valids[from]);

					standardised[i] = value;
					sum += value;
					squares += value * value;
					counted++;
				}

				double mean = sum / counted;
				// The floor keeps sigma positive, so a flat trial can't divide by zero.
				double sigma = Math.Sqrt(Math.Max(1e-300, (squares - sum * mean) / (counted - 1)));

				for (int i = 0; i < total; i++)
					if (valid[i])
						standardised[i] = -(standardised[i] - mean) / sigma;

				for (int n = 1; n <= runs; n++)
					trials[n - 1][trial] = DeepestRun(standardised, n);
			}

			runProbabilities = new double[runs];
			return CombinedProbability(observed, trials, Enumerable.Repeat(true, runs).ToArray(), runProbabilities,
				trialCount);
		}

		#endregion

		#region The distributions a probability is worked out on

		/// <summary>
		/// The upper tail probability of Student's t with ν degrees of freedom, through the
		/// regularised incomplete beta function; an infinite ν uses the normal tail. Negative x
		/// goes through symmetry, so x = 0 gives 0.5.
		/// </summary>
		private static double Survival(double x, double nu)
		{
			if (double.IsPositiveInfinity(nu))
				return 0.5 * Erfc(x / Math.Sqrt(2.0));

			if (x < 0.0)
				return 1.0 - Survival(-x, nu);

			return 0.5 * IncompleteBeta(0.5 * nu, 0.5, nu / (nu + x * x));
		}

		/// <summary>The point whose survival probability is p, found by bisection</summary>
		private static double InverseSurvival(double p, double nu, double from = -50.0)
		{
			double a = from;
			double b = Math.Max(from, 0.0) + 1.0;

			while (Survival(b, nu) > p)
			{
				a = b;
				b *= 2.0;
			}

			for (int k = 0; k < 80 && b - a > 1e-9 * Math.Max(1.0, b); k++)
			{
				double x = 0.5 * (a + b);
				if (Survival(x, nu) > p)
					a = x;
				else
					b = x;
			}

			return 0.5 * (a + b);
		}

		/// <summary>The complementary error function</summary>
		internal static double Erfc(double x)
		{
			double z = Math.Abs(x);
			double t = 1.0 / (1.0 + 0.5 * z);
			double ans = t * Math.Exp(-z * z - 1.26551223 + t * (1.00002368 + t * (0.37409196 + t * (0.09678418 +
			             t * (-0.18628806 + t * (0.27886807 + t * (-1.13520398 + t * (1.48851587 +
			             t * (-0.82215223 + t * 0.17087277)))))))));
			return x >= 0.0 ? ans : 2.0 - ans;
		}

		/// <summary>The regularised incomplete beta function</summary>
		private static double IncompleteBeta(double a, double b, double x)
		{
			if (x <= 0.0)
				return 0.0;
			if (x >= 1.0)
				return 1.0;

			// x^a (1 − x)^b / B(a, b), computed through log-gammas to avoid overflow.
			double front = Math.Exp(LogGamma(a + b) - LogGamma(a) - LogGamma(b) + a * Math.Log(x) +
			                        b * Math.Log(1.0 - x));

			// The continued fraction converges for x below (a + 1) / (a + b + 2); beyond it the
			// identity I(x; a, b) = 1 - I(1 - x; b, a) is taken
			if (x >= (a + 1.0) / (a + b + 2.0))
				return 1.0 - front * BetaContinuedFraction(b, a, 1.0 - x) / b;

			return front * BetaContinuedFraction(a, b, x) / a;
		}

		/// <summary>
		/// Evaluates the incomplete beta's continued fraction by the modified Lentz method, an even
		/// and an odd term per step. Tiny values are raised to 1e-300 so nothing divides by zero;
		/// it stops when a step changes the result by under 3e-14 or after 300 steps.
		/// </summary>
		private static double BetaContinuedFraction(double a, double b, double x)
		{
			const int maxIterations = 300;
			const double eps = 3e-14;
			const double fpmin = 1e-300;

			double qab = a + b;
			double qap = a + 1.0;
			double qam = a - 1.0;

			double c = 1.0;
			double d = 1.0 - qab * x / qap;
			if (Math.Abs(d) < fpmin)
				d = fpmin;
			d = 1.0 / d;
			double h = d;

			for (int m = 1; m <= maxIterations; m++)
			{
				int m2 = 2 * m;

				double aa = m * (b - m) * x / ((qam + m2) * (a + m2));
				d = 1.0 + aa * d;
				if (Math.Abs(d) < fpmin)
					d = fpmin;
				c = 1.0 + aa / c;
				if (Math.Abs(c) < fpmin)
					c = fpmin;
				d = 1.0 / d;
				h *= d * c;

				aa = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
				d = 1.0 + aa * d;
				if (Math.Abs(d) < fpmin)
					d = fpmin;
				c = 1.0 + aa / c;
				if (Math.Abs(c) < fpmin)
					c = fpmin;
				d = 1.0 / d;
				double del = d * c;
				h *= del;

				if (Math.Abs(del - 1.0) < eps)
					break;
			}

			return h;
		}

		/// <summary>
		/// The ν values FitStudentT chooses from, lightest tails last; infinity stands for normal
		/// noise.
		/// </summary>
		private static readonly double[] DEGREES_OF_FREEDOM =
		{
			2.5, 3.0, 3.5, 4.0, 5.0, 6.0, 8.0, 10.0, 15.0, 20.0, 30.0, 50.0, 100.0, double.PositiveInfinity
		};

		/// <summary>
		/// Fits Student's t by maximum likelihood on a grid. The data are centred on their median,
		/// and each ν is tried with 21 scales from 0.6 to 1.4 times the robust sigma. The ν with
		/// the best likelihood wins, with its best scale.
		/// </summary>
		private static void FitStudentT(double[] x, out double nu, out double scale)
		{
			double location = Median(x);
			double[] v = x.Select(d => d - location).ToArray();
			double sigma = 1.4826 * Median(v.Select(Math.Abs).ToArray());
			// Values without spread fall back to a sigma of 1, so the scales stay positive.
			if (!(sigma > 0.0))
				sigma = 1.0;

			double bestLogLikelihood = double.NegativeInfinity;
			var profile = new double[DEGREES_OF_FREEDOM.Length];
			var scales = new double[DEGREES_OF_FREEDOM.Length];

			for (int n = 0; n < DEGREES_OF_FREEDOM.Length; n++)
			{
				double freedom = DEGREES_OF_FREEDOM[n];
				profile[n] = double.NegativeInfinity;

				double constant = double.IsPositiveInfinity(freedom)
					? -0.5 * Math.Log(2.0 * Math.PI)
					: LogGamma(0.5 * (freedom + 1)) - LogGamma(0.5 * freedom) - 0.5 * Math.Log(freedom * Math.PI);

				for (int i = 0; i <= 20; i++)
				{
					double s = sigma * (0.6 + 0.04 * i);

					double logLikelihood = 0.0;
					foreach (double r in v)
					{
						double u = r / s;
						logLikelihood += constant - Math.Log(s) -
						                 (double.IsPositiveInfinity(freedom)
							                 ? 0.5 * u * u
							                 : 0.5 * (freedom + 1) * Math.Log(1.0 + u * u / freedom));
					}

					if (logLikelihood > profile[n])
					{
						profile[n] = logLikelihood;
						scales[n] = s;
					}
				}

				bestLogLikelihood = Math.Max(bestLogLikelihood, profile[n]);
			}

			// The first ν that reaches the best likelihood, so a tie goes to the heavier tail.
			int best = Array.FindIndex(profile, l => l >= bestLogLikelihood - 0.0);

			nu = DEGREES_OF_FREEDOM[best];
			scale = scales[best];
		}

		/// <summary>
		/// Averages the middle two for an even count; 0 when empty.
		/// </summary>
		private static double Median(double[] x)
		{
			double[] sorted = x.OrderBy(v => v).ToArray();
			int n = sorted.Length;
			if (n == 0)
				return 0.0;

			return n % 2 == 1 ? sorted[n / 2] : 0.5 * (sorted[n / 2 - 1] + sorted[n / 2]);
		}

		/// <summary>
		/// x below 0.5 goes through the reflection formula; otherwise a fixed-coefficient series
		/// with t = x + 7.5 gives the log of the gamma function.
		/// </summary>
		private static double LogGamma(double x)
		{
			double[] g =
			{
				676.5203681218851, -1259.1392167224028, 771.3234287776531,
				-176.6150291621406, 12.507343278686905, -0.13857109526572012,
				9.984369578019572e-6, 1.5056327351493116e-7
			};

			if (x < 0.5)
				return Math.Log(Math.PI / Math.Abs(Math.Sin(Math.PI * x))) - LogGamma(1 - x);

			x -= 1;
			double a = 0.99999999999980993;
			double t = x + 7.5;
			for (int i = 0; i < 8; i++)
				a += g[i] / (x + i + 1);

			return 0.5 * Math.Log(2 * Math.PI) + (x + 0.5) * Math.Log(t) - t + Math.Log(a);
		}

		/// <summary>Draws from Student's t-distribution through a table of its quantiles and tails</summary>
		private class NoiseSampler
		{
			/// <summary>
			/// The outer 0.2 % on each side come from the tail table; the middle from 4097 quantile
			/// knots with linear interpolation.
			/// </summary>
			private const double TAIL = 0.002;
			private const int KNOTS = 4096;

			private readonly TailTable m_Tail;
			private readonly double[] m_Quantiles = new double[KNOTS + 1];

			/// <summary>
			/// Builds 4095 quantiles by bisection, so it is created once per simulation, not per
			/// draw.
			/// </summary>
			public NoiseSampler(double nu)
			{
				double limit = InverseSurvival(TAIL, nu);

				m_Quantiles[0] = limit;
				m_Quantiles[KNOTS] = -limit;
				for (int knot = 1; knot < KNOTS; knot++)
					m_Quantiles[knot] = InverseSurvival(TAIL + (1.0 - 2.0 * TAIL) * knot / KNOTS, nu, -limit - 1.0);

				m_Tail = new TailTable(limit, TAIL, nu);
			}

			public double Draw(Random random)
			{
				double p = random.NextDouble();
				// p below 0.002 draws the upper tail; p from 0.002 to 0.004 the lower tail,
				// mirrored.
				if (p < 2.0 * TAIL)
					return p < TAIL ? m_Tail.Draw(random) : -m_Tail.Draw(random);

				// The rest of p is spread over the knots from survival 0.002 to 0.998.
				double position = (p - 2.0 * TAIL) / (1.0 - 2.0 * TAIL) * KNOTS;
				int knot = Math.Min(KNOTS - 1, (int) position);
				return m_Quantiles[knot] + (position - knot) * (m_Quantiles[knot + 1] - m_Quantiles[knot]);
			}
		}

		/// <summary>
		/// The quantiles of the upper tail of Student's t-distribution beyond a point, at logarithmic steps
		/// of the survival probability
		/// </summary>
		private class TailTable
		{
			/// <summary>
			/// Knot i has survival q · e^(−0.02 i), and the table reaches e^(−30) of q, in 1502
			/// knots.
			/// </summary>
			private const double STEP = 0.02;
			private const double MAX_L = 30.0;
			private readonly double[] m_X;

			public TailTable(double x0, double q, double nu)
			{
				int n = (int) Math.Round(MAX_L / STEP) + 2;
				m_X = new double[n];
				m_X[0] = x0;
				for (int i = 1; i < n; i++)
					m_X[i] = InverseSurvival(q * Math.Exp(-i * STEP), nu, m_X[i - 1]);
			}

			public double Draw(Random random)
			{
				// l follows an exponential law, which makes the survival q · e^(−0.02 l) uniform
				// between 0 and q. A uniform draw of 0.5 gives l ≈ 34.66, between knots 34 and 35,
				// at survival q/2. Draws beyond the table take its last knot.
				double l = -Math.Log(1.0 - random.NextDouble()) / STEP;
				int i = (int) l;
				return i >= m_X.Length - 1 ? m_X[m_X.Length - 1] : m_X[i] + (l - i) * (m_X[i + 1] - m_X[i]);
			}
		}

		#endregion
	}
}
