using System;

namespace Bralador.Model.Numerical
{
    /// <summary>
    /// The result of a short event test against one comparison star.
    /// </summary>
    public class ShortEventTestComparison
    {
        public int Index;
        public double BrightnessRatio;
        public bool Usable;
        public bool UsableByBrightness;
        public double DeepestDepth;
        public int DeepestFrame;
        public int VetoedPoints;
        /// <summary>
        /// NaN marks a value that was not computed, so test it with double.IsNaN rather than
        /// comparing it to 0.
        /// </summary>
        public double BackgroundWeight = double.NaN;
        public double FalseAlarmProbability = double.NaN;
        public double SameTimeProbability = double.NaN;
        public double SameTimeDropShare = double.NaN;
    }

    /// <summary>
    /// The result of an event length based event test.
    /// </summary>
    public class ShortEventTestResult
    {
        /// <summary>
        /// Whether the test could be run at all on this light curve.
        /// </summary>
        public bool Completed;

        /// <summary>
        /// A short reason for the result.
        /// </summary>
        public string Message;

        /// <summary>
        /// The Running Average setting the light curve was read with.
        /// </summary>
        public int RunningAverage;

        /// <summary>
        /// The frames the event is bracketed by.
        /// </summary>
        public int[] EventFrames;

        /// <summary>
        /// Whether the event was fitted out of the light curve.
        /// </summary>
        public bool FromFittedEvent;

        /// <summary>
        /// The number of points the test was run with.
        /// </summary>
        public int PointCount;

        /// <summary>
        /// The number of those points which were valid.
        /// </summary>
        public int ValidPointCount;

        public int TrackingFailedPoints;

        /// <summary>
        /// The depth of the deepest run of valid consecutive readings.
        /// </summary>
        public double DeepestDepth;

        /// <summary>
        /// The frame number of the deepest run's own deepest point.
        /// </summary>
        public int DeepestFrame;

        public double NextDepth;

        public int NextFrame;

        public ShortEventTestBackground Background;

        public bool DoubtfulFromBackground;
        public ShortEventTestComparison DoubtfulComparison;
        public int UsableComparisons;
        public ShortEventTestVerdict Verdict;
        public double NoiseCorrelation;

        public int Trials;

        /// <summary>
        /// The number of stars the ensemble's own model was built on.
        /// </summary>
        public int EnsembleStars;

        public bool EnsembleUsed;

        public bool DoubtfulFromNormalisation;
        public bool ApertureChecked;
        public int ApertureReferenceReadings;
        public bool ApertureOffStar;
        public int ApertureJudgedFrames;
        public int ApertureOffFrames;
        public int OtherObjectsJudged;
        public int OtherObjectsOff;
        public bool ApertureTrackingJump;
        public bool DoubtfulFromAperture;
        public bool HotPixelChecked;
        public bool HotPixelFound;
        public int HotPixelX;
        public int HotPixelY;
        public bool HotPixelCrossesEdge;
        public bool HotPixelOnEdge;
        public bool HotPixelLeftTheAperture;
        public bool DoubtfulFromHotPixel;
        public bool Autoregressive;
        public int EventLengthFrom;
        public int EventLengthTo;
        public int ArOrder;
        public double ArPhi1;
        public bool RefinedAtBoundary;
        public int EnsembleSmoothing;
        public bool DoubtfulFromEnsembleDrop;
        public int SecondDipFrom;
        public int SecondDipTo;
        public double SecondDipStrength;
        public bool DoubtfulFromSecondDip;
        public int InnerEventFrom;
        public int InnerEventTo;
        public int InnerEventPoints;
        public bool DoubtfulFromInnerEvent;
        public int InterruptionFrom;
        public int InterruptionTo;
        public int InterruptionPoints;
        public bool InterruptionBackAtBaseline;
        public int InterruptionPieceFrom;
        public int InterruptionPieceTo;
        public int InterruptionPiecePoints;
        public bool DoubtfulFromInterruption;

        /// <summary>
        /// Any verdict other than the three named ones, including one added to the enum later,
        /// shows as "X".
        /// </summary>
        public string Symbol
        {
            get
            {
                switch (Verdict)
                {
                    case ShortEventTestVerdict.Probable:
                        return "✔";
                    case ShortEventTestVerdict.Possible:
                        return "?";
                    case ShortEventTestVerdict.Doubtful:
                        return "??";
                    default:
                        return "X";
                }
            }
        }

        /// <summary>
        /// This has no field of its own; it is true whenever a comparison has been assigned to
        /// DoubtfulComparison.
        /// </summary>
        public bool DoubtfulFromComparison
        {
            get { return DoubtfulComparison != null; }
        }

        public string VerdictName
        {
            get { return Verdict.ToString(); }
        }

        /// <summary>
        /// "n/a" means the test was not completed. The probability is printed to four decimals in
        /// the current culture, so a NaN prints as that culture's NaN symbol.
        /// </summary>
        public string Summary
        {
            get
            {
                if (!Completed) return "n/a";
                return string.Format("p {0:0.0000} {1}", FalseAlarmProbability, VerdictName);
            }
        }

        /// <summary>
        /// The arrays start empty rather than null, so readers can iterate over them without a null
        /// check.
        /// </summary>
        public int[] RepeatedFrames = new int[0];
        public double BackgroundWeight = double.NaN;
        public int[] VetoedFrames = new int[0];
        public double EventBackgroundShare = double.NaN;
        public double EventBackgroundSigma = double.NaN;
        public ShortEventTestComparison[] Comparisons = new ShortEventTestComparison[0];
        public double FalseAlarmProbability = double.NaN;
        public double[] RunDepths = new double[0];
        public double[] RunProbabilities = new double[0];
        public double NoiseDegreesOfFreedom = double.NaN;
        public double NoiseScale = double.NaN;
        public double EnsembleNoiseRatio = double.NaN;
        public double NormalisedFalseAlarmProbability = double.NaN;
        public double[] NormalisedRunDepths = new double[0];
        public double EnsembleDropShare = double.NaN;
        public double EnsembleDropSigma = double.NaN;
        public double ApertureOffsetTypical = double.NaN;
        public double ApertureOffsetAtEvent = double.NaN;
        /// <summary>
        /// -1 rather than 0 marks that no frame or star count was recorded.
        /// </summary>
        public int ApertureOffFrame = -1;
        public int ApertureStarsAtEvent = -1;
        public double ApertureRadius = double.NaN;
        public double HotPixelShare = double.NaN;
        public double HotPixelExcess = double.NaN;
        public double HotPixelMedianDistance = double.NaN;
        public double HotPixelEdgeDistanceAtEvent = double.NaN;
        public int HotPixelEdgeFrame = -1;
        public double HotPixelInsideShareAround = double.NaN;
        public double HotPixelInsideShareAtEvent = double.NaN;
        public double EventShare = double.NaN;
        public double DropScore = double.NaN;
        public int[] StageTrials = new int[0];
        public double[] StageProbabilities = new double[0];
        public double BoundaryRefinedAt = double.NaN;
        public double ProbabilityStandardError = double.NaN;
        public double WithoutInnerDropScore = double.NaN;
        public double WithoutInnerProbability = double.NaN;
        public double InterruptionSigmas = double.NaN;
        public double InterruptionRecovery = double.NaN;
        public double WithoutInterruptionDropScore = double.NaN;
        public double WithoutInterruptionProbability = double.NaN;
    }
}
