using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bralador.Model.Numerical
{
    /// <summary>
    /// Detects the heavy-cloud regime: the target's own light falls substantially, and
    /// every nearby star dims with the target and follows its light curve. That shared
    /// dimming means the dip is caused by cloud, not by an occultation.
    /// </summary>
    public static class HeavyCloudDetector
    {
        /// <summary>Depth of the modulation taken to mean there is cloud in the observation.</summary>
        public const double MIN_SWING = 0.6;

        /// <summary>The smoothed light must follow the other star this closely.</summary>
        public const double MIN_CORRELATION = 0.9;

        /// <summary>
        /// Half-width of the running median used to smooth the light before measuring it.
        /// </summary>
        public const int SMOOTHING_HALF = 7;

        /// <summary>The least data that can be compared; below this there is nothing to judge.</summary>
        public const int MIN_POINTS = 30;

        /// <summary>
        /// Is this a heavy-cloud observation?
        /// </summary>
        /// <param name="target">The occulted star's light curve.</param>
        /// <param name="others">Other stars in the frame, whose dips share the same causes.</param>
        /// <returns>The verdict, with the figures it was reached on.</returns>
        public static HeavyCloudResult Detect(FluxPoint[] target, IEnumerable<OtherStar> others)
        {
            // A fresh result is what every early return hands back, so too little data never
            // yields a heavy-cloud verdict.
            var result = new HeavyCloudResult();
            if (target == null)
                return result;

            // Only valid points count, and they are ordered by frame because smoothing works on
            // neighbours by index, not by frame number.
            FluxPoint[] tgt = (target ?? new FluxPoint[0]).Where(p => p.IsValid)
                .OrderBy(p => p.FrameNo).ToArray();
            // With fewer than MIN_POINTS valid target points there are no star entries, so IsHeavy
            // cannot be true.
            if (tgt.Length < MIN_POINTS)
                return result;

            double[] smoothTarget = Smooth(tgt.Select(p => p.Flux).ToArray());
            result.TargetSwing = SwingOf(smoothTarget);

            // A null list of other stars is treated as no stars, which keeps IsHeavy false.
            foreach (OtherStar o in others ?? new OtherStar[0])
            {
                if (o == null || o.Points == null)
                    continue;
                FluxPoint[] otherPts = o.Points.Where(p => p.IsValid)
                    .OrderBy(p => p.FrameNo).ToArray();
                // A star this short is left out of Stars entirely, so it can neither confirm nor
                // veto the cloud verdict.
                if (otherPts.Length < MIN_POINTS)
                    continue;

                double[] smoothOther = Smooth(otherPts.Select(p => p.Flux).ToArray());
                // Correlation stays NaN unless the two curves share at least MIN_POINTS frames.
                var s = new HeavyCloudStar
                {
                    Star = o,
                    Swing = SwingOf(smoothOther),
                    Correlation = double.NaN
                };

                // ToDictionary throws on a repeated key, so valid points of one star must have
                // distinct frame numbers.
                var byFrame = otherPts.ToDictionary(p => p.FrameNo, p => p.Flux);
                // Both series are cut to the frames they share and smoothed again, so index i
                // refers to the same frame in each.
                FluxPoint[] tgtShared = tgt.Where(p => byFrame.ContainsKey(p.FrameNo)).ToArray();
                if (tgtShared.Length >= MIN_POINTS)
                {
                    double[] smoothTgt = Smooth(tgtShared.Select(p => p.Flux).ToArray());
                    double[] smoothOth = Smooth(tgtShared.Select(p => byFrame[p.FrameNo]).ToArray());
                    s.Correlation = Correlation(smoothTgt, smoothOth);
                }
                result.Stars.Add(s);
            }

            // Every usable star must follow the target, so a single star that does not follow
            // vetoes the verdict.
            result.IsHeavy =
                result.TargetSwing >= MIN_SWING &&
                result.Stars.Count > 0 &&
                result.Stars.All(s => s.Follows);

            if (result.IsHeavy)
            {
                // The smallest swing is reported, so the "or more" holds for every star; target
                // 0.72 and stars 0.65 and 0.80 give "65%".
                double swing = Math.Min(
                    result.TargetSwing,
                    result.Stars.Min(s => s.Swing));
                // Invariant culture keeps the decimal point fixed whatever the machine's locale.
                result.Description = string.Format(
                    CultureInfo.InvariantCulture,
                    "the occulted star and {0} all dim by {1:0}% or more of their light together "
                        + "({2} follow the occulted star at {3:0.00}).",
                    result.Stars.Count == 1 ? result.Stars[0].Star.Name
                        : "the other " + result.Stars.Count + " stars",
                    100 * swing,
                    result.Stars.Count == 1 ? "its smoothed light follows"
                        : "their smoothed lights",
                    result.Stars.Min(s => s.Correlation));
            }

            return result;
        }

        /// <summary>
        /// The middle of each frame's readings, smoothed over <see cref="SMOOTHING_HALF"/>
        /// frames either side. An individual reading of a faint star is very noisy, and a
        /// running median keeps single outlying readings from being taken for an edge.
        /// </summary>
        public static double[] Smooth(double[] values)
        {
            var result = new double[values.Length];
            for (int i = 0; i < values.Length; i++)
            {
                // Near the ends the window is cut short: at i = 0 it holds frames 0..7, 8 values,
                // and index 4 takes the upper of the two middle ones.
                int from = Math.Max(0, i - SMOOTHING_HALF);
                int to = Math.Min(values.Length - 1, i + SMOOTHING_HALF);
                var window = new double[to - from + 1];
                Array.Copy(values, from, window, 0, window.Length);
                Array.Sort(window);
                // Inside the curve the window holds 15 values and the median is index 7.
                result[i] = window[window.Length / 2];
            }
            return result;
        }

        /// <summary>
        /// How far below its own sustained bright level the star reaches, as a fraction
        /// of that level.
        /// </summary>
        public static double SwingOf(double[] smooth)
        {
            double[] sorted = (double[])smooth.Clone();
            Array.Sort(sorted);
            // The reference is a high percentile rather than the maximum, so that
            // scintillation at the top does not set the level; the floor is the lowest tenth.
            double reference = sorted[Math.Min(sorted.Length - 1, (int)(MIN_CORRELATION * sorted.Length))];
            // With 100 values the reference is sorted[90] and the floor sorted[10]; 1000 and 400
            // give a swing of 0.6.
            double floor = sorted[Math.Min(sorted.Length - 1, (int)(0.1 * sorted.Length))];
            // A reference of zero or below gives no swing rather than dividing by it.
            return reference > 0 ? 1 - floor / reference : 0;
        }

        // Pearson correlation of two equal-length series.
        static double Correlation(double[] x, double[] y)
        {
            int n = x.Length;
            double meanX = x.Average();
            double meanY = y.Average();
            double sxy = 0, sxx = 0, syy = 0;
            for (int i = 0; i < n; i++)
            {
                sxy += (x[i] - meanX) * (y[i] - meanY);
                sxx += (x[i] - meanX) * (x[i] - meanX);
                syy += (y[i] - meanY) * (y[i] - meanY);
            }
            // A constant series has no variance, so the result is NaN rather than a division by
            // zero.
            return sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : double.NaN;
        }
    }
}
