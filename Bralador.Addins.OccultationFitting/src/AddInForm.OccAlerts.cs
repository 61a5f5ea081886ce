/*
 * Choices offered to the user when handling data preparation and double-star events.
 */
namespace Bralador.Addins.OccultationFitting
{
    internal enum DataPreparationChoice
    {
        Apply,
        Ignore,
        Cancel
    }

    internal enum DoubleStarChoice
    {
        Auto,
        Overlapping,
        Nested,
        TogetherAtD,
        TogetherAtR,
        Separate,
        MarkBottom
    }
}
