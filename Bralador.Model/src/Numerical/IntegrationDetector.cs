using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	public class IntegrationDetectionResult
	{
		public bool IsIntegrated;
		public int Interval; 
		public int Phase;
		public double Score;
		public int[] ExposureStartFrames;
		public int DroppedFrames;
		public int ExtraFrames;
		public int[] ShortExposureStartFrames;
		public int[] LongExposureStartFrames;

		/// <summary>
		/// ExposureStartFrames is only set when the accepted layout has irregular exposures.
		/// </summary>
		public bool HasIrregularExposures { get { return ExposureStartFrames != null; } }

		// The exposure starts left out at the beginning/end of the series when the exposures
		// there do not follow the regular interval, or -1 when nothing was left out
		public int FirstExposureLeftOutAt = -1;
		public int LastExposureLeftOutAt = -1;
	}

	public static class IntegrationDetector
	{
		public const double MIN_SCORE = 2.5;
		public const int MIN_JUMPS_PER_POSITION = 8;

		// Cost (in flux-jump units) per frame by which an exposure differs from the regular interval
		public const double IRREGULAR_FRAME_PENALTY = 20;

		// Largest share of dropped and repeated frames per exposure for a detection to be accepted
		public const double MAX_IRREGULAR_FRAME_SHARE = 0.1;

		// Minimum number of exposures in the series to leave out an irregular exposure at either end
		public const int END_EXPOSURE_EXCLUSION_MIN_BINS = 32;

		// No exposure cycle can be attributed to more than that many irregularly exposed frames
		public const int MAX_IRREGULAR_FRAMES_PER_EXPOSURE = 3;

		// Width (in exposures) of the window used to estimate the local noise of the fluxes
		public const int LOCAL_SCALE_EXPOSURES = 4;

		// The only exposure intervals that are checked
		public static readonly int[] CANDIDATE_INTERVALS =
			new int[] { 2, 3, 4, 6, 8, 12, 16, 24, 32, 48, 64, 128 };

		private const double NOT_SCORED = -1.0;

		public static bool IsApplicableVideoSystem(string videoSystem)
		{
			if (string.IsNullOrEmpty(videoSystem))
				return false;

			// The comparisons are exact and case-sensitive.
			if (videoSystem == "PAL" || videoSystem == "NTSC")
				return true;

			return videoSystem.StartsWith("AAV") &&
				(videoSystem.EndsWith("-PAL") || videoSystem.EndsWith("-NTSC"));
		}

		public static bool IsCameraCompatibleWithVideoSystem(string cameraModel, string videoSystem)
		{
			// A missing camera model or video system never rules out compatibility.
			if (string.IsNullOrEmpty(cameraModel) || string.IsNullOrEmpty(videoSystem))
				return true;

			bool isPalFile = videoSystem == "PAL" || videoSystem.EndsWith("-PAL");
			bool isNtscFile = videoSystem == "NTSC" || videoSystem.EndsWith("-NTSC");
			if (!isPalFile && !isNtscFile)
				return true;

			string model = cameraModel.ToUpperInvariant();
			bool isPalCamera = model.Contains("PAL") || model.Contains("CCIR");
			bool isNtscCamera = model.Contains("NTSC") || model.Contains("EIA");

			// Ambiguous or unrecognised camera models: do not rule out the detected video system
			if (isPalCamera == isNtscCamera)
				return true;

			return isPalFile ? isPalCamera : isNtscCamera;
		}

		public static IntegrationDetectionResult Detect(FluxPoint[] points)
		{
			return Detect(points, null);
		}

		// others - the series of the other measured stars (optional): the jumps of all
		// of them go through the same pipeline and are medianed, which reveals the exposure
		// profile common to all of them so a weak fluctuating star can be detected as well
		public static IntegrationDetectionResult Detect(FluxPoint[] points, IList<FluxPoint[]> others)
		{
			var result = new IntegrationDetectionResult();

			var ordered = points.OrderBy(p => p.FrameNo).ToArray();
			var jumps = GetFrameToFrameJumps(ordered);
			if (jumps.Count == 0)
				return result;

			int minFrameNo = ordered[0].FrameNo;
			int maxFrameNo = ordered[ordered.Length - 1].FrameNo;

			var combinedJumps = CombinedJumps(jumps, others);

			// Intervals are tried in ascending order, and the first one that passes every check is
			// returned, so the smallest qualifying interval wins.
			foreach (int candidateInterval in CANDIDATE_INTERVALS)
			{
				// Lay the most consistent exposure cycle on the frame series, with the
				// irregularly exposed frames dropped/repeated out
				var layout = LayOutExposures(ordered, jumps, candidateInterval, minFrameNo, maxFrameNo);

				// Without irregular exposures the raw jumps are scored, so the phase is relative
				// to the real frame numbers.
				var jumpsAligned =
					(layout.IrregularExposures == 0) ? jumps : layout.AlignedJumps(jumps, candidateInterval);

				var combinedJumpsAligned =
					(combinedJumps == null || layout.IrregularExposures == 0) ? combinedJumps : layout.AlignedJumps(combinedJumps, candidateInterval);

				double bestScore = NOT_SCORED; int bestPhase = 0;
				for (int phase = 0; phase < candidateInterval; phase++)
				{
					double score = Score(jumpsAligned, candidateInterval, phase);
					if (combinedJumpsAligned != null)
						score = Math.Max(score, Score(combinedJumpsAligned, candidateInterval, phase));

					if (score > bestScore)
					{
						bestScore = score; bestPhase = phase;
					}
				}

				if (bestScore == NOT_SCORED)
					break; // Not enough points to score the remaining (larger) intervals either

				if (bestScore < MIN_SCORE)
					continue;

				if (layout.IrregularExposures > 0)
				{
					// Irregular exposures (dropped or repeated frames) considerably reduce the reliability
					// of the detection, so only accept it when they are not numerous
					if (layout.DroppedFrames + layout.ExtraFrames > MAX_IRREGULAR_FRAME_SHARE * layout.StartFrames.Length)
						continue;

					int firstLeftOutAt; int lastLeftOutAt;
					result.ExposureStartFrames = BinsFromExposures(
						layout.StartFrames, candidateInterval, maxFrameNo,
						HasManyBins(minFrameNo, maxFrameNo, candidateInterval),
						out firstLeftOutAt, out lastLeftOutAt);
					result.FirstExposureLeftOutAt = firstLeftOutAt;
					result.LastExposureLeftOutAt = lastLeftOutAt;

					var shortStartFrames = new List<int>();
					var longStartFrames = new List<int>();
					int droppedFrames; int extraFrames;
					CountIrregularExposures(result.ExposureStartFrames, candidateInterval,
						shortStartFrames, longStartFrames, out droppedFrames, out extraFrames);

					result.DroppedFrames = droppedFrames;
					result.ExtraFrames = extraFrames;
					result.ShortExposureStartFrames = shortStartFrames.ToArray();
					result.LongExposureStartFrames = longStartFrames.ToArray();
				}

				result.IsIntegrated = true;
				result.Interval = candidateInterval;
				result.Phase = bestPhase;
				result.Score = bestScore;

				return result;
			}

			return result;
		}

		public static double Score(FluxPoint[] points, int interval, int phase)
		{
			// Clamps NOT_SCORED to 0, so public callers never see a negative score.
			return Math.Max(0.0, Score(GetFrameToFrameJumps(points), interval, phase));
		}

		// Median-combines, for each frame pair, the jump of each star in that star's own units
		// (as multiples of its overall median jump)
		private static List<KeyValuePair<int, double>> CombinedJumps(List<KeyValuePair<int, double>> jumps, IList<FluxPoint[]> others)
		{
			if (others == null || others.Count == 0)
				return null;

			var allJumps = new List<List<KeyValuePair<int, double>>> { jumps };
			foreach (var seriesPoints in others)
			{
				if (seriesPoints == null || seriesPoints.Length < 2)
					continue;

				var seriesJumps = GetFrameToFrameJumps(seriesPoints);
				if (seriesJumps.Count > 0)
					allJumps.Add(seriesJumps);
			}

			if (allJumps.Count < 2)
				return null;

			var byFrameNo = new SortedDictionary<int, List<double>>();
			foreach (var seriesJumps in allJumps)
			{
				// A star whose median jump is 0 cannot be normalised and is left out. Frames that
				// lack a jump in some stars are medianed over fewer values.
				var referenceJump = Quantile(seriesJumps.Select(j => j.Value).ToList(), 0.5);
				if (referenceJump <= 0)
					continue;

				foreach (var jump in seriesJumps)
				{
					List<double> atThisFrameNo;
					if (!byFrameNo.TryGetValue(jump.Key, out atThisFrameNo))
						byFrameNo.Add(jump.Key, atThisFrameNo = new List<double>());

					atThisFrameNo.Add(jump.Value / referenceJump);
				}
			}

			return byFrameNo.Select(kvp => new KeyValuePair<int, double>(kvp.Key, Quantile(kvp.Value, 0.5))).ToList();
		}

		private static List<KeyValuePair<int, double>> GetFrameToFrameJumps(FluxPoint[] points)
		{
			var ordered = points.OrderBy(p => p.FrameNo).ToArray();
			var result = new List<KeyValuePair<int, double>>();
			for (int i = 0; i < ordered.Length - 1; i++)
			{
				if (ordered[i].IsValid && ordered[i + 1].IsValid && ordered[i + 1].FrameNo == ordered[i].FrameNo + 1)
					result.Add(new KeyValuePair<int, double>(
						ordered[i + 1].FrameNo, Math.Abs(ordered[i + 1].Flux - ordered[i].Flux)));
			}
			return result;
		}

		/// <summary>
		/// Jumps are binned by frame number modulo 2 × interval, so exposure boundaries fall on
		/// positions 0 and interval. Requiring both boundaries to stand out rejects a divisor of
		/// the true interval: with a true interval of 4, testing interval 2 leaves one of positions
		/// 0 and 2 without boundary jumps.
		/// </summary>
		private static double Score(List<KeyValuePair<int, double>> jumps, int interval, int phase)
		{
			int bins = 2 * interval;

			var byPos = new List<double>[bins];
			for (int k = 0; k < bins; k++)
				byPos[k] = new List<double>();

			foreach (var pair in jumps)
				byPos[PositiveModulo(pair.Key - phase, bins)].Add(pair.Value);

			// Every position needs at least MIN_JUMPS_PER_POSITION jumps, e.g. at least 64 jumps
			// for interval 4 (8 positions × 8).
			if (byPos.Any(p => p.Count < MIN_JUMPS_PER_POSITION))
				return NOT_SCORED;

			// The ratio of the median jump at the exposure boundaries to the largest
			// median jump at any position within the exposures
			double boundary = Math.Min(Quantile(byPos[0], 0.5), Quantile(byPos[interval], 0.5));
			double wholeFrameMax = 0;
			for (int k = 0; k < bins; k++)
			{
				if (k % interval == 0)
					continue;

				wholeFrameMax = Math.Max(wholeFrameMax, Quantile(byPos[k], 0.5));
			}

			// A flat series with no jumps inside exposures but jumps at the boundaries scores
			// infinitely high.
			if (wholeFrameMax <= 0)
				return (boundary > 0) ? double.PositiveInfinity : 0.0;

			return boundary / wholeFrameMax;
		}

		// Lay the most consistent exposure cycle on the frame series: the consecutive exposure
		// starts are exactly `interval` apart apart from the irregularly exposed frames - a dropped
		// frame just pushes the cycle later from the frame onwards, a repeated frame splits an
		// exposure - which are costly and therefore rejected unless they greatly improve the fit
		private static ExposureLayout LayOutExposures(FluxPoint[] ordered, List<KeyValuePair<int, double>> jumps, int interval, int minFrameNo, int maxFrameNo)
		{
			int span = maxFrameNo - minFrameNo + 1;

			// The locally estimated noise of the fluxes at each frame, used to weight them
			double[] fluxSigmaAt = LocalWithinNoise(jumps, interval, minFrameNo, span);

			// Flux sums per frame, so the sum of weighted squared deviations of any run of exposures
			// is quick to compute
			double[] sumW = new double[span + 1];
			double[] sumWx = new double[span + 1];
			double[] sumWxx = new double[span + 1];

			int index = 0;
			for (int offset = 0; offset < span; offset++)
			{
				double weight = 0;
				double flux = 0;
				while (index < ordered.Length && ordered[index].FrameNo < minFrameNo + offset) index++;
				if (index < ordered.Length && ordered[index].FrameNo == minFrameNo + offset && ordered[index].IsValid)
				{
					// fluxSigmaAt is floored above zero, so the weight is always finite.
					weight = 1.0 / (fluxSigmaAt[offset] * fluxSigmaAt[offset]);
					flux = ordered[index].Flux;
				}

				sumW[offset + 1] = sumW[offset] + weight;
				sumWx[offset + 1] = sumWx[offset] + weight * flux;
				sumWxx[offset + 1] = sumWxx[offset] + weight * flux * flux;
			}

			// Half the weighted sum of the squared deviations of the fluxes from their mean over the
			// frames from `from` to `to`. Valid points are weighted with the inverse of their variance,
			// corrupt points simply do not contribute
			Func<int, int, double> exposuresEnergy = (from, to) =>
			{
				double weight = sumW[to + 1] - sumW[from];
				if (weight <= 0)
					return 0.0;

				double scaledSum = sumWx[to + 1] - sumWx[from];
				double scaledSumSquares = sumWxx[to + 1] - sumWxx[from];
				// Computes Σw·x² − (Σw·x)²/Σw. Math.Max absorbs negative rounding residue.
				return Math.Max(0.0, scaledSumSquares - scaledSum * scaledSum / weight) * 0.5;
			};

			// Capped at interval - 1 so every exposure stays at least one frame long. For example,
			// interval 2 allows lengths 1 to 3.
			int maxExtraFrames = Math.Min(MAX_IRREGULAR_FRAMES_PER_EXPOSURE, interval - 1);

			// The first exposure must start before this offset. For example, a short series at
			// interval 8 must start it within offsets 0 to 4.
			int maxStartFrame = HasManyBins(minFrameNo, maxFrameNo, interval)
				? interval + maxExtraFrames : Math.Max(1, interval - maxExtraFrames);

			var startOffsets = new List<int> { interval };
			for (int i = 1; i <= maxExtraFrames; i++)
			{
				startOffsets.Add(interval - i);
				startOffsets.Add(interval + i);
			}

			// best[o] is the best score of a layout that starts an exposure at offset o.
			// lastExposureOffset[o] holds the length of the exposure before it, where 0 marks o as
			// the first exposure start.
			var best = new double[span];
			var lastExposureOffset = new int[span];
			for (int offset = 0; offset < span; offset++)
			{
				double bestScore = double.NegativeInfinity;
				int bestOffset = 0;
				foreach (int startOffset in startOffsets)
				{
					int frame = offset - startOffset;
					if (frame < 0)
						continue;

					double score = best[frame] - Math.Abs(startOffset - interval) * IRREGULAR_FRAME_PENALTY - exposuresEnergy(frame, offset - 1);
					if (score > bestScore)
					{
						bestScore = score; bestOffset = startOffset;
					}
				}

				// maxStartFrame is at least 1, so offset 0 always takes this branch and best[0] =
				// 0 with lastExposureOffset 0. That guarantees the backtracking below ends.
				if (offset < maxStartFrame)
				{
					double sinceStart = (offset <= 0) ? 0 : -exposuresEnergy(0, offset - 1);
					if (sinceStart > bestScore)
					{
						bestScore = sinceStart; bestOffset = 0;
					}
				}

				best[offset] = bestScore;
				lastExposureOffset[offset] = bestOffset;
			}

			// The last exposure may be cut short by the end of the series
			int firstScoredOffset = Math.Max(0, span - interval - maxExtraFrames);
			int endOffset = firstScoredOffset;
			double endScore = best[firstScoredOffset] - exposuresEnergy(firstScoredOffset, span - 1);
			for (int offset = firstScoredOffset + 1; offset < span; offset++)
			{
				double score = best[offset] - exposuresEnergy(offset, span - 1);
				if (score > endScore)
				{
					endScore = score; endOffset = offset;
				}
			}

			var exposureStarts = new List<int>();
			int o = endOffset;
			while (true)
			{
				exposureStarts.Add(o + minFrameNo);
				if (lastExposureOffset[o] == 0)
					break;

				// Each step goes back by at least interval - maxExtraFrames ≥ 1 frames.
				o -= lastExposureOffset[o];
			}

			exposureStarts.Reverse();

			int droppedFrames; int extraFrames;
			var layout = new ExposureLayout { StartFrames = exposureStarts.ToArray() };
			CountIrregularExposures(layout.StartFrames, interval, layout.ShortStartFrames, layout.LongStartFrames, out droppedFrames, out extraFrames);
			layout.IrregularExposures = layout.ShortStartFrames.Count + layout.LongStartFrames.Count;
			layout.DroppedFrames = droppedFrames;
			layout.ExtraFrames = extraFrames;
			return layout;
		}

		private class ExposureLayout
		{
			public int[] StartFrames;
			public List<int> ShortStartFrames = new List<int>();
			public List<int> LongStartFrames = new List<int>();
			public int IrregularExposures;
			public int DroppedFrames;
			public int ExtraFrames;

			// Re-express the jumps so that they are measured against the nominal, regular exposure
			// boundaries, with a fixed exposure phase
			public List<KeyValuePair<int, double>> AlignedJumps(List<KeyValuePair<int, double>> jumps, int interval)
			{
				// Maps each jump onto a virtual frame number where every exposure is exactly
				// `interval` long, counted from StartFrames[0]. For example, with interval 4 and
				// starts {10, 14, 17, 21}, the jump into frame 17 maps to 18 and the jump into 16
				// maps to 16. Extra frames of a long exposure pile onto its last position.
				var aligned = new List<KeyValuePair<int, double>>(jumps.Count);

				int exposure = -1;
				foreach (var jump in jumps)
				{
					while (exposure + 1 < StartFrames.Length && StartFrames[exposure + 1] <= jump.Key)
						exposure++;

					int startFrame = (exposure >= 0) ? StartFrames[exposure] : StartFrames[0] - interval;
					int positionInExposure = Math.Min(jump.Key - startFrame, interval - 1);

					// The jump between frames `jump.Key - 1` and `jump.Key`
					aligned.Add(new KeyValuePair<int, double>(
						StartFrames[0] + exposure * interval + positionInExposure, jump.Value));
				}
				return aligned;
			}
		}

		// The local noise of the flux at each frame, estimated from the median of the jumps
		// within a window of a few exposures around it (floored at a small fraction of the
		// overall median jump)
		private static double[] LocalWithinNoise(List<KeyValuePair<int, double>> jumps, int interval, int minFrameNo, int span)
		{
			int jumpCount = jumps.Count;

			var allJumps = new List<double>(jumpCount);
			foreach (var jump in jumps)
				allJumps.Add(jump.Value);

			double overallJump = Math.Max(1e-9, 0.05 * Quantile(allJumps, 0.5));

			// For example, interval 2 gives 8 jumps on each side, and interval 16 gives 32.
			int halfWindow = Math.Max((interval * LOCAL_SCALE_EXPOSURES) / 2, 8);

			var jumpSigmaAtJump = new double[jumpCount];
			// One sigma is shared by each block of `interval` consecutive jumps, counted by jump
			// index rather than by frame number.
			for (int position = 0; position < jumpCount; position += interval)
			{
				int from = Math.Max(0, position - halfWindow);
				int to = Math.Min(jumpCount - 1, position + halfWindow);

				var window = new List<double>(to - from + 1);
				for (int i = from; i <= to; i++) window.Add(jumps[i].Value);

				// For Gaussian noise of sigma s, the difference of two frames has sigma s·√2, and
				// its median absolute value is 0.6745·s·√2. Dividing the median jump by that
				// factor turns it back into a per-frame sigma.
				double sigma = Math.Max(overallJump, Quantile(window, 0.5)) / (0.6745 * Math.Sqrt(2));
				for (int i = position; i < Math.Min(jumpCount, position + interval); i++)
					jumpSigmaAtJump[i] = sigma;
			}

			var fluxSigmaAt = new double[span];
			int jumpIndex = 0;
			double sigmaAtFrame = (jumpCount > 0) ? jumpSigmaAtJump[0] : 1.0;
			for (int offset = 0; offset < span; offset++)
			{
				// A frame takes the sigma of the last jump ending at or before it. Frames before
				// the first jump take the first jump's sigma.
				while (jumpIndex < jumpCount && jumps[jumpIndex].Key <= minFrameNo + offset)
					sigmaAtFrame = jumpSigmaAtJump[jumpIndex++];

				fluxSigmaAt[offset] = sigmaAtFrame;
			}
			return fluxSigmaAt;
		}

		// Whether the series spans enough exposures to leave out an irregular exposure at either end
		private static bool HasManyBins(int minFrameNo, int maxFrameNo, int interval)
		{
			// Integer division. For example, 300 frames at interval 8 give 37 exposures, which
			// counts as many.
			return (maxFrameNo - minFrameNo + 1) / interval > END_EXPOSURE_EXCLUSION_MIN_BINS;
		}

		private static int[] BinsFromExposures(int[] exposureStarts, int interval,
			int maxFrameNo, bool manyBins, out int firstLeftOut, out int lastLeftOut)
		{
			firstLeftOut = -1;
			lastLeftOut = -1;

			// exposureStarts must not be empty. LayOutExposures always returns at least one start.
			var starts = new List<int>(exposureStarts);

			int lastExposureStart = starts[starts.Count - 1];
			int framesAfterLast = maxFrameNo - lastExposureStart + 1;
			// Adds the closing boundary of the last exposure. A final exposure that is short by at
			// most the allowed number of frames is closed at maxFrameNo + 1, so it counts as
			// dropped frames.
			if (framesAfterLast >= interval)
				starts.Add(lastExposureStart + interval);
			else if (!manyBins && framesAfterLast >= interval - Math.Min(MAX_IRREGULAR_FRAMES_PER_EXPOSURE, interval - 1))
				starts.Add(maxFrameNo + 1);

			if (manyBins && starts.Count >= 3)
			{
				// The video start may or may not be on an exposure boundary, so the frame
				// the detection could not attribute the first exposure to is ignored. The
				// same goes for the last frame. Both might potentially be irregularly exposed,
				// which there's no way to disprove at this stage.
				if (starts[1] - starts[0] != interval)
				{
					firstLeftOut = starts[0];
					starts.RemoveAt(0);
				}

				int startCount = starts.Count;
				if (startCount >= 3 && starts[startCount - 1] - starts[startCount - 2] != interval)
				{
					// This is the start of the exposure that is left out, not the removed closing
					// boundary.
					lastLeftOut = starts[startCount - 2];
					starts.RemoveAt(startCount - 1);
				}
			}

			return starts.ToArray();
		}

		public static void CountIrregularExposures(int[] startFrames, int interval,
			IList<int> shortStartFrames, IList<int> longStartFrames,
			out int droppedFrames, out int extraFrames)
		{
			droppedFrames = 0;
			extraFrames = 0;
			if (startFrames == null)
				return;

			for (int i = 0; i + 1 < startFrames.Length; i++)
			{
				int distance = startFrames[i + 1] - startFrames[i];
				// For example, interval 8 with the next start 6 frames later counts 2 dropped
				// frames, while 10 frames later counts 2 repeated frames. Both are recorded at the
				// exposure's own start.
				if (distance < interval)
				{
					droppedFrames += (interval - distance);
					if (shortStartFrames != null)
						shortStartFrames.Add(startFrames[i]);
				}
				else if (distance > interval)
				{
					extraFrames += (distance - interval);
					if (longStartFrames != null)
						longStartFrames.Add(startFrames[i]);
				}
			}
		}

		// Selects the `binning` cells whose readings are closest to the mean reading,
		// ordered by the cell index
		public static int[] BinReadingIndexes(IList<double> readings, int binning)
		{
			int total = readings.Count;
			if (total == 0 || binning < 1)
				return new int[0];

			if (total == binning)
				return Enumerable.Range(0, total).ToArray();

			double mean = readings.Average();
			var order = Enumerable.Range(0, total)
				.OrderBy(i => Math.Abs(readings[i] - mean)).ThenBy(i => i).ToArray();

			if (total < binning)
			{
				// Not enough cells in a frame - pad the series with the closest ones
				var padded = Enumerable.Range(0, total).ToList();
				// The padding repeats the cell closest to the mean. For example, 3 cells with
				// binning 5 give {0, 1, 1, 1, 2} if cell 1 is closest.
				for (int i = total; i < binning; i++)
					padded.Add(order[0]);

				return padded.OrderBy(i => i).ToArray();
			}

			return order.Take(binning).OrderBy(i => i).ToArray();
		}

		public static string IrregularFramesText(int droppedFrames, int extraFrames)
		{
			if (droppedFrames <= 0 && extraFrames <= 0)
				return null;

			string dropped = (droppedFrames > 0) ? droppedFrames + " dropped" : null;
			string repeated = (extraFrames > 0) ? extraFrames + " repeated" : null;
			string what = (dropped != null && repeated != null) ? dropped + " and " + repeated : (dropped ?? repeated);

			// For example, (2, 1) gives "2 dropped and 1 repeated frames corrected".
			return what + ((droppedFrames + extraFrames == 1) ? " frame corrected" : " frames corrected");
		}

		internal static int PositiveModulo(int value, int modulus)
		{
			int result = value % modulus;
			// For example, PositiveModulo(-3, 8) is 5.
			return (result >= 0) ? result : result + modulus;
		}

		private static double Quantile(List<double> values, double q)
		{
			// Linear interpolation between order statistics. For example, the median of {1, 2, 3,
			// 10} is 2.5. The list must not be empty.
			var sorted = values.OrderBy(v => v).ToArray();
			double position = q * (sorted.Length - 1);
			int lower = (int)Math.Floor(position);
			int upper = Math.Min(lower + 1, sorted.Length - 1);
			return sorted[lower] + (sorted[upper] - sorted[lower]) * (position - lower);
		}
	}
}
