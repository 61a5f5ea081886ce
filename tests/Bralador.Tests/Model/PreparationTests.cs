/*
 * Checks the preparation steps on synthetic runs from a camera that integrates frames. Detection
 * must find the integration interval and its phase, a dropped frame and a cloud. The run is then
 * binned by exposure, the bins are timed and they are divided by a comparison star. The file also
 * checks the timestamp jitter measure and a linear-fit normalisation.
 */
namespace Bralador.Tests.Model
{
    using System;
    using System.Linq;
    using Bralador.Model.Numerical;
    using Xunit;

    public class PreparationTests
    {
        private const int FRAMES = 800;
        private const double FRAME_SECONDS = 0.04;

        // A camera integrating 4 frames (exposures starting at frames 2, 6, 10, ...), and a cloud
        // that takes 70% of every star's light at frames 400-559.
        private static FluxPoint[] Integrated(double brightness, int seed)
        {
            var random = new Random(seed);
            var points = new FluxPoint[FRAMES];
            double value = 0;
            for (int i = 0; i < FRAMES; i++)
            {
                // A new exposure value starts at frame 0 and then at frames 2, 6, 10, ...; the
                // frames in between hold it, so frames 0-1 form a short first exposure. Inside the
                // cloud the light falls to 30%, and each exposure gets noise of 1% of the
                // brightness.
                if (i == 0 || (i - 2) % 4 == 0)
                    value = brightness * (i >= 400 && i < 560 ? 0.3 : 1) + 0.01 * brightness * LightCurves.Gauss(random);
                // Each frame adds a little read noise of its own.
                points[i] = new FluxPoint(i, value + 0.002 * brightness * LightCurves.Gauss(random), true);
            }
            return points;
        }

        [Fact]
        public void PreparationFindsTheIntegrationTheDroppedFrameAndTheCloud()
        {
            FluxPoint[] target = Integrated(1000, 51);
            var others = new[]
            {
                new OtherStar { ObjectIndex = 1, Name = "Comp 1", Points = Integrated(3000, 52) },
                new OtherStar { ObjectIndex = 2, Name = "Comp 2", Points = Integrated(2000, 53) }
            };
            // A frame went missing after frame 600.
            var processing = new LightCurveProcessing
            {
                MinFrame = 0, MaxFrame = FRAMES - 1,
                FrameTimes = Enumerable.Range(0, FRAMES).Select(i => (i + (i > 600 ? 1 : 0)) * FRAME_SECONDS).ToArray(),
                FrameExposures = Enumerable.Repeat(FRAME_SECONDS, FRAMES).ToArray()
            };

            LightCurvePreparation found = LightCurvePreparation.Detect(target, others, processing, true);

            Assert.True(found.IsRecommended, "recommended");
            Assert.NotNull(found.Integration);
            Assert.Equal(4, found.Integration.Interval);
            // Exposures start at frames 2, 6, 10, ..., so the binning start is 2 modulo 4.
            Assert.Equal(2, found.BinningFirstFrame % 4);
            DroppedFrameGap gap = Assert.Single(found.DroppedFrames.Gaps);
            // After frame 600 every time is one frame later, so the step from 600 to 601 is 0.08
            // s, twice the frame time.
            Assert.Equal(600, gap.BeforeFrame);
            Assert.Equal(1, found.DroppedFrames.MissingExposures().Count());
            Assert.NotNull(found.Clouds);
            Assert.True(found.Clouds.LooksLikeCloud);
            Assert.NotNull(found.Normalisation);

            // A 70% loss shared by all three stars is expected to count as heavy cloud.
            Assert.True(HeavyCloudDetector.Detect(target, others).IsHeavy, "heavy");

            // Binned as the camera integrated, the exposures are 4 frames long and the cloud goes
            // once the target is divided by a comparison.
            IntegratedFluxSeries series = IntegratedFluxSeries.BinAsLightCurve(target, 4, found.BinningFirstFrame);
            FluxPoint[] bins = series.Exposures;
            Assert.True(FluxPointTiming.Apply(bins, processing, series), "timing");
            // A bin of 4 frames of 0.04 s lasts 0.16 s; the 1e-9 margin allows for rounding in
            // floating-point sums.
            Assert.InRange(bins[10].Exposure, 4 * FRAME_SECONDS - 1e-9, 4 * FRAME_SECONDS + 1e-9);
            FluxPoint[] comparisonBins = IntegratedFluxSeries.BinAsLightCurve(others[0].Points, 4, found.BinningFirstFrame).Exposures;
            // Dividing frame by frame cancels the cloud because the comparison is dimmed by the
            // same 70% in each exposure.
            FluxPoint[] normalised = LightCurveNormalisation.Normalise(bins, comparisonBins, NormalisationMethod.FrameByFrame, true);
            // 405 / 4 and 555 / 4 are 101 and 138 by integer division, which keeps the chosen bins
            // inside the cloud and away from its edges at 400 and 560.
            double inCloud = normalised.Where(p => p.FrameNo >= 405 / 4 && p.FrameNo < 555 / 4).Average(p => p.Flux);
            double clear = normalised.Where(p => p.FrameNo < 90).Average(p => p.Flux);
            Assert.InRange(inCloud / clear, 0.95, 1.05);
        }

        [Fact]
        public void TimestampJitterIsTheScatterOfEachTimeAboutItsNeighbours()
        {
            var random = new Random(54);
            double[] timesMs = Enumerable.Range(0, 2000).Select(i => i * 40 + 2 * LightCurves.Gauss(random)).ToArray();
            int used;
            double? jitter = TimestampJitter.Measure(timesMs, out used);
            Assert.InRange(jitter.Value, 1.8, 2.2);
            // 2000 times give 1998 used, one fewer at each end, where a time lacks a neighbour on
            // one side.
            Assert.Equal(1998, used);
        }

        [Fact]
        public void ALinearFitToTheComparisonTakesOutASteadyFade()
        {
            // Both stars fade by 30% over the run; the comparison's fitted line, not its noise, is divided out.
            var random = new Random(55);
            FluxPoint[] target = Enumerable.Range(0, 400).Select(i => new FluxPoint(i, 1000 * (1 - 0.3 * i / 400.0) + 5 * LightCurves.Gauss(random), true)).ToArray();
            FluxPoint[] comparison = Enumerable.Range(0, 400).Select(i => new FluxPoint(i, 2000 * (1 - 0.3 * i / 400.0) + 40 * LightCurves.Gauss(random), true)).ToArray();

            // The comparison's relative noise, 40 in 2000, is four times the target's, 5 in 1000.
            FluxPoint[] normalised = LightCurveNormalisation.Normalise(target, comparison, NormalisationMethod.LinearFit, false);

            // The last 50 points over the first 50 must be within 2% of 1, so the 30% fade is
            // gone.
            Assert.InRange(normalised.Skip(350).Average(p => p.Flux) / normalised.Take(50).Average(p => p.Flux), 0.98, 1.02);
            // The first point stays near the target's own 1000, so the result keeps the target's
            // flux scale.
            Assert.InRange(normalised[0].Flux, 985, 1015);
        }
    }
}
