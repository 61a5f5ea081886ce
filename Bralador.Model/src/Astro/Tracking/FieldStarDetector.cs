using System;
using System.Collections.Generic;
using System.Drawing;

namespace Bralador.Model.Astro.Tracking
{
	/// <summary>
	/// A point source detector that finds local peaks in a frame and fits them with a PSF
	/// to report their positions, widths and brightness.
	/// </summary>
	public class FieldStarDetector
	{
		/// <summary>
		/// The detection threshold above the background, in units of the background noise.
		/// </summary>
		public double DetectionSigma = 5.0;

		/// <summary>
		/// The half size of the neighbourhood a pixel is tested within to be a strict local peak.
		/// </summary>
		public int PeakWindowRadius = 2;

		/// <summary>
		/// The number of pixels at the frame edges where peaks are not searched for.
		/// </summary>
		public int EdgeMargin = 10;

		/// <summary>
		/// The maximum number of peaks that are carried through to the Gaussian fit per frame.
		/// </summary>
		public int MaxPeaks = 80;

		/// <summary>
		/// The smallest FWHM in pixels that a fit is accepted for.
		/// </summary>
		public double MinFwhm = 1.2;

		/// <summary>
		/// The largest FWHM in pixels that a fit is accepted for.
		/// </summary>
		public double MaxFwhm = 12.0;

		/// <summary>
		/// The size of the matrix that is extracted around a peak and fitted, an odd number
		/// between 5 and 17.
		/// </summary>
		public int FitMatrixSize = 11;

		/// <summary>
		/// The largest accepted offset in pixels between a fitted centre and the peak position
		/// that it was seeded from.
		/// </summary>
		public double MaxCentreOffset = 2.5;

		/// <summary>
		/// A rectangle in which pixels are ignored. Empty disables this filter.
		/// </summary>
		public Rectangle ExcludeArea = Rectangle.Empty;

		/// <summary>
		/// Additional rectangles in which pixels are ignored.
		/// </summary>
		public List<Rectangle> ExcludeAreas = new List<Rectangle>();

		/// <summary>
		/// Whether a peak is required to have at least two strong neighbours, this rejects
		/// isolated hot pixels however it may also drop very faint stars of a few pixels in
		/// size.
		/// </summary>
		public bool RequireBrightNeighbours = true;

		private const int HISTOGRAM_SIZE = 65536;
		private int[] m_Histogram;
		private int[] m_DeviationHistogram;
		private int m_HistogramUsed;
		private int m_DeviationHistogramUsed;

		public bool IsExcluded(int x, int y)
		{
			if (!ExcludeArea.IsEmpty && ExcludeArea.Contains(x, y))
				return true;

			for (int i = 0; i < ExcludeAreas.Count; i++)
			{
				if (ExcludeAreas[i].Contains(x, y))
					return true;
			}

			return false;
		}

		/// <summary>
		/// The robust background level, the median pixel value, taken over a coarse sample of
		/// the unmasked pixels.
		/// </summary>
		public double Background { get; private set; }

		/// <summary>
		/// The robust noise, the median absolute deviation from the background scaled to one
		/// standard deviation.
		/// </summary>
		public double Sigma { get; private set; }

		/// <summary>
		/// Estimates the background and noise of the frame.
		/// </summary>
		public void MeasureBackground(uint[] pixels, int width, int height)
		{
			// Sample roughly 40k pixels to keep this quick.
			int step = Math.Max(1, (int)Math.Sqrt(pixels.Length / 40000.0));

			// The histograms are allocated once and reused by later calls on this instance.
			if (m_Histogram == null)
			{
				m_Histogram = new int[HISTOGRAM_SIZE];
				m_DeviationHistogram = new int[HISTOGRAM_SIZE];
			}

			// Only the bins used by the last measurement are cleared, which relies on the used
			// counts being set on every path that fills bins, including the early return to the
			// sorting fallback.
			Array.Clear(m_Histogram, 0, m_HistogramUsed);
			Array.Clear(m_DeviationHistogram, 0, m_DeviationHistogramUsed);
			m_HistogramUsed = 0;
			m_DeviationHistogramUsed = 0;

			int count = 0;
			uint maxValue = 0;
			for (int y = 0; y < height; y += step)
			{
				int rowOffset = y * width;
				for (int x = 0; x < width; x += step)
				{
					if (IsExcluded(x, y))
						continue;

					uint v = pixels[rowOffset + x];
					// Values beyond the histogram range fall back to the sorting implementation.
					if (v >= HISTOGRAM_SIZE)
					{
						// Records the bins already filled before handing over, so the next call
						// clears them even though this measurement ends early.
						m_HistogramUsed = (int)maxValue + 1;
						MeasureBackgroundBySorting(pixels, width, height, step);
						return;
					}

					m_Histogram[v]++;
					if (v > maxValue)
						maxValue = v;

					count++;
				}
			}

			m_HistogramUsed = (int)maxValue + 1;

			// A Sigma of 1 when every sample is excluded keeps the later Snr divisions finite.
			if (count == 0)
			{
				Background = 0;
				Sigma = 1;
				return;
			}

			// Returns the first bin whose cumulative count exceeds count / 2. E.g. counts {3, 0,
			// 2} give bin 0.
			int background = IndexOfRank(m_Histogram, m_HistogramUsed, count / 2);
			
			for (int i = 0; i < m_HistogramUsed; i++)
			{
				int n = m_Histogram[i];
				if (n == 0)
					continue;

				// A distance is never larger than the highest used bin, so it always fits in the
				// deviation histogram.
				int d = i >= background ? i - background : background - i;
				m_DeviationHistogram[d] += n;
				if (d + 1 > m_DeviationHistogramUsed)
					m_DeviationHistogramUsed = d + 1;
			}

			int deviation = IndexOfRank(m_DeviationHistogram, m_DeviationHistogramUsed, count / 2);

			Background = background;
			// 1.4826 scales the median absolute deviation to one standard deviation for Gaussian
			// noise. The 0.5 floor keeps the threshold above the background when more than half
			// the samples equal the median. E.g. a deviation of 4 gives a Sigma of about 5.93.
			Sigma = Math.Max(1.4826 * deviation, 0.5);
		}

		private static int IndexOfRank(int[] histogram, int used, int rank)
		{
			int cumulative = 0;
			for (int i = 0; i < used; i++)
			{
				cumulative += histogram[i];
				if (cumulative > rank)
					return i;
			}

			return used - 1;
		}

		// Fallback for values that overflow the histogram bins.
		private void MeasureBackgroundBySorting(uint[] pixels, int width, int height, int step)
		{
			List<uint> samples = new List<uint>(pixels.Length / step + 1);
			for (int y = 0; y < height; y += step)
			{
				int rowOffset = y * width;
				for (int x = 0; x < width; x += step)
				{
					if (IsExcluded(x, y))
						continue;

					samples.Add(pixels[rowOffset + x]);
				}
			}

			if (samples.Count == 0)
			{
				Background = 0;
				Sigma = 1;
				return;
			}

			samples.Sort();
			double background = samples[samples.Count / 2];

			List<double> deviations = new List<double>(samples.Count);
			foreach (uint v in samples)
				deviations.Add(Math.Abs(v - background));

			deviations.Sort();
			double deviation = deviations[deviations.Count / 2];

			Background = background;
			Sigma = Math.Max(1.4826 * deviation, 0.5);
		}

		/// <summary>
		/// Locates the local maxima of the frame, sorted by descending raw value. These are
		/// candidate star positions, the raw value alone is typically enough to rank them by
		/// brightness.
		/// </summary>
		public List<DetectedPeak> FindPeaks(uint[] pixels, int width, int height, bool measureBackground = true)
		{
			// When false, the Background and Sigma left by the previous measurement are used.
			if (measureBackground)
				MeasureBackground(pixels, width, height);

			// E.g. with Background 100, Sigma 4 and DetectionSigma 5, the threshold is 120 and
			// neighbours need 106.
			double threshold = Background + DetectionSigma * Sigma;
			// Neighbouring pixels of a peak are required to sit clearly above the background.
			double neighbourThreshold = Background + 0.3 * DetectionSigma * Sigma;

			int r = PeakWindowRadius;

			List<DetectedPeak> peaks = new List<DetectedPeak>();
			// A margin of at least max(EdgeMargin, r), and at least one, keeps the window and the
			// four direct neighbour reads inside the pixel array.
			int minX = Math.Max(EdgeMargin, r);
			int maxX = width - Math.Max(EdgeMargin, r);
			int minY = Math.Max(EdgeMargin, r);
			int maxY = height - Math.Max(EdgeMargin, r);

			for (int y = minY; y < maxY; y++)
			{
				int rowOffset = y * width;
				for (int x = minX; x < maxX; x++)
				{
					uint v = pixels[rowOffset + x];
					if (v < threshold)
						continue;

					if (IsExcluded(x, y))
						continue;

					// Require bright direct neighbours around the peak, so that isolated
					// single pixel noise is ignored.
					double halo = Math.Max(neighbourThreshold, Background + 0.1 * (v - Background));

					int bright = 0;
					if (pixels[rowOffset + x - 1] >= halo)
						bright++;
					if (pixels[rowOffset + x + 1] >= halo)
						bright++;
					if (pixels[rowOffset - width + x] >= halo)
						bright++;
					if (pixels[rowOffset + width + x] >= halo)
						bright++;

					if (RequireBrightNeighbours && bright < 2)
						continue;

					bool isMax = true;
					// The isMax test in the outer loop ends the search once the inner loop has
					// broken out.
					for (int j = -r; j <= r && isMax; j++)
					{
						int nRow = (y + j) * width;
						for (int i = -r; i <= r; i++)
						{
							if (i == 0 && j == 0)
								continue;

							uint n = pixels[nRow + x + i];
							// break ties by yielding to the upper left neighbour of an
							// equal value pair, so a plateau is reported exactly once.
							if (n > v || (n == v && (j < 0 || (j == 0 && i < 0))))
							{
								isMax = false;
								break;
							}
						}
					}

					if (isMax)
						peaks.Add(new DetectedPeak { X = x, Y = y, Value = v, Snr = (v - Background) / Sigma });
				}
			}

			peaks.Sort((p, q) => q.Value.CompareTo(p.Value));

			// Sorting first means the truncation keeps the MaxPeaks brightest peaks.
			if (peaks.Count > MaxPeaks)
				peaks.RemoveRange(MaxPeaks, peaks.Count - MaxPeaks);

			return peaks;
		}

		/// <summary>
		/// Fits stars at the given peaks. They are sorted by descending flux.
		/// </summary>
		public List<DetectedStar> FitPeaks(uint[] pixels, int width, int height, uint maxSignalValue, IList<DetectedPeak> peaks)
		{
			List<DetectedStar> stars = new List<DetectedStar>();

			foreach (DetectedPeak peak in peaks)
			{
				DetectedStar star = FitStarAt(pixels, width, height, maxSignalValue, peak.X, peak.Y, FitMatrixSize);
				if (star != null)
					stars.Add(star);
			}

			stars.Sort((a, b) => b.Flux.CompareTo(a.Flux));
			return stars;
		}

		/// <summary>
		/// Finds and fits all the stars in a frame. They are sorted by descending flux.
		/// </summary>
		public List<DetectedStar> FindStars(uint[] pixels, int width, int height, uint maxSignalValue)
		{
			List<DetectedPeak> peaks = FindPeaks(pixels, width, height);
			return FitPeaks(pixels, width, height, maxSignalValue, peaks);
		}

		/// <summary>
		/// Fits a single star at the given position, returns null when the fit failed
		/// or the fit did not have a believable shape.
		/// </summary>
		public DetectedStar FitStarAt(
			uint[] pixels,
			int width,
			int height,
			uint maxSignalValue,
			int x,
			int y,
			int matrixSize)
		{
			return FitStarAt(pixels, width, height, maxSignalValue, x, y, matrixSize, MaxCentreOffset);
		}

		public DetectedStar FitStarAt(
			uint[] pixels,
			int width,
			int height,
			uint maxSignalValue,
			int x,
			int y,
			int matrixSize,
			double maxCentreOffset)
		{
			// Clamping runs before the odd check, and 17 is already odd, so e.g. 4 becomes 5, 10
			// becomes 11 and 20 becomes 17.
			if (matrixSize > 17) matrixSize = 17;
			if (matrixSize < 5) matrixSize = 5;
			if (matrixSize % 2 == 0) matrixSize++;

			// The full 17 by 17 area is always extracted whatever matrixSize is, and the clamp
			// above keeps matrixSize within it.
			uint[,] area = ExtractArea(pixels, width, height, x, y, 17);

			PSFFit fit = new PSFFit(x, y);
			fit.Fit(area, matrixSize);

			if (!fit.IsSolved)
				return null;

			if (double.IsNaN(fit.FWHM) || fit.FWHM < MinFwhm || fit.FWHM > MaxFwhm)
				return null;

			double dx = fit.XCenter - x;
			double dy = fit.YCenter - y;
			if (Math.Sqrt(dx * dx + dy * dy) > maxCentreOffset)
				return null;

			double peak = fit.IMax - fit.I0;
			if (peak <= 0)
				return null;

			double residual = fit.GetVariance();
			// A fit is rejected only when the residual exceeds both 2 Sigma and MaxMisfit times
			// the peak. E.g. with Sigma 4, peak 200 and MaxMisfit 0.1, residuals above 20 are
			// rejected. A NaN residual is never rejected.
			if (MaxMisfit > 0 && !double.IsNaN(residual) && residual > 2 * Sigma && residual > MaxMisfit * peak)
				return null;

			// Saturation is judged on the raw seed pixel, not the fitted peak. E.g. with
			// maxSignalValue 65535, the pixel must be at least 62259.
			uint peakValue = pixels[y * width + x];

			return new DetectedStar
			{
				X = fit.XCenter,
				Y = fit.YCenter,
				Fwhm = fit.FWHM,
				Peak = peak,
				Background = fit.I0,
				Snr = peak / Math.Max(Sigma, 0.000001),
				IsSaturated = maxSignalValue > 0 && peakValue >= 0.95 * maxSignalValue,
				ResidualRms = residual,
				Fit = fit
			};
		}

		/// <summary>
		/// The maximum acceptable ratio of the residual scatter to the peak height, a star
		/// with a worse fit is rejected. Zero disables this check.
		/// </summary>
		public double MaxMisfit;

		public static uint[,] ExtractArea(uint[] pixels, int width, int height, int xCenter, int yCenter, int size)
		{
			uint[,] result = new uint[size, size];
			int half = size / 2;
			for (int j = yCenter - half, jj = 0; j <= yCenter + half; j++, jj++)
			{
				if (j < 0 || j >= height)
					continue;

				int rowOffset = j * width;
				for (int i = xCenter - half, ii = 0; i <= xCenter + half; i++, ii++)
				{
					if (i < 0 || i >= width)
						continue;

					// The result is indexed as [column, row]. Pixels outside the frame stay zero.
					result[ii, jj] = pixels[rowOffset + i];
				}
			}

			return result;
		}
	}
}
