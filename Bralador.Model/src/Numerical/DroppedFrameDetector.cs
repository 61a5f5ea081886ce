using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// The frames a light curve's timestamps show to be missing.
	/// </summary>
	[Serializable]
	public class DroppedFrameReport
	{
		/// <summary>The stretches of frames that are missing.</summary>
		public List<DroppedFrameGap> Gaps = new List<DroppedFrameGap>();

		/// <summary>The median time between consecutive frames, in seconds.</summary>
		public double FrameInterval;
		/// <summary>The frame exposure time in seconds, the frame interval where unknown.</summary>
		public double Exposure;
		/// <summary>Analogue video.</summary>
		public bool IsAnalogue;

		/// <summary>The frame times the gaps were found in.</summary>
		public double[] FrameTimes;
		/// <summary>The number of the curve's first frame.</summary>
		public int FirstFrame;

		public int TotalDropped
		{
			get { return Gaps.Sum(g => g.Count); }
		}

		/// <summary>The full description of the dropped frames.</summary>
		public string Describe()
		{
			int dropped = TotalDropped;
			// Gaps[0] is read, so the report must hold at least one gap. Find returns null rather
			// than an empty report.
			string where = Gaps.Count == 1
				? string.Format("between frames {0} and {1}", Gaps[0].BeforeFrame, Gaps[0].AfterFrame)
				: string.Format("in {0} gaps, the first between frames {1} and {2}", Gaps.Count, Gaps[0].BeforeFrame, Gaps[0].AfterFrame);
			string why = IsAnalogue
				? string.Format("the frames are {0:0.0} ms apart and a frame is missing where one is {1:0.0} ms late", FrameInterval * 1000, FrameInterval * 1000)
				: string.Format("the frames are {0:0.0} ms apart with {1:0.0} ms exposures, and a frame is missing where the next is a whole exposure, and half the interval, or more late", FrameInterval * 1000, Exposure * 1000);
			return string.Format(
				"Dropped frames: the frame times show {0} frame{1} missing {2} - {3}.",
				dropped, dropped == 1 ? string.Empty : "s", where, why);
		}

		/// <summary>The short form: the number of dropped frames and where they are.</summary>
		public string Summary()
		{
			int dropped = TotalDropped;
			return Gaps.Count == 1
				? string.Format("{0} (between frames {1} and {2})", dropped, Gaps[0].BeforeFrame, Gaps[0].AfterFrame)
				: string.Format("{0} in {1} gaps (the first between frames {2} and {3})", dropped, Gaps.Count, Gaps[0].BeforeFrame, Gaps[0].AfterFrame);
		}

		/// <summary>The exposures the missing frames would have had, spread evenly across each gap.</summary>
		public IEnumerable<MissingExposure> MissingExposures()
		{
			foreach (DroppedFrameGap gap in Gaps)
			{
				// Frame numbers are absolute, while the FrameTimes index starts at FirstFrame.
				double before = FrameTimes[gap.BeforeFrame - FirstFrame];
				double next = FrameTimes[gap.AfterFrame - FirstFrame];
				double span = next - before;
				// Missing frames are spaced evenly: two missing between 0 and 0.12 s are centred
				// at 0.04 and 0.08 s.
				double step = span / (gap.Count + 1);
				double firstEnd = before + Exposure / 2;
				// The clamps keep each missing exposure from overlapping the half exposures of the
				// recorded frames on either side.
				double lastStart = next - Exposure / 2;
				for (int k = 1; k <= gap.Count; k++)
				{
					double centre = before + k * step;
					yield return new MissingExposure
					{
						BeforeFrame = gap.BeforeFrame,
						Start = Math.Max(firstEnd, centre - Exposure / 2),
						End = Math.Min(lastStart, centre + Exposure / 2)
					};
				}
			}
		}
	}

	/// <summary>
	/// One stretch of frames missing from a light curve, between the last frame the run has
	/// before it and the first one after.
	/// </summary>
	[Serializable]
	public class DroppedFrameGap
	{
		public int BeforeFrame;
		public int AfterFrame;
		/// <summary>The number of frames missing.</summary>
		public int Count;
		/// <summary>The time between the frames either side of the gap, in seconds.</summary>
		public double GapSeconds;
	}

	/// <summary>
	/// Frames missing from a light curve, found from its timestamps: consecutive frames are
	/// one frame interval apart unless frames dropped in between.
	/// </summary>
	public static class DroppedFrameDetector
	{
		/// <summary>A gap counts as a drop only when it runs at least this many exposures past one frame interval.</summary>
		public const double MIN_EXTRA_EXPOSURES = 0.9;
		/// <summary>A gap counts as a drop only when it also runs at least this fraction of a frame interval past one frame interval.</summary>
		public const double MIN_EXTRA_INTERVALS = 0.5;

		/// <summary>
		/// Where a light curve's timestamps show frames missing, or null when they show none.
		/// </summary>
		public static DroppedFrameReport Find(LightCurveProcessing processing, bool analogueVideo)
		{
			if (processing == null || !processing.HasFrameTimes) return null;
			return Find(processing.FrameTimes, processing.FrameExposures, processing.MinFrame, analogueVideo);
		}

		public static DroppedFrameReport Find(double[] times, double[] exposures, int firstFrame, bool analogueVideo)
		{
			// At least three times give two steps to take a median from.
			if (times == null || times.Length < 3) return null;
			int n = times.Length;

			double[] step = new double[n - 1];
			for (int i = 1; i < n; i++) step[i - 1] = times[i] - times[i - 1];

			// Zero and negative steps (repeated or backward timestamps) are left out of the
			// median. If none remain, there is no interval and no report.
			double interval = Median(step.Where(x => x > 0).ToArray());
			if (!(interval > 0)) return null;

			// Exposures are used only when there is one per frame.
			double exposure = exposures != null && exposures.Length == n
				? Median(exposures.Where(e => e > 0).ToArray())
				: 0;
			// Analogue video and unknown or too-long exposures use the interval instead. For
			// analogue video, a drop then needs a step of at least 1.9 intervals.
			if (analogueVideo || !(exposure > 0) || exposure > interval) exposure = interval;

			var report = new DroppedFrameReport
			{
				FrameInterval = interval,
				Exposure = exposure,
				IsAnalogue = analogueVideo,
				FrameTimes = times,
				FirstFrame = firstFrame
			};

			for (int i = 1; i < n; i++)
			{
				double extra = step[i - 1] - interval;
				// Both thresholds must be met. At 40 ms with 20 ms exposures, the extra must reach
				// max(18, 20) = 20 ms, so the step must be 60 ms or more.
				if (extra < MIN_EXTRA_EXPOSURES * exposure ||
				    extra < MIN_EXTRA_INTERVALS * interval) continue;

				// Math.Round rounds halves to even, so an extra of exactly half an interval rounds
				// to 0, and Max keeps it at one frame. A 110 ms step at 40 ms gives 70/40 = 1.75,
				// which counts as 2 frames.
				int count = Math.Max(1, (int)Math.Round(extra / interval));

				report.Gaps.Add(new DroppedFrameGap
				{
					BeforeFrame = firstFrame + i - 1,
					AfterFrame = firstFrame + i,
					Count = count,
					GapSeconds = step[i - 1]
				});
			}

			return report.Gaps.Count > 0 ? report : null;
		}

		private static double Median(double[] values)
		{
			// An empty set gives 0, which callers treat as no value.
			if (values == null || values.Length == 0) return 0;
			double[] sorted = values.OrderBy(v => v).ToArray();
			int n = sorted.Length;
			return n % 2 == 1 ? sorted[n / 2] : (sorted[n / 2 - 1] + sorted[n / 2]) / 2;
		}
	}
}
