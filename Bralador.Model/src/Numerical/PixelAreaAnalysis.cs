using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// A reading of the measurement aperture, and of the position of the star
	/// found around it, kept per frame by the pixel area analysis.
	/// </summary>
	[Serializable]
	public struct ApertureReading
	{
		/// <summary>
		/// The video frame the reading belongs to.
		/// </summary>
		public int FrameNo;

		/// <summary>
		/// The horizontal position of the measured aperture, in pixels.
		/// </summary>
		public double ApertureX;

		/// <summary>
		/// The vertical position of the measured aperture, in pixels.
		/// </summary>
		public double ApertureY;

		/// <summary>
		/// The radius of the measured aperture, in pixels.
		/// </summary>
		public double ApertureRadius;

		/// <summary>
		/// The horizontal position of the star found around the measured aperture,
		/// in the same pixels as the aperture. NaN where no star was found.
		/// </summary>
		public double StarX;

		/// <summary>
		/// The vertical position of the star found around the measured aperture,
		/// in the same pixels as the aperture. NaN where no star was found.
		/// </summary>
		public double StarY;

		/// <summary>
		/// The number of significant star-like objects found in the area.
		/// </summary>
		public int StarsInArea;

		/// <summary>
		/// Whether the aperture was measured in that frame.
		/// </summary>
		public bool IsMeasured;

		/// <summary>
		/// Whether a star was found around the measured aperture.
		/// </summary>
		public bool HasStar
		{
			get { return StarsInArea > 0 && !double.IsNaN(StarX) && !double.IsNaN(StarY); }
		}

		/// <summary>
		/// The star's horizontal displacement from the aperture centre, in pixels.
		/// </summary>
		public double OffsetX { get { return StarX - ApertureX; } }

		/// <summary>
		/// The star's vertical displacement from the aperture centre, in pixels.
		/// </summary>
		public double OffsetY { get { return StarY - ApertureY; } }
	}

	/// <summary>
	/// A pixel seen sharp and bright in many of the readings - a hot, fixed pixel.
	/// </summary>
	[Serializable]
	public struct FixedBrightPixel
	{
		/// <summary>
		/// The horizontal position of the pixel, in frame pixels.
		/// </summary>
		public int X;

		/// <summary>
		/// The vertical position of the pixel, in frame pixels.
		/// </summary>
		public int Y;

		/// <summary>
		/// The number of readings in which the pixel stood out as a sharp pixel.
		/// </summary>
		public int Readings;

		/// <summary>
		/// The number of readings searched.
		/// </summary>
		public int ReadingsSearched;

		/// <summary>
		/// The median excess of the pixel's value above the background in those
		/// readings, in adu.
		/// </summary>
		public double Excess;

		/// <summary>
		/// The share of the readings in which the pixel was seen bright.
		/// </summary>
		public double Share
		{
			get { return ReadingsSearched > 0 ? Readings / (double)ReadingsSearched : 0; }
		}
	}

	/// <summary>
	/// The analysis of the small square of pixels centred on the measured aperture:
	/// whether and where star-like objects are seen within it, and the pixels
	/// which are exceptionally bright on their own.
	/// </summary>
	public static class PixelAreaAnalysis
	{
		/// <summary>
		/// How many standard deviations of the smoothed image a peak must stand above
		/// its median to count as a star-like object.
		/// </summary>
		public const double STAR_DETECTION_SIGMA = 8;

		/// <summary>
		/// A further star-like object is counted where the smoothed image has a peak
		/// of at least this share of the brightest one's, at least one FWHM away from it.
		/// </summary>
		public const double SECOND_STAR_SHARE = 0.2;

		/// <summary>
		/// How many noise standard deviations a pixel must stand above the background,
		/// and above its neighbours, to count as a sharp pixel.
		/// </summary>
		public const double SHARP_PIXEL_SIGMA = 5;

		/// <summary>
		/// The FWHM of the narrowest star image expected, as a share of the measured FWHM.
		/// </summary>
		public const double SHARP_PIXEL_FWHM_RATIO = 0.6;

		/// <summary>
		/// Used where the measured aperture gives no usable width of star.
		/// </summary>
		public const double DEFAULT_FWHM = 3;

		/// <summary>
		/// The gap between the largest aperture and the background ring, in pixels.
		/// </summary>
		public const double APERTURE_FLUX_RING_GAP = 2;

		/// <summary>
		/// The width of the background ring, in pixels.
		/// </summary>
		public const double APERTURE_FLUX_RING_WIDTH = 5;

		private const int APERTURE_FLUX_SUBPIXELS = 5;

		/// <summary>
		/// The background subtracted fluxes inside circular apertures of the given radii
		/// around (x0, y0). The background is the median of a ring beyond the largest
		/// aperture. Returns null where there is no area, no radius, or too few pixels
		/// in the background ring.
		/// </summary>
		public static double[] ApertureFluxes(uint[,] pixels, int centreX, int centreY,
			double x0, double y0, double[] radii)
		{
			// A null array, null radii or no radii give null, the same as a ring too small to
			// measure.
			if (pixels == null || radii == null || radii.Length == 0) return null;

			int size0 = pixels.GetLength(0);
			int size1 = pixels.GetLength(1);
			// Index size/2 of each dimension is the capture centre, so with centreX 100 and 9
			// columns x0Pixel is 96 and index 4 lands on 100.
			int x0Pixel = centreX - size0 / 2;
			int y0Pixel = centreY - size1 / 2;

			double measureRadius = radii.Max();
			const double GAP = 2.0;
			const double RING = 5.0;
			// The background ring starts 2 pixels beyond the largest radius and is 5 pixels wide,
			// so a largest radius of 4 takes pixels from 6 to 11 pixels out. Only pixels inside
			// the captured square count, so a large radius in a small square can leave too few.
			double ringFrom = measureRadius + GAP;
			double ringTo = ringFrom + RING;

			var ring = new List<double>();
			for (int xp = 0; xp < size0; xp++)
			{
				for (int yp = 0; yp < size1; yp++)
				{
					double dx = x0Pixel + xp - x0;
					double dy = y0Pixel + yp - y0;
					double dist = Math.Sqrt(dx * dx + dy * dy);
					if (dist >= ringFrom && dist <= ringTo) ring.Add(pixels[xp, yp]);
				}
			}
			// Fewer than 20 ring pixels give no dependable median, so null is returned rather than
			// a flux.
			if (ring.Count < 20) return null;

			ring.Sort();
			double background = ring.Count % 2 == 1
				? ring[ring.Count / 2]
				: 0.5 * (ring[ring.Count / 2 - 1] + ring[ring.Count / 2]);

			//Each captured pixel is spread over a grid of points inside it, and a point
			//counts for the radii it falls inside, so a pixel on the edge of an aperture
			//counts for the share of it that lies inside.
			double[] sums = new double[radii.Length];
			double[] weights = new double[radii.Length];
			double step = SECOND_STAR_SHARE;
			double stepArea = step * step;
			// Only pixels within the largest radius plus one pixel of the centre are visited,
			// clamped to the array; pixels farther out could add nothing to any sum.
			int span = (int)Math.Ceiling(measureRadius) + 1;
			int fromX = Math.Max(0, (int)Math.Floor(x0) - x0Pixel - span);
			int toX = Math.Min(size0 - 1, (int)Math.Ceiling(x0) - x0Pixel + span);
			int fromY = Math.Max(0, (int)Math.Floor(y0) - y0Pixel - span);
			int toY = Math.Min(size1 - 1, (int)Math.Ceiling(y0) - y0Pixel + span);
			for (int xp = fromX; xp <= toX; xp++)
			{
				for (int yp = fromY; yp <= toY; yp++)
				{
					double v = pixels[xp, yp];

					//A 5x5 grid of points evenly covering the pixel
					for (int i = 0; i < 5; i++)
					{
						for (int j = 0; j < 5; j++)
						{
							// A pixel with index xp covers frame coordinates from x0Pixel + xp -
							// 0.5 to + 0.5. Five points spaced 0.2 apart, starting 0.1 in, cover
							// that unit evenly, and each point stands for 0.04 of the pixel's
							// area.
							double cx = x0Pixel + xp - 0.5 + (i + 0.5) * step;
							double cy = y0Pixel + yp - 0.5 + (j + 0.5) * step;
							double dx = cx - x0;
							double dy = cy - y0;
							double dist2 = dx * dx + dy * dy;

							// Radii need not be sorted and each is tested on its own; a point
							// inside several radii counts towards each of them.
							for (int k = 0; k < radii.Length; k++)
							{
								if (dist2 <= radii[k] * radii[k])
								{
									sums[k] += v * stepArea;
									// The weight is the covered area, so an aperture cut off by
									// the edge of the square has the background subtracted only
									// over the part that was captured.
									weights[k] += stepArea;
								}
							}
						}
					}
				}
			}

			//The ring's background is subtracted over the area each aperture covers
			var result = new double[radii.Length];
			// A flux can be negative where the aperture is fainter than the ring's median.
			for (int k = 0; k < radii.Length; k++) result[k] = sums[k] - background * weights[k];
			return result;
		}

		/// <summary>
		/// Finds the star in the area: the area is smoothed with a Gaussian of the star's
		/// width, local maxima standing STAR_DETECTION_SIGMA above the smoothed image's
		/// median are taken as star-like objects, and the star's position is the
		/// background subtracted centroid around the brightest of them. Further maxima
		/// of at least SECOND_STAR_SHARE of the brightest, at least one FWHM away from it,
		/// are counted as further stars.
		/// </summary>
		public static bool FindStar(uint[,] pixels, int centreX, int centreY, double fwhm, out double starX, out double starY, out int stars)
		{
			// The outputs are set first, so every false return leaves NaN positions and no stars.
			starX = double.NaN;
			starY = double.NaN;
			stars = 0;

			int size;
			double background;
			double noise;
			double[,] area = Prepare(pixels, out size, out background, out noise);
			if (area == null) return false;

			if (double.IsNaN(fwhm) || fwhm <= 0) fwhm = DEFAULT_FWHM;
			// FWHM / 2.355 is the Gaussian's sigma. The 0.7 floor keeps a kernel for very narrow
			// widths; the default FWHM of 3 gives a sigma of about 1.27.
			double sigma = Math.Max(0.7, fwhm / 2.355);
			double[,] smoothed = GaussianSmooth(area, background, size, sigma);

			var values = new List<double>(size * size);
			for (int xp = 0; xp < size; xp++)
			{
				for (int yp = 0; yp < size; yp++)
				{
					values.Add(smoothed[xp, yp]);
				}
			}

			//The smoothed image's noise is not taken below what smoothing white noise
			//of the area's own level would leave
			double smoothedMedian = Median(values);
			// The scaled median absolute deviation can be 0 on a flat area. The floor is the noise
			// a normalised Gaussian of this sigma leaves from white noise, so a tiny bump can't
			// pass the threshold.
			double smoothedNoise = Math.Max(
				1.4826 * Median(values.Select(v => Math.Abs(v - smoothedMedian)).ToList()),
				noise / (2 * Math.Sqrt(Math.PI) * sigma));
			double threshold = smoothedMedian + STAR_DETECTION_SIGMA * smoothedNoise;
			// This is half of an odd window width of at least 3: FWHM 3 gives 1 (3x3), FWHM 4
			// gives 2 (5x5), FWHM 6 gives 3 (7x7).
			int window = (Math.Max(3, (int)Math.Round(fwhm)) | 1) / 2;

			var peaks = new List<KeyValuePair<double, int[]>>();
			for (int xp = 0; xp < size; xp++)
			{
				for (int yp = 0; yp < size; yp++)
				{
					double v = smoothed[xp, yp];
					if (v <= threshold) continue;

					bool isPeak = true;
					for (int dx = -window; dx <= window && isPeak; dx++)
					{
						for (int dy = -window; dy <= window; dy++)
						{
							if (dx == 0 && dy == 0) continue;

							// Neighbours beyond the edge are clamped to the edge pixel. Only a
							// strictly higher neighbour rejects a peak, so equal neighbouring
							// maxima are all kept.
							int nx = Math.Min(size - 1, Math.Max(0, xp + dx));
							int ny = Math.Min(size - 1, Math.Max(0, yp + dy));
							if (smoothed[nx, ny] > v)
							{
								isPeak = false;
								break;
							}
						}
					}

					if (isPeak) peaks.Add(new KeyValuePair<double, int[]>(v, new[] { xp, yp }));
				}
			}

			if (peaks.Count == 0) return false;

			peaks.Sort((a, b) => b.Key.CompareTo(a.Key));

			int peakX = peaks[0].Value[0];
			int peakY = peaks[0].Value[1];
			// The centroid uses the unsmoothed pixels within ceil(fwhm) of the peak. Values below
			// the background are clipped to 0 so noise can't pull the position.
			int reach = (int)Math.Ceiling(fwhm);
			double total = 0;
			double sumX = 0;
			double sumY = 0;
			for (int xp = Math.Max(0, peakX - reach); xp <= Math.Min(size - 1, peakX + reach); xp++)
			{
				for (int yp = Math.Max(0, peakY - reach); yp <= Math.Min(size - 1, peakY + reach); yp++)
				{
					double weight = Math.Max(0, area[xp, yp] - background);
					total += weight;
					sumX += weight * xp;
					sumY += weight * yp;
				}
			}
			if (total <= 0) return false;

			int half = size / 2;
			// Array indices are turned into frame pixels the same way as in ApertureFluxes.
			starX = centreX - half + sumX / total;
			starY = centreY - half + sumY / total;
			stars = 1;

			double secondLevel = SECOND_STAR_SHARE * peaks[0].Key;
			for (int i = 1; i < peaks.Count; i++)
			{
				// The peaks are sorted brightest first, so the first one below the level ends the
				// search.
				if (peaks[i].Key < secondLevel) break;

				int dx = peaks[i].Value[0] - peakX;
				int dy = peaks[i].Value[1] - peakY;
				// A peak closer than one FWHM to the brightest is taken as part of the same star.
				if (Math.Sqrt(dx * dx + dy * dy) >= fwhm) stars++;
			}

			return true;
		}

		/// <summary>
		/// The pixels which stand exceptionally above the background and above all of
		/// their eight immediate neighbours, while their brighter neighbours along each
		/// axis are fainter than even a narrow star image would make them - what a hot
		/// pixel or a cosmic ray produces, but not a star.
		/// Coordinates are frame pixels, the excess is over the background adu.
		/// Pixels on the outermost rim of the square can't be judged and are not reported.
		/// </summary>
		public static List<SharpPixel> SharpPixels(uint[,] pixels, int centreX, int centreY, double fwhm)
		{
			var result = new List<SharpPixel>();

			int size;
			double background;
			double noise;
			double[,] area = Prepare(pixels, out size, out background, out noise);
			if (area == null) return result;

			if (double.IsNaN(fwhm) || fwhm <= 0) fwhm = DEFAULT_FWHM;
			double narrowFwhm = SHARP_PIXEL_FWHM_RATIO * fwhm;

			//What a Gaussian of that width leaves one pixel away from its peak
			double neighbourFraction = Math.Exp(-4 * Math.Log(2) / (narrowFwhm * narrowFwhm));

			double exceptional = SHARP_PIXEL_SIGMA * noise;
			int half = size / 2;

			// The rim is skipped because each pixel needs all eight neighbours.
			for (int xp = 1; xp < size - 1; xp++)
			{
				for (int yp = 1; yp < size - 1; yp++)
				{
					double v = area[xp, yp];
					double excess = v - background;
					if (excess <= exceptional) continue;

					double highest = double.MinValue;
					for (int dx = -1; dx <= 1; dx++)
					{
						for (int dy = -1; dy <= 1; dy++)
						{
							if (dx == 0 && dy == 0) continue;
							if (area[xp + dx, yp + dy] > highest) highest = area[xp + dx, yp + dy];
						}
					}
					// A pixel equal to its brightest neighbour is not taken as sharp.
					if (v <= highest) continue;

					double alongX = Math.Max(area[xp - 1, yp], area[xp + 1, yp]);
					double alongY = Math.Max(area[xp, yp - 1], area[xp, yp + 1]);
					// The smaller of the two axis maxima is used, so a pixel passes when its
					// brighter neighbours along at least one axis are faint.
					double neighbour = Math.Min(alongX, alongY);

					if (v - neighbour > exceptional && neighbour - background <= neighbourFraction * excess)
						result.Add(new SharpPixel { X = centreX - half + xp, Y = centreY - half + yp, Excess = excess });
				}
			}
			return result;
		}

		/// <summary>
		/// The pixels found sharp in at least the given share of the readings, with the
		/// median of their excesses, the most often seen first.
		/// </summary>
		public static FixedBrightPixel[] FixedPixels(IEnumerable<IList<SharpPixel>> sharpPixelsPerReading, double minShare)
		{
			var counts = new Dictionary<long, List<double>>();
			int searched = 0;

			foreach (var readingPixels in sharpPixelsPerReading)
			{
				// Every reading counts as searched, including readings with no sharp pixels, which
				// lowers the share of every pixel.
				searched++;
				foreach (SharpPixel p in readingPixels)
				{
					// X goes in the high 32 bits and Y in the low 32. Y is cast to uint so a
					// negative Y can't spill into X. The unpacking below gives back negative
					// values too.
					long key = ((long)p.X << 32) | (uint)p.Y;
					List<double> excesses;
					if (!counts.TryGetValue(key, out excesses))
						counts[key] = excesses = new List<double>();
					// A pixel listed twice in one reading counts twice.
					excesses.Add(p.Excess);
				}
			}

			if (searched == 0) return new FixedBrightPixel[0];

			return counts
				.Where(kv => kv.Value.Count >= searched * minShare)
				.Select(kv => new FixedBrightPixel
				{
					X = (int)(kv.Key >> 32),
					Y = (int)(kv.Key & 0xFFFFFFFFL),
					Readings = kv.Value.Count,
					ReadingsSearched = searched,
					Excess = Median(kv.Value)
				})
				.OrderByDescending(p => p.Readings)
				.ThenByDescending(p => p.Excess)
				.ToArray();
		}

		//The captured area as floating point, its size, its background and its noise
		private static double[,] Prepare(uint[,] pixels, out int size, out double background, out double noise)
		{
			size = 0;
			background = 0;
			noise = 0;
			// The area must be square and at least 5 pixels wide; otherwise null is returned with
			// all outputs 0.
			if (pixels == null || pixels.GetLength(0) != pixels.GetLength(1) || pixels.GetLength(0) < 5) return null;

			size = pixels.GetLength(0);
			var area = new double[size, size];
			var values = new List<double>(size * size);
			for (int xp = 0; xp < size; xp++)
			{
				for (int yp = 0; yp < size; yp++)
				{
					area[xp, yp] = pixels[xp, yp];
					values.Add(pixels[xp, yp]);
				}
			}

			//The background is the median and the noise the scaled median absolute deviation
			background = Median(values);
			double b = background;
			noise = 1.4826 * Median(values.Select(v => Math.Abs(v - b)).ToList());
			// The MAD is 0 when more than half the pixels share one value. The noise then falls
			// back to the square root of the background, at least 1, so a background of 100 gives
			// 10.
			if (noise <= 0) noise = Math.Max(1, Math.Sqrt(Math.Max(0, background)));

			return area;
		}

		//Smooths the background subtracted area with a normalised Gaussian, as two passes
		//of a one dimensional kernel; beyond its edges the area is reflected, so an edge
		//doesn't pull the image. The kernel is cut at 3 sigma.
		private static double[,] GaussianSmooth(double[,] area, double background, int size, double sigma)
		{
			// Cutting at 3 sigma with sigma 1.27 gives a radius of 4 and 9 taps.
			int radius = (int)Math.Ceiling(3 * sigma);
			var kernel = new double[2 * radius + 1];
			double total = 0;
			for (int o = -radius; o <= radius; o++)
				total += kernel[o + radius] = Math.Exp(-0.5 * o * o / (sigma * sigma));
			// The kernel sums to 1, so a flat area comes out at 0 after the background is
			// subtracted.
			for (int i = 0; i < kernel.Length; i++) kernel[i] /= total;

			//A pixel beyond the image's own edge is the image's reflection across it
			Func<int, int> reflect = idx =>
				idx < 0 ? -idx - 1 : idx >= size ? 2 * size - idx - 1 : idx;

			var horizontal = new double[size, size];
			for (int xp = 0; xp < size; xp++)
			{
				for (int yp = 0; yp < size; yp++)
				{
					double sum = 0;
					for (int o = -radius; o <= radius; o++)
						sum += kernel[o + radius] * (area[Math.Min(size - 1, Math.Max(0, reflect(xp + o))), yp] - background);
					horizontal[xp, yp] = sum;
				}
			}

			var smoothed = new double[size, size];
			for (int xp = 0; xp < size; xp++)
			{
				for (int yp = 0; yp < size; yp++)
				{
					double sum = 0;
					for (int o = -radius; o <= radius; o++)
						sum += kernel[o + radius] * horizontal[xp, Math.Min(size - 1, Math.Max(0, reflect(yp + o)))];
					smoothed[xp, yp] = sum;
				}
			}

			return smoothed;
		}

		private static double Median(List<double> values)
		{
			// An empty list gives NaN. The values are copied, so the caller's list keeps its
			// order.
			if (values.Count == 0) return double.NaN;

			var sorted = values.ToArray();
			Array.Sort(sorted);
			int mid = sorted.Length;
			return mid % 2 == 1 ? sorted[mid / 2] : 0.5 * (sorted[mid / 2 - 1] + sorted[mid / 2]);
		}
	}
}
