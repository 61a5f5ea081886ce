/*
 * Serializable record of how a light curve was produced: its frame range, regular or irregular
 * binning, per-frame times and exposures, the timing corrections applied and the normalisation
 * choice. It also derives a rolling-shutter readout error and folds it into a timing error.
 */
using System;
using Bralador.Model.Config;

namespace Bralador.Model.Numerical
{
    [Serializable]
	public class LightCurveProcessing
	{		
		public int FirstBinStartFrame;
		public int[] BinStartFrames;	// null for a regular cadence; otherwise one entry per exposure
		public int MinFrame;
		public int MaxFrame;

		public double[] FrameTimes;
		public double[] FrameExposures;
		public DateTime FirstFrameTime;

        public string NoFrameTimesReason;
        public string FrameTimesNote;
        public bool WindowsClockTimes;
        public bool OtherTimestamping;
        public double? AcquisitionDelayMs;
        public double? ReferenceTimeToUtcOffsetMs;
        public double? TimestampJitterMs;
        public int TimestampJitterFrames;
        public int ShutterType;
        public BraladorConfig.RollingShutterCorrections RollingCorrections;
        public double? LineDelayMs;
        public double? TotalTimingCorrectionMs;
        public int? StarLine;
        public int? FrameHeight;
        public double? ReadoutTimeMs;

        public static double FrameCenterReadoutErrorMs(double readoutTimeMs, int? starLine, int? frameHeight)
        {
            if (readoutTimeMs <= 0)
                return 0;

            // Without a star line inside a known frame height, the worst case of half the readout
            // is used.
            if (!starLine.HasValue || !frameHeight.HasValue || frameHeight.Value <= 0 || starLine.Value >= frameHeight.Value)
                return readoutTimeMs / 2;

            return readoutTimeMs * Math.Abs(starLine.Value - (frameHeight.Value - 1) / 2.0) / frameHeight.Value;
        }

        public double ReadoutErrorMs
        {
            get
            {
                if (!ReadoutTimeMs.HasValue || ReadoutTimeMs.Value <= 0)
                    return 0;

                if (RollingCorrections == BraladorConfig.RollingShutterCorrections.FrameCenter)
                    return FrameCenterReadoutErrorMs(ReadoutTimeMs.Value, StarLine, FrameHeight);

                // Readout correction without a line delay counts the full readout as error; any
                // other setting adds none.
                if (RollingCorrections == BraladorConfig.RollingShutterCorrections.ReadoutCorrection && !LineDelayMs.HasValue)
                    return ReadoutTimeMs.Value;

                return 0;
            }
        }

        // Combined with the timestamping's own error as an independent error
        public double WithReadoutError(double errorMs)
        {
            double readout = ReadoutErrorMs;
            if (readout <= 0)
                return errorMs;

            // Adds in quadrature: 3 ms with a 4 ms readout error gives 5 ms.
            return Math.Sqrt(errorMs * errorMs + readout * readout);
        }

        public string ClockCorrectionName { get { return OtherTimestamping ? "Reference Time Correction" : "Windows Clock Correction"; } }

        public static string StarLineText(int? starLine, int? frameHeight)
        {
            if (!starLine.HasValue)
                return null;

            return frameHeight.HasValue && frameHeight.Value > starLine.Value
                ? string.Format("y = {0} / {1}", starLine.Value, frameHeight.Value - 1 - starLine.Value)
                : string.Format("y = {0}", starLine.Value);
        }

		public bool HasFrameTimes
		{
			get
			{
				int count = MaxFrame - MinFrame + 1;
				// Needs exactly one time and one exposure per frame from MinFrame to MaxFrame
				// inclusive.
				return FrameTimes != null && FrameExposures != null && count > 0 &&
					FrameTimes.Length == count && FrameExposures.Length == count;
			}
		}

		/// <summary>
		/// 1 means unbinned; IsBinned needs more than one frame per bin.
		/// </summary>
		public int Binning = 1;

		public bool IsBinned { get { return Binning > 1; } }

        public NormalisationMethod NormalisationMethod;
        public int NormalisationFadedPoints;
		
        public string NormalisationWarning;
        /// <summary>
        /// -1 marks no normalisation star; IsNormalised accepts any non-negative index.
        /// </summary>
        public int NormalisationObjectIndex = -1;
        public bool IsNormalised { get { return NormalisationObjectIndex >= 0; } }
	}
}
