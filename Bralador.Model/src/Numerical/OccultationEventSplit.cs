/*
 * A plain data holder: five public fields, with no methods or checks.
 */
namespace Bralador.Model.Numerical
{
	public class OccultationEventSplit
	{
		public int GapFromFrame;
		public int GapToFrame;

		public double DeltaChiSquare;
		public double FalseAlarmProbability;
		public double Recovery;
	}
}
