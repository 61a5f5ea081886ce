namespace Bralador.Model.Numerical
{
    // Where several names share a value, Enum.ToString finds one of them by a binary search over
    // the values in declaration order: the first version's name is placed where that search lands.
    /// <summary>
    /// How sure a fit is that its dip is an event, ordered for comparisons: Unreliable &lt;
    /// Marginal &lt; HighConfidence. The other names are those of another version of the code
    /// and stand for the same values.
    /// </summary>
    public enum OccultationEventVerdict
    {
        None = 0,
        Noise = 0,
        Unreliable = 0,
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
