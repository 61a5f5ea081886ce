/*
 * Checks the searches that run once a main dip is known. They must find a gap of returned light
 * inside the dip and further dips of a given confidence outside the known ones. They must also
 * find a short dip, and a stretch after R where the star is only partly back.
 */
namespace Bralador.Tests.Model
{
    using System.Collections.Generic;
    using System.Linq;
    using Bralador.Model.Numerical;
    using Xunit;

    public class EventFinderTests
    {
        [Fact]
        public void FurtherEventsAreFoundBesideTheKnownOne()
        {
            // A long dip at 100-150, the light back for 6 points inside it at 120-126, a second dip at
            // 250-270 and a 4-point dip at 330-334.
            FluxPoint[] points = LightCurves.Steps(400, 8, 41, new[] { 100, 120, 126, 150, 250, 270, 330, 334 },
                new[] { 0.1, 1.0, 0.1, 1.0, 0.2, 1.0, 0.5, 1.0 });
            // The search is limited to frames 90-160, which hold only the first dip.
            OccultationEventFitResult main = OccultationEventFit.LocateWithin(points, 90, 160);
            Assert.InRange(main.DPosition, 99, 101);
            Assert.InRange(main.RPosition, 149, 151);

            // FindSplit is expected to mark the 6-point return inside the dip as a gap whose edges
            // lie within a frame of 120 and 125.
            OccultationEventSplit split = OccultationEventFinder.FindSplit(points, main);
            Assert.NotNull(split);
            Assert.InRange(split.GapFromFrame, 119, 121);
            Assert.InRange(split.GapToFrame, 124, 126);

            // Dips already known are passed in to be skipped; at HighConfidence only the dip at
            // 250 is expected, not the 4-point dip at 330.
            List<OccultationEventFitResult> others = OccultationEventFinder.FindOtherEvents(points, new[] { main },
                OccultationEventVerdict.HighConfidence, FluxStatistic.Median, 1);
            OccultationEventFitResult second = Assert.Single(others);
            Assert.InRange(second.DPosition, 249, 251);

            // With both known dips excluded, the Marginal search for a short event is expected to
            // land on the dip at 330.
            OccultationEventFitResult shortDip = OccultationEventFinder.FindShortEvent(points, new[] { main, second },
                OccultationEventVerdict.Marginal, FluxStatistic.Median);
            Assert.NotNull(shortDip);
            Assert.InRange(shortDip.IngressFrameNo, 329, 331);
        }

        [Fact]
        public void AFainterStretchJustAfterRIsALimbCoveringTheStar()
        {
            // The star comes back at 200 to only 80% of its light for 4 points.
            FluxPoint[] points = LightCurves.Steps(400, 5, 43, new[] { 150, 200, 204 }, new[] { 0.1, 0.8, 1.0 });
            OccultationEventFitResult fit = OccultationEventFit.Locate(points, FluxStatistic.Median);
            Assert.InRange(fit.RPosition, 199, 201);
            var parameters = new PhysicalEdgeParameters
            {
                AsteroidDistanceAU = 1, ShadowSpeedKmPerSec = 10, AsteroidDiameterKm = 50, StarDiameterMas = 4, SecondsPerPoint = 0.1
            };

            // The physical parameters let the check model the edge at R; exactly one finding is
            // expected, and it lies after R.
            List<LimbCoverageFinding> findings = LimbCoverageCheck.Run(points, fit, parameters);
            LimbCoverageFinding finding = Assert.Single(findings);
            Assert.True(finding.AfterR);
            // The point the model still puts on the edge is left out.
            Assert.InRange(finding.FromFrame, 200, 201);
            Assert.Equal(203, finding.ToFrame);
            // The star is back to 80% of its light, so about 0.2 of it is covered.
            Assert.InRange(finding.CoveredFraction, 0.15, 0.3);
        }
    }
}
