namespace Bralador.Model.Photometry
{
    using System.Collections.Generic;

    /// <summary>How a recentred position was arrived at.</summary>
    public enum RecenteredPosition
    {
        Measured,
        Predicted,
        Unchanged
    }

    /// <summary>
    /// One object to recentre: its positions per frame (frame coordinates), a 35 x 35 stamp per
    /// frame (indexed [column, row]) and the frame pixel each stamp is centred on.
    /// </summary>
    public class RecenterObject
    {
        public double[] X;
        public double[] Y;
        public uint[][,] Stamps;
        public int[] StampCentreX;
        public int[] StampCentreY;
        public double Aperture;
        public bool IsFixed;
        public bool MayDisappear;
    }

    public class RecenteringSettings
    {
        public double AverageFwhm;
        public int ImageWidth;
        public int ImageHeight;
        public double AnnulusInnerRadius;
        public double AnnulusMinPixels;
        public double MaxFixedFrameShift;
        public double DetectionSnr;
        public double SaturationLevel;
        public double StackSourceSnr;
    }

    public class RecenteringResult
    {
        public RecenteredObject[] Objects;
        public double Fwhm;
        public bool FwhmMeasured;
    }

    /// <summary>The new positions of one object, per frame, and what was found on the way.</summary>
    public class RecenteredObject
    {
        public double[] X;
        public double[] Y;
        public bool[] StarFound;
        public RecenteredPosition[] Position;
        public bool IsPositionedFromOtherStars;

        public double[,] AveragedPixels;
        public bool SeenInStack;
        public List<StampSource> Neighbours;

        public bool HasDrift;
        public double DriftX;
        public double DriftY;
        public double SystematicDx;
        public double SystematicDy;
        public double SystematicError;
        public bool SystematicApplied;

        public int FramesRecentered;
        public int FramesStarFound;
        public int FramesMeasuredPosition;
        public double MedianShift;
        public double MaxShift;
    }
}
