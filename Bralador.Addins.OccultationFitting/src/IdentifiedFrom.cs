namespace Bralador.Addins.OccultationFitting
{
    /// <summary>
    /// Where a candidate record came from.
    /// </summary>
    public enum IdentifiedFrom
    {
        /// <summary>
        /// Implicit values from zero make Unknown the default value.
        /// </summary>
        Unknown,
        MyEvents,
        OwcSearch,
        Occult,
        Manual
    }
}
