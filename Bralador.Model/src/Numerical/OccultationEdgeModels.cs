namespace Bralador.Model.Numerical
{
    /// <summary>
    /// Helpers shared by the edge models.
    /// </summary>
    public static class OccultationEdgeModels
    {
        /// <summary>
        /// Flux level at which each model's edge is timed: 25% for the diffraction model,
        /// 50% for all others.
        /// </summary>
        public static double CrossingLevel(OccultationEdgeModel model)
        {
            // Every model other than Diffraction is timed at half flux.
            return model == OccultationEdgeModel.Diffraction ? 0.25 : 0.50;
        }
    }
}
