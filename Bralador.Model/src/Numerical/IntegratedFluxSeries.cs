/*
 * Turns per-frame flux readings into integrated exposures and maps between exposure positions and
 * camera frame numbers. A series has either a regular cadence, where exposures are blocks of
 * Interval frames aligned to Phase, or an irregular one, where m_BinStarts holds each exposure's
 * own start frame. Some factory methods group or bin raw points themselves, others wrap bins
 * computed elsewhere, and FromProcessing picks the form from the stored processing settings. Frame
 * lookups go through NominalStart, which extrapolates at the nominal cadence beyond the known
 * exposures, and frame results are clamped to the series' min and max frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	public class IntegratedFluxSeries
	{
		/// <summary>
		/// Block number of exposure 0 in the regular cadence; NominalStart and ExposureIndexOf
		/// offset by it, while the irregular form leaves it unset.
		/// </summary>
		private int m_FirstBlockNo;		
		private int m_MinFrameNo;
		private int m_MaxFrameNo;
		private int[] m_BinStarts;		// non-null is irregular cadence: exposure j covers [m_BinStarts[j], m_BinStarts[j] + Interval)

		public int Interval { get; private set; }
		public int Phase { get; private set; }
		public FluxPoint[] Exposures { get; private set; }

		public static IntegratedFluxSeries Combine(FluxPoint[] points, int interval, int phase)
		{
			if (points == null || points.Length == 0)
                throw new ArgumentException("No points to combine.", "points");
			if (interval < 2)
				throw new ArgumentOutOfRangeException("interval");

			// Built before grouping because BlockNoOf reads Phase and Interval from the instance.
			var series = new IntegratedFluxSeries
			{
				Interval = interval,
				Phase = IntegrationDetector.PositiveModulo(phase, interval),
				m_MinFrameNo = points.Min(p => p.FrameNo),
				m_MaxFrameNo = points.Max(p => p.FrameNo)
			};

			// Groups are ordered by block and each exposure's FrameNo is its block minus the first
			// block, so a block with no readings leaves a gap in that numbering while the array
			// itself stays packed.
			var groups = points.GroupBy(p => series.BlockNoOf(p.FrameNo)).OrderBy(g => g.Key).ToArray();
			series.m_FirstBlockNo = groups[0].Key;
			series.Exposures = groups.Select(
				g =>
				{
					var valid = g.Where(p => p.IsValid).ToArray();
					// An exposure with any valid reading averages just the valid ones and counts
					// as full; otherwise all its readings are averaged and it is flagged not full.
					bool isFullExposure = valid.Length > 0;
					double flux = isFullExposure ? valid.Average(p => p.Flux) : g.Average(p => p.Flux);
					return new FluxPoint(g.Key - series.m_FirstBlockNo, flux, isFullExposure);
				}).ToArray();

			return series;
		}

		public static IntegratedFluxSeries FromBins(FluxPoint[] bins, int interval, int firstBinStartFrame, int minFrameNo, int maxFrameNo)
		{
			if (bins == null)
				throw new ArgumentNullException("bins");
			if (interval < 2)
				throw new ArgumentOutOfRangeException("interval");

			var series = new IntegratedFluxSeries
			{
				Interval = interval,
				Phase = IntegrationDetector.PositiveModulo(firstBinStartFrame, interval), 
                m_MinFrameNo = minFrameNo,
				m_MaxFrameNo = maxFrameNo,
				Exposures = bins
			};

			// Sets exposure 0 to the block holding firstBinStartFrame, so NominalStart(0) gives
			// that block's start.
			series.m_FirstBlockNo = series.BlockNoOf(firstBinStartFrame);
			return series;
		}

		public static IntegratedFluxSeries FromBins(FluxPoint[] bins, int interval, int[] binStartFrames, int minFrameNo, int maxFrameNo)
		{
			if (bins == null)
				throw new ArgumentNullException("bins");
			if (interval < 2)
				throw new ArgumentOutOfRangeException("interval");
			// Surplus start frames beyond the bins are accepted; empty bins are rejected because
			// Phase comes from the first start.
			if (binStartFrames == null || binStartFrames.Length < bins.Length || bins.Length == 0)
				throw new ArgumentException("A start frame is needed for every bin.", "binStartFrames");

			return new IntegratedFluxSeries
			{
				Interval = interval,
				Phase = IntegrationDetector.PositiveModulo(binStartFrames[0], interval),
				m_MinFrameNo = minFrameNo,
				m_MaxFrameNo = maxFrameNo,
				Exposures = bins,
				m_BinStarts = binStartFrames
			};
		}

		public static IntegratedFluxSeries FromProcessing(FluxPoint[] bins, LightCurveProcessing processing)
		{
			if (processing.BinStartFrames == null)
				return FromBins(bins, processing.Binning, processing.FirstBinStartFrame, processing.MinFrame, processing.MaxFrame);
			
			return FromBins(bins, processing.Binning, processing.BinStartFrames, processing.MinFrame, processing.MaxFrame);
		}

		public static IntegratedFluxSeries BinAsLightCurve(FluxPoint[] points, int interval, int binningFirstFrame)
		{
			if (points == null || points.Length == 0)
				throw new ArgumentException("No points to bin.", "points");
			if (interval < 2)
				throw new ArgumentOutOfRangeException("interval");

			int first = points[0].FrameNo;
			// Aligns the first boundary to binningFirstFrame's cadence. Example, taking
			// PositiveModulo as a non-negative remainder: interval 4, binningFirstFrame 10, first
			// 12 gives 12 + 2 = 14, which is past 12, so it becomes 10 and frames 12 and 13 make a
			// partial first bin.
			int firstBinStart = first + IntegrationDetector.PositiveModulo(binningFirstFrame - first, interval);
            if (firstBinStart > first)
                firstBinStart -= interval; // begin the first, partial, bin one full bin before the data starts

			var bins = new List<FluxPoint>();
			double sum = 0;
			int valid = 0;

			for (int i = 0; i < points.Length; i++)
			{
				sum += points[i].Flux;
				if (points[i].IsValid)
					valid++;

				// points are consecutive frames, so position i is frame first + i
				if (IntegrationDetector.PositiveModulo(first + i + 1 - firstBinStart, interval) == 0)
				{
					// A bin closes at the frame just before a boundary: in the example frame 13
					// gives 13 + 1 - 10 = 4, so bin 0 ends there. The sum is divided by interval
					// rather than by the readings present, so a partial bin comes out reduced and
					// is valid only with interval valid readings. Readings after the last boundary
					// form no bin.
					bins.Add(new FluxPoint(bins.Count, sum / interval, valid == interval));
					sum = 0;
					valid = 0;
				}
			}

			return FromBins(bins.ToArray(), interval, firstBinStart, first, points[points.Length - 1].FrameNo);
		}

		// Irregular variant: every reading is classified into the exposure that produced it, and each exposure is averaged
		public static IntegratedFluxSeries BinAsLightCurve(FluxPoint[] points, int interval, int[] exposureStartFrames)
		{
			if (points == null || points.Length == 0)
				throw new ArgumentException("No points to bin.", "points");
			if (interval < 2)
				throw new ArgumentOutOfRangeException("interval");
			if (exposureStartFrames == null || exposureStartFrames.Length == 0)
                throw new ArgumentException("No exposure start frames.", "exposureStartFrames");

			int first = points[0].FrameNo;
			int last = points[points.Length - 1].FrameNo;

			var bins = new List<FluxPoint>();
			var binStarts = new List<int>();
			var bin = new List<FluxPoint>();
			int binId = 0;
			int exposureIndex = 0;

			// binId is the number of exposure starts at or before the bin's readings: 0 before the
			// first start, k from start k-1 up to start k, and exposureStartFrames.Length from the
			// last start on, which matches neither branch and is dropped.
			Action flush = () =>
			{
				if (bin.Count == 0)
					return;

				if (binId == 0)
				{
					// the partial exposure before the start of the light curve
					bins.Add(new FluxPoint(bins.Count, bin.Sum(p => p.Flux) / interval, false));
					binStarts.Add(exposureStartFrames[0] - interval);
				}
				else if (binId < exposureStartFrames.Length)
				{
					// Only readings whose indexes BinReadingIndexes returns are summed, while the
					// valid flag checks every reading in the bin.
					int[] kept = IntegrationDetector.BinReadingIndexes(bin.Select(p => p.Flux).ToList(), interval);
					bins.Add(new FluxPoint(bins.Count, kept.Sum(i => bin[i].Flux) / interval, bin.All(p => p.IsValid)));
					binStarts.Add(exposureStartFrames[binId - 1]);
				}

				bin.Clear();
			};

			foreach (var point in points)
			{
				// exposureIndex only moves forward, so points must arrive in ascending frame order
				// to land in the right exposure.
				while (exposureIndex < exposureStartFrames.Length && exposureStartFrames[exposureIndex] <= point.FrameNo)
					exposureIndex++;

				if (exposureIndex != binId)
				{
					flush();
					binId = exposureIndex;
				}

				bin.Add(point);
			}

			flush();

			return FromBins(bins.ToArray(), interval, binStarts.ToArray(), first, last);
		}

		public int MinFrameNo { get { return m_MinFrameNo; } }
		public int MaxFrameNo { get { return m_MaxFrameNo; } }

		// True when every exposure has its own start frame
		public bool IsIrregular { get { return m_BinStarts != null; } }

		public int[] BinStartFrames { get { return m_BinStarts; } }

		public int DroppedFrames
		{
			// Each read recomputes both counts from m_BinStarts, which is null for a regular
			// series.
			get { int dropped; int extra; IntegrationDetector.CountIrregularExposures(m_BinStarts, Interval, null, null, out dropped, out extra); return dropped; }
		}

		public int ExtraFrames
		{
			get { int dropped; int extra; IntegrationDetector.CountIrregularExposures(m_BinStarts, Interval, null, null, out dropped, out extra); return extra; }
		}

		private int BlockNoOf(int frameNo)
		{
			// block n covers the exposure starting at Phase + n * Interval; floor division
			int d = frameNo - Phase;
			// Floors towards minus infinity so frames before Phase get negative blocks: Interval
			// 4, Phase 1, frame 0 gives d = -1 and block -1; frame 5 gives block 1.
			return d < 0 ? -((-d + Interval - 1) / Interval) : d / Interval;
		}

		// nominal start of exposure i; past the ends of an irregular series the cadence is assumed to continue
		private double NominalStart(int exposureIndex)
		{
            if (m_BinStarts == null)
                return Phase + (double)(m_FirstBlockNo + exposureIndex) * Interval;

            int n = m_BinStarts.Length;
            // Before the first known start, steps back a whole Interval per exposure: first start
            // 10, Interval 4, index -1 gives 6.
            if (exposureIndex < 0)
                return m_BinStarts[0] + (double)exposureIndex * Interval;
            if (exposureIndex >= n)
                return m_BinStarts[n - 1] + (double)(exposureIndex - (n - 1)) * Interval;

            return m_BinStarts[exposureIndex];
        }

		private double NominalFrame(double exposureIndex)
		{
			// piecewise linear in the exposure index
			int i = (int)Math.Floor(exposureIndex);
			double start = NominalStart(i);
			return start + (exposureIndex - i) * (NominalStart(i + 1) - start);
        }

		private double Clamp(double frame)
		{
			return Math.Max(m_MinFrameNo, Math.Min(m_MaxFrameNo, frame));
		}

		public double FirstFrameOf(double exposureIndex)
		{
			return Clamp(NominalFrame(exposureIndex));
		}

		public double LastFrameOf(double exposureIndex)
		{
			// The last frame is one before the next nominal start, so in an irregular series a gap
			// between starts longer than Interval is counted into the earlier exposure.
			return Clamp(NominalFrame(exposureIndex + 1) - 1);
		}

		/// <summary>Maps an exposure position (0-based, integer at exposure midpoints) to a camera frame position.</summary>
		public double ToFramePosition(double exposurePosition)
		{
			// Example: regular Interval 4 with exposure 0 starting at frame 0, position 0 gives
			// NominalFrame(0.5) - 0.5 = 2 - 0.5 = 1.5, the middle of frames 0 to 3.
			return NominalFrame(exposurePosition + 0.5) - 0.5;
        }

		/// <summary>Inverse of ToFramePosition.</summary>
		public double ToExposurePosition(double framePosition)
		{
			double f = framePosition + 0.5;
			int i = ExposureIndexOf((int)Math.Floor(f));
			double start = NominalStart(i);
			double len = NominalStart(i + 1) - start;
			// Example continued: frame position 1.5 gives f = 2, exposure 0, start 0, length 4, so
			// 0 + 0.5 - 0.5 = 0. A zero length from repeated starts returns the exposure's start
			// position instead of dividing by zero.
			return i + (len > 0 ? (f - start) / len : 0) - 0.5;
		}

		public int ExposureIndexOf(int frameNo)
		{
			if (m_BinStarts == null)
				return BlockNoOf(frameNo) - m_FirstBlockNo;

			int n = m_BinStarts.Length;
			// Before the first start, exposures count back at Interval frames each, rounding away
			// from zero: first start 10, Interval 4, frame 5 gives -((5 + 3) / 4) = -2, the
			// exposure nominally covering frames 2 to 5.
			if (frameNo < m_BinStarts[0])
				return -((m_BinStarts[0] - frameNo + Interval - 1) / Interval);

			int lo = 0;
			int hi = n - 1;
			// Binary search for the last start at or before frameNo; a frame between two starts
			// belongs to the earlier exposure.
			while (lo < hi)
			{
				int mid = (lo + hi + 1) / 2;
				if (m_BinStarts[mid] <= frameNo)
					lo = mid;
				else
					hi = mid - 1;
			}

			// frames past the last exposure continue at the nominal cadence
			if (lo == n - 1 && frameNo >= m_BinStarts[n - 1] + Interval)
				return (n - 1) + (frameNo - m_BinStarts[n - 1]) / Interval;

			return lo;
		}

		public double MidFrameOf(int exposureIndex)
		{
			return ( FirstFrameOf(exposureIndex) + LastFrameOf(exposureIndex)) / 2.0;
		}

		public int FirstFullExposureStartFrame
		{
			get
			{
				// Regular: the first frame at or after MinFrameNo that lies on the Phase cadence.
				if (m_BinStarts == null)
					return m_MinFrameNo + IntegrationDetector.PositiveModulo(Phase - m_MinFrameNo, Interval);

				// Irregular: the first start not before MinFrameNo, or MinFrameNo itself when
				// every start is earlier.
				foreach (int b in m_BinStarts)
				{
					if (b >= m_MinFrameNo)
						return b;
				}

				return m_MinFrameNo;
			}
		}
	}
}
