/*
 * Measures whether a dip seen in the target between two frames also appears in other stars, and
 * builds normalised target light curves that divide out changes shared with another star.
 * CheckEventInOtherStars compares the mean light inside and outside the event window through
 * InsideOutside. IsUsable and CanBeChecked screen stars by their valid points. Normalise combines
 * ComputeFactors, which scales each point back to a reference level, with FindFadedPoints, which
 * invalidates points where the comparison star has nearly vanished. EvaluateOptions tries every
 * star with each recommended method, fits the event in each result and ranks the options by fit
 * success and Wander.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// LinearFit and FrameByFrame have fixed values, and the averaging methods follow as 2 to 6;
	/// AverageWindowOf maps each method to its window.
	/// </summary>
	public enum NormalisationMethod
	{
		LinearFit = 0,
		FrameByFrame = 1,
		Average4Frame,
		Average8Frame,
		Average16Frame,
		Average32Frame,
		Average64Frame
	}

	/// <summary>
	/// Checks whether an event seen in the target also shows in other stars,
	/// and normalises the target's light curve by the light of another star.
	/// </summary>
	public static class LightCurveNormalisation
	{
		/// <summary>
		/// How many standard errors another star's dip has to reach to count
		/// towards cloud.
		/// </summary>
		public const double MIN_CLOUD_SIGNIFICANCE = 10.0;

		/// <summary>
		/// The share of the target's depth another star's dip has to reach to
		/// count towards cloud.
		/// </summary>
		public const double MIN_CLOUD_DEPTH_RATIO = 0.2;

		/// <summary>
		/// The number of points a light curve is averaged over in blocks before
		/// it is checked for being usable.
		/// </summary>
		private const int BLOCK = 51;

		/// <summary>
		/// IsUsable rejects a star with fewer valid points than this.
		/// </summary>
		private const int MIN_VALID_POINTS = 100;

		/// <summary>
		/// CanBeChecked needs at least this many valid points before a star is compared in the
		/// cloud check.
		/// </summary>
		public const int MIN_CHECK_POINTS = 30;

		/// <summary>
		/// A point is taken as faded when the local mean of the star's light is
		/// at or below this share of its median.
		/// </summary>
		public const double FADED_FRACTION = 0.25;

		/// <summary>
		/// Half the width of the window the local mean is taken over.
		/// </summary>
		public const int FADED_MEAN_HALF_WIDTH = 2;

		/// <summary>
		/// A star faded for more than this share of the points is reported.
		/// </summary>
		public const double FADED_WARNING_FRACTION = 0.1;

		/// <summary>
		/// The number of points in each block the wander is measured over.
		/// </summary>
		public const int WANDER_BLOCK = 8;

		/// <summary>
		/// These are the methods EvaluateOptions tries for each star; LinearFit and FrameByFrame
		/// are not among them.
		/// </summary>
		public static readonly NormalisationMethod[] RECOMMENDED_METHODS = new NormalisationMethod[]
		{
			NormalisationMethod.Average4Frame,
			NormalisationMethod.Average8Frame,
			NormalisationMethod.Average16Frame,
			NormalisationMethod.Average32Frame,
			NormalisationMethod.Average64Frame
		};

		/// <summary>
		/// Returns with no stars and LooksLikeCloud false when the target lacks enough points
		/// inside or outside the window, or when its outside mean is zero. Example: target inside
		/// 600 and outside 1000 gives depth 0.4. A star with inside 900, outside 1000 and noise 50
		/// over 25 inside points has depth 0.1, significance 100 / (50 / 5) = 10 and depth ratio
		/// 0.25, so that star alone marks the event as cloud.
		/// </summary>
		public static CloudCheckResult CheckEventInOtherStars(FluxPoint[] target, IEnumerable<OtherStar> others, int fromFrame, int toFrame)
		{
			CloudCheckResult result = new CloudCheckResult
			{
				FromFrame = fromFrame,
				ToFrame = toFrame
			};

			double inside, outside, noise;
			int insideCount;
			if (!InsideOutside(target, fromFrame, toFrame, out inside, out outside, out noise, out insideCount)
				|| outside == 0)
				return result;

			result.TargetDepth = 1 - inside / outside;

			foreach (OtherStar star in others)
			{
				// Stars with too few valid points, no measurable window, or a non-positive outside
				// mean or noise are left out rather than counted as not dimming.
				if (!CanBeChecked(star.Points))
					continue;
				if (!InsideOutside(star.Points, fromFrame, toFrame, out inside, out outside, out noise, out insideCount))
					continue;
				if (outside <= 0 || noise <= 0)
					continue;

				// Significance is the drop in light measured in standard errors of the inside
				// mean.
				EventInOtherStar found = new EventInOtherStar
				{
					Star = star,
					Depth = 1 - inside / outside,
					Significance = (outside - inside) / (noise / Math.Sqrt(insideCount))
				};

				// A target of zero depth gives NaN, which fails the cloud test below for every
				// star.
				found.DepthRatio = result.TargetDepth != 0 ? found.Depth / result.TargetDepth : double.NaN;
				result.Stars.Add(found);
			}

			result.Stars = result.Stars.OrderByDescending(s => s.Significance).ToList();
			result.LooksLikeCloud = result.Stars.Any(s => s.Significance >= MIN_CLOUD_SIGNIFICANCE && s.DepthRatio >= MIN_CLOUD_DEPTH_RATIO);
			return result;
		}

		public static bool CanBeChecked(FluxPoint[] points)
		{
			if (points == null)
				return false;

			return points.Count(p => p.IsValid) >= MIN_CHECK_POINTS;
		}

		/// <summary>
		/// A star is usable for normalisation when it has enough valid points and
		/// none of its block averages drops far below their median.
		/// </summary>
		public static bool IsUsable(FluxPoint[] points)
		{
			// Invalid points are dropped before blocking, so a block spans consecutive valid
			// points, not consecutive frames.
			double[] fluxes = points.Where(p => p.IsValid).Select(p => p.Flux).ToArray();
			if (fluxes.Length < MIN_VALID_POINTS)
				return false;

			var blocks = new List<double>();
			// Only whole blocks of 51 are averaged, and the remainder is ignored: 150 valid points
			// give two blocks, covering points 0 to 101.
			for (int i = 0; i + BLOCK <= fluxes.Length; i += BLOCK)
				blocks.Add(fluxes.Skip(i).Take(BLOCK).Average());

			if (blocks.Count == 0)
				blocks.Add(fluxes.Average());

			// For even counts the upper middle block is the median. A star passes only if that
			// median is positive and every block reaches 0.2 of it, so a single deeply dimmed
			// block rejects the star.
			double median = blocks.OrderBy(b => b).ElementAt(blocks.Count / 2);
			return median > 0 && blocks.All(b => b >= MIN_CLOUD_DEPTH_RATIO * median);
		}

		public static int AverageWindowOf(NormalisationMethod method)
		{
			switch (method)
			{
				case NormalisationMethod.FrameByFrame:
					return 1;
				case NormalisationMethod.Average4Frame:
					return 4;
				case NormalisationMethod.Average8Frame:
					return 8;
				case NormalisationMethod.Average16Frame:
					return 16;
				case NormalisationMethod.Average32Frame:
					return 32;
				case NormalisationMethod.Average64Frame:
					return 64;
				default:
					return 0;
			}
		}

		public static string NameOf(NormalisationMethod method)
		{
			switch (method)
			{
				case NormalisationMethod.LinearFit:
					return "Linear Fit";
				case NormalisationMethod.FrameByFrame:
					return "Data Point per Data Point";
				default:
					return string.Format("{0} Data Points Average", AverageWindowOf(method));
			}
		}

		/// <summary>
		/// Returns one multiplier per point that brings the comparison star's light back to a
		/// reference level; multiplying the target by these divides out changes the two stars
		/// share. positions and isValid are read at the same indices as values.
		/// </summary>
		public static double[] ComputeFactors(NormalisationMethod method, double[] positions, double[] values, bool[] isValid, bool binned)
		{
			int count = values.Length;
			double[] factors = new double[count];

			// The fitted line's value at the first position is the reference, so a line falling
			// from 1000 to 800 gives factors rising from 1 to 1.25.
			if (method == NormalisationMethod.LinearFit)
			{
				LinearRegression regression = new LinearRegression();
				for (int i = 0; i < count; i++)
				{
					if (isValid[i])
						regression.AddDataPoint(positions[i], values[i]);
				}
				regression.Solve();

				double reference = count > 0 ? regression.ComputeY(positions[0]) : 0;
				for (int i = 0; i < count; i++)
					factors[i] = reference / regression.ComputeY(positions[i]);

				return factors;
			}

			// The window covers offsets from -window/2 to +window/2, so Average4Frame averages up
			// to five points around each point and FrameByFrame uses only the point itself.
			// Invalid and out-of-range neighbours are skipped.
			int window = AverageWindowOf(method);
			double[] averages = new double[count];
			for (int i = 0; i < count; i++)
			{
				double sum = 0;
				int used = 0;
				for (int offset = -window / 2; offset <= window / 2; offset++)
				{
					int idx = i + offset;
					if (idx >= 0 && idx < count && isValid[idx])
					{
						sum += values[idx];
						used++;
					}
				}
				// NaN marks a point with no valid neighbour, and such a point gets factor 1 below.
				averages[i] = used == 0 ? double.NaN : sum / used;
			}

			double referenceAverage = 0;
			// Binned curves take the first defined average as the reference. Unbinned curves take
			// the median of the first three, so one outlying early value does not set the level.
			// With fewer than three defined averages the reference stays 0 and every factor is 1.
			if (binned)
			{
				referenceAverage = averages.FirstOrDefault(x => !double.IsNaN(x));
			}
			else
			{
				List<double> firstAverages = averages.Where(x => !double.IsNaN(x)).Take(3).ToList();
				if (firstAverages.Count == 3)
				{
					firstAverages.Sort();
					referenceAverage = firstAverages[1];
				}
			}

			// Example: a reference of 1000 and a local average of 800 give a factor of 1.25.
			for (int i = 0; i < count; i++)
				factors[i] = referenceAverage == 0 || double.IsNaN(averages[i]) ? 1 : referenceAverage / averages[i];

			return factors;
		}

		/// <summary>
		/// Marks points where the star's light nearly vanishes, so the target is not divided by a
		/// near-zero level there. Each point's mean is taken over up to five valid points centred
		/// on it, and the median of these means serves as the star's usual level.
		/// </summary>
		public static bool[] FindFadedPoints(double[] values, bool[] isValid)
		{
			int count = values.Length;
			bool[] faded = new bool[count];
			if (count == 0)
				return faded;

			int halfWidth = FADED_MEAN_HALF_WIDTH;
			double[] means = new double[count];
			for (int i = 0; i < count; i++)
			{
				double sum = 0;
				int used = 0;
				for (int j = Math.Max(0, i - halfWidth); j <= Math.Min(count - 1, i + halfWidth); j++)
				{
					if (isValid[j])
					{
						sum += values[j];
						used++;
					}
				}
				means[i] = used == 0 ? double.NaN : sum / used;
			}

			double[] sorted = means.Where(m => !double.IsNaN(m)).OrderBy(m => m).ToArray();
			double median = sorted.Length != 0 ? sorted[sorted.Length / 2] : 0;
			// An empty or non-positive median leaves every point unmarked.
			if (median <= 0)
				return faded;

			// A faded mean marks its whole window, not only its centre point.
			for (int i = 0; i < count; i++)
			{
				if (!double.IsNaN(means[i]) && means[i] <= FADED_FRACTION * median)
				{
					for (int j = Math.Max(0, i - halfWidth); j <= Math.Min(count - 1, i + halfWidth); j++)
						faded[j] = true;
				}
			}

			// Short gaps between faded points are taken as faded too
			int lastFaded = -1;
			// Gaps of up to five points are filled: faded points at 10 and 16 leave a gap of 5, so
			// points 11 to 15 become faded too.
			for (int i = 0; i < count; i++)
			{
				if (faded[i])
				{
					int gap = i - lastFaded - 1;
					if (lastFaded >= 0 && gap > 0 && gap <= 2 * halfWidth + 1)
					{
						for (int j = lastFaded + 1; j < i; j++)
							faded[j] = true;
					}
					lastFaded = i;
				}
			}

			return faded;
		}

		public static string FadedWarning(string starName, int fadedPoints, int dataPoints)
		{
			// The warning starts only above 10 percent: 11 faded points out of 100 give a message,
			// while 10 give null.
			if (dataPoints <= 0 || fadedPoints <= FADED_WARNING_FRACTION * dataPoints)
				return null;

			return string.Format(
				"{0} is too faint for {1:0}% of the light curve ({2} of {3} data points, below {4:0}% of its usual light) - it is not suitable to normalise by.",
				string.IsNullOrEmpty(starName) ? "The star normalised by" : starName,
				100.0 * fadedPoints / dataPoints,
				fadedPoints,
				dataPoints,
				100 * FADED_FRACTION);
		}

		/// <summary>
		/// Target and star are paired by array index, not by frame number, so both must list the
		/// same frames in the same order. Unbinned fluxes are rounded to whole numbers, and target
		/// points where the star faded become invalid. Target points beyond the star's length keep
		/// their flux unchanged.
		/// </summary>
		public static FluxPoint[] Normalise(FluxPoint[] target, FluxPoint[] star, NormalisationMethod method, bool binned)
		{
			double[] values = star.Select(p => p.Flux).ToArray();
			bool[] isValid = star.Select(p => p.IsValid).ToArray();
			// Frame numbers are the positions the LinearFit line is fitted against.
			double[] factors = ComputeFactors(method, star.Select(p => (double)p.FrameNo).ToArray(), values, isValid, binned);
			bool[] faded = FindFadedPoints(values, isValid);

			return target.Select((t, i) =>
			{
				double flux = i < factors.Length ? t.Flux * factors[i] : t.Flux;
				return t.WithFlux(binned ? flux : Math.Round(flux), t.IsValid && (i >= faded.Length || !faded[i]));
			}).ToArray();
		}

		/// <summary>
		/// The scatter of the block averages around their median, relative to
		/// the median light.
		/// </summary>
		public static double Wander(FluxPoint[] points)
		{
			// Returns positive infinity when the median valid flux is not positive or there are
			// fewer than eight valid points. Such options sort last among those with the same fit
			// outcome in EvaluateOptions.
			double[] fluxes = points.Where(p => p.IsValid).Select(p => p.Flux).ToArray();
			double median = MedianOf(fluxes);
			if (!(median > 0))
				return double.PositiveInfinity;

			var blocks = new List<double>();
			for (int i = 0; i + WANDER_BLOCK <= fluxes.Length; i += WANDER_BLOCK)
				blocks.Add(fluxes.Skip(i).Take(WANDER_BLOCK).Average());

			if (blocks.Count == 0)
				return double.PositiveInfinity;

			double blocksMedian = MedianOf(blocks);
			// Multiplying the median absolute deviation by 1.4826 estimates a standard deviation
			// from the block averages. Dividing by the median light makes this a fraction, so 0.01
			// means the block averages scatter by about one percent.
			return 1.4826 * MedianOf(blocks.Select(b => Math.Abs(b - blocksMedian))) / median;
		}

		private static double MedianOf(IEnumerable<double> values)
		{
			// For even counts this takes the upper of the two middle values.
			double[] sorted = values.OrderBy(v => v).ToArray();
			if (sorted.Length != 0)
				return sorted[sorted.Length / 2];

			return double.NaN;
		}

		/// <summary>
		/// Runs every star with every recommended method, so three stars give fifteen options. The
		/// event is located in each normalised curve, and for successful fits the edge model is
		/// applied before the verdict, SNR and D and R positions are copied. Successful fits come
		/// first, then the smallest Wander.
		/// </summary>
		public static List<NormalisationOption> EvaluateOptions(FluxPoint[] target, IEnumerable<OtherStar> others, bool binned, Action<int> reportProgressPercent = null)
		{
			List<OtherStar> stars = others.ToList();
			var options = new List<NormalisationOption>();
			int total = stars.Count * RECOMMENDED_METHODS.Length;
			int done = 0;

			foreach (OtherStar star in stars)
			{
				foreach (NormalisationMethod method in RECOMMENDED_METHODS)
				{
					FluxPoint[] normalised = Normalise(target, star.Points, method, binned);
					OccultationEventFitResult fit = OccultationEventFit.Locate(normalised, FluxStatistic.Median, null, false);

					NormalisationOption option = new NormalisationOption
					{
						Star = star,
						Method = method,
						FitSuccess = fit.Success,
						Wander = Wander(normalised)
					};

					if (fit.Success)
					{
						OccultationGradualFit.ApplyEdgeModel(normalised, fit, EdgeModelChoice.Auto, FluxStatistic.Median, null, null, null);
						option.Verdict = fit.Verdict;
						option.Snr = fit.EventSNR;
						option.D = fit.DPosition;
						option.R = fit.RPosition;
					}

					options.Add(option);

					if (reportProgressPercent != null)
					{
						done++;
						reportProgressPercent(100 * done / Math.Max(1, total));
					}
				}
			}

			return options.OrderByDescending(o => o.FitSuccess).ThenBy(o => o.Wander).ToList();
		}

		/// <summary>
		/// The mean light inside and outside the given frames, and the noise
		/// estimated from the differences of consecutive frames.
		/// </summary>
		private static bool InsideOutside(FluxPoint[] points, int fromFrame, int toFrame, out double inside, out double outside, out double noise, out int insideCount)
		{
			// The outputs stay zero whenever false is returned.
			inside = outside = noise = 0;
			insideCount = 0;

			FluxPoint[] valid = points.Where(p => p.IsValid).OrderBy(p => p.FrameNo).ToArray();
			double[] insideFluxes = valid.Where(p => p.FrameNo >= fromFrame && p.FrameNo <= toFrame).Select(p => p.Flux).ToArray();
			double[] outsideFluxes = valid.Where(p => p.FrameNo < fromFrame || p.FrameNo > toFrame).Select(p => p.Flux).ToArray();
			if (insideFluxes.Length < 2 || outsideFluxes.Length < 10)
				return false;

			inside = insideFluxes.Average();
			outside = outsideFluxes.Average();
			insideCount = insideFluxes.Length;

			var differences = new List<double>();
			// Only pairs of consecutive frame numbers give differences, so gaps left by invalid
			// points do not widen the noise, and slow trends largely cancel out.
			for (int i = 1; i < valid.Length; i++)
			{
				if (valid[i].FrameNo == valid[i - 1].FrameNo + 1)
					differences.Add(valid[i].Flux - valid[i - 1].Flux);
			}

			if (differences.Count < 2)
				return false;

			double mean = differences.Average();
			// The difference of two points with independent noise s has standard deviation s times
			// the square root of 2. The sample standard deviation of the differences is therefore
			// divided by the square root of 2 to give the noise per point.
			noise = Math.Sqrt(differences.Sum(d => (d - mean) * (d - mean)) / (differences.Count - 1) / 2);
			return true;
		}
	}
}
