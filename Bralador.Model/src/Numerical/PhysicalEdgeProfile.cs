using System;
using System.Collections.Generic;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// The edge profile of a star of finite diameter: the Fresnel edge profile averaged over
	/// the star's disc, tabulated once per star-to-Fresnel ratio and cached.
	/// </summary>
	public class PhysicalEdgeProfile
	{
		public const double MAX_STAR_TO_FRESNEL_RATIO = 50.0;
		private const double STEP = 0.005;
		private const double FRINGE_RANGE = 20.0;
		private const double RATIO_RESOLUTION = 0.01;
		private const int MAX_CACHED_PROFILES = 32;

		/// <summary>
		/// Read outside the lock as a fast path for repeated calls with the same ratio. It is
		/// volatile so that other threads see the reference written inside the lock.
		/// </summary>
		private static volatile PhysicalEdgeProfile s_Last;

		private readonly double m_UMax;
		private readonly double[] m_Intensity;
		private readonly double[] m_Integral;
		public readonly double StarToFresnelRatio;
		private readonly int m_Key;

		/// <summary>The profile for a star diameter in Fresnel scales, rounded to RATIO_RESOLUTION.</summary>
		public static PhysicalEdgeProfile For(double starToFresnelRatio)
		{
			// NaN and negative ratios fall back to a point source.
			if (double.IsNaN(starToFresnelRatio) || starToFresnelRatio < 0)
				starToFresnelRatio = 0;

			// Ratios are capped at 50 and rounded to steps of 0.01, so keys run from 0 to 5000. A
			// ratio of 1.234 gets the profile for 1.23.
			int key = (int)Math.Round(Math.Min(starToFresnelRatio, MAX_STAR_TO_FRESNEL_RATIO) / RATIO_RESOLUTION);
			PhysicalEdgeProfile last = s_Last;
			if (last != null && last.m_Key == key)
				return last;

			lock (s_SyncRoot)
			{
				PhysicalEdgeProfile profile;
				if (!s_Cache.TryGetValue(key, out profile))
				{
					// The whole cache is dropped when full, so it holds at most 32 tables.
					// Profiles already handed out stay usable.
					if (s_Cache.Count >= MAX_CACHED_PROFILES)
						s_Cache.Clear();
					profile = new PhysicalEdgeProfile(key);
					s_Cache.Add(key, profile);
				}
				s_Last = profile;
				return profile;
			}
		}

		/// <summary>
		/// Averages the point-source profile over the star's disc with Gauss-Chebyshev nodes
		/// across its diameter, each weighted by the chord length of the disc there.
		/// </summary>
		private PhysicalEdgeProfile(int key)
		{
			m_Key = key;
			// The profile's ratio is the rounded one, not the caller's.
			StarToFresnelRatio = key * RATIO_RESOLUTION;
			double radius = StarToFresnelRatio / 2;
			// Beyond ±(20 + radius), every node sits at least 20 Fresnel units from the edge,
			// which is where the lookups below switch to their asymptotes.
			m_UMax = FRINGE_RANGE + radius;

			// A wider disc gets more nodes: 16 plus 40 per Fresnel unit of radius, kept within
			// 16..400. A ratio of 2 (radius 1) gets 56 nodes.
			int nodes = Math.Max(16, Math.Min(400, (int)Math.Ceiling(40 * radius) + 16));
			double[] offsets = new double[nodes];
			double[] weights = new double[nodes];
			for (int i = 0; i < nodes; i++)
			{
				double theta = (i + 1) * Math.PI / (nodes + 1);
				offsets[i] = radius * Math.Cos(theta);
				// The weights 2/(n+1) sin² theta sum to exactly 1 over these nodes, so a uniform
				// intensity of 1 averages to 1.
				weights[i] = 2.0 / (nodes + 1) * Math.Sin(theta) * Math.Sin(theta);
			}

			// A point source (radius 0) gives a grid from -20 to 20 in 0.005 steps, which is 8001
			// entries.
			int n = (int)Math.Round(2 * m_UMax / STEP) + 1;
			m_Intensity = new double[n];
			m_Integral = new double[n];
			for (int i = 0; i < n; i++)
			{
				double u = -m_UMax + i * STEP;
				double intensity = 0;
				double integral = 0;
				for (int k = 0; k < nodes; k++)
				{
					intensity += weights[k] * FresnelEdgeProfile.Intensity(u - offsets[k]);
					integral += weights[k] * FresnelEdgeProfile.Integral(u - offsets[k]);
				}
				m_Intensity[i] = intensity;
				m_Integral[i] = integral;
			}
		}

		public double Intensity(double u)
		{
			if (u >= m_UMax) return 1.0;
			// Beyond the table, the point-source deep-shadow asymptote is used.
			if (u <= -m_UMax) return 1.0 / (2.0 * Math.PI * Math.PI * u * u);
			return Interpolate(m_Intensity, u);
		}

		public double Integral(double u)
		{
			// Past the lit end the intensity is 1, so the integral grows by one per Fresnel unit.
			if (u >= m_UMax) return m_Integral[m_Integral.Length - 1] + (u - m_UMax);
			// This is the integral of 1/(2 pi^2 u^2) from minus infinity to u.
			if (u <= -m_UMax) return 1.0 / (2.0 * Math.PI * Math.PI * -u);
			return Interpolate(m_Integral, u);
		}

		/// <summary>Linear interpolation on the uniform u grid.</summary>
		private double Interpolate(double[] table, double u)
		{
			double position = (u + m_UMax) / STEP;
			int i = (int)position;
			// A u above the last grid point returns the last entry. Callers have already cut off u
			// ≤ -m_UMax, so i is never negative.
			if (i >= table.Length - 1) return table[table.Length - 1];
			double frac = position - i;
			return table[i] + (table[i + 1] - table[i]) * frac;
		}

		private static readonly object s_SyncRoot = new object();
		private static readonly Dictionary<int, PhysicalEdgeProfile> s_Cache = new Dictionary<int, PhysicalEdgeProfile>();
	}

	/// <summary>
	/// The Fresnel diffraction profile of a straight edge for a point source, in Fresnel units,
	/// averaged over wavelengths from 400 to 900 nm, with its running integral.
	/// </summary>
	public static class FresnelEdgeProfile
	{
		private const double U_MAX = 20.0;
		private const double STEP = 0.002;
		private const double LAMBDA_REF_NM = 650.0;
		private static readonly double[] LAMBDAS_NM = new double[]
		{
			400, 425, 450, 475, 500, 525, 550, 575, 600, 625, 650, 675, 700, 725, 750, 775, 800, 825, 850, 875, 900
		};

		private static double[] s_Intensity;
		private static double[] s_Integral;

		public static double Intensity(double u)
		{
			EnsureTables();
			if (u >= U_MAX) return 1.0;
			if (u <= -U_MAX) return DeepShadowIntensity(u);
			return Interpolate(s_Intensity, u);
		}

		public static double Integral(double u)
		{
			EnsureTables();
			if (u >= U_MAX) return s_Integral[s_Integral.Length - 1] + (u - U_MAX);
			if (u <= -U_MAX) return 1.0 / (2.0 * Math.PI * Math.PI * -u);
			return Interpolate(s_Integral, u);
		}

		/// <summary>The asymptotic intensity deep in the shadow, 1/(2 * pi^2 * u^2).</summary>
		private static double DeepShadowIntensity(double u)
		{
			return 1.0 / (2.0 * Math.PI * Math.PI * u * u);
		}

		/// <summary>Linear interpolation on the uniform u grid.</summary>
		private static double Interpolate(double[] table, double u)
		{
			double position = (u + U_MAX) / STEP;
			int i = (int)position;
			if (i >= table.Length - 1) return table[table.Length - 1];
			double frac = position - i;
			return table[i] + (table[i + 1] - table[i]) * frac;
		}

		/// <summary>
		/// Builds the tables once: the monochromatic profile at the reference wavelength is read
		/// at the distance scaled by sqrt(lambdaRef/lambda) for each wavelength and averaged,
		/// then integrated with the trapezoid rule.
		/// </summary>
		private static void EnsureTables()
		{
			// Double-checked: s_Integral is written after s_Intensity, so once it is non-null both
			// tables exist. Keep that order below.
			if (s_Integral != null) return;
			lock (s_SyncRoot)
			{
				if (s_Integral != null) return;

				// The shortest wavelength stretches u by sqrt(650/400), about 1.275, so the table
				// must reach about 25.5 units for u = 20. The extra 1 is margin.
				double[] mono = MonochromaticIntensity(U_MAX * Math.Sqrt(LAMBDA_REF_NM / LAMBDAS_NM[0]) + 1.0);
				// This is the half-width of the grid actually built, which Ceiling may put past
				// the requested range.
				double monoXMax = ((mono.Length - 1) / 2) * STEP;

				int n = (int)Math.Round(2 * U_MAX / STEP) + 1;
				double[] intensity = new double[n];
				for (int i = 0; i < n; i++)
				{
					double u = -U_MAX + i * STEP;
					double sum = 0;
					foreach (double lambda in LAMBDAS_NM)
					{
						// Longer wavelengths have a wider Fresnel scale, so u shrinks: by
						// sqrt(650/900), about 0.85, at 900 nm.
						double p = (u * Math.Sqrt(LAMBDA_REF_NM / lambda) + monoXMax) / STEP;
						int j = (int)p;
						// Past the lit end, the monochromatic intensity is taken as 1.
						sum += j >= mono.Length - 1 ? 1.0 : mono[j] + (mono[j + 1] - mono[j]) * (p - j);
					}
					intensity[i] = sum / LAMBDAS_NM.Length;
				}

				// integral[0] is the asymptotic area beyond -20: 1/(2 pi^2 * 20), about 0.0025.
				double[] integral = new double[n];
				integral[0] = 1.0 / (2.0 * Math.PI * Math.PI * U_MAX); // from the deep shadow asymptote
				for (int i = 1; i < n; i++)
					integral[i] = integral[i - 1] + (intensity[i - 1] + intensity[i]) * STEP / 2;

				s_Intensity = intensity;
				s_Integral = integral;
			}
		}

		private static readonly object s_SyncRoot = new object();

		/// <summary>
		/// The monochromatic edge profile on the uniform grid [-uMax, uMax], from the Fresnel
		/// integrals accumulated with Simpson's rule.
		/// </summary>
		private static double[] MonochromaticIntensity(double uMax)
		{
			int ruleStep = (int)Math.Ceiling(uMax / STEP);
			double[] c = new double[ruleStep + 1];
			double[] s = new double[ruleStep + 1];
			for (int j = 1; j <= ruleStep; j++)
			{
				double u0 = (j - 1) * STEP;
				double mid = u0 + STEP / 2;
				double u1 = j * STEP;
				// Simpson's rule on each STEP, using its midpoint, accumulates the Fresnel
				// integrals C and S from 0.
				c[j] = c[j - 1] + STEP / 6 * (Math.Cos(Math.PI * u0 * u0 / 2) + 4 * Math.Cos(Math.PI * mid * mid / 2) + Math.Cos(Math.PI * u1 * u1 / 2));
				s[j] = s[j - 1] + STEP / 6 * (Math.Sin(Math.PI * u0 * u0 / 2) + 4 * Math.Sin(Math.PI * mid * mid / 2) + Math.Sin(Math.PI * u1 * u1 / 2));
			}
			double[] profile = new double[2 * ruleStep + 1];
			for (int i = -ruleStep; i <= ruleStep; i++)
			{
				// C and S are odd, so negative u reuses the positive table with the sign flipped.
				double c0 = i >= 0 ? c[i] : -c[-i];
				double s0 = i >= 0 ? s[i] : -s[-i];
				// At u = 0 this is (0.25 + 0.25) / 2 = 0.25, the intensity at the geometric edge.
				// As C and S tend to 0.5, it tends to 1.
				profile[i + ruleStep] = ((c0 + 0.5) * (c0 + 0.5) + (s0 + 0.5) * (s0 + 0.5)) / 2;
			}
			return profile;
		}
	}
}
