namespace Bralador.Tests.Model
{
    using System;
    using System.Linq;
    using Bralador.Model.Numerical;

    /// <summary>Made light curves: a baseline with Gaussian noise and drops to given levels.</summary>
    internal static class LightCurves
    {
        public const double BASELINE = 1000;

        /// <summary>
        /// count points of one unit each (frame i at time i); levels[k] holds from frame
        /// steps[k] (inclusive) to the next step, as a fraction of the baseline.
        /// </summary>
        public static FluxPoint[] Steps(int count, double sigma, int seed, int[] steps, double[] levels)
        {
            var random = new Random(seed);
            return Enumerable.Range(0, count).Select(i =>
            {
                double level = 1;
                for (int k = 0; k < steps.Length; k++)
                    if (i >= steps[k]) level = levels[k];
                return new FluxPoint(i, BASELINE * level + sigma * Gauss(random), true);
            }).ToArray();
        }

        /// <summary>A single dip to bottom (fraction of the baseline) from frame d to frame r - 1.</summary>
        public static FluxPoint[] Dip(int count, double sigma, int seed, int d, int r, double bottom)
        {
            return Steps(count, sigma, seed, new[] { d, r }, new[] { bottom, 1.0 });
        }

        public static double Gauss(Random random)
        {
            return Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())) * Math.Cos(2 * Math.PI * random.NextDouble());
        }
    }
}
