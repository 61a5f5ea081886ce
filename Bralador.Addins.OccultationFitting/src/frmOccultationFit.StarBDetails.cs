/*
 * Builds the per-point aperture fluxes that the Star 2 (double-star) checks need, and turns the
 * Star 2 confidence, the short-event test and the ARV test results into the detail text lines
 * shown on the form. StarBCheckInputFor reads the window around a fitted double-star event. It
 * asks m_DataProvider for aperture readings and fluxes over the frames of that window, and maps
 * them back onto the light-curve points through m_Series. The Format methods only read finished
 * result objects and shared form state such as m_Current, m_Unit and the comparison-name arrays.
 * They build strings with FormatDetailLine and the helpers here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Astro;
using Bralador.Model.Numerical;
using Bralador.Model.Video;
using System.Diagnostics;
using Bralador.SDK;
using Bralador.Model.Config;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		/// <summary>
		/// Comparisons and their names are filled before anything else, so every return path
		/// carries them. The aperture fields are set only at the very end, so an early return or an
		/// exception leaves them unset.
		/// </summary>
		private DoubleStarCheckInput StarBCheckInputFor(FluxPoint[] points, DoubleStarFitResult ds)
		{
			var slots = ShortEventTestComparisonSlots();
			var input = new DoubleStarCheckInput
			{
				Comparisons = slots.Select(i => m_ComparisonPoints[i]).ToArray(),
				ComparisonNames = slots.Select(i => m_ComparisonNames[i]).ToArray(),
				Binned = m_Processing != null && m_Processing.IsBinned,
			};

			try
			{
				// A non-positive m_Unit falls back to 1, so the 100-unit floor of the window below
				// still has a size.
				double unit = m_Unit > 0 ? m_Unit : 1;
				// The window reaches past each edge by the event's length or 100 units, whichever
				// is larger. For example, OuterD 10, OuterR 12 and unit 0.04 give max(2, 4) = 4,
				// so points from 6 to 16 are kept.
				double reach = Math.Max(ds.OuterR - ds.OuterD, 100 * unit);
				// Invalid points in the window are kept here too; only the median further down
				// filters on IsValid.
				int[] eventPoints = Enumerable.Range(0, points.Length)
					.Where(i => points[i].Time >= ds.OuterD - reach && points[i].Time <= ds.OuterR + reach).ToArray();
				if (eventPoints.Length == 0) return input;

				// With a series, a point can cover part of one frame or several frames. Floor and
				// ceiling widen it to whole frames. Without a series, the point's own FrameNo is
				// used.
				Func<int, int> firstFrameOf = i => m_Series != null ? (int)Math.Floor(m_Series.FirstFrameOf(points[i].FrameNo)) : points[i].FrameNo;
				Func<int, int> lastFrameOf = i => m_Series != null ? (int)Math.Ceiling(m_Series.LastFrameOf(points[i].FrameNo)) : points[i].FrameNo;
				// The requested frame range spans every window point, from the earliest first
				// frame to the latest last frame.
				int from = eventPoints.Min(firstFrameOf);
				int to = eventPoints.Max(lastFrameOf);

				var apertureReadings = m_DataProvider.GetApertureReadings(m_OccultedStarObjectIndex, from, to);
				// FirstOrDefault yields 0 when no reading has a positive radius. The negated test
				// below also rejects a NaN radius.
				double radius = apertureReadings == null ? 0 : apertureReadings.Select(a => a.ApertureRadius).FirstOrDefault(r => r > 0);
				if (!(radius > 0)) return input;

				// The small aperture is 60% of the measured radius, but never under 1.5 px. Radius
				// 4 gives 2.4 px, while radius 2 gives 1.5 rather than 1.2.
				double smallRadius = Math.Max(1.5, 0.6 * radius);
				// The two radii come back in request order, so Flux[0] is the small aperture and
				// Flux[1] the full one.
				var apertures = m_DataProvider.GetApertureFluxes(m_OccultedStarObjectIndex, from, to, new[] { smallRadius, radius });
				if (apertures == null || apertures.Length == 0) return input;

				// Only measured readings carrying both fluxes are kept. If a frame appears twice,
				// the later reading wins.
				var byFrame = new Dictionary<int, ApertureFluxReading>();
				foreach (var a in apertures)
					if (a.IsMeasured && a.Flux != null && a.Flux.Length == 2) byFrame[a.FrameNo] = a;

				var smallFlux = new double[points.Length];
				var flux = new double[points.Length];
				for (int i = 0; i < points.Length; i++)
				{
					// Points outside the window, or with no usable frame, stay NaN in both arrays.
					smallFlux[i] = flux[i] = double.NaN;
					if (points[i].Time < ds.OuterD - reach || points[i].Time > ds.OuterR + reach) continue;
					// Math.Max(1, ...) asks for at least one frame even when the last frame comes
					// out before the first.
					var measured = Enumerable.Range(firstFrameOf(i), Math.Max(1, lastFrameOf(i) - firstFrameOf(i) + 1)).ToList()
						.Where(byFrame.ContainsKey).ToList();
					if (measured.Count == 0) continue;
					// A point spanning several frames gets the mean of its measured frames'
					// fluxes; frames that were not measured are skipped, not counted as zero.
					smallFlux[i] = measured.Average(f => byFrame[f].Flux[0]);
					flux[i] = measured.Average(f => byFrame[f].Flux[1]);
				}

				// Star 2 through bigger apertures too: the grown sizes of up to 10 px, measured
				// only where at least two of them remain.
				var grown = DoubleStarConfidence.LARGE_APERTURE_GROWTH
					.Select(m => Math.Round(m * radius, 2)).Where(r => r <= 10).Distinct().ToArray();
				// The larger sizes are read only when at least two distinct rounded sizes of 10 px
				// or less remain.
				var bigApertures = grown.Length >= 2 ? m_DataProvider.GetApertureFluxes(m_OccultedStarObjectIndex, from, to, grown) : null;
				if (bigApertures != null && bigApertures.Length > 0)
				{
					var grownByFrame = new Dictionary<int, ApertureFluxReading>();
					foreach (var a in bigApertures)
						if (a.IsMeasured && a.Flux != null && a.Flux.Length == grown.Length) grownByFrame[a.FrameNo] = a;
					var grownFlux = new double[grown.Length][];
					// Each grown size gets its own NaN-filled per-point array.
					for (int k = 0; k < grown.Length; k++) grownFlux[k] = Enumerable.Repeat(double.NaN, points.Length).ToArray();
					for (int i = 0; i < points.Length; i++)
					{
						if (points[i].Time < ds.OuterD - reach || points[i].Time > ds.OuterR + reach) continue;
						var measured = Enumerable.Range(firstFrameOf(i), Math.Max(1, lastFrameOf(i) - firstFrameOf(i) + 1)).ToList()
							.Where(grownByFrame.ContainsKey).ToList();
						// With no measured frame, the point is left NaN for every size.
						for (int k = 0; k < grown.Length && measured.Count > 0; k++)
							grownFlux[k][i] = measured.Average(f => grownByFrame[f].Flux[k]);
					}
					// Each size's level: the median over the valid points outside the event.
					var fullPoints = eventPoints.Where(i => points[i].IsValid && (points[i].Time <= ds.OuterD - unit || points[i].Time >= ds.OuterR + unit)).ToArray();
					var grownLevel = grownFlux.Select(values =>
					{
						var v = fullPoints.Select(i => values[i]).Where(x => !double.IsNaN(x)).OrderBy(x => x).ToList();
						// A level needs at least 10 non-NaN values, otherwise it is NaN. With 11
						// sorted values the median is v[5]; with 10 it is the mean of v[4] and
						// v[5].
						return v.Count >= 10 ? (v.Count % 2 == 1 ? v[v.Count / 2] : (v[v.Count / 2 - 1] + v[v.Count / 2]) / 2) : double.NaN;
					}).ToArray();
					double share, radiusG;
					// The share is copied into the input even when no large aperture is found.
					bool found = DoubleStarConfidence.LargeApertureFor(grown, grownLevel, out share, out radiusG);
					input.LightCurveApertureShare = share;
					if (found)
					{
						// Array.IndexOf finds radiusG by exact value among the grown sizes,
						// selecting that size's per-point fluxes.
						input.LargeApertureFlux = grownFlux[Array.IndexOf(grown, radiusG)];
						input.LargeApertureRadius = radiusG;
					}
				}

				input.SmallApertureFlux = smallFlux;
				input.ApertureFlux = flux;
				input.SmallApertureRadius = smallRadius;
				input.ApertureRadius = radius;
			}
			catch (Exception ex)
			{
				// The exception is only traced. The input goes back with whatever had been set
				// before the failure.
				Trace.WriteLine(ex.ToString());
			}
			return input;
		}

		/// <summary>
		/// The outcome is chosen in order: no confidence yet, not completed, separate dips,
		/// estimate still running, full result. The estimate case stops after the headline and
		/// trial count.
		/// </summary>
		private string FormatStarBConfidence(DoubleStarFitResult ds)
		{
			// ReferenceEquals shows the stored confidence only when it was computed for this exact
			// fit result object. Otherwise the line reads "testing...".
			var conf = ReferenceEquals(m_Current.StarBConfidenceFor, ds) ? m_Current.StarBConfidence : null;
			if (conf == null)
				return FormatDetailLine("Star 2", "testing...");
			if (!conf.Completed)
				return FormatDetailLine("Star 2", "n/a - " + conf.Reason);
			// For separate dips, fixed thresholds are shown: the main dip leaving 20%, and depths
			// summing to 100% ±15%.
			if (conf.Separate)
				return FormatDetailLine("Star 2", conf.Verdict.ToString()) +
					string.Format("  Probable when the main dip leaves {0:0%}+\r\n  of the light and the depths add up to\r\n  {1:0%}±{2:0%}; Possible when the other dip\r\n  passes TOTA's tests\r\n", 0.2, 1.0, 0.15);
			bool estimated = m_Current.StarBConfidenceEstimate;
			// Spreads are times, so dividing by m_Unit expresses them in points.
			Func<double, string> pt = v => string.Format("{0:0.0} pt", v / m_Unit);
			// Math.Round(p·(K+1) − 1) recovers how many trials matched, assuming p = (n+1)/(K+1).
			// For example, p 0.05 with K 199 gives 0.05·200 − 1 = 9.
			string text = FormatDetailLine("Star 2", estimated ? "testing... (" + FormatStarBPValue(conf, true) + ")" : conf.Verdict + ", " + FormatStarBPValue(conf, false)) +
				string.Format("  noise on a single star with instant edges\r\n  makes a second star as good in {0}\r\n", conf.BeyondEveryTrial
					? "none of " + conf.Trials + " trials"
					: string.Format("{0} of {1} trials", Math.Round(conf.PValue * (conf.Trials + 1) - 1), conf.Trials));
			// While the confidence is only an estimate, the spread, edge and disappearance details
			// are not shown.
			if (estimated) return text;
			text += FormatDetailLine("  D spread", string.Format("±{0}, elsewhere {1:0%}", pt(conf.DBSpread), conf.DBElsewhere)) +
				FormatDetailLine("  R spread", string.Format("±{0}, elsewhere {1:0%}", pt(conf.RBSpread), conf.RBElsewhere)) +
				string.Format("  (Star 2 refitted on {0} light curves of the fit\r\n  and the noise; elsewhere: {1:0} points or\r\n  more from the fit)\r\n", conf.CompanionTrials, 3.0);
			if (conf.SlowEdgeFitsAsWell)
				text += string.Format("  a single star with TOTA's slow edges fits\r\n  nearly as well (Δχ² {0:0.0}): at most Possible\r\n", conf.DeltaChiSquareOverEdgeModel);
			if (conf.StepElsewhere)
				text += "  one of Star 2's steps comes out somewhere\r\n  else in a quarter of the refits or more: at\r\n  most Possible\r\n";
			// The full-disappearance section appears only when that check produced a result. An
			// unchecked one still gets a line explaining why it was not tested.
			var noise = conf.FullDisappearance;
			if (noise != null)
				text += FormatDetailLine("  Full disapp.", !noise.Checked
						? "not tested (bottom not near zero, or\r\n  no middle level of 3+ points)"
						: string.Format("bottom {0:0%}, level {1:0%} ({2} pt)\r\n  {3:0.0}σ over the bottom, {4:0.0}σ under\r\n  full; p {5:0.000}{6}", noise.BottomShare, noise.MiddleShare, noise.MiddlePoints,
							noise.TBottom, noise.TFull, noise.PValue, noise.Lifted ? " -> Possible" : string.Empty));
			return text + FormatStarBChecks(conf.Checks);
		}

		// What each Star 2 test found, and where it has already made a co-star Doubtful.
		private static string FormatStarBChecks(DoubleStarCheckResult k)
		{
			// A null checks object adds nothing to the Star 2 text.
			if (k == null) return string.Empty;
			string text = string.Empty;
			if (!k.ComparisonChecked) text += FormatDetailLine("  Clouds", "not checked (no comparison stars)");
			else text += FormatDetailLine("  Clouds", string.Format("{0} {1:0.0%} down over Star 2's\r\n  level ({2:0.0}σ),\r\n  {3:0%} of the star's drop{4}",
				k.ComparisonStar, k.ComparisonDrop, k.ComparisonSigma, double.IsNaN(k.ComparisonRatio) ? 0 : k.ComparisonRatio,
				k.FromComparison ? " -> Doubtful" : string.Empty));
			if (!k.IntegrationChecked) text += FormatDetailLine("  Integration", "no middle level an exposure long");
			else text += FormatDetailLine("  Integration", string.Format("x{0} at Star 2's {1}-frame level: {2:0.00}{3}",
				k.IntegrationInterval, k.MiddleLevelFrames, k.IntegrationScore, k.FromIntegration ? " -> Doubtful" : string.Empty));
			if (!k.ApertureChecked) text += FormatDetailLine("  Apertures", "not checked (no saved pixel areas)");
			else text += FormatDetailLine("  Apertures", string.Format("Star 2's share {0:0%} at {1:0.0} px, {2:0%} at {3:0.0} px\r\n  ({4:0.0}σ){5}",
				k.SmallApertureShare, k.SmallApertureRadius, k.ApertureShare, k.ApertureRadius, Math.Abs(k.ApertureSigma),
				k.FromAperture ? " -> Doubtful" : string.Empty));
			string larger;
			// Three cases: a NaN light-curve share means no aperture data; an unchecked large
			// aperture reports the share and whether 85% or more made the check unneeded; a
			// checked one reports its verdict and levels.
			if (double.IsNaN(k.LightCurveApertureShare))
				larger = "not checked (no saved pixel areas)";
			else if (!k.LargeApertureChecked)
				larger = string.Format("the aperture holds {0:0%} of the\r\n  light{1}", k.LightCurveApertureShare, k.LightCurveApertureShare >= 0.85 ? ": not needed" : ": not checked");
			else larger = string.Format("the aperture holds {0:0%} of the\r\n  light; at {1:0.0} px Star 2 is {2},\r\n  its level {3:0%} (here {4:0%}, {5:0.0}σ){6}",
				k.LightCurveApertureShare, k.LargeApertureRadius,
				double.IsNaN(k.LargeAperturePValue) ? "not found" : k.LargeApertureVerdict + " (p " + k.LargeAperturePValue.ToString("0.000") + ")",
				k.LargeApertureLevel, k.LargeApertureLightCurveLevel, k.LargeApertureShiftSigma,
				k.FromLargeAperture ? " -> Doubtful" : string.Empty);
			return text + FormatDetailLine("  Larger ap.", larger);
		}

		private string FormatTestFrame(int point)
		{
			// Points are shown by their frame number, with no decimals.
			return FrameOfPoint(point).ToString("0");
		}

		// Right-aligned in its holder, but never over the SNR label.
		private void PlaceShortEventTestLabel()
		{
			var holder = lblShortEventTest.Parent;
			if (holder == null) return;
			// The value label is right-aligned with a 4 px margin, but pushed right if that would
			// overlap the SNR label plus the caption. For example, SNR right 100, caption 50,
			// value 40 and holder 300 give max(157, 256) = 256, which puts the caption at 203.
			lblShortEventTestValue.Left = Math.Max(lblSnr.Right + 4 + lblShortEventTest.PreferredWidth + 3, holder.ClientSize.Width - lblShortEventTestValue.PreferredWidth - 4);
			lblShortEventTest.Left = lblShortEventTestValue.Left - lblShortEventTest.PreferredWidth - 3;
		}

		// The p is at the 1/(K+1) floor of K simulated curves: none of them went as deep.
		private static bool IsBeyondEverySimulation(ShortEventTestResult test)
		{
			// The 1e-6 relative slack lets a p computed as exactly 1/(K+1) pass despite
			// floating-point rounding. With K 999 the floor is 0.001.
			return test.Trials > 0 && test.FalseAlarmProbability <= 1.0 / (test.Trials + 1) * (1 + 1e-6);
		}

		private static string FormatPValue(ShortEventTestResult test)
		{
			double p = test.FalseAlarmProbability;
			if (IsBeyondEverySimulation(test))
				return "p<" + (1.0 / test.Trials).ToString("0.####");
			// Under 0.01, up to four decimals are kept so small p values don't print as 0.00.
			return "p " + (p < 0.01 ? p.ToString("0.000#") : p.ToString("0.00"));
		}

		private static string FormatChance(ShortEventTestResult test)
		{
			double p = test.FalseAlarmProbability;
			if (IsBeyondEverySimulation(test))
				return string.Format("  fewer than 1 in {0:#,0} chance the light curve's\r\n  noise makes a dip at least this deep anywhere\r\n  in it - deeper than all {0:#,0} simulated light\r\n  curves\r\n", test.Trials);
			string chance;
			// Chances of 50% or more are shown as a percentage instead of odds.
			if (p >= 0.5)
				chance = (100 * p).ToString("0") + "%";
			else
			{
				// the significant figure's place decides how many zeros the round keeps
				double odds = 1 / Math.Max(p, 1e-9);
				// From odds of 100 up, the step is the power of ten one below the leading digit,
				// keeping two significant figures. For p 0.00037, odds 2702.7 give step 100 and
				// round to 2700. Below 100 the odds round to a whole number. p is clamped at 1e-9.
				double step = odds >= 100 ? Math.Pow(10, Math.Floor(Math.Log10(odds)) - 1) : 1;
				chance = "1 in " + ((long)(Math.Round(odds / step) * step)).ToString();
			}
			return string.Format("  {0} chance the light curve's noise\r\n  makes a dip at least this deep anywhere in it\r\n", chance);
		}

		private string FormatDoubtfulReason(ShortEventTestResult test)
		{
			// Only a Doubtful verdict gets reasons; any other verdict yields an empty string.
			if (test.Verdict != ShortEventTestVerdict.Doubtful) return string.Empty;
			var reasons = new List<string>();
			var cause = test.DoubtfulComparison;
			if (cause != null)
			{
				// An index past the names array falls back to a 1-based "Comparison n".
				string name = cause.Index < m_ShortEventTestComparisonNames.Length
					? m_ShortEventTestComparisonNames[cause.Index] : "Comparison " + (cause.Index + 1);
				// DropsWithTheEvent picks between a shared dimming at the event and the
				// comparison's own equally unlikely dip.
				reasons.Add(ShortEventTest.DropsWithTheEvent(cause)
					? string.Format("{0} dims with\r\n  the event ({1:0}% as much as the target)", name, 100 * cause.SameTimeDropShare)
					: string.Format("{0}'s own deepest\r\n  drop is as unlikely as the event (p {1:0.0000})", name, cause.FalseAlarmProbability));
			}
			if (test.DoubtfulFromBackground)
			{
				reasons.Add(string.Format("the background rises at\r\n  the event ({0:0}% of the drop{1})",
					100 * test.EventBackgroundShare, test.Autoregressive && test.EventBackgroundShare < 0.5
						? string.Format(", {0:0.0}σ", test.EventBackgroundSigma) : string.Empty));
			}
			if (test.DoubtfulFromNormalisation)
				reasons.Add("the dip fades when\r\n  normalised by the comparison stars (see Normalised)");
			if (test.DoubtfulFromAperture)
				reasons.Add(test.ApertureOffStar
					? "the aperture was off\r\n  the star at the event (see Aperture)"
					: "every aperture was off\r\n  its star - a tracking jump (see Aperture)");
			if (test.DoubtfulFromHotPixel)
				reasons.Add("a hot pixel is on the\r\n  aperture's edge at the event (see Hot pixel)");
			// Each reason becomes its own line, so the result is empty when no flag is set.
			return string.Concat(reasons.Select(r => "  Marked Doubtful because " + r + "\r\n"));
		}

		// The p as odds, rounded to two significant figures from 1 in 100 on.
		private static string FormatOneIn(double p)
		{
			// Uses the same two-significant-figure rounding as FormatChance, but with thousands
			// separators. p 0.0123 gives odds 81.3, step 1, so "1 in 81".
			double odds = 1 / Math.Max(p, 1e-9);
			double step = odds >= 100 ? Math.Pow(10, Math.Floor(Math.Log10(odds)) - 1) : 1;
			return string.Format("1 in {0:#,0}", Math.Round(odds / step) * step);
		}

		private static string TestName(ShortEventTestResult test)
		{
			// A null test, or one that is not autoregressive, is named STE.
			return test != null && test.Autoregressive ? "ARV" : "STE";
		}

		private string FormatAutoregressiveVerdictDetails(ShortEventTestResult test)
		{
			// An incomplete test reports only its message, with no frames or p.
			if (!test.Completed)
				return "\r\n--- ARV Test (Autoregressive Evaluation) ---\r\n" + "Not run: " + test.Message + "\r\n";
			int[] eventFrames = test.EventFrames;
			// The range is taken from the first and last entries of EventFrames.
			string frameRange = FormatTestFrame(eventFrames[0]) + "-" + FormatTestFrame(eventFrames[eventFrames.Length - 1]);
			// For a successful full-disappearance fit the verdict name is left off the result
			// line, and a note says the ARV does not change the fit's confidence.
			bool closedStar = CurrentFit != null && CurrentFit.Success && CurrentFit.Verdict == OccultationEventVerdict.FullDisappearance;
			// The p's own standard error, where there is one.
			string noiseUncertainty = test.ProbabilityStandardError > 0
				? string.Format(" ± {0:0.0000}", test.ProbabilityStandardError) : string.Empty;
			// Below the simulation floor, p is printed to four decimals with its standard error
			// when that is positive. At the floor, the p< form is used instead.
			string text = "\r\n--- ARV Test (Autoregressive Evaluation) ---\r\n" +
				FormatDetailLine("Result", string.Format(closedStar ? "{0} {1}" : "{0} {1} ({2})", IsBeyondEverySimulation(test) ? FormatPValue(test) : string.Format("p {0:0.0000}{1}", test.FalseAlarmProbability, noiseUncertainty), test.Symbol, test.VerdictName)) + FormatPredictionNoteOnTest(test);
			if (closedStar)
				text += "  (a strong drop: the ARV is shown for information\r\n  and doesn't change the fit's High Confidence)\r\n";
			double p = test.FalseAlarmProbability;
			if (IsBeyondEverySimulation(test))
				text += string.Format("  fewer than 1 in {0:#,0} chance the light curve's\r\n  own slow noise makes a drop this strong, of a\r\n  similar length, anywhere in it - stronger than\r\n  all {0:#,0} simulated light curves\r\n", test.Trials);
			else
				text += string.Format("  {0} chance the light curve's own slow\r\n  noise makes a drop this strong, of a similar\r\n  length ({1}-{2} points), anywhere in it\r\n",
					p >= 0.5 ? string.Format("{0:0}%", 100 * p) : FormatOneIn(p), test.EventLengthFrom, test.EventLengthTo);
			if (test.Verdict == ShortEventTestVerdict.Doubtful)
			{
				if (test.DoubtfulComparison != null)
				{
					// Unlike FormatDoubtfulReason, an out-of-range index here falls back to "a
					// comparison star".
					string name = test.DoubtfulComparison.Index < m_ShortEventTestComparisonNames.Length
						? m_ShortEventTestComparisonNames[test.DoubtfulComparison.Index] : "a comparison star";
					text += string.Format("  Doubtful: {0} dims {1:0}% as much at the\r\n  event - a shared drop (cloud, seeing), not the star's\r\n",
						name, 100 * test.DoubtfulComparison.SameTimeDropShare);
				}
				if (test.DoubtfulFromEnsembleDrop)
					text += string.Format("  Doubtful: the comparison stars together dim {0:0}%\r\n  as much at the event - a shared drop\r\n", 100 * test.EnsembleDropShare);
				if (test.DoubtfulFromSecondDip)
					text += string.Format("  Doubtful: a further dip of a similar length at\r\n  {0}-{1} has {2:0}% of this one's F - two similar\r\n  shallow dips are the light curve's character\r\n",
						FormatTestFrame(test.SecondDipFrom), FormatTestFrame(test.SecondDipTo), 100 * test.SecondDipStrength);
				if (test.DoubtfulFromInnerEvent)
					text += string.Format("  Doubtful: the drop is the short dip's at {0}-{1} -\r\n  without those {2} points the rest of the event is\r\n  noise (p {3:0.00}; see Inner dip)\r\n",
						FormatTestFrame(test.InnerEventFrom), FormatTestFrame(test.InnerEventTo), test.InnerEventPoints, test.WithoutInnerProbability);
				if (test.DoubtfulFromInterruption)
					text += string.Format("  Doubtful: the star's light is back at the baseline at\r\n  {0}-{1} ({2} points) - two sags round a return to\r\n  the baseline; the longer piece, {3}-{4}, isn't Probable\r\n  on its own (p {5:0.000}; see Interruption)\r\n",
						FormatTestFrame(test.InterruptionFrom), FormatTestFrame(test.InterruptionTo), test.InterruptionPoints,
						FormatTestFrame(test.InterruptionPieceFrom), FormatTestFrame(test.InterruptionPieceTo), test.WithoutInterruptionProbability);
				// At half the drop or more the share alone is shown; below that the sigma is
				// added, because then significance is what makes it Doubtful.
				if (test.DoubtfulFromBackground)
					text += test.EventBackgroundShare >= 0.5
						? string.Format("  Doubtful: the background's rise over the event\r\n  makes {0:0}% of the drop\r\n", 100 * test.EventBackgroundShare)
						: string.Format("  Doubtful: the background's rise over the event\r\n  makes {0:0}% of the drop and is significant ({1:0.0}σ)\r\n", 100 * test.EventBackgroundShare, test.EventBackgroundSigma);
				if (test.DoubtfulFromAperture)
					text += test.ApertureOffStar
						? string.Format("  Doubtful: the aperture was off the star in {0} of\r\n  the event's {1} frames - the drop is the aperture's,\r\n  not the star's light\r\n", test.ApertureOffFrames, test.ApertureJudgedFrames)
						: "  Doubtful: every aperture was off its star through\r\n  the event - a tracking jump, not the star's light\r\n";
				if (test.DoubtfulFromHotPixel)
					text += string.Format("  Doubtful: a hot pixel inside the aperture in {0:0}%\r\n  of the readings round the event was inside in {1:0}%\r\n  at the event - its light leaving can make the drop\r\n", 100 * test.HotPixelInsideShareAround, 100 * test.HotPixelInsideShareAtEvent);
			}
			text += FormatDetailLine("Event frames", string.Format("{0} ({1} points, {2:0}% of the light curve)", frameRange, eventFrames.Length, 100 * test.EventShare))
				+ FormatDetailLine("Drop", string.Format("{0:0.0}% of the baseline", 100 * test.DeepestDepth));
			// With an ensemble, the drop after normalisation is taken from the first normalised
			// run depth. A noise ratio above 1 notes the extra smoothing.
			if (test.EnsembleUsed)
				text += FormatDetailLine("Tested", string.Format("the target divided by {0} comparison star{1}\r\n  combined, smoothed over {2} points",
					test.EnsembleStars, test.EnsembleStars == 1 ? "" : "s", test.EnsembleSmoothing)) +
					string.Format("  drop then {0:0.0}%; the ensemble's noise {1:0.00}x the\r\n  target's{2}\r\n", 100 * test.NormalisedRunDepths[0], test.EnsembleNoiseRatio, test.EnsembleNoiseRatio > 1 ? " (noisier: smoothed more)" : string.Empty);
			else
				text += FormatDetailLine("Tested", test.EnsembleStars == 0 ? "the raw light curve (no usable comparison star)" : "the raw light curve");
			// AR order 0 is reported as white noise; otherwise the first AR coefficient is shown
			// as the share carried from one point to the next.
			text += FormatDetailLine("Noise model", test.ArOrder == 0 ? "white (AR order 0)" : string.Format("AR({0}), a point keeps {1:0.00} of the one before", test.ArOrder, test.ArPhi1))
				+ FormatDetailLine("Box score", string.Format("{0:0.0} (F of the drop against a flat curve)", test.DropScore))
				+ (test.InnerEventPoints > 0 ? FormatDetailLine("Inner dip", string.Format("{0}-{1} ({2} points) - the Autofinder's short\r\n  event inside this one; without its points the\r\n  box score is {3:0.0}, p {4:0.00}{5}",
					FormatTestFrame(test.InnerEventFrom), FormatTestFrame(test.InnerEventTo), test.InnerEventPoints, test.WithoutInnerDropScore, test.WithoutInnerProbability,
					test.WithoutInnerProbability < 0.05 ? " - the rest\r\n  of the event stands on its own" : " - the rest\r\n  of the event is noise")) : string.Empty)
				+ FormatInterruptionCheck(test)
				+ FormatDetailLine("Trials", test.Trials.ToString("#,0") + " simulated light curves" +
				(test.RefinedAtBoundary ? string.Format(" - more run:\r\n  p within its scatter of the {0:0}% boundary", 100 * test.BoundaryRefinedAt) : string.Empty));
			// Stage-by-stage p values are listed only when the trials ran in more than one stage,
			// pairing each StageTrials count with the StageProbabilities entry at the same index.
			if (test.StageTrials.Length > 1)
				text += "  p " + string.Join(", ", test.StageTrials.Select((t, i) => string.Format("{0:0.0000} after {1:#,0}", test.StageProbabilities[i], t))) + "\r\n";
			text += FormatDetailLine("Comparisons", string.Format("{0} usable of {1}", test.UsableComparisons, test.Comparisons.Length));
			// Any comparison whose object is the normalisation star is listed as left out.
			for (int i = 0; i < m_ComparisonPoints.Length; i++)
				if (m_ComparisonObjectIndexes[i] == m_NormalisationObjectIndex)
					text += "  " + m_ComparisonNames[i] + ": the normalisation star, left out\r\n";
			foreach (var comparison in test.Comparisons)
			{
				string name = comparison.Index < m_ShortEventTestComparisonNames.Length
					? m_ShortEventTestComparisonNames[comparison.Index] : "Comparison " + (comparison.Index + 1);
				string used = comparison.Usable ? "used" : "not used";
				// A note is added only when the tick disagrees with the 0.2-5x brightness rule.
				if (comparison.Usable != comparison.UsableByBrightness)
					used += comparison.Usable ? " (ticked; outside 0.2-5x)" : " (unticked)";
				text += string.Format("  {0}: {1:0.00}x, {2}\r\n", name, comparison.BrightnessRatio, used);
				// A NaN drop share means none was measured for that comparison, so no line is
				// written.
				if (!double.IsNaN(comparison.SameTimeDropShare))
					text += string.Format("    dims {0:0}% as much as the target at the event\r\n", 100 * comparison.SameTimeDropShare);
			}
			if (!double.IsNaN(test.EnsembleDropShare))
				text += string.Format("  together: {0:0}% as much as the target\r\n", 100 * test.EnsembleDropShare);
			if (!double.IsNaN(test.EventBackgroundShare))
				text += FormatDetailLine("Background", string.Format("its rise over the event is {0:0}% of the drop{1}",
					100 * test.EventBackgroundShare, double.IsNaN(test.EventBackgroundSigma) ? string.Empty : string.Format(" ({0:+0.0;-0.0}σ of its mean)", test.EventBackgroundSigma)));
			// A second dip under 50% of this event's F is listed with a note that it falls short
			// of the Doubtful threshold.
			if (test.SecondDipStrength > 0)
				text += FormatDetailLine("Second dip", string.Format("{0}-{1}, {2:0}% of this event's F{3}", FormatTestFrame(test.SecondDipFrom), FormatTestFrame(test.SecondDipTo),
					100 * test.SecondDipStrength, test.SecondDipStrength >= 0.5 ? string.Empty : string.Format(" (under\r\n  the {0:0}% that makes the event Doubtful)", 50)));
			// The aperture details close the ARV section.
			return text + FormatApertureDetails(test);
		}
	}
}
