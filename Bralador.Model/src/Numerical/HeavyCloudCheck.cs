using System.Collections.Generic;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// A star's light curve held up against the target's over the same
	/// frames.
	/// </summary>
	public class HeavyCloudStar
	{
		public OtherStar Star;

		public double Swing;

		public double Correlation;

		public bool Follows
		{
			// A star follows the target only when its swing is at least 0.6 and its correlation at
			// least 0.9.
			get { return Swing >= 0.6 && Correlation >= 0.9; }
		}
	}

	public class HeavyCloudResult
	{
		public bool IsHeavy;

		public double TargetSwing;

		public List<HeavyCloudStar> Stars = new List<HeavyCloudStar>();

		public string Description = string.Empty;
	}
}
