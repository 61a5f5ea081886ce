/*
 * Checks the timing analysis on synthetic dips. A Monte Carlo run over a located dip must give
 * interval bounds around the fitted D and R. Those bounds must widen with noise, repeat for a
 * given seed and stop when cancelled. The prediction check compares an event's duration and time
 * with the asteroid's shadow path and lowers the shown verdict to match.
 */
namespace Bralador.Tests.Model
{
    using System;
    using Bralador.Model.Helpers;
    using Bralador.Model.Numerical;
    using Xunit;

    public class AnalysisTests
    {
        [Fact]
        public void MonteCarloGivesTheSpreadOfTheTimesAndGrowsWithTheNoise()
        {
            FluxPoint[] points = LightCurves.Dip(300, 10, 91, 120, 160, 0.5);
            OccultationEventFitResult fit = OccultationEventFit.Locate(points, FluxStatistic.Median);
            // The seed is derived from the data and the fit, so later runs that reuse it draw the
            // same trials and can be compared.
            int seed = OccultationMonteCarlo.SeedFor(points, fit, 200);
            int progress = 0;

            // The progress callback is expected to end at 100, and this cancel callback never asks
            // to stop; the later runs pass null for both.
            OccultationMonteCarloResult quiet = OccultationMonteCarlo.Run(points, fit, FluxStatistic.Median, 200, p => progress = p, seed, () => false);
            Assert.True(quiet.Success, quiet.FailureReason);
            Assert.Equal(100, progress);
            Assert.Equal(200, quiet.TrialCount);
            // Some of the 200 trials may fail to fit, so up to 10 of them are allowed to drop out.
            Assert.InRange(quiet.SuccessfulTrialCount, 190, 200);
            Assert.InRange(quiet.IngressFrameMedian, fit.DPosition - 0.5, fit.DPosition + 0.5);
            Assert.InRange(quiet.EgressFrameMedian, fit.RPosition - 0.5, fit.RPosition + 0.5);
            Assert.True(quiet.IngressFrameLow95 <= quiet.IngressFrameLow68 && quiet.IngressFrameLow68 <= quiet.IngressFrameHigh68 && quiet.IngressFrameHigh68 <= quiet.IngressFrameHigh95);
            // The dip runs from 120 to 160, so the median duration should be about 40 frames.
            Assert.InRange(quiet.DurationMedian, 39, 41);
            Assert.False(quiet.ImpreciseTiming);
            // The same seed draws the same trials.
            Assert.Equal(quiet.EgressFrameHigh68, OccultationMonteCarlo.Run(points, fit, FluxStatistic.Median, 200, null, seed, null).EgressFrameHigh68);

            // This is the same dip with the second argument raised from 10 to 100; its 68% ingress
            // interval must come out more than twice as wide as the quiet one's.
            FluxPoint[] noisy = LightCurves.Dip(300, 100, 91, 120, 160, 0.5);
            OccultationEventFitResult noisyFit = OccultationEventFit.Locate(noisy, FluxStatistic.Median);
            OccultationMonteCarloResult spread = OccultationMonteCarlo.Run(noisy, noisyFit, FluxStatistic.Median, 200, null, seed, null);
            Assert.True(spread.Success, spread.FailureReason);
            Assert.True(spread.IngressFrameHigh68 - spread.IngressFrameLow68 > 2 * (quiet.IngressFrameHigh68 - quiet.IngressFrameLow68));

            // A cancel callback that returns true at once must give a cancelled, unsuccessful
            // result.
            OccultationMonteCarloResult cancelled = OccultationMonteCarlo.Run(points, fit, FluxStatistic.Median, 200, null, seed, () => true);
            Assert.True(cancelled.Cancelled);
            Assert.False(cancelled.Success);
        }

        [Fact]
        public void ThePredictionShowsALongOrMisplacedDropDifferently()
        {
            // The shadow crosses the Earth's centre at 12:00 at 0.5 Earth radii an hour (0.886 km/s);
            // a 10 km body gives at most 11.3 s.
            var prediction = new OccelmntPrediction
            {
                EventTimeUtc = new DateTime(2026, 3, 4, 12, 0, 0, DateTimeKind.Utc), DX = 0.5, AsteroidDiameterKm = 10, TimeErrorSec = 30
            };
            DateTime d = prediction.EventTimeUtc.AddMinutes(10);

            // A 10 s event is under the 11.3 s limit, so both checks run, nothing is flagged and a
            // Probable verdict is shown unchanged.
            PredictionCheck fits = PredictionCheck.Run(prediction, 10, d, d.AddSeconds(10));
            Assert.True(fits.DurationChecked && fits.TimeChecked);
            Assert.False(fits.LongChord || fits.OutsideWindow);
            Assert.Equal(PredictionCheckEffect.None, fits.Effect);
            Assert.Equal(ShortEventTestVerdict.Probable, PredictionCheck.Shown(fits, ShortEventTestVerdict.Probable));

            // 20 s against 11.3 s is a ratio of about 1.77, a long chord that only adds a caveat:
            // Probable is shown as Possible, while Doubtful is left as it is.
            PredictionCheck longer = PredictionCheck.Run(prediction, 20, d, d.AddSeconds(20));
            Assert.True(longer.LongChord);
            Assert.InRange(longer.ChordRatio, 1.7, 1.8);
            Assert.Equal(PredictionCheckEffect.CaveatOnly, longer.Effect);
            Assert.Equal(ShortEventTestVerdict.Possible, PredictionCheck.Shown(longer, ShortEventTestVerdict.Probable));
            Assert.Equal(ShortEventTestVerdict.Doubtful, PredictionCheck.Shown(longer, ShortEventTestVerdict.Doubtful));

            // 30 s is about 2.65 times the limit, which calls for the duration to be amended and
            // shows Doubtful.
            PredictionCheck tooLong = PredictionCheck.Run(prediction, 30, d, d.AddSeconds(30));
            Assert.True(tooLong.TooLongChord);
            Assert.Equal(PredictionCheckEffect.AmendDuration, tooLong.Effect);
            Assert.Equal(ShortEventTestVerdict.Doubtful, PredictionCheck.Shown(tooLong, ShortEventTestVerdict.Probable));

            // Five hours later the shadow has left the Earth; a time without a date is put on the prediction's day.
            DateTime late = new DateTime(1, 1, 1, 17, 0, 0);
            PredictionCheck misplaced = PredictionCheck.Run(prediction, 10, late, late.AddSeconds(10));
            Assert.True(misplaced.OutsideWindow);
            // The event's middle is 5 s after the 17:00 start of the 10 s event.
            Assert.Equal(new DateTime(2026, 3, 4, 17, 0, 5), misplaced.EventMidUtc);
            Assert.Equal(PredictionCheckEffect.ExposeMiscalculation, misplaced.Effect);
            Assert.Equal(ShortEventTestVerdict.Fail, PredictionCheck.Shown(misplaced, ShortEventTestVerdict.Probable));
            // A time of 23:58 against a prediction at 00:03 goes to the previous day, the one 5
            // minutes away rather than almost a day away.
            Assert.Equal(new DateTime(2026, 3, 3, 23, 58, 0), PredictionCheck.OnThePredictionsDay(new DateTime(1, 1, 1, 23, 58, 0), new DateTime(2026, 3, 4, 0, 3, 0)));
        }
    }
}
