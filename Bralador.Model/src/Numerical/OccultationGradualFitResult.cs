/*
 * Carries the outcome of a gradual-edge occultation fit as plain public fields with no logic of
 * its own. The limb coverage check takes the chosen result and rebuilds the expected flux from its
 * baseline, bottom, profile and star-to-Fresnel ratio.
 */
namespace Bralador.Model.Numerical
{
    public class OccultationGradualFitResult
    {
        public TransitionProfile Profile;
        public GradualFitStatus Status;
        /// <summary>
        /// Baseline minus bottom gives the depth; the limb coverage check returns no findings
        /// unless the depth is positive.
        /// </summary>
        public double BaselineFlux;
        public double BottomFlux;
        public double Sigma;

        public double InstantD;
        public double InstantR;

        public double SharedD;
        public double SharedR;
        public double SharedWidth;

        public double SeparateD;
        public double SeparateR;
        public double SeparateDWidth;
        public double SeparateRWidth;

        public double DeltaChiSquareGradual;
        public double DeltaChiSquareSeparate;
        public bool UseSeparateWidths;

        public double D;
        public double R;
        public double DWidth;
        public double RWidth;
        public double ChiSquare;

        public int FlatBottomPoints;
        public bool BrighteningNextToEdge;

        public double StarToFresnelRatio;
        public double EdgeLevel;
        public PhysicalTauRange TauRange;

        public int DTauAtLimit;
        public int RTauAtLimit;

        public bool DTauBeyondExpected;
        public bool RTauBeyondExpected;

        public PhysicalEdgeParameters PhysicalParameters;
    }
}
