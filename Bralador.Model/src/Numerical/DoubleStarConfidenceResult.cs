/*
 * Holds the outcome of a double-star confidence test as public mutable fields, with no behaviour
 * of its own.
 */
using Bralador.Model.Config;

namespace Bralador.Model.Numerical
{
    public class DoubleStarConfidenceResult
    {
        public bool Completed;
        public int Trials;
        public int CompanionTrials;
        public DoubleStarHint Hint;
        public double ObservedGain;
        public bool BeyondEveryTrial;
        public ShortEventTestVerdict Verdict;
        public bool Separate;
        public ShortEventTestVerdict PValueVerdict;
        public bool StepElsewhere;
        public bool SlowEdgeFitsAsWell;
        public double DeltaChiSquareOverEdgeModel;
        public double DBSpread;
        public double RBSpread;
        public double DBElsewhere;
        public double RBElsewhere;
        public DoubleStarCheckResult Checks;
        public DoubleStarFullDisappearanceResult FullDisappearance;
        /// <summary>
        /// Starts non-null, so a new instance can be read without a null check.
        /// </summary>
        public string Reason = string.Empty;

        /// <summary>
        /// Starts at 1.0, the largest possible p-value, until a test sets it.
        /// </summary>
        public double PValue = 1.0;
        /// <summary>
        /// NaN means no z-score has been set; any comparison with NaN is false, so threshold checks
        /// on it fail.
        /// </summary>
        public double SeparateZ = double.NaN;
    }
}
