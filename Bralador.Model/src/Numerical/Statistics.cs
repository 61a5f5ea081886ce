using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{

    public class AverageCalculator
    {
        private List<double> m_Data = new List<double>();

        public void ClearDataPoints()
        {
            m_Data.Clear();
        }
        public double Average { get { return m_Average; } }
        public double Sigma { get { return m_Sigma; } }

        public void AddDataPoint(double x)
        {
            m_Data.Add(x);
        }

        /// <summary>
        /// Average and Sigma change only here. Adding or clearing points leaves them at the last
        /// computed values.
        /// </summary>
        public void Compute()
        {
            if (m_Data.Count > 1)
            {
                m_Average = m_Data.Average();

                double sumOfSquaredDiffs = m_Data.Select(d => (d - m_Average) * (d - m_Average)).Sum();
                // Sample standard deviation with an n - 1 divisor, e.g. {2, 4, 6} gives average 4
                // and sigma 2.
                m_Sigma = System.Math.Sqrt(sumOfSquaredDiffs / (m_Data.Count - 1));
            }
            else
            {
                // One point gives that value with sigma 0. No points give NaN with sigma 0.
                m_Average = m_Data.Count == 1 ? m_Data[0] : double.NaN;
                m_Sigma = 0;
            }
        }

        private double m_Average;
        private double m_Sigma;
    }

    /// <summary>
    ///   The F-distribution (also known as the Fisher-Snedecor 
    ///   distribution) arises frequently as the null distribution 
    ///   of a test statistic, most notably in the analysis of variance.
    /// </summary>
    /// 
    /// <remarks>
    /// <para>
    ///   The F-distribution is derived from the Chi-Square distribution.</para> 
    ///   
    /// <para>
    ///   References:
    ///   <list type="bullet">
    ///     <item><description><a href="http://en.wikipedia.org/wiki/F-distribution">
    ///       Wikipedia, The Free Encyclopedia. F-distribution. Available on:
    ///       http://en.wikipedia.org/wiki/F-distribution </a></description></item>
    ///     <item><description><a href="http://www.itl.nist.gov/div898/handbook/eda/section3/eda3665.htm">
    ///       NIST Engineering Statistics Handbook - F Distribution. Available on: 
    ///       http://www.itl.nist.gov/div898/handbook/eda/section3/eda3665.htm </a></description></item>
    ///   </list></para>
    /// </remarks>
    public static class FDistribution
    {
        /// <summary>
        ///   Gets the upper-tail probability P(F &gt; f) of the
        ///   F-distribution with d1 and d2 degrees of freedom.
        /// </summary>
        /// 
        /// <param name="f">A single point in the distribution range.</param>
        /// 
        public static double UpperTailPValue(double f, double d1, double d2)
        {
            // Source code taken from Numerical Recipes in C
            if (double.IsNaN(f) || f <= 0 || d1 <= 0 || d2 <= 0)
                return double.NaN;

            // An infinite f has zero upper-tail probability. An f of zero or less, or non-positive
            // degrees of freedom, give NaN.
            if (double.IsPositiveInfinity(f))
                return 0;

            // P(F > f) = I_x(d2/2, d1/2) with x = d2/(d2 + d1*f). For example, f 1 with d1 = d2 =
            // 2 gives x 0.5 and probability 0.5.
            return IncompleteBeta(d2 / (d2 + d1 * f), 0.5 * d2, 0.5 * d1);
        }

        // Source code taken from Numerical Recipes in C.
        private static double IncompleteBeta(double x, double a, double b)
        {
            if (x <= 0)
                return 0;
            if (x >= 1)
                return 1;

            // bt is x^a*(1-x)^b/B(a,b), formed through logarithms so that large a or b do not
            // overflow the powers.
            double bt = System.Math.Exp(
                GammaFunction.LogGamma(a + b) - GammaFunction.LogGamma(a) -
                GammaFunction.LogGamma(b) +
                a * System.Math.Log(x) + b * System.Math.Log(1 - x));

            // The continued fraction converges quickly only below (a+1)/(a+b+2). Above that, the
            // symmetry I_x(a,b) = 1 - I_(1-x)(b,a) is used instead.
            if (x < (a + 1) / (a + b + 2))
                return bt * BetaContinuedFraction(x, a, b) / a;
            else
                return 1 - bt * BetaContinuedFraction(1 - x, b, a) / b;
        }

        // Source code taken from Numerical Recipes in C.
        private static double BetaContinuedFraction(double x, double a, double b)
        {
            const int MAX_ITERATIONS = 200;
            const double EPS = 3E-14;
            const double FPMIN = 1E-300;

            int m;
            double d;
            double aa;
            double del;
            double h;
            double qab = a + b;
            double qap = a + 1;
            double qam = a - 1;
            double c = 1.0;
            double qq = 1.0 - qab * x / qap;

            // Modified Lentz evaluation. Any denominator or term within 1e-300 of zero is replaced
            // by 1e-300 to avoid dividing by zero.
            if (System.Math.Abs(qq) < FPMIN)
                qq = FPMIN;
            qq = 1.0 / qq;
            h = qq;

            for (m = 1; m <= MAX_ITERATIONS; m++)
            {
                int m2 = 2 * m;

                // even index
                d = m * (b - m) * x / ((qam + m2) * (a + m2));
                qq = 1.0 + d * qq;
                if (System.Math.Abs(qq) < FPMIN)
                    qq = FPMIN;
                c = 1.0 + d / c;
                if (System.Math.Abs(c) < FPMIN)
                    c = FPMIN;
                qq = 1.0 / qq;
                h *= qq * c;

                // odd index
                d = -(a + m) * (qab + m) * x / ((a + m2) * (qap + m2));
                qq = 1.0 + d * qq;
                if (System.Math.Abs(qq) < FPMIN)
                    qq = FPMIN;
                c = 1.0 + d / c;
                if (System.Math.Abs(c) < FPMIN)
                    c = FPMIN;
                qq = 1.0 / qq;
                del = qq * c;
                h *= del;

                // Check if computation has already converged
                if (System.Math.Abs(del - 1.0) < EPS)
                    break;
            }

            // After 200 iterations without reaching 3e-14, the last partial value is returned with
            // no error signalled.
            return h;
        }
    }

    /// <summary>
    ///   The Gamma function is ubiquitous in the area of special functions 
    ///   and can be considered as one of the most important special functions 
    ///   in applied mathematics.
    /// </summary>
    /// 
    /// <remarks>
    /// <para>
    ///   References:
    ///   <list type="bullet">
    ///     <item><description><a href="http://en.wikipedia.org/wiki/Gamma_function">
    ///       Wikipedia, The Free Encyclopedia. Gamma function. Available on:
    ///       http://en.wikipedia.org/wiki/Gamma_function</a></description></item>
    ///   </list></para>
    /// </remarks>
    public class GammaFunction
    {

        /// <summary>
        ///   Gamma function.
        /// </summary>
        /// <param name="x">A number.</param>
        /// <returns>Gamma function of x.</returns>
        public static double Gamma(double x)
        {
            const double EulerMascheroni = 0.5772156649015329;

            if (x <= 0)
                throw new System.ArgumentOutOfRangeException(string.Format("Invalid input argument {0}. Argument must be positive.", x));

            // Near zero, Gamma(x) is about 1/x - 0.5772, written here as 1/(x(1 + gamma*x)).
            if (x < 0.001)
                return 1 / (x * (1 + EulerMascheroni * x));

            // Below 12, a rational approximation on (1, 2) is shifted with Gamma(x+1) =
            // x*Gamma(x). For example, x 3.5 gives n 2, y 1.5 and Gamma(1.5)*1.5*2.5.
            if (x < 12)
            {
                double y = x;            //Copy the value so we don't accidentally modify it

                int n = 0;
                bool Arg_was_less_than_one = (y < 1);

                // Add or subtract integers as necessary to bring y into (1,2)
                if (Arg_was_less_than_one)
                    y += 1;
                else
                {
                    n = (int)System.Math.Floor(y) - 1;
                    y -= n;
                }

                // numerator coefficients for approximation over the interval (1,2)
                double[] p =
                {
                    -1.716185138865495E+000,
                    2.476565080557592E+001,
                    -3.798042564709456E+002,
                    6.293311553128184E+002,
                    8.669662027904133E+002,
                    -3.145127296884836E+004,
                    -3.614441341869118E+004,
                    6.645614382024054E+004
                };

                // denominator coefficients for approximation over the interval (1,2)
                double[] q =
                {
                    -3.084023001197390E+001,
                    3.153506269796042E+002,
                    -1.015156367490219E+003,
                    -3.107771671572311E+003,
                    2.253811842098015E+004,
                    4.755846277527881E+003,
                    -1.346599598649693E+005,
                    -1.151322596755535E+005
                };

                double num = 0;
                double den = 1;
                int i;

                double z = y - 1;
                for (i = 0; i < 8; i++)
                {
                    num = (num + p[i]) * z;
                    den = den * z + q[i];
                }
                // For x below 1, y became x + 1, so dividing by y - 1 divides by the original x.
                double result = num / den + 1;

                // Apply correction if argument was not initially in (1,2)
                if (Arg_was_less_than_one)
                {
                    // Answer was generated for argument y+1, divide it by y
                    result /= y - 1;
                }
                else
                {
                    // Answer was generated for argument y-n
                    for (i = 0; i < n; i++)
                        result *= y++;
                }

                return result;
            }

            // Gamma exceeds the double range above about 171.624.
            if (x > 171.624)
                return double.PositiveInfinity;

            // LogGamma calls back into Gamma only below 12, so this does not recurse.
            return System.Math.Exp(LogGamma(x));
        }

        public static double LogGamma(double x)
        {
            if (x <= 0)
                throw new System.ArgumentOutOfRangeException(string.Format("Invalid input argument {0}. Argument must be positive.", x));

            // Below 12 the asymptotic series is not accurate enough, so the log of the direct
            // value is used.
            if (x < 12)
                return System.Math.Log(System.Math.Abs(Gamma(x)));

            // Abramowitz and Stegun 6.1.41
            // Asymptotic series should be good to at least 11 or 12 figures
            // For error analysis, see Whittiker and Watson
            // A Course in Modern Analysis (1927), page 252

            double[] c =
            {
                1.0 / 12.0,
                -1.0 / 360.0,
                1.0 / 1260.0,
                -1.0 / 1680.0,
                1.0 / 1188.0,
                -691.0 / 360360.0,
                1.0 / 156.0,
                -3617.0 / 122400.0
            };
            // Stirling series: ln Gamma(x) = (x - 0.5)ln x - x + 0.5 ln(2 pi) + sum of
            // c[k]/x^(2k+1), evaluated by Horner's rule in 1/x^2.
            double z = 1.0 / (x * x);
            double sum = c[7];
            for (int i = 6; i >= 0; i--)
            {
                sum *= z;
                sum += c[i];
            }
            double series = sum / x;

            const double halfLogTwoPi = 0.91893853320467274178032973640562;
            double logGamma = (x - 0.5) * System.Math.Log(x) - x + halfLogTwoPi + series;
            return logGamma;
        }
    }
}
