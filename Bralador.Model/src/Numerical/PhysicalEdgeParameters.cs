using System;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// The parameters of an occultation event that set the expected diffraction timescale of
	/// the shadow edge: distance, shadow speed, asteroid and star diameters and the duration
	/// of one point.
	/// </summary>
	[Serializable]
	public class PhysicalEdgeParameters
	{
		/// <summary>The wavelength of the Fresnel scale.</summary>
		public const double WAVELENGTH_NM = 650.0;

		/// <summary>The relative tolerance on the central tau.</summary>
		public const double TAU_TOLERANCE = 0.15;

		/// <summary>The largest limb angle used in the predictions.</summary>
		public const double MAX_LIMB_ANGLE_DEG = 80.0;

		/// <summary>The largest limb angle assumed for the expected range when no chord is known.</summary>
		public const double MAX_EXPECTED_LIMB_ANGLE_WITHOUT_DIAMETER_DEG = 60.0;

		/// <summary>The uncertainty of a limb angle derived from the chord.</summary>
		public const double LIMB_ANGLE_TOLERANCE_DEG = 30.0;

		/// <summary>Kilometres per astronomical unit (IAU 2012).</summary>
		private const double KM_PER_AU = 1.495978707e8;

		/// <summary>Radians per milliarcsecond.</summary>
		private const double RADIANS_PER_MAS = 1e-3 * Math.PI / (180.0 * 3600.0);

		/// <summary>Distance to the asteroid in AU.</summary>
		public double AsteroidDistanceAU;
		/// <summary>Shadow speed in km/s.</summary>
		public double ShadowSpeedKmPerSec;
		/// <summary>Asteroid diameter in km, 0 when unknown.</summary>
		public double AsteroidDiameterKm;
		/// <summary>Apparent star diameter in mas.</summary>
		public double StarDiameterMas;
		/// <summary>The duration of one flux point in seconds.</summary>
		public double SecondsPerPoint;

		/// <summary>True when every value needed for a prediction is present and positive.</summary>
		public bool IsValid
		{
			get
			{
				// Distance, speed and point duration divide or scale every prediction, so they
				// must be positive. The two diameters may be 0, meaning unknown or a point source.
				return AsteroidDistanceAU > 0 && ShadowSpeedKmPerSec > 0 && SecondsPerPoint > 0 &&
				       AsteroidDiameterKm >= 0 && StarDiameterMas >= 0;
			}
		}

		/// <summary>The Fresnel length in km (sqrt(lambda * D / 2)).</summary>
		public double FresnelScaleKm
		{
			// 6.5e-10 is 650 nm written in km, so with the distance in km the scale comes out in
			// km. At 1 AU it is sqrt(6.5e-10 * 1.496e8 / 2), about 0.22 km.
			get { return Math.Sqrt(6.5e-10 * AsteroidDistanceAU * KM_PER_AU / 2.0); }
		}

		/// <summary>The apparent star diameter projected to the asteroid's distance, in km.</summary>
		public double StarDiameterKm
		{
			// Small-angle projection: 1 mas at 1 AU is 4.85e-9 rad * 1.496e8 km, about 0.73 km.
			get { return StarDiameterMas * RADIANS_PER_MAS * AsteroidDistanceAU * KM_PER_AU; }
		}

		/// <summary>The star diameter in Fresnel scales.</summary>
		public double StarToFresnelRatio
		{
			get { return StarDiameterKm / FresnelScaleKm; }
		}

		/// <summary>The time the shadow takes to cross one Fresnel scale, in points.</summary>
		public double CentralTau
		{
			// For example, 0.22 km at 5 km/s takes 0.044 s, which at 0.04 s per point is 1.1
			// points.
			get { return (FresnelScaleKm / ShadowSpeedKmPerSec) / SecondsPerPoint; }
		}

		/// <summary>
		/// The range of tau expected for an event lasting durationPoints points: with a known
		/// asteroid diameter the limb angle follows from the chord length, and the predicted
		/// tau is the central one divided by the limb angle's cosine.
		/// </summary>
		public PhysicalTauRange GetTauRange(double durationPoints)
		{
			var range = new PhysicalTauRange();
			range.Central = CentralTau;

			double limbAngle = 0;
			double expectedMinAngle = 0;
			double expectedMaxAngle = MAX_EXPECTED_LIMB_ANGLE_WITHOUT_DIAMETER_DEG;

			if (AsteroidDiameterKm > 0 && durationPoints > 0)
			{
				range.ChordKm = ShadowSpeedKmPerSec * durationPoints * SecondsPerPoint;
				range.LimbAngleFromChord = true;
				// Min(1, ...) keeps Acos defined when the chord is longer than the diameter,
				// giving a limb angle of 0. The 80 degree cap keeps the cosines below away from
				// zero. A 5 km chord on a 10 km asteroid gives 60 degrees.
				limbAngle = Math.Min(MAX_LIMB_ANGLE_DEG, Math.Acos(Math.Min(1.0, range.ChordKm / AsteroidDiameterKm)) * 180.0 / Math.PI);
				expectedMinAngle = Math.Max(0, limbAngle - LIMB_ANGLE_TOLERANCE_DEG);
				expectedMaxAngle = Math.Min(MAX_LIMB_ANGLE_DEG, limbAngle + LIMB_ANGLE_TOLERANCE_DEG);
			}
			range.LimbAngleDeg = limbAngle;

			// At 60 degrees the predicted tau is twice the central one.
			range.Predicted = range.Central / Math.Cos(limbAngle * Math.PI / 180.0);
			range.Min = range.Central * (1.0 - TAU_TOLERANCE);
			// The widest possible range: cos 80 degrees is about 0.174, so Max is about 6.6 times
			// the central tau.
			range.Max = range.Central * (1.0 + TAU_TOLERANCE) / Math.Cos(MAX_LIMB_ANGLE_DEG * Math.PI / 180.0);
			range.ExpectedMin = range.Central * (1.0 - TAU_TOLERANCE) / Math.Cos(expectedMinAngle * Math.PI / 180.0);
			// Without a known diameter the angles run from 0 to 60 degrees, so ExpectedMax is 1.15
			// / 0.5 = 2.3 times the central tau.
			range.ExpectedMax = range.Central * (1.0 + TAU_TOLERANCE) / Math.Cos(expectedMaxAngle * Math.PI / 180.0);
			return range;
		}

		/// <summary>
		/// The limb angle, in degrees, at which the central tau would be stretched to tau;
		/// 0 for a tau not above the central one.
		/// </summary>
		public double LimbAngleForTau(double tau)
		{
			double central = CentralTau;
			// Written negated so that a NaN tau also returns 0.
			if (!(tau > central) || central <= 0)
				return 0;

			return Math.Acos(central / tau) * 180.0 / Math.PI;
		}
	}

	[Serializable]
	public class PhysicalTauRange
	{
		public double Central;
		public double Predicted;
		public double Min;
		public double Max;
		public double ExpectedMin;
		public double ExpectedMax;
		public bool LimbAngleFromChord;
		public double ChordKm;
		public double LimbAngleDeg;
	}
}
