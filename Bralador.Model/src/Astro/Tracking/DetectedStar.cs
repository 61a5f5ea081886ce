namespace Bralador.Model.Astro.Tracking
{
    /// <summary>
    /// A star fitted in a frame, in frame coordinates.
    /// </summary>
    public class DetectedStar
    {
        public double X;
        public double Y;
        public double Fwhm;
        public double Peak;
        public double Background;
        public double Snr;
        public double ResidualRms;
        public bool IsSaturated;
        public PSFFit Fit;

        /// <summary>
        /// The volume of the fitted Gaussian above the background: 2 pi Peak sigma^2, with
        /// sigma = Fwhm / 2.3548.
        /// </summary>
        public double Flux
        {
            get
            {
                double sigma = Fwhm / PSFFit.FWHM_PER_SIGMA;
                return 2 * System.Math.PI * Peak * sigma * sigma;
            }
        }
    }
}
