namespace Bralador.Model.Numerical
{
    /// <summary>
    /// Result of an occultation event fit.
    /// </summary>
    public class OccultationEventFitResult
    {
        public bool Success;
        public string FailureReason;

        /// <summary>Flux of the unobstructed star (outside the event).</summary>
        public double BaselineFlux;

        /// <summary>Flux of the fully occulted star (inside the event).</summary>
        public double BottomFlux;

        public int IngressFrameNo;
        public int EgressFrameNo;

        /// <summary>Position of the disappearance.</summary>
        public double DPosition;

        /// <summary>Position of the reappearance.</summary>
        public double RPosition;

        /// <summary>The preferred (selected) edge model.</summary>
        public OccultationEdgeModel EdgeModel;

        /// <summary>Width of the ingress edge.</summary>
        public double DWidth;

        /// <summary>Width of the egress edge.</summary>
        public double RWidth;

        /// <summary>Gradual edge fit, or null if it did not converge.</summary>
        public OccultationGradualFitResult Gradual;

        /// <summary>Diffraction fit, or null if it did not converge.</summary>
        public OccultationGradualFitResult Diffraction;

        /// <summary>Physical fit, or null if it did not converge.</summary>
        public OccultationGradualFitResult Physical;

        /// <summary>
        /// Relative flux level the edge is timed at: 0.25 for the diffraction model,
        /// 0.50 otherwise.
        /// </summary>
        public double CrossingLevel;

        // Quality metrics
        /// <summary>σ(baseline) measured from out-of-event scatter.</summary>
        public double SigmaBaseline;

        public double EventDepth;

        public double EventSNR;

        /// <summary>σ(core), the scatter inside the event.</summary>
        public double SigmaBottom;

        public double EventSNRBottom;

        /// <summary>χ²_ν of the fitted edge model.</summary>
        public double ReducedChiSquareModel;

        /// <summary>χ²_ν of a constant (flat) model.</summary>
        public double ReducedChiSquareFlat;

        /// <summary>χ²_ν_flat / χ²_ν_model.</summary>
        public double ChiSquareImprovementRatio;

        /// <summary>F-test statistic comparing the edge model with the flat model.</summary>
        public double FStatistic;

        public OccultationEventVerdict Verdict;

        /// <summary>
        /// NaN until set, so an unset gap bound cannot be read as position 0.
        /// </summary>
        public double DGapStart = double.NaN;
        public double DGapEnd = double.NaN;
        public double RGapStart = double.NaN;
        public double RGapEnd = double.NaN;
    }
}
