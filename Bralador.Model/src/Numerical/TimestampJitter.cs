using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// How far the frame timestamps are out of step with each other.
	/// </summary>
	public static class TimestampJitter
	{
		public const int MIN_FRAMES = 20;

		/// <summary>
		/// How far an average frame is out of step, in milliseconds. A
		/// recording whose frames are evenly spaced gives 0.
		/// Null where there is too little of the recording to measure.
		/// </summary>
		public static double? Measure(double[] timesMs, out int framesUsed)
		{
			framesUsed = 0;
			// Two extra frames are needed because the first and last frames have no pair of
			// neighbours.
			if (timesMs == null || timesMs.Length < MIN_FRAMES + 2)
				return null;

			// The typical frame spacing is taken from the recording itself, and
			// frames whose spacing is far from it are left out
			var spacings = new List<double>();
			for (var i = 1; i < timesMs.Length; i++)
			{
				double spacing = timesMs[i] - timesMs[i - 1];
				if (!double.IsNaN(spacing) && spacing > 0)
					spacings.Add(spacing);
			}
			if (spacings.Count < MIN_FRAMES)
				return null;

			spacings.Sort();
			double typical = spacings[spacings.Count / 2];
			double noticeablyShorter = 0.5 * typical;
			// A 40 ms typical spacing accepts spacings from 20 to 60 ms on both sides of a frame.
			double noticeablyLonger = 1.5 * typical;

			double total = 0, totalSquared = 0;
			int counted = 0;
			for (var i = 1; i < timesMs.Length - 1; i++)
			{
				double before = timesMs[i] - timesMs[i - 1];
				double after = timesMs[i + 1] - timesMs[i];
				if (!(before >= noticeablyShorter && before <= noticeablyLonger
					&& after >= noticeablyShorter && after <= noticeablyLonger))
					continue;

				// How far this frame is off the midpoint of its two neighbours
				double offset = timesMs[i] - (timesMs[i - 1] + timesMs[i + 1]) / 2;
				total += offset;
				totalSquared += offset * offset;
				counted++;
			}

			if (counted < MIN_FRAMES)
				return null;

			double mean = total / counted;
			// Max keeps rounding from giving a slightly negative variance.
			double variance = Math.Max(0, totalSquared / counted - mean * mean);
			framesUsed = counted;
			// If every timestamp has its own error of spread s, the offset from the neighbours'
			// midpoint has variance s² (1 + 1/4 + 1/4) = 1.5 s², so dividing by 1.5 gives s back.
			return Math.Sqrt(variance / 1.5);
		}
	}
}
