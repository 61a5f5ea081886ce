namespace Bralador.Tests.Model
{
    using Bralador.Model.Numerical;
    using Xunit;

    public class DoubleStarTests
    {
        // Star A (60% of the light) goes at 100 and comes back at 200; star B goes at 130 and
        // comes back at 170: 1-2-2-1, a nested pair.
        private static FluxPoint[] Nested()
        {
            return LightCurves.Steps(300, 8, 11, new[] { 100, 130, 170, 200 }, new[] { 0.4, 0.0, 0.4, 1.0 });
        }

        [Fact]
        public void ATwoStepCurveIsFittedAsTwoStarsWithTheirTimes()
        {
            FluxPoint[] points = Nested();
            OccultationEventFitResult fit = OccultationEventFit.Locate(points, FluxStatistic.Median);
            Assert.True(fit.Success);

            DoubleStarFitResult ds = DoubleStarFit.Run(points, fit);
            Assert.True(ds.Found, ds.Reason);
            Assert.Equal(DoubleStarPattern.Nested, ds.Pattern);
            Assert.InRange(ds.OuterD, 99, 101);
            Assert.InRange(ds.OuterR, 199, 201);
            Assert.InRange(ds.BottomFrom, 128, 132);
            Assert.InRange(ds.BottomTo, 168, 172);

            // The same times from the user's arrangement, from the four lines and from the bottom marked
            DoubleStarFitResult hinted = DoubleStarFit.RunWithHint(points, fit, DoubleStarHint.Nested);
            Assert.True(hinted.Found, hinted.Reason);
            Assert.Equal(DoubleStarPattern.Nested, hinted.Pattern);
            DoubleStarFitResult lines = DoubleStarFit.RunWithUserHints(points, fit, DoubleStarHint.Nested, new double[] { 170, 100, 200, 130 });
            Assert.True(lines.Found, lines.Reason);
            Assert.InRange(lines.BottomFrom, 128, 132);
            DoubleStarFitResult bottom = DoubleStarFit.RunWithBottom(points, fit, 131, 168);
            Assert.True(bottom.Found, bottom.Reason);
            Assert.InRange(bottom.BottomTo, 168, 172);

            // Star 2 against noise on a single star: a clear second step is probable.
            DoubleStarConfidenceResult confidence = DoubleStarConfidence.Run(points, fit, ds, 200, 20);
            Assert.True(confidence.Completed, confidence.Reason);
            Assert.Equal(ShortEventTestVerdict.Probable, confidence.Verdict);
        }

        [Fact]
        public void TwoSeparateDipsAreAWideDoubleStar()
        {
            // The main dip takes 70% of the light, the companion's the other 30%, 50 frames later.
            FluxPoint[] points = LightCurves.Steps(400, 8, 12, new[] { 100, 140, 190, 200 }, new[] { 0.3, 1.0, 0.7, 1.0 });
            OccultationEventFitResult main = OccultationEventFit.Locate(points, FluxStatistic.Median);
            Assert.InRange(main.DPosition, 99, 101);

            WideDoubleStarResult wide = WideDoubleStar.FindCompanion(points, main, FluxStatistic.Median);
            Assert.NotNull(wide);
            Assert.NotNull(wide.Companion);
            Assert.InRange(wide.Companion.DPosition, 189, 191);
            Assert.Equal(ShortEventTestVerdict.Probable, WideDoubleStar.Star2Verdict(wide));
        }
    }
}
