/*
 * Looks for a double star in the light curve around an already fitted occultation by splitting a
 * window of points into full light, up to two middle levels and a bottom, and keeping the split
 * with the least weighted sum of squares. Prepare builds an Event holding the window, local
 * full-light levels, weights, cumulative sums and per-index side tables, which Best and
 * NearUserSteps search. Describe turns the chosen Division into a result: Refine moves the edges
 * to sub-point times, AssignComponents gives each star's times and shares, and RefinePhysical
 * optionally fits diffraction edges. Run adds dismissal tests. After any change to weights or full
 * light, the sums and PrepareSides must be rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	public static class DoubleStarFit
	{
		// How much the better three-level division has to explain before it
		// decides between it and the one-step one (in multiples of the noise
		// variance).
		public const double MIN_DELTA_CHI_SQUARE_STEP = 13.8;

		// How much the three-level division has to explain before the middle
		// is taken for real against no middle at all.
		public const double MIN_DELTA_CHI_SQUARE_THREE_LEVEL = 18.5;

		// How much better than the edge model a division with a middle level
		// has to be.
		public const double MIN_DELTA_CHI_SQUARE_OVER_EDGE_MODEL = 9.2;

		// When the light comes back to the full level between the two
		// drops, that is two events and not two bodies.
		public const double MAX_RECOVERY = 0.8;

		/// <summary>
		/// Used only in BrightStarBackFirst: the overlapping arrangement must miss its share
		/// relation by at most this many standard errors (as set by SetDeviations) before a high
		/// recovery is excused.
		/// </summary>
		public const double MAX_OVERLAPPING_DEVIATION = 3;

		/// <summary>
		/// Least number of points in the bottom: Best starts each bottom end at least this far
		/// after its start, and NearUserSteps does the same.
		/// </summary>
		public const int MIN_BOTTOM_POINTS = 3;
		/// <summary>
		/// Least number of points in a middle level: PrepareSides only takes middles this long, and
		/// SecondDipInMiddle needs this many points on each side of a split.
		/// </summary>
		public const int MIN_MIDDLE_POINTS = 3;

		// How much of the event on each side of it is fitted with it.
		public const int MIN_EXTEND_POINTS = 10;
		/// <summary>
		/// Besides capping how far the window reaches, this is also the reach from each box end
		/// within which Best still tries edges when the box is longer than MAX_SEARCH_POINTS.
		/// </summary>
		public const int MAX_EXTEND_POINTS = 400;

		/// <summary>
		/// Number of points just outside the window that are averaged for the full light, and the
		/// reach on each side that is used for the noise estimates.
		/// </summary>
		private const int LOCAL_BASELINE_POINTS = 100;
		/// <summary>
		/// With fewer points than this, LocalFullLight falls back to the window's own points beside
		/// the event, then to the fit's baseline.
		/// </summary>
		private const int MIN_LOCAL_BASELINE_POINTS = 10;

		/// <summary>
		/// Refine reads this many points beyond the outer edges and lets an outer edge move this
		/// many exposures. RunWithUserHints also adds it to the margin of its window.
		/// </summary>
		public const int EDGE_EXTEND_POINTS = 3;
		/// <summary>
		/// How many exposures Refine lets an inner (bottom) edge move either way.
		/// </summary>
		public const int INNER_EDGE_POINTS = 2;

		// How far around an edge other fits are tried.
		public const int ERROR_SCAN_POINTS = 6;
		/// <summary>
		/// Step of every edge scan, in exposures: with a 0.04 s exposure the stride is 0.0008 s.
		/// </summary>
		private const double EDGE_STEP_POINTS = 0.02;
		/// <summary>
		/// Refine keeps neighbouring edges at least half an exposure apart, so that no segment
		/// collapses to nothing.
		/// </summary>
		private const double MIN_SEGMENT_POINTS = 0.5;

		/// <summary>
		/// Bottoms longer than this are searched only near their two ends; see Best.
		/// </summary>
		private const int MAX_SEARCH_POINTS = 800;
		/// <summary>
		/// User lines are honoured within two exposures either way, both in NearUserSteps and when
		/// Refine clamps the edges.
		/// </summary>
		public const double USER_HINT_TOLERANCE_POINTS = 2;
		public const int USER_HINT_MIN_MIDDLE_POINTS = 1;

		/// <summary>
		/// InsideNoiseAboutLevels needs at least this many degrees of freedom before it returns a
		/// spread.
		/// </summary>
		private const int MIN_LEVEL_NOISE_DOF = 3;
		/// <summary>
		/// A window point counts as part of a gradual edge while its occulted fraction lies
		/// strictly between TRANSITION_FROM and TRANSITION_TO.
		/// </summary>
		private const double TRANSITION_FROM = 0.1;
		private const double TRANSITION_TO = 0.9;
		private const int MIN_SLOW_EDGE_POINTS = 3;
		/// <summary>
		/// Chi-square gain, in units of the baseline variance, that a gradual ramp must show over a
		/// flat segment before SlowEdgeRanges keeps it.
		/// </summary>
		public const double MIN_RAMP_GAIN = 6.6;
		/// <summary>
		/// The point-to-point noise outside the event must be at least this multiple of the noise
		/// inside before LevelWeights raises the inside weights.
		/// </summary>
		public const double MIN_NOISE_RATIO = 1.6;
		/// <summary>
		/// Upper bound on any weight given to inside points, both in LevelWeights and in the trial
		/// weights of HintGain.
		/// </summary>
		public const double MAX_LEVEL_WEIGHT = 25;
		/// <summary>
		/// Least number of successive differences for a median-based noise estimate.
		/// </summary>
		private const int MIN_NOISE_POINTS = 8;
		/// <summary>
		/// Dead zone of the overlapping tie: a sum of the two shares within this of one costs
		/// nothing in TieCost.
		/// </summary>
		public const double MAX_SHARE_SUM_MISS = 0.25;
		/// <summary>
		/// In hinted searches, a middle level must lie below this fraction of the way from the
		/// bottom to its full light.
		/// </summary>
		public const double MAX_TOLD_MIDDLE_SHARE = 0.9;
		/// <summary>
		/// A slow edge's level must sit this many noise units above the bottom; see SlowLevelClear.
		/// </summary>
		public const double MIN_SLOW_EDGE_SEPARATION = 6;
		/// <summary>
		/// A negative bottom counts as below zero only when it lies more than this many standard
		/// errors under zero.
		/// </summary>
		public const double MAX_BOTTOM_BELOW_ZERO_SIGMA = 3;
		/// <summary>
		/// Cap, in exposures, on the width tried for a single gradual edge in
		/// SlowEdgesSumOfSquares.
		/// </summary>
		private const int MAX_SLOW_EDGE_POINTS = 40;

		/// <summary>
		/// Shared reason text for all three tests in Run that read the curve as two separate
		/// events.
		/// </summary>
		private const string TWO_EVENTS = "the light comes back to the full level between - two events";

		/// <summary>
		/// Same as the three-argument Run with the physical refinement on.
		/// </summary>
		public static DoubleStarFitResult Run(FluxPoint[] points, OccultationEventFitResult fit)
		{
			return Run(points, fit, true);
		}

		/// <summary>
		/// Prepares the event, picks the division automatically, describes it, and then applies the
		/// dismissal tests in turn; the first test that fires clears Found through Dismiss and sets
		/// the reason. Each early return leaves the reason set by the step that stopped.
		/// </summary>
		public static DoubleStarFitResult Run(FluxPoint[] points, OccultationEventFitResult fit, bool withPhysical)
		{
			var result = new DoubleStarFitResult();

			var ev = Prepare(points, fit, result);
			if (ev == null) return result;

			var chosen = ChooseAuto(ev, result);
			// A middle level that reaches the first or last window point may run on past the
			// window, so the event is prepared again with the wider extension and the choice is
			// repeated once.
			if (chosen != null && CutAtWindowEnd(ev, chosen))
			{
				ev = Prepare(points, fit, result, true);
				chosen = ChooseAuto(ev, result);
			}
			if (chosen == null) return result;

			Describe(ev, fit, chosen, DoubleStarHint.Auto, result, withPhysical);
			if (!result.Found) return result;

			// A bottom well below zero with a middle closer to zero is read as the noise of a full
			// drop rather than a second star.
			if (BottomBelowZero(ev, result))
				return Dismiss(result, "the bottom is below zero - the noise of a full drop");

			// The gradual or hard edge model of the original fit, or a single slow edge on each
			// side, must be beaten by MIN_DELTA_CHI_SQUARE_OVER_EDGE_MODEL as set in Describe.
			if (result.DeltaChiSquareOverEdgeModel < MIN_DELTA_CHI_SQUARE_OVER_EDGE_MODEL)
				return Dismiss(result, "the edge model explains the step");

			// When the event finder reports a split whose recovery reaches MAX_RECOVERY, that
			// recovery is copied into the result before it is dismissed.
			var split = OccultationEventFinder.FindSplit(points, fit);
			if (split != null && split.Recovery >= MAX_RECOVERY)
			{
				result.Recovery = split.Recovery;
				return Dismiss(result, TWO_EVENTS);
			}

			// The recovery from Describe is the higher of the two middles' shares of the drop; a
			// high one is excused only by BrightStarBackFirst.
			if (result.Recovery >= MAX_RECOVERY && !BrightStarBackFirst(ev, chosen, result))
				return Dismiss(result, TWO_EVENTS);

			// When a middle level reaches past the fitted box (O2 beyond BoxTo or O1 before
			// BoxFrom), it is checked for a return to near full light followed by a second dip.
			if ((chosen.O2 > ev.BoxTo && SecondDipInMiddle(ev, chosen.J, chosen.O2, true, result))
			    || (chosen.O1 < ev.BoxFrom && SecondDipInMiddle(ev, chosen.O1, chosen.I, false, result)))
				return Dismiss(result, TWO_EVENTS);

			return result;
		}

		/// <summary>
		/// Fits four divisions (no middle, first only, second only, both) and measures each by how
		/// much it lowers the sum of squares of the no-middle box, in units of the baseline
		/// variance. Returns null with a reason when the box has no valid bottom or no middle gains
		/// enough.
		/// </summary>
		private static Division ChooseAuto(Event ev, DoubleStarFitResult result)
		{
			var box = Best(ev, Side.None, Side.None);
			var onlyFirst = Best(ev, Side.Required, Side.None);
			var onlySecond = Best(ev, Side.None, Side.Required);
			var three = Best(ev, Side.Required, Side.Required);
			if (!box.Valid) { result.Reason = "no bottom"; return null; }

			var sigma2 = ev.Sigma * ev.Sigma;
			// An invalid division scores 0, so it can never be chosen over the box.
			double q(Division d) { return d.Valid ? (box.SumOfSquares - d.SumOfSquares) / sigma2 : 0; }

			var deltaThree = q(three);
			var deltaFirst = q(onlyFirst);
			var deltaSecond = q(onlySecond);
			var deltaStep = Math.Max(deltaFirst, deltaSecond);

			result.DeltaChiSquareThreeLevel = deltaThree;
			result.DeltaChiSquareStep = deltaStep;

			// The three-level split wins when it gains enough on its own and either no one-step
			// split is significant or it beats the best step by another MIN_DELTA_CHI_SQUARE_STEP.
			// For example, with deltaThree 25 and deltaStep 15 the extra gain is 10, so the step
			// is taken; with deltaThree 30 the extra is 15 and three wins.
			if (deltaThree >= MIN_DELTA_CHI_SQUARE_THREE_LEVEL
			    && (deltaStep < MIN_DELTA_CHI_SQUARE_STEP || deltaThree - deltaStep >= MIN_DELTA_CHI_SQUARE_STEP))
				return three;

			// Between the two steps, ties go to the first middle.
			if (deltaStep >= MIN_DELTA_CHI_SQUARE_STEP)
				return deltaFirst >= deltaSecond ? onlyFirst : onlySecond;

			result.Reason = "no middle level";
			return null;
		}

		/// <summary>
		/// True when a first middle starts at window index 0 or 1 while the window does not begin
		/// at the curve's start, or when a second middle ends at or next to the window's end while
		/// valid points remain beyond it.
		/// </summary>
		private static bool CutAtWindowEnd(Event ev, Division div)
		{
			var bottomAtStart = div.FirstMiddle && div.O1 <= 1 && ev.WindowStart > 0;
			var bottomAtEnd = div.SecondMiddle && div.O2 >= ev.N - 1 && ev.WindowStart + ev.N < ev.Valid.Length;
			return bottomAtStart || bottomAtEnd;
		}

		/// <summary>
		/// Decides whether a high recovery in an overlapping split may stand. Both middles must
		/// exist, the overlapping relation must fit within MAX_OVERLAPPING_DEVIATION and better
		/// than nested, and the lower middle must show no second dip.
		/// </summary>
		private static bool BrightStarBackFirst(Event ev, Division div, DoubleStarFitResult result)
		{
			if (result.Pattern != DoubleStarPattern.Overlapping || !div.FirstMiddle || !div.SecondMiddle)
				return false;
			if (result.OverlappingDeviation > MAX_OVERLAPPING_DEVIATION || result.OverlappingDeviation >= result.NestedDeviation)
				return false;

			// The lower middle is the one tested: when the second middle is the brighter one, the
			// first middle is scanned, and the other way round.
			var firstIsStep = result.SecondMiddleFlux >= result.FirstMiddleFlux;
			// A throwaway result carries only the bottom flux, so the recovery that
			// SecondDipInMiddle writes never reaches the real result.
			var stepTime = new DoubleStarFitResult { BottomFlux = result.BottomFlux };
			return firstIsStep
				? !SecondDipInMiddle(ev, div.O1, div.I, false, stepTime)
				: !SecondDipInMiddle(ev, div.J, div.O2, true, stepTime);
		}

		// Looks into a middle level for a split into two levels of which the
		// one next to the full light comes most of the way back to it.
		private static bool SecondDipInMiddle(Event ev, int from, int to, bool afterBottom, DoubleStarFitResult result)
		{
			// Segments [from, to) are window indices. Each candidate split m must leave
			// MIN_MIDDLE_POINTS on both sides and lower the sum of squares by
			// MIN_DELTA_CHI_SQUARE_STEP variances. The part next to the bottom must recover at
			// least MAX_RECOVERY of the drop to the far full light, and the part beyond it must
			// lie lower. With low 0, far 100, a near part at 85 and a far part at 40, the recovery
			// is 0.85 and the test is true.
			if (to - from < 2 * MIN_MIDDLE_POINTS) return false;
			var far = afterBottom ? ev.After : ev.Before;
			var low = result.BottomFlux;
			var sigma2 = ev.Sigma * ev.Sigma;
			// Guards the division in the recovery against a full light that is not above the
			// bottom.
			if (far <= low) return false;
			var whole = ev.SumOfSquares(from, to);
			for (int m = from + MIN_MIDDLE_POINTS; m <= to - MIN_MIDDLE_POINTS; m++)
			{
				if ((whole - ev.SumOfSquares(from, m) - ev.SumOfSquares(m, to)) / sigma2 < MIN_DELTA_CHI_SQUARE_STEP)
					continue;
				var level = afterBottom ? ev.Mean(from, m) : ev.Mean(m, to);
				var rest = afterBottom ? ev.Mean(m, to) : ev.Mean(from, m);
				var recovery = (level - low) / (far - low);
				if (recovery >= MAX_RECOVERY && rest < level)
				{
					result.Recovery = recovery;
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Same as the four-argument RunWithHint with the physical refinement on.
		/// </summary>
		public static DoubleStarFitResult RunWithHint(FluxPoint[] points, OccultationEventFitResult fit, DoubleStarHint hint)
		{
			return RunWithHint(points, fit, hint, true);
		}

		/// <summary>
		/// Auto falls through to Run and Separate is handed to WideDoubleStar.Fit. Every other hint
		/// forces the matching arrangement through ChooseHinted with no significance test, and the
		/// gain over the no-middle box is only recorded. It is stored as a step gain for the
		/// together hints and as a three-level gain otherwise.
		/// </summary>
		internal static DoubleStarFitResult RunWithHint(FluxPoint[] points, OccultationEventFitResult fit, DoubleStarHint hint, bool withPhysical, bool withErrors = true)
		{
			if (hint == DoubleStarHint.Auto)
				return Run(points, fit, withPhysical);

			if (hint == DoubleStarHint.Separate)
				return WideDoubleStar.Fit(points, fit, FluxStatistic.Median, true);

			var result = new DoubleStarFitResult { UserPlaced = true, Hint = hint };

			Event ev;
			Division chosen, box;
			if (!ChooseHintedDivision(points, fit, hint, result, out ev, out chosen, out box))
				return result;

			if (!chosen.Valid || !box.Valid)
			{
				result.Reason = hint == DoubleStarHint.TogetherAtR
					? "no middle level under the full light before the bottom"
					: hint == DoubleStarHint.TogetherAtD
						? "no middle level under the full light after the bottom"
						: "no middle level under the full light each side";
				return result;
			}

			var deltaChiSquare = (box.SumOfSquares - chosen.SumOfSquares) / (ev.Sigma * ev.Sigma);
			if (IsTogether(hint))
				result.DeltaChiSquareStep = deltaChiSquare;
			else
				result.DeltaChiSquareThreeLevel = deltaChiSquare;

			Describe(ev, fit, chosen, hint, result, withPhysical, withErrors);
			return result;
		}

		// steps are the four edge times shown by the user. fullLight, when
		// given, replaces the full-light levels read off the curve.
		public static DoubleStarFitResult RunWithUserHints(FluxPoint[] points, OccultationEventFitResult fit, DoubleStarHint hint, double[] steps, double fullLight = double.NaN, bool withPhysical = true)
		{
			var result = new DoubleStarFitResult
			             {UserPlaced = true, Hint = hint, UserHinted = true, UserFullLight = fullLight};

			// Exactly four edge times are needed, and they are sorted, so the user may give them
			// in any order.
			if (hint == DoubleStarHint.Auto || steps == null || steps.Length != 4)
			{
				result.Reason = "no arrangement or steps";
				return result;
			}
			steps = steps.OrderBy(x => x).ToArray();
			result.UserSteps = steps;

			// The exposure unit falls back to 1 when TypicalExposure gives zero, a negative value
			// or NaN, since the comparison with NaN fails too.
			var times = points == null ? new FluxPoint[0] : points.Where(p => p.IsValid).ToArray();
			var unit = FluxPoint.TypicalExposure(times);
			if (!(unit > 0)) unit = 1;

			// With a 0.04 s exposure, the tolerance is 0.08 s and the margin is 0.08 + 13 × 0.04 =
			// 0.6 s on each side of the outermost lines; Prepare widens its window to cover that
			// range.
			var tolerance = USER_HINT_TOLERANCE_POINTS * unit;
			var margin = tolerance + (MIN_EXTEND_POINTS + EDGE_EXTEND_POINTS) * unit;
			var ev = Prepare(points, fit, result, false, true, steps[0] - margin, steps[3] + margin);
			if (ev == null) return result;
			if (!double.IsNaN(fullLight))
			{
				// The cumulative sums do not depend on the full light, but the side tables do, so
				// they are rebuilt.
				ev.Before = ev.After = fullLight;
				PrepareSides(ev);
			}

			var pair = NearUserSteps(ev, hint, steps, tolerance);
			var box = Best(ev, Side.None, Side.None);
			if (!pair.Valid)
			{
				result.Reason = "no " + (IsTogether(hint) ? "middle level" : "middle levels") + " between the bottom and the full light near the lines shown";
				return result;
			}

			// Without a valid box to compare against, the gain is recorded as 0.
			var deltaChiSquare = box.Valid ? (box.SumOfSquares - pair.SumOfSquares) / (ev.Sigma * ev.Sigma) : 0;
			if (IsTogether(hint))
				result.DeltaChiSquareStep = deltaChiSquare;
			else
				result.DeltaChiSquareThreeLevel = deltaChiSquare;

			Describe(ev, fit, pair, hint, result, withPhysical);
			return result;
		}

		// The best division whose edges lie within the tolerance of the
		// lines shown, for the arrangement asked for.
		private static Division NearUserSteps(Event ev, DoubleStarHint hint, double[] steps, double tolerance)
		{
			// Index of the first window point at or after the time, or N when there is none.
			int Index(double time)
			{
				var i = 0;
				while (i < ev.N && ev.Window[i].Time < time) i++;
				return i;
			}

			int[] Near(double time) { return new[] { Index(time - tolerance), Index(time + tolerance) }; }

			// between means the first middle is present (not TogetherAtD), inner means the second
			// is present (not TogetherAtR); an absent middle collapses to zero width (i = j or o =
			// m).
			var between = hint != DoubleStarHint.TogetherAtD;
			var inner = hint != DoubleStarHint.TogetherAtR;
			var from1 = Near(steps[0]);
			var to1 = Near(steps[1]);
			var from2 = Near(steps[2]);
			var to2 = Near(steps[3]);
			// Together levels are not shown by two lines: the edge is
			// looked for between them.
			if (!between) to1 = Near((steps[0] + steps[1]) / 2);
			if (!inner) from2 = Near((steps[2] + steps[3]) / 2);
			// A middle level shown by the user may be as short as one point.
			const int half = 1;

			var best = new Division { SumOfSquares = double.PositiveInfinity };
			for (int j = to1[0]; j <= to1[1]; j++)
			{
				for (int i = between ? from1[0] : j; i <= (between ? Math.Min(from1[1], j - half) : j); i++)
				{
					for (int m = Math.Max(from2[0], j + MIN_BOTTOM_POINTS); m <= Math.Min(from2[1], ev.N); m++)
					{
						for (int o = inner ? Math.Max(to2[0], m + half) : m; o <= (inner ? Math.Min(to2[1], ev.N) : m); o++)
						{
							var b = ev.Mean(j, m);
							if (b >= ev.Before || b >= ev.After) continue;
							var m1 = between ? ev.Mean(i, j) : double.NaN;
							var m2 = inner ? ev.Mean(m, o) : double.NaN;
							if (between && !(m1 > b && m1 < ev.Before)) continue;
							if (inner && !(m2 > b && m2 < ev.After)) continue;

							// The lowest present middle stands in for the test; when neither
							// middle is present it is infinite and BelowZeroBottom returns false.
							if (BelowZeroBottom(ev, b, m - j, Math.Min(between ? m1 : double.PositiveInfinity, inner ? m2 : double.PositiveInfinity)))
								continue;

							var cost = ev.SumOfSquares(0, i, ev.Before) + (between ? ev.SumOfSquares(i, j) : 0) + ev.SumOfSquares(j, m) + (inner ? ev.SumOfSquares(m, o) : 0) + ev.SumOfSquares(o, ev.N, ev.After);
							if (between && inner)
								cost += TieCost(ev, hint, i, j, m, o, b);
							if (cost < best.SumOfSquares)
							{
								best.SumOfSquares = cost;
								best.O1 = i; best.I = j; best.J = m; best.O2 = o;
							}
						}
					}
				}
			}
			return best;
		}

		// How much the two middle levels miss the relation the arrangement
		// asks of them.
		private static double TieCost(Event ev, DoubleStarHint tie, int fromD, int i, int j, int toR, double bottom)
		{
			var fromI = ev.S0[i] - ev.S0[fromD];
			var toJ = ev.S0[toR] - ev.S0[j];
			if (!(fromI > 0) || !(toJ > 0)) return 0;
			var left = ev.Mean(fromD, i);
			var right = ev.Mean(j, toR);

			if (tie == DoubleStarHint.Nested)
				return fromI * toJ / (fromI + toJ) * (left - right) * (left - right);

			if (tie == DoubleStarHint.Overlapping)
			{
				// a·left + c·right − sum equals share1 + share2 − 1. With shares 0.7 and 0.7 the
				// miss is 0.4; the dead zone leaves 0.15, and dividing its square by the share
				// variance factor gives the penalty.
				var a = 1 / (ev.Before - bottom);
				var c = 1 / (ev.After - bottom);
				var sum = 1 + bottom * (a + c);
				var gap = a * left + c * right - sum;
				gap = Math.Sign(gap) * Math.Max(0, Math.Abs(gap) - MAX_SHARE_SUM_MISS);
				return gap * gap / (a * a / fromI + c * c / toJ);
			}
			return 0;
		}

		/// <summary>
		/// Prepares the event with slow edges and picks the hinted division, preparing again with
		/// the wide window when a middle touches the window end. Returns false only when Prepare
		/// fails; chosen and box may still be invalid when it returns true.
		/// </summary>
		private static bool ChooseHintedDivision(
			FluxPoint[] points,
			OccultationEventFitResult fit,
			DoubleStarHint hint,
			DoubleStarFitResult result,
			out Event ev,
			out Division chosen,
			out Division box)
		{
			chosen = box = null;

			ev = Prepare(points, fit, result, false, true);
			if (ev == null) return false;

			chosen = ChooseHinted(ev, hint);

			// A middle level at the end of the window: the event is read
			// again with a wider window.
			if (chosen.Valid && CutAtWindowEnd(ev, chosen))
			{
				ev = Prepare(points, fit, result, true, true);
				chosen = ChooseHinted(ev, hint);
			}

			// The box is taken from the final event, so both divisions share one set of sums.
			box = Best(ev, Side.None, Side.None);
			return true;
		}

		/// <summary>
		/// The gain of the hinted division over the box, in baseline variances, or 0 when either is
		/// invalid. When LevelWeights left the inside weights at 1, the gain is also tried with
		/// inside weights derived from trial weights 1, 4 and 25, and the largest gain is kept.
		/// </summary>
		internal static double HintGain(FluxPoint[] points, OccultationEventFitResult fit, DoubleStarHint hint)
		{
			Event ev;
			Division chosen, box;
			if (!ChooseHintedDivision(points, fit, hint, new DoubleStarFitResult(), out ev, out chosen, out box)
				|| !chosen.Valid || !box.Valid)
				return 0;
			var sigma2 = ev.Sigma * ev.Sigma;
			var byDivision = Math.Max(0, (box.SumOfSquares - chosen.SumOfSquares) / sigma2);

			var first = ev.WindowStart + ev.BoxFrom;
			var last = ev.WindowStart + ev.BoxTo - 1;
			// A weight other than 1 inside means LevelWeights has already raised the inside
			// weights, so nothing more is tried.
			if (last - first < 2 || ev.Weight[first + 1] != 1) return byDivision;

			var noise = FullLightNoise(ev);
			if (!(noise > 0)) return byDivision;
			var seen = new HashSet<double>();
			foreach (var trial in INSIDE_TRIAL_WEIGHTS)
			{
				SetInsideWeight(ev, trial);
				var asked = ChooseHinted(ev, hint);
				if (!asked.Valid) continue;
				var spread = InsideNoiseAboutLevels(ev, asked);
				if (!(spread > 0)) continue;
				// The weight is the squared ratio of the full-light noise to the spread of the
				// inside points about the hinted levels, clamped to [1, MAX_LEVEL_WEIGHT] and
				// rounded so that equal weights from different trials are tried once.
				var w = Math.Round(Math.Max(1, Math.Min(MAX_LEVEL_WEIGHT, noise * noise / (spread * spread))), 3);
				if (!seen.Add(w)) continue;
				// The event is mutated in place; it is local to this call, so later trials simply
				// overwrite the weights.
				SetInsideWeight(ev, w);
				asked = ChooseHinted(ev, hint);
				var free = Best(ev, Side.None, Side.None);
				if (asked.Valid && free.Valid)
					byDivision = Math.Max(byDivision, (free.SumOfSquares - asked.SumOfSquares) / sigma2);
			}
			return byDivision;
		}

		// How much the light wanders from one point to the next with nothing
		// occulted, read next to the event.
		private static double FullLightNoise(Event ev)
		{
			var firstInside = ev.WindowStart + ev.BoxFrom;
			var lastInside = ev.WindowStart + ev.BoxTo - 1;
			var valid = ev.Valid;
			var k = Math.Max(0, firstInside - LOCAL_BASELINE_POINTS);
			var m = Math.Min(valid.Length - 1, lastInside + LOCAL_BASELINE_POINTS);
			var far = new List<double>();
			for (int i = k; i + 1 < firstInside; i++) far.Add(Math.Abs(valid[i + 1].Flux - valid[i].Flux));
			for (int i = lastInside + 1; i < m; i++) far.Add(Math.Abs(valid[i + 1].Flux - valid[i].Flux));
			return far.Count >= MIN_NOISE_POINTS ? Median(far) / (0.6745 * Math.Sqrt(2)) : double.NaN;
		}

		private static readonly double[] INSIDE_TRIAL_WEIGHTS = { 1, 4, 25 };

		/// <summary>
		/// Sets every inside weight to w and the two box ends to 2w/(w + 1), the harmonic mean of 1
		/// and w (1.6 for w = 4). It then rebuilds the window's cumulative sums, because Weight is
		/// indexed over the whole valid curve while S0, S1 and S2 cover only the window.
		/// </summary>
		private static void SetInsideWeight(Event ev, double w)
		{
			var firstInside = ev.WindowStart + ev.BoxFrom;
			var lastInside = ev.WindowStart + ev.BoxTo - 1;
			var end = 2 * w / (w + 1);
			for (int i = firstInside; i <= lastInside; i++) ev.Weight[i] = (i == firstInside || i == lastInside) ? end : w;
			for (int i = 0; i < ev.N; i++)
			{
				double f = ev.Window[i].Flux;
				var k = ev.W(i);
				ev.S0[i + 1] = ev.S0[i] + k;
				ev.S1[i + 1] = ev.S1[i] + k * f;
				ev.S2[i + 1] = ev.S2[i] + k * f * f;
			}
			// The side-by-side statistics take the weights with them.
			PrepareSides(ev);
		}

		// How far the points inside the event lie from the levels of the
		// division.
		private static double InsideNoiseAboutLevels(Event ev, Division d)
		{
			var bounds = new[] { 0, d.O1, d.I, d.J, d.O2, ev.N };
			var inside = ev.BoxFrom + 1;
			var end = ev.BoxTo - 1;
			double chisq = 0;
			int n = 0, clamps = 0;
			for (int k = 0; k < 5; k++)
			{
				var a = Math.Max(bounds[k], inside);
				var b = Math.Min(bounds[k + 1], end);
				if (b <= a) continue;
				var hi = k == 0 ? ev.Before : k == 4 ? ev.After : Enumerable.Range(a, b - a).Average(i => ev.Window[i].Flux);
				if (k > 0 && k < 4) clamps++;
				for (int i = a; i < b; i++) { double r = ev.Window[i].Flux - hi; chisq += r * r; n++; }
			}
			var k2 = n - clamps;
			return k2 < MIN_LEVEL_NOISE_DOF ? double.NaN : Math.Sqrt(chisq / k2);
		}

		/// <summary>
		/// Maps a found pattern to the hint that would reproduce it: a step at disappearance means
		/// the two stars reappear together, so StepAtD gives TogetherAtR, and the other way round.
		/// Any other pattern gives Auto.
		/// </summary>
		public static DoubleStarHint HintOf(DoubleStarPattern pattern)
		{
			switch (pattern)
			{
				case DoubleStarPattern.Overlapping: return DoubleStarHint.Overlapping;
				case DoubleStarPattern.Nested: return DoubleStarHint.Nested;
				case DoubleStarPattern.StepAtD: return DoubleStarHint.TogetherAtR;
				case DoubleStarPattern.StepAtR: return DoubleStarHint.TogetherAtD;
				case DoubleStarPattern.Separate: return DoubleStarHint.Separate;
			}
			return DoubleStarHint.Auto;
		}

		// The light at a point of the fitted star: the physical curve where
		// there is one, levels flat between the fitted times where there is not.
		public static double ModelLightAny(DoubleStarFitResult ds, double time, double exposure)
		{
			// Without a physical fit, the curve is a staircase with edges OuterD, BottomFrom,
			// BottomTo and OuterR. An absent middle takes the bottom flux; its edges coincide in
			// Refine's output, so it spans no time.
			if (ds.Physical) return ModelLight(ds, time, exposure);
			var mid1 = double.IsNaN(ds.FirstMiddleFlux) ? ds.BottomFlux : ds.FirstMiddleFlux;
			var mid2 = double.IsNaN(ds.SecondMiddleFlux) ? ds.BottomFlux : ds.SecondMiddleFlux;
			var edges = new[] { ds.OuterD, ds.BottomFrom, ds.BottomTo, ds.OuterR };
			var levels = new[] { ds.BaselineBefore, mid1, ds.BottomFlux, mid2, ds.BaselineAfter };
			// Zero exposure takes the level at the instant, and an edge belongs to the level after
			// it.
			if (exposure <= 0)
			{
				int k = 0;
				while (k < 4 && time >= edges[k]) k++;
				return levels[k];
			}
			// Otherwise the levels are averaged over the exposure by overlap: an exposure of 1
			// centred 0.25 after OuterD spends 0.25 at BaselineBefore and 0.75 at the first
			// middle.
			var from = time - exposure / 2;
			var to = time + exposure / 2;
			double area = 0;
			for (int k = 0; k < 5; k++)
			{
				var l = k == 0 ? double.NegativeInfinity : edges[k - 1];
				var r = k == 4 ? double.PositiveInfinity : edges[k];
				var overlap = Math.Min(to, r) - Math.Max(from, l);
				if (overlap > 0) area += overlap * levels[k];
			}
			return area / exposure;
		}

		/// <summary>
		/// None forbids a middle on that side, Required insists on one, and Optional keeps one only
		/// when it gains MIN_DELTA_CHI_SQUARE_STEP (see PickSide).
		/// </summary>
		enum Side { None, Optional, Required }

		/// <summary>
		/// Together hints force one middle and forbid the other; the nested and overlapping hints
		/// force both and add their tie cost. All of them reject bottoms below zero and middles too
		/// close to full light.
		/// </summary>
		static Division ChooseHinted(Event ev, DoubleStarHint hint)
		{
			if (hint == DoubleStarHint.TogetherAtD) return Best(ev, Side.None, Side.Required, noBottomBelowZero: true);
			if (hint == DoubleStarHint.TogetherAtR) return Best(ev, Side.Required, Side.None, noBottomBelowZero: true);
			return Best(ev, Side.Required, Side.Required, tie: hint, noBottomBelowZero: true);
		}

		public static bool IsTogether(DoubleStarHint hint)
		{
			return hint == DoubleStarHint.TogetherAtD || hint == DoubleStarHint.TogetherAtR;
		}

		// The frames are the first and the last of the lowest level.
		public static DoubleStarFitResult RunWithBottom(FluxPoint[] points, OccultationEventFitResult fit, int bottomFromFrame, int bottomToFrame)
		{
			var result = new DoubleStarFitResult { UserPlaced = true };

			var ev = Prepare(points, fit, result);
			if (ev == null) return result;

			var fromFrame = Math.Min(bottomFromFrame, bottomToFrame);
			var toFrame = Math.Max(bottomFromFrame, bottomToFrame);

			var win = ev.Window;
			// Checks that the frame range overlaps the box, which also guarantees that the
			// FirstOrDefault and LastOrDefault below find a match rather than returning their
			// default of 0.
			if (win[ev.BoxTo - 1].FrameNo < fromFrame || win[ev.BoxFrom].FrameNo > toFrame)
			{
				result.Reason = "the frames are outside the event";
				return result;
			}
			var from = Enumerable.Range(0, ev.N).FirstOrDefault(k => win[k].FrameNo >= fromFrame);
			var to = Enumerable.Range(0, ev.N).LastOrDefault(k => win[k].FrameNo <= toFrame) + 1;
			if (to <= from)
			{
				result.Reason = "no data point in the frames";
				return result;
			}

			var chosen = Best(ev, from > ev.BoxFrom ? Side.Required : Side.Optional, to < ev.BoxTo ? Side.Required : Side.Optional, from, to);
			if (!chosen.Valid)
			{
				result.Reason = "the frames are not the event's lowest level";
				return result;
			}
			if (!chosen.FirstMiddle && !chosen.SecondMiddle)
			{
				result.Reason = "the frames cover the whole event - leave a middle level outside them";
				return result;
			}

			var box = Best(ev, Side.None, Side.None);
			var delta = box.Valid ? (box.SumOfSquares - chosen.SumOfSquares) / (ev.Sigma * ev.Sigma) : 0;
			// The gain over the box is filed as three-level only when both middles were found, and
			// as a step otherwise.
			result.DeltaChiSquareThreeLevel = chosen.FirstMiddle && chosen.SecondMiddle ? delta : 0;
			result.DeltaChiSquareStep = chosen.FirstMiddle && chosen.SecondMiddle ? 0 : delta;

			Describe(ev, fit, chosen, DoubleStarHint.Auto, result, true);
			return result;
		}

		private class Event
		{
			/// <summary>
			/// Window is the slice of Valid starting at WindowStart with N points; BoxFrom and
			/// BoxTo are the window indices, as a half-open range, of the fitted event's first and
			/// last point.
			/// </summary>
			public FluxPoint[] Valid;   // the valid points of the whole curve, in time order

			public FluxPoint[] Window;
			public int WindowStart;
			public int N;
			public int BoxFrom;
			public int BoxTo;           // the stretch with the event's levels in it
			/// <summary>
			/// Sigma is the baseline noise of the fit; it turns every sum of squares into
			/// chi-square units.
			/// </summary>
			public double Sigma;
			public double Before;
			public double After;
			public double Unit;         // how far apart two points are in time

			/// <summary>
			/// One weight per point of Valid, not of Window; W(k) adds WindowStart.
			/// </summary>
			public double[] Weight;

			// Cumulative sums of the weight, and of the weight times the
			// flux and the flux squared, below every index of a point so
			// that a segment's mean and its sum of squares are a few
			// subtractions.
			public double[] S0;
			public double[] S1;
			public double[] S2;

			/// <summary>
			/// Half-open window ranges where the fitted gradual edges are in transition; TD0 or TR0
			/// below zero means no slow edge on that side.
			/// </summary>
			public int TD0, TD1, TR0, TR1;  // the range in which the edge is not a hard step
			public double[] OccD, OccR;
			/// <summary>
			/// SlowD[b] is the cost of the window before b with full light, then the D ramp, then a
			/// flat level from TD1 to b; SlowDMean is that level. SlowR mirrors it after b.
			/// </summary>
			public double[] SlowD, SlowDMean;
			public double[] SlowR, SlowRMean;

			/// <summary>
			/// Robust point-to-point noise inside the event, or Sigma when too few points allow an
			/// estimate.
			/// </summary>
			public double InsideNoise;

			/// <summary>
			/// For each index b: NoMiddleD is the cost of [0, b) at full light; MiddleD is the best
			/// cost with a middle [MiddleDFrom, b) below full light, and MiddleDMean is that level.
			/// </summary>
			public double[] NoMiddleD, MiddleD, MiddleDMean;

			/// <summary>
			/// The same for the side after b: [b, N) at full light, or a middle [b, MiddleRTo)
			/// followed by full light.
			/// </summary>
			public double[] NoMiddleR, MiddleR, MiddleRMean;

			public int[] MiddleDFrom, MiddleRTo;

			public double W(int k)
			{
				return Weight[WindowStart + k];
			}

			/// <summary>
			/// Weighted mean of window points [i, j); an empty range gives 0/0, so callers keep
			/// ranges non-empty.
			/// </summary>
			public double Mean(int i, int j)
			{
				return (S1[j] - S1[i]) / (S0[j] - S0[i]);
			}

			/// <summary>
			/// Weighted sum of squares about the segment's own mean, Σwy² − (Σwy)²/Σw, from the
			/// cumulative sums in constant time.
			/// </summary>
			public double SumOfSquares(int i, int j)
			{
				if (j - i <= 0) return 0;
				double h = S1[j] - S1[i];
				return (S2[j] - S2[i]) - h * h / (S0[j] - S0[i]);
			}

			/// <summary>
			/// Weighted sum of squares about a fixed level, Σw(y − L)² expanded into the three
			/// sums.
			/// </summary>
			public double SumOfSquares(int i, int j, double level)
			{
				if (j - i <= 0) return 0;
				return S2[j] - S2[i] - 2 * level * (S1[j] - S1[i]) + (S0[j] - S0[i]) * level * level;
			}
		}

		class Division
		{
			public int O1, I, J, O2;

			/// <summary>
			/// Infinity marks a division that no search filled in.
			/// </summary>
			public double SumOfSquares = double.PositiveInfinity;
			public bool Valid { get { return !double.IsInfinity(SumOfSquares); } }

			public bool FirstMiddle { get { return O1 < I; } }

			public bool SecondMiddle { get { return J < O2; } }
		}

		/// <summary>
		/// Returns null with a reason when there is no usable fit or fewer than two valid points
		/// inside the event. The window spreads the event by half its length (its full length when
		/// wide), clamped to [MIN_EXTEND_POINTS, MAX_EXTEND_POINTS], and is widened further to
		/// cover [coverFrom, coverTo] when both are given. A 30-point event gets 15 points each
		/// side, or 30 when wide; a 6-point event gets 10.
		/// </summary>
		static Event Prepare(
			FluxPoint[] points,
			OccultationEventFitResult fit,
			DoubleStarFitResult result,
			bool wide = false, bool slowEdges = false,
			double coverFrom = double.NaN, double coverTo = double.NaN)
		{
			if (points == null || fit == null || !fit.Success || fit.SigmaBaseline <= 0)
			{
				result.Reason = "no event";
				return null;
			}

			var ev = new Event();
			// Invalid points are dropped and the rest put in time order; every index below refers
			// to this array.
			ev.Valid = points.Where(p => p.IsValid).OrderBy(p => p.Time).ToArray();
			var valid = ev.Valid;

			// The event runs from the first valid point at or after the ingress frame to the last
			// at or before the egress frame.
			var bottomFrom = Array.FindIndex(valid, p => p.FrameNo >= fit.IngressFrameNo);
			var bottomTo = Array.FindLastIndex(valid, p => p.FrameNo <= fit.EgressFrameNo);
			var bottomPoints = bottomFrom < 0 || bottomTo < bottomFrom ? 0 : bottomTo - bottomFrom + 1;
			if (bottomPoints < 2)
			{
				result.Reason = "the event is too short";
				return null;
			}

			var extend = Math.Min(MAX_EXTEND_POINTS, Math.Max(MIN_EXTEND_POINTS, wide ? bottomPoints : bottomPoints / 2));
			var first = Math.Max(0, bottomFrom - extend);
			var last = Math.Min(valid.Length - 1, bottomTo + extend);
			if (!double.IsNaN(coverFrom) && !double.IsNaN(coverTo))
			{
				while (first > 0 && valid[first].Time > coverFrom) first--;
				while (last < valid.Length - 1 && valid[last].Time < coverTo) last++;
			}
			ev.WindowStart = first;
			ev.Window = valid.Skip(first).Take(last - first + 1).ToArray();
			ev.N = ev.Window.Length;
			ev.BoxFrom = bottomFrom - first;
			ev.BoxTo = bottomTo - first + 1;

			ev.Sigma = fit.SigmaBaseline;
			ev.Unit = FluxPoint.TypicalExposure(valid);

			var beforeFrom = Math.Max(0, first - LOCAL_BASELINE_POINTS);
			// Full light before is read from up to LOCAL_BASELINE_POINTS just before the window,
			// or from the window's points before the event; full light after mirrors it.
			ev.Before = LocalFullLight(valid.Skip(beforeFrom).Take(first - beforeFrom), valid.Skip(first).Take(bottomFrom - first), fit.BaselineFlux);
			ev.After = LocalFullLight(valid.Skip(last + 1).Take(LOCAL_BASELINE_POINTS), valid.Skip(bottomTo + 1).Take(last - bottomTo), fit.BaselineFlux);

			ev.Weight = LevelWeights(valid, bottomFrom, bottomTo);

			ev.S0 = new double[ev.N + 1];
			ev.S1 = new double[ev.N + 1];
			ev.S2 = new double[ev.N + 1];
			for (int i = 0; i < ev.N; i++)
			{
				var y = ev.Window[i].Flux;
				var w = ev.W(i);
				ev.S0[i + 1] = ev.S0[i] + w;
				ev.S1[i + 1] = ev.S1[i] + w * y;
				ev.S2[i + 1] = ev.S2[i] + w * y * y;
			}

			// Set before SlowEdgeRanges because PrepareSides and Best treat a negative TD0 or TR0
			// as no slow edge.
			ev.TD0 = ev.TR0 = -1;
			if (slowEdges) SlowEdgeRanges(ev, fit);

			// The point-to-point wander of the light inside the event.
			ev.InsideNoise = ev.Sigma;
			var far = new List<double>();
			// Differences start one point in and stop one point short of the event's ends, so
			// points straddling an edge are left out.
			for (int k = bottomFrom + 1; k + 1 < bottomTo; k++)
				far.Add(Math.Abs(valid[k + 1].Flux - valid[k].Flux));
			if (far.Count >= MIN_NOISE_POINTS && Median(far) > 0)
				ev.InsideNoise = Median(far) / (0.6745 * Math.Sqrt(2));

			// Last, because the side tables read the sums, full levels, slow-edge ranges and
			// weights set above.
			PrepareSides(ev);

			return ev;
		}

		// Where the fitted gradual edges are neither full light nor fully
		// occulted, kept only when such a ramp explains the points there
		// much better than a hard step.
		private static void SlowEdgeRanges(Event ev, OccultationEventFitResult fit)
		{
			var gradual = OccultationGradualFit.ChosenFit(fit);
			if (gradual == null || (fit.DWidth <= 0 && fit.RWidth <= 0)) return;

			ev.OccD = new double[ev.N];
			ev.OccR = new double[ev.N];
			for (int k = 0; k < ev.N; k++)
			{
				var p = ev.Window[k];
				ev.OccD[k] = OccultationGradualFit.OccultedFraction(p, fit.DPosition, fit.DWidth, double.MaxValue / 4, 0, gradual.Profile, gradual.StarToFresnelRatio);
				ev.OccR[k] = OccultationGradualFit.OccultedFraction(p, -double.MaxValue / 4, 0, fit.RPosition, fit.RWidth, gradual.Profile, gradual.StarToFresnelRatio);
			}

			// First and last index whose fraction is strictly in (TRANSITION_FROM, TRANSITION_TO),
			// as a half-open range, or null when that spans fewer than MIN_SLOW_EDGE_POINTS.
			int[] Transition(double[] occ)
			{
				int from = -1, to = -1;
				for (int k = 0; k < ev.N; k++)
				{
					if (occ[k] > TRANSITION_FROM && occ[k] < TRANSITION_TO)
					{
						if (from < 0) from = k;
						to = k + 1;
					}
				}
				return from < 0 || to - from < MIN_SLOW_EDGE_POINTS ? null : new[] { from, to };
			}

			var d = Transition(ev.OccD);
			var r = Transition(ev.OccR);
			var sigma2 = ev.Sigma * ev.Sigma;

			// A D ramp that ends at the window end leaves no points to read the level after it, so
			// it is skipped; an R ramp starting at index 0 is skipped likewise.
			if (d != null && d[1] < ev.N)
			{
				var end = Math.Min(ev.N, d[1] + Math.Max(MIN_SLOW_EDGE_POINTS, d[1] - d[0]));
				if ((ev.SumOfSquares(d[0], d[1]) - GradualCost(ev, d[0], d[1], ev.Before, ev.Mean(d[1], end), ev.OccD)) / sigma2 >= MIN_RAMP_GAIN)
				{
					ev.TD0 = d[0];
					ev.TD1 = d[1];
				}
			}
			if (r != null && r[0] > 0)
			{
				var begin = Math.Max(0, r[0] - Math.Max(MIN_SLOW_EDGE_POINTS, r[1] - r[0]));
				if ((ev.SumOfSquares(r[0], r[1]) - GradualCost(ev, r[0], r[1], ev.After, ev.Mean(begin, r[0]), ev.OccR)) / sigma2 >= MIN_RAMP_GAIN)
				{
					ev.TR0 = r[0];
					ev.TR1 = r[1];
				}
			}
		}

		/// <summary>
		/// Weighted sum of squares of window points [from, to) against a ramp from full light to
		/// the level, following each point's occulted fraction.
		/// </summary>
		private static double GradualCost(Event ev, int from, int to, double full, double level, double[] occulted)
		{
			double sum = 0;
			for (int k = from; k < to; k++)
			{
				var r = ev.Window[k].Flux - (full - (full - level) * occulted[k]);
				sum += ev.W(k) * r * r;
			}
			return sum;
		}

		// The mean of the light next to the window, of the light inside the
		// window beside the event when there is too little of that, or the
		// fallback.
		private static double LocalFullLight(IEnumerable<FluxPoint> nextToWindow, IEnumerable<FluxPoint> insideWindow, double fallback)
		{
			var next = nextToWindow.Select(p => p.Flux).ToArray();
			if (next.Length >= MIN_LOCAL_BASELINE_POINTS) return next.Average();
			var inside = insideWindow.Select(p => p.Flux).ToArray();
			if (inside.Length >= MIN_LOCAL_BASELINE_POINTS) return inside.Average();
			return fallback;
		}

		// Points inside the event get more weight when the light wanders much
		// less there than outside it.
		private static double[] LevelWeights(FluxPoint[] valid, int firstInside, int lastInside)
		{
			var weights = Enumerable.Repeat(1.0, valid.Length).ToArray();
			var k0 = Math.Max(0, firstInside - LOCAL_BASELINE_POINTS);
			var k1 = Math.Min(valid.Length - 1, lastInside + LOCAL_BASELINE_POINTS);
			var outside = new List<double>();
			for (int k = k0; k + 1 < firstInside; k++) outside.Add(Math.Abs(valid[k + 1].Flux - valid[k].Flux));
			for (int k = lastInside + 1; k < k1; k++) outside.Add(Math.Abs(valid[k + 1].Flux - valid[k].Flux));
			var inside = new List<double>();
			for (int k = firstInside + 1; k + 1 < lastInside; k++) inside.Add(Math.Abs(valid[k + 1].Flux - valid[k].Flux));
			if (outside.Count < MIN_NOISE_POINTS || inside.Count < MIN_NOISE_POINTS) return weights;

			var outsideNoise = Median(outside);
			var insideNoise = Median(inside);
			if (insideNoise <= 0 || outsideNoise < MIN_NOISE_RATIO * insideNoise) return weights;

			var outside2 = outsideNoise * outsideNoise;
			var inside2 = insideNoise * insideNoise;
			var inner = Math.Min(MAX_LEVEL_WEIGHT, outside2 / inside2);
			var end = Math.Min(MAX_LEVEL_WEIGHT, outside2 / ((outside2 + inside2) / 2));
			for (int k = firstInside; k <= lastInside; k++)
				weights[k] = k == firstInside || k == lastInside ? end : inner;
			return weights;
		}

		/// <summary>
		/// Sorts the list in place; callers only pass lists of at least MIN_NOISE_POINTS values.
		/// </summary>
		private static double Median(List<double> values)
		{
			values.Sort();
			var n = values.Count;
			if (n % 2 != 1) return (values[n / 2 - 1] + values[n / 2]) / 2;
			return values[n / 2];
		}

		// For every index, the best cost of the side before it (and after it)
		// with and without a middle level.
		private static void PrepareSides(Event ev)
		{
			var n = ev.N;
			ev.NoMiddleD = new double[n + 1];
			ev.MiddleD = new double[n + 1];
			ev.MiddleDMean = new double[n + 1];
			ev.MiddleDFrom = new int[n + 1];
			ev.NoMiddleR = new double[n + 1];
			ev.MiddleR = new double[n + 1];
			ev.MiddleRMean = new double[n + 1];
			ev.MiddleRTo = new int[n + 1];
			ev.SlowD = new double[n + 1];
			ev.SlowDMean = new double[n + 1];
			ev.SlowR = new double[n + 1];
			ev.SlowRMean = new double[n + 1];

			for (int b = 0; b <= n; b++)
			{
				ev.NoMiddleD[b] = ev.SumOfSquares(0, b, ev.Before);
				ev.MiddleD[b] = double.PositiveInfinity;
				for (int c = 0; c <= b - MIN_MIDDLE_POINTS; c++)
				{
					var level = ev.Mean(c, b);
					if (level >= ev.Before) continue;
					var cost = ev.SumOfSquares(0, c, ev.Before) + ev.SumOfSquares(c, b);
					if (cost < ev.MiddleD[b])
					{
						ev.MiddleD[b] = cost;
						ev.MiddleDFrom[b] = c;
						ev.MiddleDMean[b] = level;
					}
				}

				ev.SlowD[b] = double.PositiveInfinity;
				// The slow D option needs at least MIN_MIDDLE_POINTS of flat level after the ramp
				// and a level below full light; otherwise it stays infinite.
				if (ev.TD0 >= 0 && b - ev.TD1 >= MIN_MIDDLE_POINTS)
				{
					var level = ev.Mean(ev.TD1, b);
					if (level < ev.Before)
					{
						ev.SlowD[b] = ev.SumOfSquares(0, ev.TD0, ev.Before) + GradualCost(ev, ev.TD0, ev.TD1, ev.Before, level, ev.OccD) + ev.SumOfSquares(ev.TD1, b);
						ev.SlowDMean[b] = level;
					}
				}

				ev.NoMiddleR[b] = ev.SumOfSquares(b, n, ev.After);
				ev.MiddleR[b] = double.PositiveInfinity;
				for (int c = b + MIN_MIDDLE_POINTS; c <= n; c++)
				{
					var level = ev.Mean(b, c);
					if (level >= ev.After) continue;
					var cost = ev.SumOfSquares(b, c) + ev.SumOfSquares(c, n, ev.After);
					if (cost < ev.MiddleR[b])
					{
						ev.MiddleR[b] = cost;
						ev.MiddleRTo[b] = c;
						ev.MiddleRMean[b] = level;
					}
				}

				ev.SlowR[b] = double.PositiveInfinity;
				if (ev.TR0 >= 0 && ev.TR0 - b >= MIN_MIDDLE_POINTS)
				{
					var level = ev.Mean(b, ev.TR0);
					if (level < ev.After)
					{
						ev.SlowR[b] = ev.SumOfSquares(b, ev.TR0) + GradualCost(ev, ev.TR0, ev.TR1, ev.After, level, ev.OccR) + ev.SumOfSquares(ev.TR1, n, ev.After);
						ev.SlowRMean[b] = level;
					}
				}
			}
		}

		// The division of the window into full light, middle levels and the
		// bottom with the least sum of squares.
		private static Division Best(Event ev, Side d, Side r, int fixedI = -1, int fixedJ = -1, DoubleStarHint tie = DoubleStarHint.Auto, bool noBottomBelowZero = false)
		{
			var best = new Division();
			var n = ev.N;
			var edge = MAX_EXTEND_POINTS;
			// For a box longer than MAX_SEARCH_POINTS, only edges within MAX_EXTEND_POINTS of
			// either box end are tried, keeping the search near linear in the box length.
			var skipInside = fixedI < 0 && ev.BoxTo - ev.BoxFrom > MAX_SEARCH_POINTS;
			var sigma2 = ev.Sigma * ev.Sigma;

			var iFrom = fixedI >= 0 ? fixedI : 0;
			var iTo = fixedI >= 0 ? fixedI : n - MIN_BOTTOM_POINTS;
			for (int i = iFrom; i <= iTo; i++)
			{
				if (fixedI < 0 && i >= ev.BoxTo) break;
				if (skipInside && i > ev.BoxFrom + edge && i < ev.BoxTo - edge) continue;

				var jFrom = fixedJ >= 0 ? fixedJ : Math.Max(i + MIN_BOTTOM_POINTS, ev.BoxFrom + 1);
				var jTo = fixedJ >= 0 ? fixedJ : n;
				for (int j = jFrom; j <= jTo; j++)
				{
					if (skipInside && j > ev.BoxFrom + edge && j < ev.BoxTo - edge) continue;

					var bottom = ev.Mean(i, j);
					if (bottom >= ev.Before || bottom >= ev.After) continue;

					var costD = ev.MiddleD[i];
					var costR = ev.MiddleR[j];
					// A middle only counts when its level is above the bottom; a NaN or unset
					// level fails this.
					var aboveD = ev.MiddleDMean[i] > bottom;
					var aboveR = ev.MiddleRMean[j] > bottom;
					var outerD = ev.MiddleDFrom[i];
					var outerR = ev.MiddleRTo[j];
					var levelD = ev.MiddleDMean[i];
					var levelR = ev.MiddleRMean[j];

					// The ramp replaces the middle when it is cheaper (or when the middle is
					// unusable) and its level stands clearly above the bottom.
					if (ev.SlowD[i] < (aboveD ? costD : double.PositiveInfinity) && SlowLevelClear(ev, ev.SlowDMean[i], i - ev.TD1, bottom, j - i))
					{
						costD = ev.SlowD[i];
						aboveD = true;
						outerD = ev.TD0;
						levelD = ev.SlowDMean[i];
					}
					if (ev.SlowR[j] < (aboveR ? costR : double.PositiveInfinity) && SlowLevelClear(ev, ev.SlowRMean[j], ev.TR0 - j, bottom, j - i))
					{
						costR = ev.SlowR[j];
						aboveR = true;
						outerR = ev.TR1;
						levelR = ev.SlowRMean[j];
					}

					double sideD, sideR;
					bool withD, withR;
					if (!PickSide(d, ev.NoMiddleD[i], costD, aboveD, sigma2, out sideD, out withD)
					    || !PickSide(r, ev.NoMiddleR[j], costR, aboveR, sigma2, out sideR, out withR))
						continue;

					// In hinted searches, a bottom well below zero with a middle nearer zero is
					// rejected, as is a middle within (1 − MAX_TOLD_MIDDLE_SHARE) of the way to
					// full light.
					if (noBottomBelowZero && bottom < 0 && (withD || withR)
					    && BelowZeroBottom(ev, bottom, j - i, Math.Min(withD ? levelD : double.PositiveInfinity, withR ? levelR : double.PositiveInfinity)))
						continue;

					if (noBottomBelowZero
					    && ((withD && !(levelD < bottom + MAX_TOLD_MIDDLE_SHARE * (ev.Before - bottom)))
					        || (withR && !(levelR < bottom + MAX_TOLD_MIDDLE_SHARE * (ev.After - bottom)))))
						continue;

					var cost = sideD + ev.SumOfSquares(i, j) + sideR;
					if (tie != DoubleStarHint.Auto && withD && withR)
					{
						// When a side uses the ramp, the tie cost reads only its flat part, from
						// TD1 (or up to TR0).
						var slowD = outerD == ev.TD0 && ev.TD0 >= 0 && costD == ev.SlowD[i];
						var slowR = outerR == ev.TR1 && ev.TR0 >= 0 && costR == ev.SlowR[j];
						var from = slowD ? ev.TD1 : outerD;
						var to = slowR ? ev.TR0 : outerR;
						cost += TieCost(ev, tie, from, i, j, to, bottom);
					}

					if (cost < best.SumOfSquares)
					{
						best.SumOfSquares = cost;
						best.O1 = withD ? outerD : i;
						best.I = i;
						best.J = j;
						best.O2 = withR ? outerR : j;
					}
				}
			}
			return best;
		}

		/// <summary>
		/// Separation of a level from the bottom in standard errors of the difference of two means:
		/// with noise 0.02, 4 level points and 16 bottom points the error is 0.0112, so the level
		/// must be at least 0.067 above.
		/// </summary>
		private static bool SlowLevelClear(Event ev, double level, int n, double bottom, int nBottom)
		{
			if (n <= 0 || nBottom <= 0) return false;
			return (level - bottom) / (ev.InsideNoise * Math.Sqrt(1.0 / n + 1.0 / nBottom)) >= MIN_SLOW_EDGE_SEPARATION;
		}

		/// <summary>
		/// Returns false only for Required when the middle is unusable. Optional takes the middle
		/// when it lowers the cost by MIN_DELTA_CHI_SQUARE_STEP variances: with 50σ² without and
		/// 30σ² with, the gain of 20 takes it.
		/// </summary>
		private static bool PickSide(Side side, double noMiddle, double middle, bool middleAboveBottom, double sigma2, out double cost, out bool withMiddle)
		{
			var possible = !double.IsInfinity(middle) && middleAboveBottom;
			switch (side)
			{
				case Side.None:
					withMiddle = false;
					break;
				case Side.Required:
					withMiddle = true;
					if (!possible)
					{
						cost = double.PositiveInfinity;
						return false;
					}
					break;
				default:
					withMiddle = possible && (noMiddle - middle) / sigma2 >= MIN_DELTA_CHI_SQUARE_STEP;
					break;
			}
			cost = withMiddle ? middle : noMiddle;
			return true;
		}

		// A bottom clearly below zero with a middle level nearer zero than it.
		private static bool BelowZeroBottom(Event ev, double bottom, int n, double lowestMiddle)
		{
			if (!(bottom < 0) || n <= 0 || !(ev.InsideNoise > 0) || double.IsInfinity(lowestMiddle)) return false;
			if (-bottom / (ev.InsideNoise / Math.Sqrt(n)) <= MAX_BOTTOM_BELOW_ZERO_SIGMA) return false;
			return Math.Abs(lowestMiddle) < -bottom;
		}

		/// <summary>
		/// The same test as BelowZeroBottom on the described result, using the lower of the middle
		/// fluxes present.
		/// </summary>
		private static bool BottomBelowZero(Event ev, DoubleStarFitResult result)
		{
			if (!(result.BottomFlux < 0) || result.BottomPoints <= 0 || !(ev.InsideNoise > 0)) return false;
			if (-result.BottomFlux / (ev.InsideNoise / Math.Sqrt(result.BottomPoints)) <= MAX_BOTTOM_BELOW_ZERO_SIGMA) return false;
			var lowest = double.PositiveInfinity;
			if (!double.IsNaN(result.FirstMiddleFlux)) lowest = Math.Min(lowest, result.FirstMiddleFlux);
			if (!double.IsNaN(result.SecondMiddleFlux)) lowest = Math.Min(lowest, result.SecondMiddleFlux);
			return !double.IsInfinity(lowest) && Math.Abs(lowest) < -result.BottomFlux;
		}

		/// <summary>
		/// Only Found, Pattern and Reason change; the measured values stay in the result.
		/// </summary>
		private static DoubleStarFitResult Dismiss(DoubleStarFitResult result, string reason)
		{
			result.Found = false;
			result.Pattern = DoubleStarPattern.None;
			result.Reason = reason;
			return result;
		}

		/// <summary>
		/// Fills the result from a division. It first measures the gain over the edge model, then
		/// sets levels, recovery and separations from the discrete split, refines the edges,
		/// recomputes the arrangement from the refined levels, and derives each star's times and
		/// shares. Found is set last.
		/// </summary>
		private static void Describe(Event ev, OccultationEventFitResult fit, Division div, DoubleStarHint hint, DoubleStarFitResult result, bool withPhysical = true, bool withErrors = true)
		{
			var valid = ev.Valid;
			var sigma = ev.Sigma;
			var unit = ev.Unit;
			var n1 = div.I - div.O1;
			var n2 = div.O2 - div.J;

			var gradual = OccultationGradualFit.ChosenFit(fit);
			// With no gradual fit, the edge model is hard edges at the fit's positions with its
			// bottom flux.
			var edgeModel = gradual != null
				? EdgeModelSumOfSquares(ev, gradual.BottomFlux, fit.DPosition, fit.DWidth, fit.RPosition, fit.RWidth, gradual.Profile, gradual.StarToFresnelRatio)
				: EdgeModelSumOfSquares(ev, fit.BottomFlux, fit.DPosition, 0, fit.RPosition, 0, TransitionProfile.StellarDisk, 0);
			// When the division reaches outside the box, a single slow edge on each side is also
			// tried, and the better model is the one to beat.
			if (div.O1 < ev.BoxFrom || div.O2 > ev.BoxTo)
				edgeModel = Math.Min(edgeModel, SlowEdgesSumOfSquares(ev, div));
			result.DeltaChiSquareOverEdgeModel = (edgeModel - div.SumOfSquares) / (sigma * sigma);

			var bottom = ev.Mean(div.I, div.J);
			var mid1 = div.FirstMiddle ? ev.Mean(div.O1, div.I) : double.NaN;
			var mid2 = div.SecondMiddle ? ev.Mean(div.J, div.O2) : double.NaN;

			result.BaselineFlux = result.BaselineBefore = ev.Before;
			result.BaselineAfter = ev.After;
			result.BottomFlux = bottom;
			result.FirstMiddleFlux = mid1;
			result.SecondMiddleFlux = mid2;
			result.FirstMiddlePoints = n1;
			result.BottomPoints = div.J - div.I;
			result.SecondMiddlePoints = n2;

			// Recovery is the share of the drop a middle keeps back: a middle at 80 between a
			// bottom of 0 and full light of 100 recovers 0.8, which Run then treats as two events.
			var recoveryD = div.FirstMiddle ? (mid1 - bottom) / (ev.Before - bottom) : 0;
			var recoveryR = div.SecondMiddle ? (mid2 - bottom) / (ev.After - bottom) : 0;
			result.Recovery = Math.Max(recoveryD, recoveryR);

			// Each middle is measured against its nearer neighbour in standard errors of its mean;
			// double.MaxValue remains when there is no middle.
			var separation = double.MaxValue;
			if (div.FirstMiddle)
				separation = Math.Min(separation, Math.Min(mid1 - bottom, ev.Before - mid1) / (sigma / Math.Sqrt(n1)));
			if (div.SecondMiddle)
				separation = Math.Min(separation, Math.Min(mid2 - bottom, ev.After - mid2) / (sigma / Math.Sqrt(n2)));
			result.MiddleSeparationSigma = separation;

			if (div.FirstMiddle && div.SecondMiddle)
			{
				SetDeviations(result, mid1, mid2, bottom, n1, n2, sigma);
				if (hint == DoubleStarHint.Nested)
					result.Pattern = DoubleStarPattern.Nested;
				else if (hint == DoubleStarHint.Overlapping)
					result.Pattern = DoubleStarPattern.Overlapping;
				else
					result.Pattern = result.NestedDeviation <= result.OverlappingDeviation ? DoubleStarPattern.Nested : DoubleStarPattern.Overlapping;
			}
			else
				result.Pattern = div.FirstMiddle ? DoubleStarPattern.StepAtD : DoubleStarPattern.StepAtR;

			// A window index maps to a time halfway between the neighbouring valid points, or half
			// an exposure beyond the first or last point of the curve.
			double Boundary(int k)
			{
				var index = ev.WindowStart + k;
				if (index <= 0) return valid[0].Time - unit / 2;
				if (index >= valid.Length) return valid[valid.Length - 1].Time + unit / 2;
				return (valid[index - 1].Time + valid[index].Time) / 2;
			}

			result.OuterD = Boundary(div.O1);
			result.OuterR = Boundary(div.O2);
			result.BottomFrom = Boundary(div.I);
			result.BottomTo = Boundary(div.J);
			result.DAError = result.RAError = result.DBError = result.RBError = unit / 2;

			// The nested hint lets Refine fit one shared level for both middles.
			Refine(ev, ev.WindowStart + div.O1, ev.WindowStart + div.O2 - 1, hint == DoubleStarHint.Nested, result, withErrors);

			if (result.Pattern == DoubleStarPattern.Nested || result.Pattern == DoubleStarPattern.Overlapping)
			{
				if (result.FirstMiddlePoints > 0 && result.SecondMiddlePoints > 0)
				{
					SetDeviations(result, result.FirstMiddleFlux, result.SecondMiddleFlux, result.BottomFlux, result.FirstMiddlePoints, result.SecondMiddlePoints, sigma);
					// An explicit hint keeps its pattern, and an ambiguous ordering keeps the one
					// chosen before refining.
					if (!result.OrderingAmbiguous && hint == DoubleStarHint.Auto)
						result.Pattern = result.NestedDeviation <= result.OverlappingDeviation ? DoubleStarPattern.Nested : DoubleStarPattern.Overlapping;
				}
			}

			AssignComponents(result);
			if (withPhysical)
				RefinePhysical(ev, fit, result);
			result.Found = true;
		}

		/// <summary>
		/// Runs only for a physical profile with valid parameters. It scales the Fresnel ratio for
		/// the fainter star, refits the four edges at each trial tau, keeps the best tau and light
		/// share, and overwrites the result's times, errors, shares and middle levels. Any failed
		/// check leaves the result as Describe made it.
		/// </summary>
		private static void RefinePhysical(Event ev, OccultationEventFitResult fit, DoubleStarFitResult result)
		{
			var gradual = OccultationGradualFit.ChosenFit(fit);
			if (gradual == null || gradual.Profile != TransitionProfile.Physical || gradual.PhysicalParameters == null || !gradual.PhysicalParameters.IsValid)
				return;

			var parameters = gradual.PhysicalParameters;
			// GetTauRange, given the event's duration, bounds the tau search; a range that is not
			// positive ends the refinement.
			var tauRange = parameters.GetTauRange(result.OuterR - result.OuterD);
			if (!(tauRange.Max > 0) || !(tauRange.Min > 0)) return;

			var ratio = Math.Max(0, parameters.StarToFresnelRatio);
			var fractionA = Math.Max(0, result.FractionA);
			var fractionB = Math.Max(0, result.FractionB);
			var ratioA = ratio;
			var ratioB = ratio;
			// The fainter star gets the common ratio scaled by the square root of the flux ratio:
			// shares of 0.8 and 0.2 give it half the ratio.
			if (fractionA > 0 && fractionB > 0)
			{
				if (fractionA >= fractionB)
					ratioB = ratio * Math.Sqrt(fractionB / fractionA);
				else
					ratioA = ratio * Math.Sqrt(fractionA / fractionB);
			}

			var model = new PhysicalPair
			{
				ProfileA = PhysicalEdgeProfile.For(ratioA),
				ProfileB = PhysicalEdgeProfile.For(ratioB),
				Before = ev.Before,
				After = ev.After,
				Bottom = result.BottomFlux,
				TieD = result.Pattern == DoubleStarPattern.StepAtR,
				TieR = result.Pattern == DoubleStarPattern.StepAtD,
				Pattern = result.Pattern
			};

			var unit = ev.Unit;
			var sigma2 = ev.Sigma * ev.Sigma;
			// Points are taken from three exposures plus the reach of the widest diffraction
			// pattern beyond the outermost edges; fewer than four stop the refinement.
			var margin = 3 * unit + tauRange.Max * (3 + Math.Max(ratioA, ratioB) / 2);
			var from = Math.Min(result.DA, result.DB) - margin;
			var to = Math.Max(result.RA, result.RB) + margin;
			model.Points = ev.Valid.Where(p => p.Time >= from && p.Time <= to).ToArray();
			if (model.Points.Length < 4) return;

			var start = new[] { result.DA, result.RA, result.DB, result.RB };
			double[] FitEdges(double tau)
			{
				var edges = (double[])start.Clone();
				model.FitEdges(edges, start, tau, unit);
				return edges;
			}

			bool beyond;
			// Each trial tau is scored after refitting every free edge from the same start, so the
			// tau search sees the best edges for that tau.
			var tauFit = OccultationGradualFit.FitTau(t => model.SumOfSquares(FitEdges(t), t), tauRange, sigma2, unit, out beyond);
			var fitted = FitEdges(tauFit);
			double fraction;
			var best = model.SumOfSquares(fitted, tauFit, out fraction);
			// The share of star A must lie strictly between 0 and 1 and the drop must be positive,
			// or nothing is written.
			if (double.IsInfinity(best) || fraction <= 0 || fraction >= 1 || ev.Before <= model.Bottom) return;

			var lightA = fraction * (ev.Before - model.Bottom);
			var lightB = (1 - fraction) * (ev.Before - model.Bottom);
			// Refitting the edges at tau 0 gives the instant-edge fit that the physical gain is
			// measured against.
			var instant = model.SumOfSquares(FitEdges(0), 0);
			// An edge may move until the sum of squares rises by one baseline variance, a
			// chi-square rise of one.
			var errors = model.EdgeErrors(fitted, start, tauFit, unit, best + sigma2);

			result.Physical = true;
			result.Tau = tauFit;
			result.TauBeyondExpected = beyond;
			result.StarToFresnelA = model.ProfileA.StarToFresnelRatio;
			result.StarToFresnelB = model.ProfileB.StarToFresnelRatio;
			result.LightA = lightA;
			result.LightB = lightB;
			result.DeltaChiSquarePhysicalOverInstant = (instant - best) / sigma2;
			result.DA = fitted[0];
			result.DAError = errors[0];
			result.RA = fitted[1];
			result.RAError = errors[1];
			result.DB = model.TieD ? fitted[0] : fitted[2];
			result.DBError = model.TieD ? errors[0] : errors[2];
			result.RB = model.TieR ? fitted[1] : fitted[3];
			result.RBError = model.TieR ? errors[1] : errors[3];
			result.OuterD = Math.Min(result.DA, result.DB);
			result.BottomFrom = Math.Max(result.DA, result.DB);
			result.BottomTo = Math.Min(result.RA, result.RB);
			result.OuterR = Math.Max(result.RA, result.RB);
			result.FractionA = fraction;
			result.FractionB = 1 - fraction;
			// Shares of 0.8 and 0.2 give −2.5·log10(0.25) ≈ 1.51 magnitudes.
			result.MagnitudeDifference = -2.5 * Math.Log10(result.FractionB / result.FractionA);

			var dropBefore = ev.Before - model.Bottom;
			var dropAfter = ev.After - model.Bottom;
			// During the first middle only A is hidden, so B's share of the drop remains. During
			// the second middle the star that reappeared first is visible: A when RA < RB.
			result.FirstMiddleFlux = result.BottomFrom > result.OuterD ? model.Bottom + result.FractionB * dropBefore : double.NaN;
			result.BottomFlux = model.Bottom;
			result.SecondMiddleFlux = result.OuterR > result.BottomTo
				? model.Bottom + (result.RA < result.RB ? result.FractionA : result.FractionB) * dropAfter
				: double.NaN;
		}

		/// <summary>
		/// Rebuilds the pair model from the stored result and returns the exposure-averaged light
		/// at the time, or NaN when there is no physical fit.
		/// </summary>
		public static double ModelLight(DoubleStarFitResult ds, double time, double exposure)
		{
			if (ds == null || !ds.Physical) return double.NaN;
			var model = new PhysicalPair
			{
				ProfileA = PhysicalEdgeProfile.For(ds.StarToFresnelA),
				ProfileB = PhysicalEdgeProfile.For(ds.StarToFresnelB),
				Before = ds.BaselineBefore,
				After = ds.BaselineAfter,
				Bottom = ds.BottomFlux
			};
			return model.Light(time, exposure, ds.DA, ds.RA, ds.DB, ds.RB, ds.Tau, ds.FractionA);
		}

		// The times at which the physical model curve is drawn: densely
		// around each edge.
		public static double[] ModelCurvePositions(DoubleStarFitResult ds)
		{
			if (ds == null || !ds.Physical) return new double[0];
			// Each distinct edge gets 241 evenly spaced times across ±reach, plus one just outside
			// each end; the reach grows with tau and the larger Fresnel ratio.
			var reach = (6 + Math.Max(ds.StarToFresnelA, ds.StarToFresnelB) / 2) * ds.Tau;
			var positions = new List<double>();
			foreach (var edge in new[] { ds.DA, ds.RA, ds.DB, ds.RB }.Distinct())
			{
				positions.Add(edge - reach - 1e-6);
				for (int k = 0; k <= 240; k++)
					positions.Add(edge - reach + 2 * reach * k / 240);
				positions.Add(edge + reach + 1e-6);
			}
			positions.Sort();
			return positions.ToArray();
		}

		// The best sum of squares of a single gradual edge each side, with
		// the edge's position and width searched around the division's middles.
		private static double SlowEdgesSumOfSquares(Event ev, Division div)
		{
			var window = ev.Window;
			var unit = ev.Unit;
			var bottom = ev.Mean(div.I, div.J);
			var middle = (div.I + div.J) / 2;
			var maxWidth = Math.Min(MAX_SLOW_EDGE_POINTS, 2 * Math.Max(div.I - div.O1, div.O2 - div.J) + 6) * unit;
			var positionStep = unit / 2;

			double Boundary(int k)
			{
				return k <= 0 ? window[0].Start : k >= window.Length ? window[window.Length - 1].End : (window[k - 1].Time + window[k].Time) / 2;
			}

			double total = 0;
			for (int side = 0; side < 2; side++)
			{
				var isD = side == 0;
				var from = isD ? 0 : middle;
				var to = isD ? middle : window.Length;
				var full = isD ? ev.Before : ev.After;
				var outer = Boundary(isD ? div.O1 : div.J);
				var inner = Boundary(isD ? div.I : div.O2);
				var firstPosition = Math.Min(outer, inner) - maxWidth / 2;
				var lastPosition = Math.Max(outer, inner) + maxWidth / 2;

				var best = double.PositiveInfinity;
				for (double width = 0; width <= maxWidth + 1e-9; width += unit)
				{
					for (var position = firstPosition; position <= lastPosition + 1e-9; position += positionStep)
					{
						double sum = 0;
						for (int k = from; k < to; k++)
						{
							var p = window[k];
							var occulted = isD
								? OccultationGradualFit.OccultedFraction(p, position, width, double.MaxValue / 4, 0, TransitionProfile.StellarDisk, 0)
								: OccultationGradualFit.OccultedFraction(p, -double.MaxValue / 4, 0, position, width, TransitionProfile.StellarDisk, 0);
							var r = p.Flux - (full - (full - bottom) * occulted);
							sum += ev.W(k) * r * r;
							// Stops summing once this trial can no longer beat the best so far.
							if (sum >= best) break;
						}
						if (sum < best) best = sum;
					}
				}
				total += best;
			}
			return total;
		}

		/// <summary>
		/// Weighted sum of squares of the window against a single occultation model; the full light
		/// switches from Before to After at the midpoint between the two edges.
		/// </summary>
		private static double EdgeModelSumOfSquares(Event ev, double bottom, double d, double dWidth, double r, double rWidth, TransitionProfile profile, double starToFresnelRatio)
		{
			var centre = (d + r) / 2;
			double sum = 0;
			for (int k = 0; k < ev.N; k++)
			{
				var p = ev.Window[k];
				var occulted = OccultationGradualFit.OccultedFraction(p, d, dWidth, r, rWidth, profile, starToFresnelRatio);
				var full = p.Time < centre ? ev.Before : ev.After;
				var residual = p.Flux - (full - (full - bottom) * occulted);
				sum += ev.W(k) * residual * residual;
			}
			return sum;
		}

		/// <summary>
		/// Shares of the drop kept by each middle. Nested expects equal shares and overlapping
		/// expects shares summing to one. Each deviation is in standard errors, from σ/(√n·drop)
		/// per share. When neither deviation reaches 2, the ordering is marked ambiguous.
		/// </summary>
		private static void SetDeviations(DoubleStarFitResult result, double mid1, double mid2, double bottomFlux, int n1, int n2, double sigma)
		{
			var dropBefore = result.BaselineBefore - bottomFlux;
			var dropAfter = result.BaselineAfter - bottomFlux;
			var share1 = (mid1 - bottomFlux) / dropBefore;
			var share2 = (mid2 - bottomFlux) / dropAfter;
			var error = sigma * Math.Sqrt(1.0 / (n1 * dropBefore * dropBefore) + 1.0 / (n2 * dropAfter * dropAfter));
			result.NestedDeviation = Math.Abs(share1 - share2) / error;
			result.OverlappingDeviation = Math.Abs(share1 + share2 - 1) / error;
			result.OrderingAmbiguous = Math.Max(result.NestedDeviation, result.OverlappingDeviation) < 2;
		}

		/// <summary>
		/// Turns the pattern and the four result times into each star's disappearance and
		/// reappearance, copying errors where an edge is shared. B's share is the kept share of the
		/// drop: averaged over both sides for nested and overlapping, with the after side taken as
		/// 1 − share for overlapping. A gets the rest.
		/// </summary>
		private static void AssignComponents(DoubleStarFitResult result)
		{
			var bottom = result.BottomFlux;
			var dropBefore = result.BaselineBefore - bottom;
			var dropAfter = result.BaselineAfter - bottom;
			var mid1 = result.FirstMiddleFlux;
			var mid2 = result.SecondMiddleFlux;
			// Refine stores the bottom-end error in RBError, so the errors are read before the
			// cases below reassign them.
			var outerDError = result.DAError;
			var bottomToError = result.RBError;
			var outerRError = result.RAError;

			switch (result.Pattern)
			{
				case DoubleStarPattern.StepAtD:
					result.DA = result.OuterD;
					result.RA = result.OuterR;
					result.DB = result.BottomFrom;
					result.RB = result.OuterR;
					result.RBError = outerRError;
					result.FractionBAtD = (mid1 - bottom) / dropBefore;
					result.FractionB = result.FractionBAtD;
					result.FractionA = 1 - result.FractionB;
					break;
				case DoubleStarPattern.StepAtR:
					result.DA = result.OuterD;
					result.RA = result.OuterR;
					result.DB = result.OuterD;
					result.RB = result.BottomTo;
					result.DBError = outerDError;
					result.FractionBAtR = (mid2 - bottom) / dropAfter;
					result.FractionB = result.FractionBAtR;
					result.FractionA = 1 - result.FractionB;
					break;
				case DoubleStarPattern.Nested:
					result.DA = result.OuterD;
					result.RA = result.OuterR;
					result.DB = result.BottomFrom;
					result.RB = result.BottomTo;
					result.FractionBAtD = (mid1 - bottom) / dropBefore;
					result.FractionBAtR = (mid2 - bottom) / dropAfter;
					result.FractionB = (result.FractionBAtD + result.FractionBAtR) / 2;
					result.FractionA = 1 - result.FractionB;
					break;
				default:
					result.DA = result.OuterD;
					result.RA = result.BottomTo;
					result.DB = result.BottomFrom;
					result.RB = result.OuterR;
					result.RAError = bottomToError;
					result.RBError = outerRError;
					result.FractionBAtD = (mid1 - bottom) / dropBefore;
					result.FractionBAtR = 1 - (mid2 - bottom) / dropAfter;
					result.FractionB = (result.FractionBAtD + result.FractionBAtR) / 2;
					result.FractionA = 1 - result.FractionB;
					break;
			}

			result.MagnitudeDifference = result.FractionA > 0 && result.FractionB > 0
				? -2.5 * Math.Log10(result.FractionB / result.FractionA)
				: double.NaN;
		}

		// Moves the edges off the point boundaries to the times that fit the
		// points best, taking the exposure of each point into account, and
		// finds how far each edge can go before the fit gets worse by one.
		private static void Refine(Event ev, int firstInside, int lastInside, bool shareMiddles, DoubleStarFitResult result, bool withErrors = true)
		{
			var valid = ev.Valid;
			var unit = ev.Unit;
			var sigma2 = ev.Sigma * ev.Sigma;
			var withFirst = result.Pattern != DoubleStarPattern.StepAtR;
			var withSecond = result.Pattern != DoubleStarPattern.StepAtD;

			var from = Math.Max(0, firstInside - EDGE_EXTEND_POINTS);
			var to = Math.Min(valid.Length - 1, lastInside + EDGE_EXTEND_POINTS);
			var window = valid.Skip(from).Take(to - from + 1).ToArray();
			var weights = ev.Weight.Skip(from).Take(window.Length).ToArray();

			var edges = new List<double>();
			var low = new List<double>();
			var high = new List<double>();
			var outerReach = EDGE_EXTEND_POINTS * unit;
			var windowFrom = window[0].Start;
			var windowTo = window[window.Length - 1].End;

			edges.Add(result.OuterD);
			low.Add(Math.Max(windowFrom, result.OuterD - outerReach));
			high.Add(result.OuterD + outerReach);

			var innerReach = INNER_EDGE_POINTS * unit;
			if (withFirst)
			{
				edges.Add(result.BottomFrom);
				low.Add(result.BottomFrom - innerReach);
				high.Add(result.BottomFrom + innerReach);
			}
			if (withSecond)
			{
				edges.Add(result.BottomTo);
				low.Add(result.BottomTo - innerReach);
				high.Add(result.BottomTo + innerReach);
			}

			edges.Add(result.OuterR);
			low.Add(result.OuterR - outerReach);
			high.Add(Math.Min(windowTo, result.OuterR + outerReach));

			var count = edges.Count;

			// User lines narrow each edge's range to the tolerance; when that misses the edge's
			// own range, the edge keeps its range.
			if (result.UserSteps != null && result.UserSteps.Length == 4)
			{
				var stepOf = new List<int> { 0 };
				if (withFirst) stepOf.Add(1);
				if (withSecond) stepOf.Add(2);
				stepOf.Add(3);
				var tolerance = USER_HINT_TOLERANCE_POINTS * unit;
				for (int k = 0; k < count; k++)
				{
					var step = result.UserSteps[stepOf[k]];
					var lo = Math.Max(low[k], step - tolerance);
					var hi = Math.Min(high[k], step + tolerance);
					if (lo > hi) continue;
					low[k] = lo;
					high[k] = hi;
					edges[k] = Math.Max(lo, Math.Min(hi, edges[k]));
				}
			}

			var minSegment = MIN_SEGMENT_POINTS * unit;
			var stride = EDGE_STEP_POINTS * unit;
			// Segments between edges map to unknown levels; nested with both middles maps the two
			// middles to one level, as [0, 1, 0].
			var levelOf = shareMiddles && withFirst && withSecond ? new[] { 0, 1, 0 } : Enumerable.Range(0, count - 1).ToArray();
			var edgeAt = edges.ToArray();

			double[] levels;
			var chi = ChiSquare(window, weights, edgeAt, ev.Before, ev.After, sigma2, levelOf, out levels);
			// A singular system (a level no exposure covers) leaves the result untouched.
			if (double.IsInfinity(chi)) return;

			double Lowest(int k) { return Math.Max(low[k], k > 0 ? edgeAt[k - 1] + minSegment : double.MinValue); }
			double Highest(int k) { return Math.Min(high[k], k < count - 1 ? edgeAt[k + 1] - minSegment : double.MaxValue); }

			for (int pass = 0; pass < 20; pass++)
			{
				var moved = false;
				for (int k = 0; k < count; k++)
				{
					var old = edgeAt[k];
					var bestAt = old;
					for (var x = Lowest(k); x <= Highest(k) + 1e-9; x += stride)
					{
						edgeAt[k] = x;
						double[] trial;
						var c = ChiSquare(window, weights, edgeAt, ev.Before, ev.After, sigma2, levelOf, out trial);
						if (c < chi - 1e-9)
						{
							chi = c;
							bestAt = x;
							levels = trial;
						}
					}
					edgeAt[k] = bestAt;
					// The search stops when no edge moved more than half a stride in a pass.
					if (Math.Abs(bestAt - old) > stride / 2) moved = true;
				}
				if (!moved) break;
			}

			// Recomputed so the levels match the final edges.
			ChiSquare(window, weights, edgeAt, ev.Before, ev.After, sigma2, levelOf, out levels);

			var errors = new double[count];
			var scan = ERROR_SCAN_POINTS * unit;
			for (int k = 0; k < count && withErrors; k++)
			{
				var at = edgeAt[k];
				var lo = at;
				var hi = at;
				// The scan stays within ERROR_SCAN_POINTS exposures and keeps the neighbouring
				// edges MIN_SEGMENT_POINTS away; with withErrors false all errors stay 0.
				var scanFrom = Math.Max(windowFrom, Math.Max(at - scan, k > 0 ? edgeAt[k - 1] + minSegment : double.MinValue));
				var scanTo = Math.Min(windowTo, Math.Min(at + scan, k < count - 1 ? edgeAt[k + 1] - minSegment : double.MaxValue));
				for (var x = scanFrom; x <= scanTo + 1e-9; x += stride)
				{
					edgeAt[k] = x;
					double[] trial;
					if (ChiSquare(window, weights, edgeAt, ev.Before, ev.After, sigma2, levelOf, out trial) <= chi + 1)
					{
						lo = Math.Min(lo, x);
						hi = Math.Max(hi, x);
					}
				}
				edgeAt[k] = at;
				errors[k] = Math.Max(stride, (hi - lo) / 2);
			}

			var index = 0;
			result.OuterD = edgeAt[index];
			result.DAError = errors[index];
			index++;
			result.BottomFrom = withFirst ? edgeAt[index] : result.OuterD;
			result.DBError = withFirst ? errors[index++] : result.DAError;
			result.BottomTo = withSecond ? edgeAt[index] : edgeAt[count - 1];
			result.RBError = withSecond ? errors[index++] : errors[count - 1];
			result.OuterR = edgeAt[count - 1];
			result.RAError = errors[count - 1];

			var level = 0;
			result.FirstMiddleFlux = withFirst ? levels[level++] : double.NaN;
			result.BottomFlux = levels[level++];
			result.SecondMiddleFlux = withSecond ? levels[level] : double.NaN;

			// Points are counted by their centre time, with each segment half-open.
			int PointsBetween(double a, double b) { return window.Count(p => p.Time >= a && p.Time < b); }

			result.FirstMiddlePoints = withFirst ? PointsBetween(result.OuterD, result.BottomFrom) : 0;
			result.BottomPoints = PointsBetween(result.BottomFrom, result.BottomTo);
			result.SecondMiddlePoints = withSecond ? PointsBetween(result.BottomTo, result.OuterR) : 0;
		}

		// The weighted chi-square of the points against full light outside
		// the edges and the best levels between them, each point split over
		// the segments its exposure covers.
		private static double ChiSquare(FluxPoint[] points, double[] pointWeights, double[] edges, double before, double after, double sigma2, int[] levelOf, out double[] levels)
		{
			var edgeCount = edges.Length;
			var segments = edgeCount - 1;
			var unknowns = levelOf.Max() + 1;
			var normal = new double[unknowns, unknowns];
			var rhs = new double[unknowns];
			var shares = new double[points.Length][];
			var fixedPart = new double[points.Length];

			for (int j = 0; j < points.Length; j++)
			{
				var p = points[j];
				var start = p.Start;
				var end = p.End;
				var length = end - start;
				var inSegment = new double[edgeCount + 1];
				if (length > 0)
				{
					for (int s = 0; s <= edgeCount; s++)
					{
						var l = s == 0 ? double.MinValue : edges[s - 1];
						var r = s == edgeCount ? double.MaxValue : edges[s];
						inSegment[s] = Math.Max(0, Math.Min(end, r) - Math.Max(start, l)) / length;
					}
				}
				else
				{
					// An exposure of zero length counts wholly in the segment holding its time; a
					// time equal to an edge belongs to the later segment.
					int v = 0;
					while (v < edgeCount && p.Time >= edges[v]) v++;
					inSegment[v] = 1;
				}

				var share = new double[unknowns];
				for (int s = 0; s < segments; s++)
					share[levelOf[s]] += inSegment[s + 1];
				shares[j] = share;
				fixedPart[j] = before * inSegment[0] + after * inSegment[edgeCount];

				var residual = p.Flux - fixedPart[j];
				var w = pointWeights[j];
				for (int x = 0; x < unknowns; x++)
				{
					rhs[x] += w * share[x] * residual;
					for (int y = 0; y < unknowns; y++)
						normal[x, y] += w * share[x] * share[y];
				}
			}

			var solution = Solve(normal, rhs);
			if (solution == null)
			{
				levels = null;
				return double.PositiveInfinity;
			}

			double chi = 0;
			for (int j = 0; j < points.Length; j++)
			{
				var model = fixedPart[j];
				for (int x = 0; x < unknowns; x++)
					model += shares[j][x] * solution[x];
				var r = points[j].Flux - model;
				chi += pointWeights[j] * r * r;
			}

			levels = new double[segments];
			for (int s = 0; s < segments; s++)
				levels[s] = solution[levelOf[s]];
			return chi / sigma2;
		}

		// Gaussian elimination with partial pivoting; null when singular.
		private static double[] Solve(double[,] a, double[] b)
		{
			var n = b.Length;
			var m = (double[,])a.Clone();
			var x = (double[])b.Clone();
			for (int col = 0; col < n; col++)
			{
				var pivot = col;
				for (int row = col + 1; row < n; row++)
					if (Math.Abs(m[row, col]) > Math.Abs(m[pivot, col])) pivot = row;
				// The pivot threshold is absolute, so it depends on the scale of the weights and
				// shares.
				if (Math.Abs(m[pivot, col]) < 1e-9) return null;

				if (pivot != col)
				{
					for (int k = 0; k < n; k++)
					{
						var t = m[col, k];
						m[col, k] = m[pivot, k];
						m[pivot, k] = t;
					}
					var tx = x[col];
					x[col] = x[pivot];
					x[pivot] = tx;
				}

				for (int row = col + 1; row < n; row++)
				{
					var factor = m[row, col] / m[col, col];
					for (int k = col; k < n; k++)
						m[row, k] -= factor * m[col, k];
					x[row] -= factor * x[col];
				}
			}
			for (int row = n - 1; row >= 0; row--)
			{
				for (int k = row + 1; k < n; k++)
					x[row] -= m[row, k] * x[k];
				x[row] /= m[row, row];
			}
			return x;
		}

		// Two stars occulted with diffraction-shaped edges; the edges are kept
		// in the order e = { DA, RA, DB, RB }.
		private class PhysicalPair
		{
			private const double Golden = 0.6180339887;

			public PhysicalEdgeProfile ProfileA;
			public PhysicalEdgeProfile ProfileB;
			public double Before;
			public double After;
			public double Bottom;
			public bool TieD;
			public bool TieR;
			public DoubleStarPattern Pattern;
			public FluxPoint[] Points;

			private double DB(double[] e)
			{
				return TieD ? e[0] : e[2];
			}

			private double RB(double[] e)
			{
				return TieR ? e[1] : e[3];
			}

			// The full light, running straight from the level before to the
			// level after across the event.
			private double Full(double time, double firstD, double lastR)
			{
				// Full light runs in a straight line from Before at the first disappearance to
				// After at the last reappearance.
				if (time <= firstD || lastR <= firstD) return Before;
				if (time >= lastR) return After;
				return Before + (After - Before) * (time - firstD) / (lastR - firstD);
			}

			public double Light(double time, double exposure, double dA, double rA, double dB, double rB, double tau, double fractionA)
			{
				var full = Full(time, Math.Min(dA, dB), Math.Max(rA, rB)) - Bottom;
				var occultedA = Occulted(ProfileA, time, exposure, dA, rA, tau);
				var occultedB = Occulted(ProfileB, time, exposure, dB, rB, tau);
				// Each star hides its own share of the drop above the bottom.
				return Bottom + full * (1 - fractionA * occultedA - (1 - fractionA) * occultedB);
			}

			public double SumOfSquares(double[] e, double tau)
			{
				double fractionA;
				return SumOfSquares(e, tau, out fractionA);
			}

			// The sum of squares with the best share of star A.
			public double SumOfSquares(double[] e, double tau, out double fractionA)
			{
				var dA = e[0];
				var rA = e[1];
				var dB = DB(e);
				var rB = RB(e);
				var firstD = Math.Min(dA, dB);
				var lastR = Math.Max(rA, rB);
				double yy = 0, yx = 0, xx = 0;
				foreach (var p in Points)
				{
					var occultedA = Occulted(ProfileA, p.Time, p.Exposure, dA, rA, tau);
					var occultedB = Occulted(ProfileB, p.Time, p.Exposure, dB, rB, tau);
					var full = Full(p.Time, firstD, lastR) - Bottom;
					var y = p.Flux - Bottom - full * (1 - occultedB);
					var x = full * (occultedB - occultedA);
					yy += y * y;
					yx += y * x;
					xx += x * x;
				}
				if (xx < 1e-12 * Math.Max(1, yy))
				{
					fractionA = 0;
					return double.PositiveInfinity;
				}
				fractionA = yx / xx;
				return yy - yx * yx / xx;
			}

			private bool InOrder(double[] e)
			{
				var dA = e[0];
				var rA = e[1];
				var dB = DB(e);
				var rB = RB(e);
				// Every edge order must keep each star's disappearance before its reappearance and
				// A's disappearance no later than B's; the pattern then fixes where A reappears
				// relative to B's edges.
				if (dA > dB || dA >= rA || dB >= rB) return false;
				switch (Pattern)
				{
					case DoubleStarPattern.Overlapping: return dB <= rA && rA <= rB;
					case DoubleStarPattern.Nested: return rB <= rA;
					case DoubleStarPattern.StepAtD: return dB <= rA;
					case DoubleStarPattern.StepAtR: return rB <= rA;
					default: return true;
				}
			}

			/// <summary>
			/// Tied edges are left out, since DB and RB read them from A's edges.
			/// </summary>
			private int[] FreeEdges()
			{
				if (TieD) return new[] { 0, 1, 3 };
				if (TieR) return new[] { 0, 1, 2 };
				return new[] { 0, 1, 2, 3 };
			}

			private static double Span(double tau, double unit)
			{
				return Math.Max(unit, 2 * tau);
			}

			/// <summary>
			/// Scores edge i moved to x with the others fixed, restoring it afterwards; an order
			/// the pattern forbids scores infinity.
			/// </summary>
			private double At(double[] e, int i, double x, double tau)
			{
				var old = e[i];
				e[i] = x;
				var value = InOrder(e) ? SumOfSquares(e, tau) : double.PositiveInfinity;
				e[i] = old;
				return value;
			}

			// Each free edge in turn: a coarse scan around its start, then a
			// golden-section search around the best of the scan.
			public void FitEdges(double[] e, double[] start, double tau, double unit)
			{
				var span = Span(tau, unit);
				var coarse = 0.2 * unit;
				var fine = EDGE_STEP_POINTS * unit;
				for (int pass = 0; pass < 10; pass++)
				{
					var moved = false;
					foreach (var i in FreeEdges())
					{
						var old = e[i];
						var bestAt = old;
						var best = At(e, i, old, tau);
						for (var x = start[i] - span; x <= start[i] + span + 1e-9; x += coarse)
						{
							var value = At(e, i, x, tau);
							if (value < best - 1e-9)
							{
								best = value;
								bestAt = x;
							}
						}

						var lo = bestAt - coarse;
						var hi = bestAt + coarse;
						var x1 = hi - Golden * (hi - lo);
						var x2 = lo + Golden * (hi - lo);
						var f1 = At(e, i, x1, tau);
						var f2 = At(e, i, x2, tau);
						while (hi - lo > fine)
						{
							if (f1 < f2)
							{
								hi = x2;
								x2 = x1;
								f2 = f1;
								x1 = hi - Golden * (hi - lo);
								f1 = At(e, i, x1, tau);
							}
							else
							{
								lo = x1;
								x1 = x2;
								f1 = f2;
								x2 = lo + Golden * (hi - lo);
								f2 = At(e, i, x2, tau);
							}
						}
						var goldenAt = f1 < f2 ? x1 : x2;
						var goldenValue = Math.Min(f1, f2);
						if (goldenValue < best - 1e-9)
						{
							best = goldenValue;
							bestAt = goldenAt;
						}

						e[i] = bestAt;
						if (Math.Abs(bestAt - old) > fine / 2) moved = true;
					}
					if (!moved) break;
				}
			}

			// How far each edge can move either way with the sum of squares
			// staying within the limit.
			public double[] EdgeErrors(double[] e, double[] start, double tau, double unit, double limit)
			{
				var reach = Span(tau, unit) + unit;
				var coarse = 0.2 * unit;
				var fine = EDGE_STEP_POINTS * unit;
				var errors = new double[4];
				foreach (var i in FreeEdges())
				{
					var at = e[i];
					var sides = new double[2];
					for (int k = 0; k < 2; k++)
					{
						double sign = k == 0 ? -1 : 1;
						double inside = 0;
						for (var x = coarse; x <= reach + 1e-9; x += coarse)
							if (At(e, i, at + sign * x, tau) <= limit) inside = x;
						var outside = inside + coarse;
						while (outside - inside > fine / 2)
						{
							var mid = (inside + outside) / 2;
							if (At(e, i, at + sign * mid, tau) <= limit)
								inside = mid;
							else
								outside = mid;
						}
						sides[k] = inside;
					}
					errors[i] = Math.Max(fine, (sides[0] + sides[1]) / 2);
				}
				if (TieD) errors[2] = errors[0];
				if (TieR) errors[3] = errors[1];
				return errors;
			}

			// The occulted fraction of a star between its disappearance d and
			// reappearance r, averaged over the exposure.
			private static double Occulted(PhysicalEdgeProfile profile, double time, double exposure, double d, double r, double tau)
			{
				double gone, back;
				if (exposure > 0)
				{
					var from = time - exposure / 2;
					var to = time + exposure / 2;
					if (tau <= 1e-9)
					{
						gone = Math.Max(0, Math.Min(1, (to - d) / exposure));
						back = Math.Max(0, Math.Min(1, (to - r) / exposure));
					}
					else
					{
						gone = 1 - tau * (profile.Integral((d - from) / tau) - profile.Integral((d - to) / tau)) / exposure;
						back = tau * (profile.Integral((to - r) / tau) - profile.Integral((from - r) / tau)) / exposure;
					}
				}
				else if (tau <= 1e-9)
				{
					gone = time < d ? 0 : time > d ? 1 : 0.5;
					back = time < r ? 0 : time > r ? 1 : 0.5;
				}
				else
				{
					gone = 1 - profile.Intensity((d - time) / tau);
					back = profile.Intensity((time - r) / tau);
				}
				return gone - back;
			}
		}
	}
}
