namespace Bralador.Model.Numerical
{
    /// <summary>
    /// How sure a fit is that its dip is an event, ordered for comparisons: Unreliable &lt;
    /// Marginal &lt; HighConfidence. The other names are those of another version of the code
    /// and stand for the same values. Each canonical name is declared where Enum.ToString
    /// returns it.
    /// </summary>
    public enum OccultationEventVerdict
    {
        None = 0,
        Unreliable = 0,
        Noise = 0,
        NoDetection = 0,

        Possible = 1,
        Likely = 1,
        Marginal = 1,
        ShallowMergedEvent = 1,

        Good = 2,
        Reliable = 2,
        HighConfidence = 2,
        EventConfirmed = 2,
        HighConfidenceEvent = 2,
        FullDisappearance = 2
    }
}
