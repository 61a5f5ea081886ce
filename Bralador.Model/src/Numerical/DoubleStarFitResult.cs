/*
 * Holds the outcome of a double-star fit as a plain set of public fields with no logic of its own.
 * Whatever fills it sets only the fields it computes, so every other field stays at zero, false or
 * null, except the few that start at NaN.
 */
namespace Bralador.Model.Numerical
{
    public class DoubleStarFitResult
    {
        public bool Found;
        /// <summary>
        /// Starts empty rather than null, so a reader can use it without a null check when no
        /// reason was set.
        /// </summary>
        public string Reason = string.Empty;

        public bool UserPlaced;
        public DoubleStarHint Hint;
        public bool UserHinted;

        public double[] UserSteps;
        public double[] UserLevels;
        /// <summary>
        /// Starts at NaN so "not given" cannot be mistaken for a real zero level; test it with
        /// double.IsNaN.
        /// </summary>
        public double UserFullLight = double.NaN;

        public DoubleStarPattern Pattern;

        public double DA;
        public double RA;
        public double DB;
        public double RB;

        public double DAError;
        public double RAError;
        public double DBError;
        public double RBError;

        public double OuterD;
        public double BottomFrom;
        public double BottomTo;
        public double OuterR;

        public double BaselineFlux;
        public double BaselineBefore;
        public double BaselineAfter;
        public double BottomFlux;

        public int FirstMiddlePoints;
        public int BottomPoints;
        public int SecondMiddlePoints;

        /// <summary>
        /// These two and the two fractions below start at NaN for the same reason: a reader can
        /// tell an unset value from a measured one.
        /// </summary>
        public double FirstMiddleFlux = double.NaN;
        public double SecondMiddleFlux = double.NaN;

        public double FractionBAtD = double.NaN;
        public double FractionBAtR = double.NaN;

        public double FractionA;
        public double FractionB;
        public double MagnitudeDifference;

        public double DeltaChiSquareThreeLevel;
        public double DeltaChiSquareStep;

        public double DeltaChiSquareOverEdgeModel;

        public double Tau;
        public bool TauBeyondExpected;

        public double StarToFresnelA;
        public double StarToFresnelB;
        public double LightA;
        public double LightB;
        public bool OrderingAmbiguous;

        public bool Physical;

        public double DeltaChiSquarePhysicalOverInstant;

        public WideDoubleStarResult Wide;

        public double MiddleSeparationSigma;
        public double Recovery;

        public double NestedDeviation;

        public double OverlappingDeviation;
    }
}
