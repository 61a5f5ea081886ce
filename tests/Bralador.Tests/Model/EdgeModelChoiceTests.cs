/*
 * Checks how each edge-model choice changes a box fit of a dip whose edges are gradual. The
 * automatic choice must pick a gradual model and time the edges at that model's crossing level.
 * The forced choices either keep the box timing or set their own level without a gradual fit.
 */
namespace Bralador.Tests.Model
{
    using System;
    using System.Linq;
    using Bralador.Model.Numerical;
    using Xunit;

    public class EdgeModelChoiceTests
    {
        // A dip whose edges take 10 points each (a stellar disk crossing).
        private static FluxPoint[] GradualDip()
        {
            // A fixed seed keeps the noise, and so every assertion, the same on each run.
            var random = new Random(3);
            // Points 0-399 come from the gradual model, whose edges the asserts below expect near
            // 150 and 250, with Gaussian noise of amplitude 5 added.
            return Enumerable.Range(0, 400).Select(i => new FluxPoint(i,
                OccultationGradualFit.ModelLight(i, 1000, 0, 150, 10, 250, 10) + 5 * LightCurves.Gauss(random), true)).ToArray();
        }

        [Fact]
        public void AutomaticQuotesAGradualEdgeOnlyWhereTheDataNeedIt()
        {
            FluxPoint[] gradual = GradualDip();
            OccultationEventFitResult fit = OccultationEventFit.Locate(gradual, FluxStatistic.Median);
            // ApplyEdgeModel changes the fit it is given, which is why each case below locates a
            // fresh fit first.
            OccultationGradualFit.ApplyEdgeModel(gradual, fit, EdgeModelChoice.Automatic, FluxStatistic.Median);
            Assert.True(fit.EdgeModel == OccultationEdgeModel.StellarDiameter || fit.EdgeModel == OccultationEdgeModel.Diffraction);
            Assert.Equal(OccultationEdgeModels.CrossingLevel(fit.EdgeModel), fit.CrossingLevel);
            Assert.InRange(fit.DPosition, 148, 152);
            Assert.InRange(fit.RPosition, 248, 252);
            // Both widths above 3 points show that the edges were fitted as gradual and not left
            // as instant.
            Assert.True(fit.DWidth > 3 && fit.RWidth > 3);

            // Forced: an instant disappearance keeps the box edges with no width, whatever the data.
            OccultationEventFitResult instant = OccultationEventFit.Locate(gradual, FluxStatistic.Median);
            OccultationGradualFit.ApplyEdgeModel(gradual, instant, EdgeModelChoice.InstantDisappearance, FluxStatistic.Median);
            Assert.Equal(OccultationEdgeModel.InstantDisappearance, instant.EdgeModel);
            Assert.Equal(0, instant.DWidth);
            Assert.Null(instant.Gradual);

            // Forced diffraction is timed at a quarter of the drop.
            OccultationEventFitResult diffraction = OccultationEventFit.Locate(gradual, FluxStatistic.Median);
            OccultationGradualFit.ApplyEdgeModel(gradual, diffraction, EdgeModelChoice.Diffraction, FluxStatistic.Median);
            Assert.Equal(OccultationEdgeModel.Diffraction, diffraction.EdgeModel);
            Assert.Equal(0.25, diffraction.CrossingLevel);
            Assert.Null(diffraction.Gradual);

            // Physical without valid event details leaves the box result.
            OccultationEventFitResult physical = OccultationEventFit.Locate(gradual, FluxStatistic.Median);
            OccultationGradualFit.ApplyEdgeModel(gradual, physical, EdgeModelChoice.Physical, FluxStatistic.Median);
            Assert.Equal(OccultationEdgeModel.InstantDisappearance, physical.EdgeModel);
            Assert.Null(physical.Physical);
        }
    }
}
