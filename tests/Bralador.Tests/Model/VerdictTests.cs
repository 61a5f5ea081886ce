namespace Bralador.Tests.Model
{
    using Bralador.Model.Numerical;
    using Xunit;

    public class VerdictTests
    {
        [Theory]
        // depth in units of the noise: 1.5 passes the F test but not the depth SNR of 2
        [InlineData(0.015, OccultationEventVerdict.Marginal)]
        [InlineData(0.03, OccultationEventVerdict.HighConfidence)]
        public void TheFitsVerdictNeedsBothTheFStatisticAndTheDepth(double depth, OccultationEventVerdict expected)
        {
            FluxPoint[] points = LightCurves.Dip(300, 10, 5, 100, 160, 1 - depth);
            OccultationEventFitResult fit = OccultationEventFit.LocateWithin(points, 90, 170);
            Assert.True(fit.Success);
            Assert.Equal(expected, fit.Verdict);
        }
    }
}
