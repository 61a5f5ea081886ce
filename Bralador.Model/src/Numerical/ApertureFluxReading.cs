namespace Bralador.Model.Numerical
{
    /// <summary>
    /// One frame's fluxes of an object through several apertures, in the order the radii were
    /// asked for. IsMeasured is false where the frame has no reading.
    /// </summary>
    public class ApertureFluxReading
    {
        public int FrameNo;
        public bool IsMeasured;
        public double[] Flux;
    }
}
