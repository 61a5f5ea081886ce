/*
 * Checks that the box search finds a sharp dip with a high-confidence verdict. The automatic edge
 * model must leave such sharp edges as box edges. The restricted searches, by range, by a frame
 * inside the dip or near given edges, must find the same frames, and nothing in a range with no
 * dip.
 */
namespace Bralador.Tests.Model
{
    using Bralador.Model.Numerical;
    using Xunit;

    public class EventFitTests
    {
        [Fact]
        public void LocateFindsTheDipAndTheEdgeModelTimesIt()
        {
            FluxPoint[] points = LightCurves.Dip(300, 10, 1, 120, 160, 0.1);

            OccultationEventFitResult fit = OccultationEventFit.Locate(points, FluxStatistic.Median);
            Assert.True(fit.Success, fit.FailureReason);
            Assert.Equal(OccultationEventVerdict.HighConfidence, fit.Verdict);
            Assert.InRange(fit.DPosition, 119, 120.5);
            Assert.InRange(fit.RPosition, 158.5, 160);
            Assert.InRange(fit.BottomFlux, 80, 120);

            OccultationGradualFit.ApplyEdgeModel(points, fit, EdgeModelChoice.Automatic, FluxStatistic.Median);
            // A sharp dip needs no gradual edge: the box edges stand.
            Assert.Equal(OccultationEdgeModel.InstantDisappearance, fit.EdgeModel);
            // The dip spans 120 to 160, so the edges stay about 40 frames apart.
            Assert.InRange(fit.RPosition - fit.DPosition, 38, 41);

            // The restricted forms find the same dip where it is, and nothing where it isn't.
            Assert.Equal(fit.IngressFrameNo, OccultationEventFit.LocateWithin(points, 100, 200).IngressFrameNo);
            Assert.Equal(fit.EgressFrameNo, OccultationEventFit.LocateContaining(points, 140).EgressFrameNo);
            Assert.Equal(fit.IngressFrameNo, OccultationEventFit.LocateNear(points, 118, 158, 10).IngressFrameNo);
            bool atEdge;
            // LocateAround is given edges one frame off and uses the mean statistic; atEdge is
            // expected to be false here.
            Assert.Equal(fit.EgressFrameNo, OccultationEventFit.LocateAround(points, 121, 161, 5, FluxStatistic.Mean, out atEdge).EgressFrameNo);
            Assert.False(atEdge);
            OccultationEventFitResult far = OccultationEventFit.LocateWithin(points, 200, 299);
            // Frames 200-299 hold no dip, so the search must either fail or mark what it found as
            // Unreliable.
            Assert.True(!far.Success || far.Verdict == OccultationEventVerdict.Unreliable);
        }
    }
}
