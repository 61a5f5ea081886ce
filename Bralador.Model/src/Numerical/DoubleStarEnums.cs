namespace Bralador.Model.Numerical
{
    // Where several names share a value, Enum.ToString finds one of them by a binary search over
    // the values in declaration order: the first version's name is placed where that search lands.
    /// <summary>
    /// The arrangement a double-star fit is asked for. Auto and None both mean no arrangement
    /// asked for.
    /// </summary>
    public enum DoubleStarHint
    {
        None = 0,
        Auto = 0,

        Separate = 1,
        Nested = 2,
        Overlapping = 3,
        TogetherAtD = 4,
        TogetherAtR = 5,
        AsAsked = 6
    }

    /// <summary>
    /// The arrangement a double-star fit found. StepAtD: the stars go one after the other and
    /// come back together (together at R); StepAtR: they go together (together at D). The other
    /// names are those of another version of the code.
    /// </summary>
    public enum DoubleStarPattern
    {
        None = 0,

        AABB = 1,
        TwoDips = 1,
        Separate = 1,
        LightBlocks = 1,
        ParentSubsidiary = 1,

        Nested = 2,
        ABBA = 2,

        Overlapping = 3,

        TogetherAtR = 4,
        AtR = 4,
        NestedPluralised = 4,
        StepAtD = 4,

        TogetherAtD = 5,
        StepAtR = 5,
        AtD = 5,
        OverlappingInverted = 5
    }
}
