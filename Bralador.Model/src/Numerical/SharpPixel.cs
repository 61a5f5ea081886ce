namespace Bralador.Model.Numerical
{
    /// <summary>
    /// A pixel far brighter than its neighbours in one reading, in frame coordinates, with how
    /// much brighter it is.
    /// </summary>
    public struct SharpPixel
    {
        public int X;
        public int Y;
        public double Excess;
    }
}
