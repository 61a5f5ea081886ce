/*
 * Fits a circular Gaussian on a flat background to a star image by Levenberg-Marquardt. Fit copies
 * a square window of the area into flat coordinate and value arrays and guesses a start from the
 * lowest and brightest pixels. It then repeatedly builds the normal equations from Model's
 * analytic derivatives, damps them and solves them with Solve until ChiSquare stops falling. The
 * parameters found are kept in the instance, and the properties turn them into frame coordinates
 * and widths. Before a fit the centre is the constructor's pixel, and the width and scatter are
 * NaN.
 */
namespace Bralador.Model.Astro.Tracking
{
    using System;

    /// <summary>
    /// A least-squares fit of a circular 2-D Gaussian on a flat background,
    /// I(x, y) = I0 + (IMax - I0) exp(-((x - XCenter)^2 + (y - YCenter)^2) / (2 sigma^2)),
    /// to the pixels around a star (Levenberg-Marquardt).
    /// </summary>
    public class PSFFit
    {
        /// <summary>
        /// Sigma to full width at half maximum; half of it, 1.1774, turns the half-width radius of
        /// the start guess into a sigma.
        /// </summary>
        public const double FWHM_PER_SIGMA = 2.354820045;

        private const int MAX_ITERATIONS = 100;
        private const int PARAMETERS = 5;

        /// <summary>
        /// Frame coordinates of the pixel that the area index m_Offset stands for.
        /// </summary>
        private readonly int m_X;
        private readonly int m_Y;

        private double m_Background;
        private double m_Amplitude;
        private double m_X0;
        private double m_Y0;
        private double m_Sigma;
        private double m_ResidualRms = double.NaN;
        /// <summary>
        /// Index in the area that stands for the constructor's pixel, set by Fit to width / 2;
        /// XCenter adds the fitted position to it, so in a 17-wide area (offset 8) a fitted m_X0 of
        /// 8.3 gives m_X + 0.3.
        /// </summary>
        private int m_Offset;

        /// <summary>x and y are the frame coordinates of the centre pixel of the area to fit.</summary>
        public PSFFit(int x, int y)
        {
            m_X = x;
            m_Y = y;
        }

        public bool IsSolved { get; private set; }

        public double XCenter { get { return m_X - m_Offset + m_X0; } }

        public double YCenter { get { return m_Y - m_Offset + m_Y0; } }

        /// <summary>
        /// Only FWHM checks IsSolved; XCenter, YCenter, IMax and I0 give the last parameters even
        /// of a rejected fit.
        /// </summary>
        public double FWHM { get { return IsSolved ? FWHM_PER_SIGMA * m_Sigma : double.NaN; } }

        /// <summary>The fitted value at the centre, background included.</summary>
        public double IMax { get { return m_Background + m_Amplitude; } }

        /// <summary>The fitted background.</summary>
        public double I0 { get { return m_Background; } }

        /// <summary>
        /// The scatter of the pixels about the fitted model, as an RMS (in pixel values, so that it
        /// compares with the noise of the frame); NaN before a fit.
        /// </summary>
        public double GetVariance()
        {
            // Set only when Fit runs to its end, so an early return leaves the value of the
            // previous fit.
            return m_ResidualRms;
        }

        /// <summary>
        /// Fits the central matrixSize x matrixSize pixels of the area, which is indexed
        /// [column, row] and centred on the pixel given to the constructor.
        /// </summary>
        public void Fit(uint[,] area, int matrixSize)
        {
            // Reset first so every early return reports no solution; the earlier parameters remain
            // in the fields.
            IsSolved = false;
            int width = area.GetLength(0);
            int height = area.GetLength(1);
            // The width alone sets the centre index, for both axes.
            m_Offset = width / 2;
            // The window is always 2 * half + 1 pixels square, so an even size is rounded up: 8 in
            // a 17 x 17 area gives half 4, indices 4 to 12, 81 pixels.
            int half = Math.Min(matrixSize, Math.Min(width, height)) / 2;
            int from = m_Offset - half;
            int to = m_Offset + half;
            int n = (to - from + 1) * (to - from + 1);
            // More pixels than parameters are needed so the RMS below divides by a positive n -
            // PARAMETERS; a size of 0 or 1 gives a single pixel and no fit.
            if (n <= PARAMETERS)
                return;

            int[] xs = new int[n];
            int[] ys = new int[n];
            double[] values = new double[n];
            int k = 0;
            double min = double.MaxValue;
            double max = double.MinValue;
            int maxAt = 0;
            for (int i = from; i <= to; i++)
            {
                for (int j = from; j <= to; j++)
                {
                    xs[k] = i;
                    ys[k] = j;
                    values[k] = area[i, j];
                    if (values[k] < min) min = values[k];
                    if (values[k] > max) { max = values[k]; maxAt = k; }
                    k++;
                }
            }

            // A window of equal pixels has no peak to fit and would give a zero start amplitude.
            if (!(max > min))
                return;

            // The start: the lowest pixel as background, the brightest pixel as the centre, and
            // the width from the number of pixels above half the height.
            int aboveHalf = 0;
            for (k = 0; k < n; k++)
                if (values[k] - min > (max - min) / 2) aboveHalf++;

            // The start order is background, amplitude, x, y, sigma, as Model reads it; the pixels
            // above half height are taken as a disk, so 29 of them give radius sqrt(29 / pi) =
            // 3.04 and sigma 3.04 / 1.1774 = 2.58, never below 0.5.
            double[] p = { min, max - min, xs[maxAt], ys[maxAt], Math.Max(0.5, Math.Sqrt(aboveHalf / Math.PI) / 1.1774) };
            double chi2 = ChiSquare(p, xs, ys, values);
            // Damping carries over from one iteration to the next, so a step that needed heavy
            // damping starts the next one from there.
            double lambda = 0.001;
            bool converged = false;

            for (int iteration = 0; iteration < MAX_ITERATIONS && !converged; iteration++)
            {
                // alpha sums the outer products of the derivatives and beta the derivatives
                // weighted by the residual; only the lower triangle of alpha is summed, then
                // mirrored below.
                double[,] alpha = new double[PARAMETERS, PARAMETERS];
                double[] beta = new double[PARAMETERS];
                double[] d = new double[PARAMETERS];
                for (k = 0; k < n; k++)
                {
                    double model = Model(p, xs[k], ys[k], d);
                    double r = values[k] - model;
                    for (int a = 0; a < PARAMETERS; a++)
                    {
                        beta[a] += r * d[a];
                        for (int b = 0; b <= a; b++)
                            alpha[a, b] += d[a] * d[b];
                    }
                }

                for (int a = 0; a < PARAMETERS; a++)
                    for (int b = 0; b < a; b++)
                        alpha[b, a] = alpha[a, b];

                bool improved = false;
                while (lambda < 1e10)
                {
                    // Solve overwrites its arguments, so copies are taken and alpha and beta stay
                    // whole for the next, more damped, try.
                    double[,] m = (double[,])alpha.Clone();
                    for (int a = 0; a < PARAMETERS; a++)
                        m[a, a] *= 1 + lambda;

                    double[] step = Solve(m, (double[])beta.Clone());
                    // A singular system is retried with ten times the damping.
                    if (step == null) { lambda *= 10; continue; }

                    double[] trial = new double[PARAMETERS];
                    for (int a = 0; a < PARAMETERS; a++)
                        trial[a] = p[a] + step[a];
                    // Model uses sigma squared except in its width derivative, so a sign flip is
                    // folded back to keep sigma positive.
                    trial[4] = Math.Abs(trial[4]);

                    double trialChi2 = ChiSquare(trial, xs, ys, values);
                    if (trialChi2 <= chi2)
                    {
                        // Done when chi-square fell by at most a 1e-10 fraction, or when the
                        // centre and width moved by less than 1e-6 pixel; background and amplitude
                        // steps aren't tested.
                        converged = chi2 - trialChi2 <= 1e-10 * Math.Max(chi2, 1e-30)
                            || (Math.Abs(step[2]) < 1e-6 && Math.Abs(step[3]) < 1e-6 && Math.Abs(step[4]) < 1e-6);
                        p = trial;
                        chi2 = trialChi2;
                        lambda = Math.Max(lambda / 10, 1e-12);
                        improved = true;
                        break;
                    }

                    lambda *= 10;
                }

                // No damping below 1e10 lowered chi-square, so the current parameters are kept and
                // the iterations end.
                if (!improved)
                    converged = true;
            }

            m_Background = p[0];
            m_Amplitude = p[1];
            m_X0 = p[2];
            m_Y0 = p[3];
            m_Sigma = p[4];
            // RMS of the residuals over n - 5 degrees of freedom: chi-square 11600 over 121 pixels
            // gives sqrt(11600 / 116) = 10.
            m_ResidualRms = Math.Sqrt(chi2 / (n - PARAMETERS));

            // A fit is accepted only with a positive amplitude, a finite width and a centre inside
            // the window in area indices; the background isn't checked.
            IsSolved = m_Amplitude > 0 && m_Sigma > 0 && !double.IsNaN(m_Sigma) && !double.IsInfinity(m_Sigma)
                && m_X0 >= from && m_X0 <= to && m_Y0 >= from && m_Y0 <= to;
        }

        /// <summary>
        /// Returns the model value at a pixel and, when an array is given, fills it with the
        /// derivatives by background, amplitude, x, y and sigma, the last being A e r^2 / sigma^3.
        /// </summary>
        private static double Model(double[] p, int x, int y, double[] derivatives)
        {
            double dx = x - p[2];
            double dy = y - p[3];
            double s2 = p[4] * p[4];
            double r2 = dx * dx + dy * dy;
            double e = Math.Exp(-r2 / (2 * s2));
            if (derivatives != null)
            {
                derivatives[0] = 1;
                derivatives[1] = e;
                derivatives[2] = p[1] * e * dx / s2;
                derivatives[3] = p[1] * e * dy / s2;
                derivatives[4] = p[1] * e * r2 / (s2 * p[4]);
            }

            return p[0] + p[1] * e;
        }

        /// <summary>
        /// Unweighted sum of squared residuals over all pixels of the window.
        /// </summary>
        private static double ChiSquare(double[] p, int[] xs, int[] ys, double[] values)
        {
            double sum = 0;
            for (int k = 0; k < values.Length; k++)
            {
                double r = values[k] - Model(p, xs[k], ys[k], null);
                sum += r * r;
            }

            return sum;
        }

        // Gaussian elimination with partial pivoting; null for a singular matrix.
        private static double[] Solve(double[,] m, double[] v)
        {
            int size = v.Length;
            for (int c = 0; c < size; c++)
            {
                int pivot = c;
                for (int r = c + 1; r < size; r++)
                    if (Math.Abs(m[r, c]) > Math.Abs(m[pivot, c])) pivot = r;
                // A pivot this small counts as zero, and Fit then damps more and tries again.
                if (Math.Abs(m[pivot, c]) < 1e-300)
                    return null;

                // Rows are swapped in m and v together so the system stays the same.
                if (pivot != c)
                {
                    for (int k = 0; k < size; k++)
                    {
                        double t = m[c, k]; m[c, k] = m[pivot, k]; m[pivot, k] = t;
                    }
                    double tv = v[c]; v[c] = v[pivot]; v[pivot] = tv;
                }

                for (int r = c + 1; r < size; r++)
                {
                    double f = m[r, c] / m[c, c];
                    for (int k = c; k < size; k++)
                        m[r, k] -= f * m[c, k];
                    v[r] -= f * v[c];
                }
            }

            double[] x = new double[size];
            // Back substitution on the upper triangle left by the elimination.
            for (int r = size - 1; r >= 0; r--)
            {
                double s = v[r];
                for (int k = r + 1; k < size; k++)
                    s -= m[r, k] * x[k];
                x[r] = s / m[r, r];
            }

            return x;
        }
    }
}
