namespace Bralador.Model.Numerical
{
    /// <summary>
    /// The exposure a dropped frame would have had: its start and end times, and the recorded
    /// frame before its gap.
    /// </summary>
    public class MissingExposure
    {
        public int BeforeFrame;
        public double Start;
        public double End;
    }
}
