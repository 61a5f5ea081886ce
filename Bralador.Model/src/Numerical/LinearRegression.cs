namespace Bralador.Model.Numerical
{
    using System;

    /// <summary>
    /// A straight line y = A + B x fitted to data points by least squares.
    /// </summary>
    public class LinearRegression
    {
        private int m_Count;
        private double m_SumX;
        private double m_SumY;
        private double m_SumXX;
        private double m_SumXY;

        public double A { get; private set; }

        public double B { get; private set; }

        public void AddDataPoint(double x, double y)
        {
            m_Count++;
            m_SumX += x;
            m_SumY += y;
            m_SumXX += x * x;
            m_SumXY += x * y;
        }

        /// <summary>
        /// One point, or points all at one x, give a flat line through their mean; no points give
        /// NaN.
        /// </summary>
        public void Solve()
        {
            if (m_Count == 0)
            {
                A = double.NaN;
                B = double.NaN;
                return;
            }

            double meanX = m_SumX / m_Count;
            double meanY = m_SumY / m_Count;
            double sxx = m_SumXX - m_Count * meanX * meanX;
            double sxy = m_SumXY - m_Count * meanX * meanY;
            B = Math.Abs(sxx) > 0 ? sxy / sxx : 0;
            A = meanY - B * meanX;
        }

        public double ComputeY(double x)
        {
            return A + B * x;
        }
    }
}
