namespace Bralador.Model.Config
{
    /// <summary>
    /// Bralador's configuration, as far as this library reads it.
    /// </summary>
    public class BraladorConfig
    {
        /// <summary>
        /// How the times of a rolling-shutter camera are corrected. The values are stored, so
        /// they stay as they are; the second names are those of another version of the code
        /// (ordered so that ToString gives the first version's name).
        /// </summary>
        public enum RollingShutterCorrections
        {
            LineDelay = 0,
            LineDelayOnly = 0,

            TotalTimingCorrection = 1,

            CombinedLineDelay = 2,
            FrameLineAcquisitionDelayWithLineTiming = 2,

            SeparateLineDelay = 3,
            FrameLineAcquisitionDelay = 3,

            FrameCenterAcquisitionDelayAndReadout = 4,
            FrameCenter = 4,

            ReadoutCorrection = 5,
            TruncatedFrame = 5
        }
    }
}
