namespace Bralador.Model.Numerical
{
    /// <summary>
    /// The verdict of a short-event test, ordered so that a higher value is more surely an
    /// event: Fail &lt; Preliminary &lt; Doubtful &lt; Possible &lt; Probable. The other names are
    /// those of another version of the code and stand for the same values. ToString() is shown to
    /// users, so each canonical name is declared where Enum.ToString returns it.
    /// </summary>
    public enum ShortEventTestVerdict
    {
        Noise = 0,
        Fails = 0,
        Fail = 0,
        PossibleNoise = 0,

        Preliminary = 1,

        Doubtful = 2,
        EventPossible = 2,

        Marginal = 3,
        Possible = 3,
        EventProbable = 3,

        Passes = 4,
        DefinitelyEvent = 4,
        Probable = 4,
        EventConfirmed = 4,
        FalseEvent = 4
    }

    /// <summary>
    /// How the background enters a short-event test. The zero value uses the flux as given
    /// (background subtracted); None adds the background back (the signal alone).
    /// </summary>
    public enum ShortEventTestBackground
    {
        Excess = 0,
        Both = 0,

        None = 1,
        Signal = 1,

        Weighted = 2,
        WeightedRunningMean = 2,

        Vetoed = 3,
        Veto = 3
    }
}
