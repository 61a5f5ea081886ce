namespace Bralador.Tests.Model
{
    using System.Linq;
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

        [Fact]
        public void ACurveWithoutNoiseHasNoVerdictAboveUnreliable()
        {
            FluxPoint[] flat = Enumerable.Range(0, 100).Select(i => new FluxPoint(i, 1000, true)).ToArray();
            OccultationEventFitResult fit = OccultationEventFit.Locate(flat);
            Assert.True(!fit.Success || fit.Verdict == OccultationEventVerdict.Unreliable);
        }
    }
}
