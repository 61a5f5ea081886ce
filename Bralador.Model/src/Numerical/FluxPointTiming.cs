using System;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// The midpoint time and exposure of flux points that don't line up one to one with
	/// frames: with frame summing one point covers several consecutive frames.
	/// </summary>
	public static class FluxPointTiming
	{
		/// <summary>
		/// How far, relative to the timestamps' median spacing, a nominal frame duration may
		/// be off before the timestamps are used instead.
		/// </summary>
		public const double NOMINAL_DURATION_TOLERANCE = 0.1;

		/// <summary>
		/// Uniform points: the time is the frame number and every exposure is one unit.
		/// </summary>
		public static FluxPoint[] Uniform(FluxPoint[] points)
		{
			if (points == null) return null;
			for (int i = 0; i < points.Length; i++)
			{
				points[i].Time = points[i].FrameNo;
				points[i].Exposure = 1.0;
			}
			return points;
		}

		/// <summary>
		/// Time-aware points: each covers the exposures of its first to last frame. Returns
		/// false, leaving the points unchanged, if the frame times can't cover every point.
		/// </summary>
		public static bool Apply(FluxPoint[] points, LightCurveProcessing processing, IntegratedFluxSeries series)
		{
			if (points == null || processing == null || !processing.HasFrameTimes) return false;

			// Results go into separate arrays first, so a failure partway leaves every point
			// unchanged.
			var times = new double[points.Length];
			var exposures = new double[points.Length];
			for (int i = 0; i < points.Length; i++)
			{
				int first, last;
				if (series != null)
				{
					// Frame numbers from the series are rounded to whole frames.
					first = (int)Math.Round(series.FirstFrameOf(points[i].FrameNo));
					last = (int)Math.Round(series.LastFrameOf(points[i].FrameNo));
				}
				else
				{
					first = last = points[i].FrameNo;
				}

				// This check comes before indexing the frame arrays, which start at MinFrame.
				if (first < processing.MinFrame || last > processing.MaxFrame || last < first) return false;

				double t1 = processing.FrameTimes[first - processing.MinFrame] - processing.FrameExposures[first - processing.MinFrame] / 2;
				// The point spans from the start of its first exposure to the end of its last.
				// Frames at 0.00 and 0.08 s with 0.04 s exposures give -0.02 to 0.10, so time 0.04
				// s and exposure 0.12 s.
				double t2 = processing.FrameTimes[last - processing.MinFrame] + processing.FrameExposures[last - processing.MinFrame] / 2;
				// Written negated so that NaN times also fail.
				if (!(t2 > t1)) return false;

				times[i] = (t1 + t2) / 2;
				exposures[i] = t2 - t1;
			}

			for (int i = 0; i < points.Length; i++)
			{
				points[i].Time = times[i];
				points[i].Exposure = exposures[i];
			}
			return true;
		}

		/// <summary>
		/// The run's time in seconds at a (fractional) frame number, continuing the
		/// time-per-frame of the frames either side (or that one frame's alone at the
		/// ends).
		/// </summary>
		public static double TimeOfFrame(LightCurveProcessing processing, double frame)
		{
			if (processing == null || !processing.HasFrameTimes) return double.NaN;
			double[] times = processing.FrameTimes;
			int n = times.Length;
			double i = frame - processing.MinFrame;
			// With only one frame, its exposure stands in for the frame spacing.
			if (n == 1) return times[0] + (i - 0) * processing.FrameExposures[0];
			// Before the first frame or after the last, the spacing of the end pair is continued.
			if (i <= 0) return times[0] + i * (times[1] - times[0]);
			if (i >= n - 1) return times[n - 1] + (i - (n - 1)) * (times[n - 1] - times[n - 2]);
			int f = (int)Math.Floor(i);
			return times[f] + (i - f) * (times[f + 1] - times[f]);
		}

		/// <summary>
		/// The inverse: the fractional frame number at a run's time in seconds, the same
		/// per-frame steps beyond either end as <see cref="TimeOfFrame"/>. Times always
		/// increase along the frames, so a binary search finds the pair they sit between.
		/// </summary>
		public static double FrameOfTime(LightCurveProcessing processing, double seconds)
		{
			if (processing == null || !processing.HasFrameTimes) return double.NaN;
			double[] times = processing.FrameTimes;
			int n = times.Length;
			// The 1e-9 floor avoids dividing by zero where the end times repeat.
			if (n == 1) return processing.MinFrame + (seconds - times[0]) / System.Math.Max(1e-9, processing.FrameExposures[0]);
			double lower = System.Math.Max(1e-9, times[1] - times[0]);
			double upper = System.Math.Max(1e-9, times[n - 1] - times[n - 2]);
			if (seconds <= times[0]) return processing.MinFrame + (seconds - times[0]) / lower;
			if (seconds >= times[n - 1]) return processing.MinFrame + (n - 1) + (seconds - times[n - 1]) / upper;
			// Finds the last frame whose time is not after seconds; rounding mid up keeps the loop
			// moving. Here seconds < times[n - 1], so lo + 1 stays in range.
			int lo = 0, hi = n - 1;
			while (lo < hi)
			{
				int mid = (lo + hi + 1) / 2;
				if (times[mid] <= seconds) lo = mid; else hi = mid - 1;
			}
			double span = times[lo + 1] - times[lo];
			// Frames sharing a time map to the first of them.
			return processing.MinFrame + lo + (span > 0 ? (seconds - times[lo]) / span : 0);
		}

		/// <summary>
		/// A run's frame times as seconds from the first frame and its frame durations as
		/// exposures in seconds; frames without a duration take the median spacing of the
		/// frame times. Returns false with a reason when the times can't be used.
		/// </summary>
		public static bool TryPrepare(DateTime[] frameTimes, int[] frameDurationsMs,
			out double[] times, out double[] exposures, out string reason)
		{
			string _;
			return TryPrepare(frameTimes, frameDurationsMs, false, out times, out exposures, out reason, out _);
		}

		/// <summary>
		/// As above, but where the durations are nominal ones: if their median differs from
		/// the timestamps' median spacing by more than NOMINAL_DURATION_TOLERANCE, the
		/// timestamps set the exposures and the note says so.
		/// </summary>
		public static bool TryPrepare(DateTime[] frameTimes, int[] frameDurationsMs, bool durationsAreNominal,
			out double[] times, out double[] exposures, out string reason, out string note)
		{
			times = null;
			exposures = null;
			reason = null;
			note = null;
			if (frameTimes == null || frameTimes.Length == 0)
			{
				reason = "the light curve has no frame times";
				return false;
			}

			int n = frameTimes.Length;
			times = new double[n];
			for (int i = 0; i < n; i++)
			{
				// MinValue and MaxValue mark a frame with no timestamp.
				if (frameTimes[i] == DateTime.MinValue || frameTimes[i] == DateTime.MaxValue)
				{
					reason = string.Format("frame {0} of the light curve has no time", i);
					times = null;
					return false;
				}
				times[i] = (frameTimes[i] - frameTimes[0]).TotalSeconds;
				// Equal neighbouring times pass; only a step backwards fails.
				if (i > 0 && times[i] < times[i - 1])
				{
					reason = string.Format("the frame times are not in order at frame {0} of the light curve", i);
					times = null;
					return false;
				}
			}
			// A single frame passes, but two or more frames must span some time.
			if (n > 1 && !(times[n - 1] > times[0]))
			{
				reason = "the frame times are all the same";
				times = null;
				return false;
			}

			// Where no duration is given, a frame takes the median spacing of the frame times.
			double fallback = 1.0;
			if (n > 1)
			{
				var gaps = new double[n - 1];
				for (int i = 1; i < n; i++) gaps[i - 1] = times[i] - times[i - 1];
				System.Array.Sort(gaps);
				// Takes the middle gap, or the upper of the two middle ones for an even count.
				fallback = gaps[(n - 1) / 2];
				if (!(fallback > 0))
					fallback = gaps.FirstOrDefault(g => g > 0);
				if (!(fallback > 0)) fallback = 1.0;
			}

			if (durationsAreNominal && frameDurationsMs != null && n > 1)
			{
				// Only the durations of frames in the run count, and zero or negative ones are
				// ignored.
				int[] nominal = frameDurationsMs.Take(n).Where(d => d > 0).OrderBy(d => d).ToArray();
				if (nominal.Length > 0)
				{
					int med = nominal[nominal.Length / 2];
					// Example: a 40 ms nominal duration against timestamps 33.3 ms apart differs
					// by 6.7 ms, more than the 3.3 ms allowed, so the timestamps win.
					if (Math.Abs(med / 1000.0 - fallback) > NOMINAL_DURATION_TOLERANCE * fallback)
					{
						note = string.Format(
							"The frame duration saved with the light curve, {0} ms (the video header's frame rate, about {1} fps), doesn't match the OCR'd timestamps, {2:0.0} ms apart: the timestamps set the frame duration.",
							med, Math.Round(1000.0 / med), fallback * 1000);
						// With the durations dropped, every exposure below takes the timestamps'
						// spacing.
						frameDurationsMs = null;
					}
				}
			}

			exposures = new double[n];
			for (int i = 0; i < n; i++)
			{
				double e = frameDurationsMs != null && i < frameDurationsMs.Length && frameDurationsMs[i] > 0
					? frameDurationsMs[i] / 1000.0
					: 0;
				// Missing, zero and negative durations, and frames beyond the end of the durations
				// array, take the fallback.
				exposures[i] = e > 0 ? e : fallback;
			}
			return true;
		}
	}
}
