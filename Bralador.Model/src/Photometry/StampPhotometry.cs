using System;
using System.Collections.Generic;

namespace Bralador.Model.Photometry
{
	/// <summary>
	/// A single near-stationary source found within a photometry stamp: its position (sub-pixel,
	/// stamp-local pixel coordinates) and fitted peak pixel value.
	/// </summary>
	public class StampSource
	{
		/// <summary>
		/// Stamp-local pixel coordinates. X indexes the first array dimension and Y the second,
		/// matching pixels[x, y].
		/// </summary>
		public double X;
		public double Y;
		public double Amplitude;
		public double Snr;            // per-source detection SNR
		public bool IsDistinctPeak;   // the source, within tolerance, sits at the local maximum of the smoothed stamp reached from its cell
	}

	/// <summary>
	/// Photometry helpers working on a fixed circular stamp: Gaussian profile, annulus background estimate,
	/// linear flux fitting, windowed centroiding and profile width fitting.
	/// </summary>
	public static class StampPhotometry
	{
		/// <summary>
		/// Equals 2*sqrt(2*ln 2). Divide a FWHM by it to get sigma, e.g. a 3-pixel FWHM gives a
		/// sigma of about 1.274.
		/// </summary>
		public const double FWHM_TO_SIGMA = 2.354820045;

		private const int MIN_BACKGROUND_PIXELS = 25;
		private const double CLIP_SIGMAS = 3.0;

		/// <summary>Normalised circular Gaussian (integrates to 1 over the plane).</summary>
		public static double Gaussian(double dx, double dy, double sigma)
		{
			// Peak value is 1/(2*pi*sigma^2), e.g. 0.159 for sigma 1, so an amplitude multiplying
			// this is the source's total flux rather than its peak height.
			return Math.Exp(-(dx*dx + dy*dy)/(2*sigma*sigma))/(2*Math.PI*sigma*sigma);
		}

		/// <summary>
		/// Local background (DN/pixel) and its clipped-mean sigma in the annulus between innerRadius and
		/// outerRadius, excluding pixels near the given sources. When the annulus holds too few pixels it is
		/// widened outward to the whole stamp; when that still holds too few, all pixels beyond half the inner
		/// radius are used without masking.
		/// </summary>
		public static double Background(double[,] pixels, bool[,] valid,
			double x0, double y0, double innerRadius, double outerRadius,
			IList<StampSource> maskedSources, double maskRadius, out double sigma, out int pixelCount)
		{
			List<double> values = new List<double>();
			CollectAnnulus(pixels, valid, x0, y0, innerRadius, outerRadius, maskedSources, maskRadius, values);
			// Each fallback discards the previous pass's values, so the result always comes from a
			// single pass.
			if (values.Count < MIN_BACKGROUND_PIXELS)
			{
				values.Clear();
				CollectAnnulus(pixels, valid, x0, y0, innerRadius, double.MaxValue, maskedSources, maskRadius, values);
			}
			if (values.Count < MIN_BACKGROUND_PIXELS)
			{
				values.Clear();
				// Last resort: no source masking and the inner radius halved. Fewer than 25 pixels
				// here still go to ClippedMean, which returns 0 with sigma 0 when nothing was
				// collected.
				CollectAnnulus(pixels, valid, x0, y0, innerRadius / 2, double.MaxValue, null, 0, values);
			}
			return ClippedMean(values, out sigma, out pixelCount);
		}

		private static void CollectAnnulus(double[,] pixels, bool[,] valid,
			double x0, double y0, double innerRadius, double outerRadius,
			IList<StampSource> maskedSources, double maskRadius, List<double> values)
		{
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			double innerRadiusSq = innerRadius*innerRadius;
			// Radii of 1e10 or more mean unbounded, so double.MaxValue is used directly instead of
			// being squared.
			double outerRadiusSq = outerRadius >= 1e10 ? double.MaxValue : outerRadius*outerRadius;
			double maskRadiusSq = maskRadius*maskRadius;
			for (int i = 0; i < width; ++i)
			{
				for (int j = 0; j < height; ++j)
				{
					if (valid != null && !valid[i, j])
						continue;

					// Distance runs from the pixel index to (x0, y0), so pixel centres sit on
					// integer coordinates.
					double r2 = (i - x0)*(i - x0) + (j - y0)*(j - y0);
					if (r2 < innerRadiusSq || r2 > outerRadiusSq)
						continue;

					// Exclude pixels around fitted sources: they would inflate the background sigma.
					bool masked = false;
					if (maskedSources != null)
					{
						for (int m = 0; m < maskedSources.Count; ++m)
						{
							double dx = i - maskedSources[m].X;
							double dy = j - maskedSources[m].Y;
							if (dx*dx + dy*dy < maskRadiusSq)
							{
								masked = true;
								break;
							}
						}
					}

					if (!masked)
						values.Add(pixels[i, j]);
				}
			}
		}

		/// <summary>
		/// Clipped mean: starts from the median and sigma = 1.4826*MAD, then repeats up to three times:
		/// recompute the mean/sigma of the values within +-3sigma of the current mean. Falls back to the
		/// standard deviation about the median when the MAD is 0. Sorts the given list.
		/// </summary>
		public static double ClippedMean(List<double> values, out double sigma, out int count)
		{
			// An empty list yields mean 0, sigma 0 and count 0. Otherwise count ends as the number
			// of values kept by the last completed clipping pass.
			count = values.Count;
			sigma = 0;
			if (count == 0)
				return 0;

			values.Sort();
			double mean = MedianOfSorted(values);

			// Robust sigma from the median absolute deviation.
			List<double> deviations = new List<double>(count);
			for (int i = 0; i < count; ++i)
				deviations.Add(Math.Abs(values[i] - mean));
			deviations.Sort();
			// 1.4826 scales the MAD to a Gaussian sigma. For example, values {1, 2, 3, 4, 100}
			// give median 3, MAD 1 and a starting sigma of 1.4826, so 100 is clipped on the first
			// pass.
			sigma = 1.4826*MedianOfSorted(deviations);

			// MAD is zero: fall back to the standard deviation about the median
			if (sigma <= 0)
			{
				double variance = 0;
				for (int i = 0; i < count; ++i)
					variance += (values[i] - mean)*(values[i] - mean);
				sigma = Math.Sqrt(variance/count);
				// All values equal: that value is returned with sigma 0.
				if (sigma <= 0)
					return mean;
			}

			for (int iter = 0; iter < 3; ++iter)
			{
				double sum = 0;
				double sumSq = 0;
				int selected = 0;
				for (int i = 0; i < values.Count; ++i)
				{
					double v = values[i];
					if (Math.Abs(v - mean) > CLIP_SIGMAS*sigma)
						continue;
					sum += v;
					sumSq += v*v;
					selected++;
				}

				// With fewer than three survivors the previous mean and sigma stand. Below this
				// point selected is at least 3, so selected - 1 never divides by zero.
				if (selected < 3)
					break;

				double newMean = sum/selected;
				// Sample standard deviation with the n/(n-1) correction. Math.Max absorbs a
				// slightly negative variance from rounding.
				double newSigma = Math.Sqrt(Math.Max(0, sumSq/selected - newMean*newMean)*selected/(selected - 1));
				count = selected;
				mean = newMean;
				// A zero spread ends clipping with the new mean but keeps the previous sigma.
				if (newSigma <= 0)
					break;
				sigma = newSigma;
			}

			return mean;
		}

		private static double MedianOfSorted(List<double> sortedValues)
		{
			int n = sortedValues.Count;
			if (n == 0)
				return Double.NaN;
			// An even count averages the two middle values, e.g. {1, 2, 3, 4} gives 2.5.
			if (n%2 != 1)
				return 0.5*(sortedValues[n/2 - 1] + sortedValues[n/2]);
			return sortedValues[n/2];
		}

		/// <summary>Median of a sequence (sorts the list); NaN for an empty sequence.</summary>
		public static double Median(IEnumerable<double> values)
		{
			List<double> list = new List<double>(values);
			list.Sort();
			return MedianOfSorted(list);
		}

		/// <summary>
		/// Background-subtracted linear least-squares flux fit for the given fixed-position sources inside the
		/// radius; false when the system is singular. firstSourceVarianceFactor receives the first diagonal
		/// element of the inverse normal matrix.
		/// </summary>
		public static bool FitFluxes(double[,] pixels, bool[,] valid, double background,
			IList<StampSource> sources, double sigma, double x0, double y0, double radius,
			out double firstSourceVarianceFactor)
		{
			int n = sources.Count;
			firstSourceVarianceFactor = Double.NaN;

			double[,] normalEq = new double[n, n];
			double[] rhs = new double[n];
			double[] value = new double[n];

			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			// Bounding box of the fit circle, clamped to the stamp. The circle test below trims
			// its corners.
			int xMin = Math.Max(0, (int)Math.Floor(x0 - radius));
			int xMax = Math.Min(width - 1, (int)Math.Ceiling(x0 + radius));
			int yMin = Math.Max(0, (int)Math.Floor(y0 - radius));
			int yMax = Math.Min(height - 1, (int)Math.Ceiling(y0 + radius));

			for (int i = xMin; i <= xMax; ++i)
			{
				for (int j = yMin; j <= yMax; ++j)
				{
					if (valid != null && !valid[i, j])
						continue;
					if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > radius*radius)
						continue;

					double d = pixels[i, j] - background;
					for (int s = 0; s < n; ++s)
						value[s] = Gaussian(i - sources[s].X, j - sources[s].Y, sigma);

					// Only the upper triangle is accumulated here. It is mirrored after the pixel
					// loop.
					for (int s = 0; s < n; ++s)
					{
						rhs[s] += value[s]*d;
						for (int t = s; t < n; ++t)
							normalEq[s, t] += value[s]*value[t];
					}
				}
			}

			for (int s = 0; s < n; ++s)
				for (int t = 0; t < s; ++t)
					normalEq[s, t] = normalEq[t, s];

			double[] unitAmplitudes = new double[n];
			// Needs at least one source. Solving against this unit vector gives the first column
			// of the inverse normal matrix, whose first element scales the noise variance into the
			// first amplitude's variance.
			unitAmplitudes[0] = 1;
			double[] amplitudes = LinearSolver.Solve(normalEq, rhs);
			double[] variances = LinearSolver.Solve(normalEq, unitAmplitudes);
			if (amplitudes == null || variances == null)
				return false;

			for (int s = 0; s < n; ++s)
				sources[s].Amplitude = amplitudes[s];
			firstSourceVarianceFactor = variances[0];
			// A non-positive variance factor also reports false, even though the amplitudes have
			// already been written.
			return firstSourceVarianceFactor > 0;
		}

		/// <summary>
		/// Intensity-weighted centroid of the residual above background (truncated Gaussian window), refined
		/// iteratively; x0/y0 receive the result when the shift drops below 0.003 pixels. wandered is set
		/// (false returned) when the window moves further than maxShift from the starting position.
		/// </summary>
		public static bool WindowedCentroid(double[,] pixels, bool[,] valid, double background,
			IList<StampSource> otherSources, double sigma, ref double x0, ref double y0, double maxShift,
			out bool wandered)
		{
			wandered = false;
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			// x0 and y0 change only on convergence. Every false return leaves them as passed in.
			double originalX = x0;
			double originalY = y0;
			double windowX = x0;
			double windowY = y0;
			double windowRadius = 3*sigma;

			for (int iteration = 0; iteration < 25; ++iteration)
			{
				int xMin = Math.Max(0, (int)Math.Floor(windowX - windowRadius));
				int xMax = Math.Min(width - 1, (int)Math.Ceiling(windowX + windowRadius));
				int yMin = Math.Max(0, (int)Math.Floor(windowY - windowRadius));
				int yMax = Math.Min(height - 1, (int)Math.Ceiling(windowY + windowRadius));

				double weightSum = 0;
				double momentX = 0;
				double momentY = 0;

				for (int i = xMin; i <= xMax; ++i)
				{
					for (int j = yMin; j <= yMax; ++j)
					{
						if (valid != null && !valid[i, j])
							continue;
						double r2 = (i - windowX)*(i - windowX) + (j - windowY)*(j - windowY);
						if (r2 > windowRadius*windowRadius)
							continue;

						double residual = pixels[i, j] - background;
						if (otherSources != null)
						{
							// Subtract the neighbouring sources' fitted Gaussians so they do not drag the centroid.
							for (int other = 0; other < otherSources.Count; ++other)
							{
								residual -= otherSources[other].Amplitude*
									Gaussian(i - otherSources[other].X, j - otherSources[other].Y, sigma);
							}
						}

						// The window Gaussian has the source's sigma, so for a Gaussian star
						// offset by delta the weighted moment sits at delta/2. The factor 2 below
						// restores the full offset.
						double weight = Math.Exp(-r2/(2*sigma*sigma))*residual;
						weightSum += weight;
						momentX += weight*(i - windowX);
						momentY += weight*(j - windowY);
					}
				}

				// No net positive residual under the window means there is no centroid, and
				// wandered stays false.
				if (weightSum <= 0)
					return false;

				double shiftX = 2*momentX/weightSum;   // +/-1-pixel cap keeps pathological windows local
				double shiftY = 2*momentY/weightSum;
				double shiftNorm = Math.Sqrt(shiftX*shiftX + shiftY*shiftY);
				if (shiftNorm > 1.0)
				{
					shiftX /= shiftNorm;
					shiftY /= shiftNorm;
				}

				windowX += shiftX;
				windowY += shiftY;

				// Drift is measured from the starting position, not the previous window, so many
				// small steps still count toward maxShift.
				if ((windowX - originalX)*(windowX - originalX) + (windowY - originalY)*(windowY - originalY) >
					maxShift*maxShift)
				{
					wandered = true;
					return false;
				}

				// Running 25 iterations without a step below 0.003 pixels also returns false with
				// wandered unset.
				if (shiftNorm < 0.003)
				{
					x0 = windowX;
					y0 = windowY;
					return true;
				}
			}

			return false;
		}

		/// <summary>Golden-section minimisation of the single-source residual sum over sigma.</summary>
		public static double FitSigma(double[,] pixels, bool[,] valid, double background,
			double x0, double y0, double radius, double minSigma, double maxSigma)
		{
			// Each step keeps the bracket in golden-ratio proportions, so one old probe is reused
			// and only one residual evaluation is needed per iteration. Shrinking by 0.618 each
			// time, a 5-pixel bracket reaches 0.002 after 17 iterations.
			const double gr = 0.6180339887;   // (sqrt(5)-1)/2
			double c = maxSigma - gr*(maxSigma - minSigma);
			double d = minSigma + gr*(maxSigma - minSigma);
			double fc = SingleSourceResiduals(pixels, valid, background, x0, y0, radius, c);
			double fd = SingleSourceResiduals(pixels, valid, background, x0, y0, radius, d);

			for (int iteration = 0; iteration < 40; ++iteration)
			{
				// The bracket midpoint is returned. Only one local minimum is found when the
				// residual is not unimodal over the starting bracket.
				if ((maxSigma - minSigma) <= 0.002)
					break;

				if (fc < fd)
				{
					maxSigma = d;
					d = c;
					fd = fc;
					c = maxSigma - gr*(maxSigma - minSigma);
					fc = SingleSourceResiduals(pixels, valid, background, x0, y0, radius, c);
				}
				else
				{
					minSigma = c;
					c = d;
					fc = fd;
					d = minSigma + gr*(maxSigma - minSigma);
					fd = SingleSourceResiduals(pixels, valid, background, x0, y0, radius, d);
				}
			}

			return 0.5*(minSigma + maxSigma);
		}

		/// <summary>Single-source linear-fit residual sum over the photometry stamp crop (only over pixels inside the radius).</summary>
		private static double SingleSourceResiduals(double[,] pixels, bool[,] valid, double background,
			double x0, double y0, double radius, double sigma)
		{
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			int xMin = Math.Max(0, (int)Math.Floor(x0 - radius));
			int xMax = Math.Min(width - 1, (int)Math.Ceiling(x0 + radius));
			int yMin = Math.Max(0, (int)Math.Floor(y0 - radius));
			int yMax = Math.Min(height - 1, (int)Math.Ceiling(y0 + radius));

			double dotProduct = 0;
			double norm = 0;
			double dataNorm = 0;

			for (int i = xMin; i <= xMax; ++i)
			{
				for (int j = yMin; j <= yMax; ++j)
				{
					if (valid != null && !valid[i, j])
						continue;
					if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > radius*radius)
						continue;

					double gaussian = Gaussian(i - x0, j - y0, sigma);
					double d = pixels[i, j] - background;
					dotProduct += gaussian*d;
					norm += gaussian*gaussian;
					dataNorm += d*d;
				}
			}

			// Written as !(norm > 0) so that a NaN norm is also caught. A window with no pixels
			// scores MaxValue, so the search moves away from that sigma.
			if (!(norm > 0))
				return Double.MaxValue;

			// Residual sum after the best single amplitude dot/norm: |d|^2 - (g.d)^2/|g|^2.
			return dataNorm - dotProduct*dotProduct/norm;
		}
	}

	/// <summary>
	/// Gaussian elimination with partial pivoting; null when the system is singular or the solution is not finite.
	/// </summary>
	internal static class LinearSolver
	{
		public static double[] Solve(double[,] matrix, double[] rhs)
		{
			int n = rhs.Length;
			// Works on a copy, so the caller's matrix and right-hand side stay unchanged. Refine
			// reuses the same rhs across damping attempts.
			double[,] augmented = new double[n, n + 1];
			for (int row = 0; row < n; ++row)
			{
				for (int col = 0; col < n; ++col)
					augmented[row, col] = matrix[row, col];
				augmented[row, n] = rhs[row];
			}

			for (int col = 0; col < n; ++col)
			{
				int pivot = col;
				for (int row = col + 1; row < n; ++row)
				{
					if (Math.Abs(augmented[row, col]) > Math.Abs(augmented[pivot, col]))
						pivot = row;
				}

				// A pivot this small counts as singular.
				if (Math.Abs(augmented[pivot, col]) < 1e-300)
					return null;

				if (pivot != col)
				{
					// Columns left of col are already zero in both rows, so the swap starts at
					// col.
					for (int k = col; k <= n; ++k)
					{
						double swap = augmented[col, k];
						augmented[col, k] = augmented[pivot, k];
						augmented[pivot, k] = swap;
					}
				}

				for (int row = col + 1; row < n; ++row)
				{
					double factor = augmented[row, col]/augmented[col, col];
					if (factor == 0)
						continue;
					for (int k = col; k <= n; ++k)
						augmented[row, k] -= factor*augmented[col, k];
				}
			}

			double[] solution = new double[n];
			for (int row = n - 1; row >= 0; --row)
			{
				double sum = augmented[row, n];
				for (int k = row + 1; k < n; ++k)
					sum -= augmented[row, k]*solution[k];
				solution[row] = sum/augmented[row, row];
				// A non-finite value during back-substitution also reports failure.
				if (Double.IsNaN(solution[row]) || Double.IsInfinity(solution[row]))
					return null;
			}

			return solution;
		}
	}

	/// <summary>
	/// Finds and fits overlapping Gaussian sources in a circular stamp: greedy matched-filter detection of
	/// up to maxSources near-stationary sources on the residual, Levenberg-Marquardt (x, y, amplitude)
	/// refinement inside the photometry radius, and removal of sources with flux &lt;= 0 or outside the radius;
	/// pairs within 0.6*sigma are merged into the earlier source by adding their amplitudes.
	/// </summary>
	public static class StampSourceFinder
	{
		private const int MAX_REFINE_ITERATIONS = 30;

		/// <summary>
		/// Finds and fits the near-stationary sources of a circular photometry stamp: greedy matched-filter
		/// detection of Gaussian templates, stopping when a candidate lands within 0.6*sigma of an already-found
		/// source, Levenberg-Marquardt position-flux refinement after each addition, and removal/merging of
		/// degenerate sources. background/noise are the last source-masked background and its clipped-mean sigma.
		/// </summary>
		public static List<StampSource> FindSources(double[,] pixels, bool[,] valid, double sigma,
			double snrThreshold, int maxSources, double x0, double y0, double radius,
			out double background, out double noise)
		{
			List<StampSource> sources = new List<StampSource>();
			// With no sources yet, every valid pixel inside the radius feeds the first background
			// estimate.
			EstimateBackground(pixels, valid, x0, y0, radius, sources, sigma, out background, out noise);
			// Zero noise would divide the matched-filter score by zero, so no detection is
			// attempted.
			if (noise <= 0)
				return sources;

			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			double[,] residual = new double[width, height];
			// Template and search window reach 3*sigma rounded up, e.g. 5 pixels for sigma 1.5.
			int matchRadius = (int)Math.Ceiling(3*sigma);

			while (sources.Count < maxSources)
			{
				// Residual of the current source set.
				for (int i = 0; i < width; ++i)
					for (int j = 0; j < height; ++j)
						residual[i, j] = pixels[i, j] - background - Model(sources, i, j, sigma);

				// Matched-filter peak detection on the residual (normalised 2D Gaussian template).
				double bestScore = 0;
				double bestAmplitude = 0;
				int bestX = -1;
				int bestY = -1;
				for (int i = 0; i < width; ++i)
				{
					for (int j = 0; j < height; ++j)
					{
						// Candidate cells lie at least 2 pixels inside the photometry radius.
						if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > (radius - 2)*(radius - 2))
							continue;

						double numerator = 0;
						double weightNorm = 0;
						for (int x = Math.Max(0, i - matchRadius); x <= Math.Min(width - 1, i + matchRadius); ++x)
						{
							for (int y = Math.Max(0, j - matchRadius); y <= Math.Min(height - 1, j + matchRadius); ++y)
							{
								if (valid != null && !valid[x, y])
									continue;

								double weight = StampPhotometry.Gaussian(x - i, y - j, sigma);
								numerator += weight*residual[x, y];
								weightNorm += weight*weight;
							}
						}

						if (weightNorm <= 0)
							continue;

						// numerator/weightNorm is the least-squares template amplitude and
						// noise/sqrt(weightNorm) its standard error, so this ratio is the
						// candidate's SNR.
						double score = numerator/(noise*Math.Sqrt(weightNorm));
						if (score > bestScore)
						{
							bestScore = score;
							bestAmplitude = numerator/weightNorm;
							bestX = i;
							bestY = j;
						}
					}
				}

				// With no positive score, bestScore stays 0, so any positive threshold ends
				// detection here.
				if (bestScore < snrThreshold)
					break;

				// Candidate already inside the footprint of an existing source.
				bool duplicate = false;
				foreach (StampSource existing in sources)
				{
					// Detection stops rather than skipping the candidate, because the unchanged
					// residual would yield the same best cell on every later pass.
					if (Distance(existing, bestX, bestY) < 0.6*sigma)
						duplicate = true;
				}
				if (duplicate)
					break;

				// Starts at an integer cell with the template amplitude. Refine moves it to a
				// sub-pixel position.
				sources.Add(new StampSource {X = bestX, Y = bestY, Amplitude = bestAmplitude});
				// Refit all sources after the addition.
				Refine(pixels, valid, background, sources, sigma, x0, y0, radius);

				// Drop anything that fell outside the radius or has non-positive flux; stop when any was dropped or merged.
				if (RemoveDegenerate(sources, sigma, x0, y0, radius))
					break;

				// Background and noise are re-estimated with the new sources masked before the
				// next scan.
				EstimateBackground(pixels, valid, x0, y0, radius, sources, sigma, out background, out noise);
				if (noise <= 0)
					break;
			}

			if (sources.Count > 0)
			{
				// The loop can end right after a removal or merge, leaving the remaining sources
				// without a refit.
				Refine(pixels, valid, background, sources, sigma, x0, y0, radius);
				RemoveDegenerate(sources, sigma, x0, y0, radius);
			}

			// Per-source detection SNR from the fitted amplitude and the background noise.
			foreach (StampSource source in sources)
				source.Snr = noise > 0 ? source.Amplitude/(noise*Math.Sqrt(4*Math.PI)*sigma) : 0;

			MarkDistinctPeaks(pixels, valid, sigma, x0, y0, radius, sources);
			return sources;
		}

		/// <summary>
		/// Marks the sources that stand alone: the stamp pixels inside the radius are smoothed with a Gaussian
		/// and each source is followed from its cell uphill to the nearest local maximum of the smoothed image;
		/// the source is distinct iff that local maximum lies within tolerance of the source's position.
		/// </summary>
		private static void MarkDistinctPeaks(double[,] pixels, bool[,] valid, double sigma,
			double x0, double y0, double radius, List<StampSource> sources)
		{
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			// Smoothing sigma is 0.6*sigma but never under 0.6 pixels. Weights are renormalised
			// over valid pixels, so masked pixels do not pull the smoothed value down.
			double smoothSigma = Math.Max(0.6, 0.6*sigma);
			int smoothRadius = (int)Math.Ceiling(3*smoothSigma);

			double[,] smoothed = new double[width, height];
			bool[,] inRegion = new bool[width, height];
			for (int x = 0; x < width; ++x)
			{
				for (int y = 0; y < height; ++y)
				{
					// Only cells inside the radius are smoothed and marked as in the region, so
					// the climb below cannot leave the photometry circle.
					if ((x - x0)*(x - x0) + (y - y0)*(y - y0) > radius*radius)
						continue;

					double num = 0;
					double norm = 0;
					for (int i = Math.Max(0, x - smoothRadius); i <= Math.Min(width - 1, x + smoothRadius); ++i)
					{
						for (int j = Math.Max(0, y - smoothRadius); j <= Math.Min(height - 1, y + smoothRadius); ++j)
						{
							if (valid != null && !valid[i, j])
								continue;

							double w = Math.Exp(-((i - x)*(i - x) + (j - y)*(j - y))/(2*smoothSigma*smoothSigma));
							num += w*pixels[i, j];
							norm += w;
						}
					}

					if (norm <= 0)
						continue;
					smoothed[x, y] = num/norm;
					inRegion[x, y] = true;
				}
			}

			// For example, sigma 3 gives a 2.25-pixel tolerance. Below sigma 2 the tolerance stays
			// at 1.5 pixels.
			double sameCellTolerance = Math.Max(1.5, 0.75*sigma);
			foreach (StampSource source in sources)
			{
				int x = (int)Math.Round(source.X);
				int y = (int)Math.Round(source.Y);
				source.IsDistinctPeak = false;
				// A source whose nearest cell lies outside the stamp or region stays not distinct.
				if (x < 0 || y < 0 || x >= width || y >= height || !inRegion[x, y])
					continue;

				// Steepest ascent over the 8 neighbours. Each move needs a strictly higher value,
				// so the climb always ends.
				while (true)
				{
					int bx = x;
					int by = y;
					for (int i = Math.Max(0, x - 1); i <= Math.Min(width - 1, x + 1); ++i)
						for (int j = Math.Max(0, y - 1); j <= Math.Min(height - 1, y + 1); ++j)
							if (inRegion[i, j] && smoothed[i, j] > smoothed[bx, by])
							{
								bx = i;
								by = j;
							}
					if (bx == x && by == y)
						break;
					x = bx;
					y = by;
				}

				// Distance from the sub-pixel source position to the integer cell where the climb
				// stopped.
				source.IsDistinctPeak = Distance(source, x, y) <= sameCellTolerance;
			}
		}

		private static double Distance(StampSource source, double x, double y)
		{
			return Math.Sqrt((source.X - x)*(source.X - x) + (source.Y - y)*(source.Y - y));
		}

		/// <summary>Amplitude-weighted Gaussian model the residual detection subtracts before re-scanning.</summary>
		private static double Model(List<StampSource> sources, double x, double y, double sigma)
		{
			double gaussians = 0;
			for (int s = 0; s < sources.Count; ++s)
				gaussians += sources[s].Amplitude*StampPhotometry.Gaussian(x - sources[s].X, y - sources[s].Y, sigma);
			return gaussians;
		}

		/// <summary>Removes sources with non-positive flux or outside the photometry radius and merges ones within 0.6*sigma
		/// of an earlier source into it; true when any source was removed.</summary>
		private static bool RemoveDegenerate(List<StampSource> sources, double sigma, double x0, double y0, double radius)
		{
			bool anyRemoved = false;
			// Walking from the end lets RemoveAt run without shifting indices still to be visited.
			// Only the first close earlier source receives the merged flux.
			for (int last = sources.Count - 1; last >= 0; --last)
			{
				bool doRemove = sources[last].Amplitude <= 0 || Distance(sources[last], x0, y0) > radius;
				for (int k = 0; k < last && !doRemove; ++k)
				{
					if (Distance(sources[k], sources[last].X, sources[last].Y) < 0.6*sigma)
					{
						// Merge the close pair: the earlier source takes over the flux.
						sources[k].Amplitude += sources[last].Amplitude;
						doRemove = true;
					}
				}

				if (doRemove)
				{
					sources.RemoveAt(last);
					anyRemoved = true;
				}
			}

			// True for merges as well as for plain removals.
			return anyRemoved;
		}

		/// <summary>
		/// Clipped-mean robust background over the stamp pixels inside the radius that lie at least
		/// 3*sigma + 1 pixels from every current source.
		/// </summary>
		private static void EstimateBackground(double[,] pixels, bool[,] valid, double x0, double y0, double radius,
			List<StampSource> sources, double sigma, out double background, out double noise)
		{
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			// For example, sigma 2 excludes every pixel within 7 pixels of any source.
			double sourceMask = 3*sigma + 1.0;
			List<double> values = new List<double>();

			for (int i = 0; i < width; ++i)
			{
				for (int j = 0; j < height; ++j)
				{
					if (valid != null && !valid[i, j])
						continue;
					if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > radius*radius)
						continue;

					bool nearSource = false;
					for (int s = 0; s < sources.Count && !nearSource; ++s)
						nearSource = Distance(sources[s], i, j) < sourceMask;

					if (!nearSource)
						values.Add(pixels[i, j]);
				}
			}

			int count;
			// When every pixel is masked, the background falls to 0 with noise 0, which
			// FindSources treats as a stop.
			background = StampPhotometry.ClippedMean(values, out noise, out count);
		}

		private static double SumSquaredResiduals(double[,] pixels, bool[,] valid, double background,
			List<StampSource> sources, double sigma, double x0, double y0, double radius)
		{
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);
			double residuals = 0;

			for (int i = 0; i < width; ++i)
			{
				for (int j = 0; j < height; ++j)
				{
					if (valid != null && !valid[i, j])
						continue;
					if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > radius*radius)
						continue;

					double d = pixels[i, j] - background - Model(sources, i, j, sigma);
					residuals += d*d;
				}
			}

			return residuals;
		}

		/// <summary>
		/// Levenberg-Marquardt refinement of all sources' (x, y, amplitude) inside the photometry radius, at
		/// most 30 iterations. Stops when no damped step lowers the residual sum, or when an accepted step
		/// improves it by less than 1e-9 relative while moving no source by 0.002 pixels or more.
		/// </summary>
		private static void Refine(double[,] pixels, bool[,] valid, double background, List<StampSource> sources, double sigma,
			double x0, double y0, double radius)
		{
			int sourceCount = sources.Count;
			int parameterCount = 3*sourceCount;
			int width = pixels.GetLength(0);
			int height = pixels.GetLength(1);

			// Damping starts small, grows tenfold on each singular or rejected attempt, and
			// shrinks tenfold (floored at 1e-7) on each accepted step.
			double lambda = 1e-3;
			double currentResiduals = SumSquaredResiduals(pixels, valid, background, sources, sigma, x0, y0, radius);
			double[] gaussian = new double[parameterCount];

			for (int iteration = 0; iteration < MAX_REFINE_ITERATIONS; ++iteration)
			{
				double[,] normalMatrix = new double[parameterCount, parameterCount];
				double[] rhs = new double[parameterCount];

				for (int i = 0; i < width; ++i)
				{
					for (int j = 0; j < height; ++j)
					{
						if (valid != null && !valid[i, j])
							continue;
						if ((i - x0)*(i - x0) + (j - y0)*(j - y0) > radius*radius)
							continue;

						// Model and the per-source Jacobian w.r.t. (x, y, amplitude) at this pixel.
						double model = 0;
						for (int s = 0; s < sourceCount; ++s)
						{
							double value = StampPhotometry.Gaussian(i - sources[s].X, j - sources[s].Y, sigma);
							model += sources[s].Amplitude*value;
							// Derivatives of amplitude*G with respect to the source X and Y use
							// dG/dX = G*(i - X)/sigma^2. The amplitude derivative is G itself.
							gaussian[3*s] = sources[s].Amplitude*value*(i - sources[s].X)/(sigma*sigma);
							gaussian[3*s + 1] = sources[s].Amplitude*value*(j - sources[s].Y)/(sigma*sigma);
							gaussian[3*s + 2] = value;
						}

						double delta = pixels[i, j] - background - model;
						for (int p = 0; p < parameterCount; ++p)
						{
							rhs[p] += gaussian[p]*delta;
							for (int q = p; q < parameterCount; ++q)
								normalMatrix[p, q] += gaussian[p]*gaussian[q];
						}
					}
				}

				for (int p = 0; p < parameterCount; ++p)
					for (int q = 0; q < p; ++q)
						normalMatrix[p, q] = normalMatrix[q, p];

				bool accepted = false;
				double maxShift = 0;
				for (int attempt = 0; attempt < 8 && !accepted; ++attempt)
				{
					double[,] damped = (double[,])normalMatrix.Clone();
					for (int p = 0; p < parameterCount; ++p)
						damped[p, p] += lambda*normalMatrix[p, p] + 1e-30;

					double[] step = LinearSolver.Solve(damped, rhs);
					if (step == null)
					{
						lambda *= 10;
						continue;
					}

					// Steps are tried on copies, so a rejected step leaves the sources untouched.
					List<StampSource> candidate = new List<StampSource>(sourceCount);
					maxShift = 0;
					for (int s = 0; s < sourceCount; ++s)
					{
						double dx = step[3*s];
						double dy = step[3*s + 1];
						double shiftNorm = Math.Sqrt(dx*dx + dy*dy);
						if (shiftNorm > 1.0)   // 1-pixel cap keeps pathological plateaus from diverging
						{
							dx /= shiftNorm;
							dy /= shiftNorm;
							shiftNorm = 1.0;
						}
						maxShift = Math.Max(maxShift, shiftNorm);

						candidate.Add(new StampSource
						{
							X = sources[s].X + dx,
							Y = sources[s].Y + dy,
							Amplitude = sources[s].Amplitude + step[3*s + 2]
						});
					}

					double candidateResiduals = SumSquaredResiduals(pixels, valid, background, candidate, sigma, x0, y0, radius);

					if (candidateResiduals < currentResiduals)
					{
						// Ending needs both a relative gain under 1e-9 and every move under 0.002
						// pixels.
						bool doEnd = currentResiduals - candidateResiduals < 1e-9*currentResiduals && maxShift < 0.002;
						// Fields are copied into the existing objects, so references the caller
						// holds stay valid.
						for (int s = 0; s < sourceCount; ++s)
						{
							sources[s].X = candidate[s].X;
							sources[s].Y = candidate[s].Y;
							sources[s].Amplitude = candidate[s].Amplitude;
						}
						currentResiduals = candidateResiduals;
						lambda = Math.Max(1e-7, lambda/10);
						accepted = true;
						if (doEnd)
							return;
					}
					else
					{
						lambda *= 10;
					}
				}

				// Eight rejected attempts in one iteration end the refinement with the last
				// accepted parameters.
				if (!accepted)
					return;
			}
		}
	}
}
