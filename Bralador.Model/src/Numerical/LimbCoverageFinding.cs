/*
 * A plain data holder with no logic: a frame span, point count, flag, covered fraction and three
 * measures.
 */
namespace Bralador.Model.Numerical
{
    public class LimbCoverageFinding
    {
        public bool AfterR;

        public int FromFrame;
        public int ToFrame;
        public int Points;

        public double CoveredFraction;
        public double DurationSec;

        public double LengthKm;
        public double Sigma;
    }
}
