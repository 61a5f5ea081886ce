namespace Bralador.Model.Numerical
{
    // Where several names share a value, Enum.ToString finds one of them by a binary search over
    // the values in declaration order: the first version's name is placed where that search lands.
    /// <summary>The shape of a gradual edge transition.</summary>
    public enum TransitionProfile
    {
        StellarDisk = 0,
        Diffraction = 1,
        Physical = 2
    }

    /// <summary>
    /// The edge model a fit quotes. Step, Box and Atmosphere are the names of another version of
    /// the code.
    /// </summary>
    public enum OccultationEdgeModel
    {
        Step = 0,
        InstantDisappearance = 0,

        Box = 1,
        StellarDiameter = 1,

        Diffraction = 2,

        Physical = 3,
        Atmosphere = 3
    }

    /// <summary>
    /// The outcome of a gradual-edge fit. The second names are those of another version of the
    /// code.
    /// </summary>
    public enum GradualFitStatus
    {
        NotChosen = 0,
        EventTooShortToTest = 0,
        TooShortToFit = 0,

        NotMeaningful = 2,
        NotSignificant = 2,

        TooShortToResolve = 3,
        TooSmallToFind = 3,

        NoFlatBottom = 4,
        NoFlatTop = 4,

        Gradual = 5
    }

    /// <summary>
    /// The edge model the user asks for. Automatic (Single-Auto) quotes a gradual profile only
    /// where the data need it; the other names are those of another version of the code.
    /// </summary>
    public enum EdgeModelChoice
    {
        Auto = 0,
        Single = 0,
        SingleAuto = 0,
        Gradual = 0,
        UvBrightnessProfile = 0,
        Automatic = 0,

        InstantDisappearance = 1,
        Instant = 1,

        StellarDiameter = 2,

        Diffraction = 3,

        Physical = 4,
        Wood = 4
    }
}
