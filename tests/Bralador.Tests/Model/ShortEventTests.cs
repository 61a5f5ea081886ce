/*
 * Checks the short-event significance tests on synthetic light curves. A 400-frame target with a
 * dip is located by OccultationEventFit and turned into event frames. Those frames are then judged
 * against comparison curves by ShortEventTest and AutoregressiveVerdict. The comparisons carry no
 * dip, so a dip in the target alone should come out Probable, a dip also present in a comparison
 * Doubtful, and a dipless target Fail.
 */
namespace Bralador.Tests.Model
{
    using System.Linq;
    using Bralador.Model.Numerical;
    using Xunit;

    public class ShortEventTests
    {
        private static FluxPoint[][] Comparisons(params int[] seeds)
        {
            // Every comparison is a dipless curve (dip bounds 0 and 0, factor 1), and only the
            // seed differs, so distinct seeds give independent comparisons.
            return seeds.Select(s => LightCurves.Dip(400, 10, s, 0, 0, 1)).ToArray();
        }

        [Fact]
        public void AShortDipOfTheTargetAloneIsProbable()
        {
            FluxPoint[] target = LightCurves.Dip(400, 10, 21, 200, 206, 0.93);
            OccultationEventFitResult fit = OccultationEventFit.LocateWithin(target, 190, 215);
            int[] frames = ShortEventTest.EventFrames(target, fit);
            // The fit must cover frames 200 through 205, which shows that the dip's end bound of
            // 206 is exclusive.
            Assert.Equal(Enumerable.Range(200, 6), frames);

            ShortEventTestResult ste = ShortEventTest.Run(target, Comparisons(31, 32, 33), fittedEventFrames: frames);
            Assert.True(ste.Completed, ste.Message);
            Assert.Equal(ShortEventTestVerdict.Probable, ste.Verdict);
            Assert.Equal("Probable", ste.VerdictName);

            // The autoregressive check gets the same comparisons and frames plus the fit, and its
            // false-alarm probability must fall below its own Probable threshold.
            ShortEventTestResult arv = AutoregressiveVerdict.Run(target, Comparisons(31, 32, 33), frames, fit: fit);
            Assert.True(arv.Completed, arv.Message);
            Assert.True(arv.Autoregressive);
            Assert.Equal(ShortEventTestVerdict.Probable, arv.Verdict);
            Assert.True(arv.FalseAlarmProbability < AutoregressiveVerdict.PROBABLE_PROBABILITY);
        }

        [Fact]
        public void ADipSharedWithAComparisonIsDoubtfulAndNoiseFails()
        {
            FluxPoint[] target = LightCurves.Dip(400, 10, 22, 200, 206, 0.93);
            int[] frames = Enumerable.Range(200, 6).ToArray();
            FluxPoint[][] comparisons = Comparisons(34, 35);
            // Replacing the second comparison with a curve that dips over the same frames makes
            // the dip shared, so the verdict is Doubtful and names that comparison.
            comparisons[1] = LightCurves.Dip(400, 10, 36, 200, 206, 0.93);
            ShortEventTestResult shared = ShortEventTest.Run(target, comparisons, fittedEventFrames: frames);
            Assert.True(shared.Completed, shared.Message);
            Assert.Equal(ShortEventTestVerdict.Doubtful, shared.Verdict);
            Assert.NotNull(shared.DoubtfulComparison);

            // The same frames of a curve with no dip: above the 5% false-alarm probability
            FluxPoint[] noise = LightCurves.Dip(400, 10, 23, 0, 0, 1);
            ShortEventTestResult none = ShortEventTest.Run(noise, Comparisons(37, 38), fittedEventFrames: frames);
            Assert.True(none.Completed, none.Message);
            Assert.True(none.FalseAlarmProbability >= ShortEventTest.POSSIBLE_PROBABILITY);
            Assert.Equal(ShortEventTestVerdict.Fail, none.Verdict);
        }
    }
}
