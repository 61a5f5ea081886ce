namespace Bralador.Model.Astro.Tracking
{
    /// <summary>
    /// A strict local peak in a frame, with its pixel value and its height over the background
    /// in units of the background noise.
    /// </summary>
    public class DetectedPeak
    {
        public int X;
        public int Y;
        public uint Value;
        public double Snr;
    }
}
