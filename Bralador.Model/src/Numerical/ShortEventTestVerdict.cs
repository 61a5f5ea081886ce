namespace Bralador.Model.Numerical
{
    // Where several names share a value, Enum.ToString finds one of them by a binary search over
    // the values in declaration order: the first version's name is placed where that search lands.
    /// <summary>
    /// The verdict of a short-event test, ordered so that a higher value is more surely an
    /// event: Fail &lt; Preliminary &lt; Doubtful &lt; Possible &lt; Probable. The other names are
    /// those of another version of the code and stand for the same values. ToString() is shown to
    /// users.
    /// </summary>
    public enum ShortEventTestVerdict
    {
        Noise = 0,
        Fails = 0,
        PossibleNoise = 0,
        Fail = 0,

        Preliminary = 1,

        Doubtful = 2,
        EventPossible = 2,

        Possible = 3,
        Marginal = 3,
        EventProbable = 3,

        Passes = 4,
        Probable = 4,
        DefinitelyEvent = 4,
        EventConfirmed = 4,
        FalseEvent = 4
    }

    /// <summary>
    /// How the background enters a short-event test. The zero value uses the flux as given
    /// (background subtracted); None adds the background back (the signal alone).
    /// </summary>
    public enum ShortEventTestBackground
    {
        Both = 0,
        Excess = 0,

        Signal = 1,
        None = 1,

        WeightedRunningMean = 2,
        Weighted = 2,

        Vetoed = 3,
        Veto = 3
    }
}
