/*
 * Data holders: one carries aperture readings, fixed pixels and binning for a check, the other
 * holds the outcome of a short dip search.
 */
using System.Collections.Generic;

namespace Bralador.Model.Numerical
{
    public class ApertureCheckInput
    {
        public ApertureReading[] TargetApertures;
        public IList<ApertureReading[]> OtherApertures;
        public FixedBrightPixel[] TargetFixedPixels;
        public int FirstBinStartFrame = 0;
        public int[] BinStartFrames;
        public int Binning = 1;
    }

    public class ShortDipSearchResult
    {
        public bool Completed = false;
        /// <summary>
        /// A NaN probability compares false, so Passes stays false until Completed is set and a
        /// probability below 0.05 is stored.
        /// </summary>
        public bool Passes { get { return Completed && FalseAlarmProbability < 0.05; } }
        public string Message = string.Empty;
        public int Trials = 0;
        public double FalseAlarmProbability = double.NaN;
        public double FStatistic = 0;
        public double NoiseDegreesOfFreedom = double.NaN;
        public double NoiseCorrelation = 0;
    }
}
