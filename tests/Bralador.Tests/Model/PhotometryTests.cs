/*
 * Checks star measurement on synthetic pixel stamps: Gaussian stars with a FWHM of 3 on a noisy
 * background of 100. Recentring must follow a star that drifts past a fixed aperture. The
 * pixel-area analysis must find the star, its aperture fluxes and a hot pixel, and count a hot
 * pixel repeated across frames as fixed. The source finder must fit both stars of a stamp.
 */
namespace Bralador.Tests.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Bralador.Model.Numerical;
    using Bralador.Model.Photometry;
    using Xunit;

    public class PhotometryTests
    {
        private const int STAMP = 35;
        private const int CENTRE = 100; // the frame pixel each stamp is centred on
        /// <summary>
        /// This is the sigma of a Gaussian whose FWHM is 3 px, since FWHM = 2.3548 sigma; it comes
        /// to about 1.274.
        /// </summary>
        private const double SIGMA = 3.0 / 2.354820045;

        // A 35 x 35 stamp [column, row] around frame pixel (100, 100), background 100 and noise 3,
        // with stars given as frame x, frame y and peak.
        private static uint[,] Stamp(Random random, params double[][] stars)
        {
            var stamp = new uint[STAMP, STAMP];
            for (int i = 0; i < STAMP; i++)
            {
                for (int j = 0; j < STAMP; j++)
                {
                    // STAMP / 2 is 17 by integer division, so indices 0-34 map to frame pixels
                    // 83-117, with index 17 falling on 100.
                    double x = CENTRE - STAMP / 2 + i, y = CENTRE - STAMP / 2 + j;
                    double value = 100 + 3 * LightCurves.Gauss(random);
                    foreach (double[] s in stars)
                        value += s[2] * Math.Exp(-((x - s[0]) * (x - s[0]) + (y - s[1]) * (y - s[1])) / (2 * SIGMA * SIGMA));
                    // Values are rounded and clipped at 0 so that they fit the unsigned pixel
                    // type.
                    stamp[i, j] = (uint)Math.Max(0, Math.Round(value));
                }
            }
            return stamp;
        }

        [Fact]
        public void TheAperturesFollowADriftingStar()
        {
            // The star drifts 1.5 px to the right over 150 frames while the aperture stays at (100, 100).
            const int frames = 150;
            var random = new Random(71);
            // Frame f puts the star at x = 100 + 0.01 f and y = 100.5, with a peak of 1500.
            var star = new RecenterObject
            {
                X = Enumerable.Repeat((double)CENTRE, frames).ToArray(),
                Y = Enumerable.Repeat((double)CENTRE, frames).ToArray(),
                Stamps = Enumerable.Range(0, frames).Select(f => Stamp(random, new[] { CENTRE + 0.01 * f, CENTRE + 0.5, 1500 })).ToArray(),
                StampCentreX = Enumerable.Repeat(CENTRE, frames).ToArray(),
                StampCentreY = Enumerable.Repeat(CENTRE, frames).ToArray(),
                Aperture = 4
            };
            var settings = new RecenteringSettings
            {
                AverageFwhm = 3, ImageWidth = 640, ImageHeight = 480, AnnulusInnerRadius = 1.5, AnnulusMinPixels = 150,
                MaxFixedFrameShift = 2, DetectionSnr = 5, SaturationLevel = 65535, StackSourceSnr = 5
            };

            RecenteringResult result = new ApertureRecentering(new[] { star }, settings).Run();

            RecenteredObject moved = result.Objects[0];
            Assert.Equal(frames, moved.FramesMeasuredPosition);
            // Frames 0, 37, 74, 111 and 148 are sampled across the drift.
            for (int f = 0; f < frames; f += 37)
            {
                Assert.Equal(RecenteredPosition.Measured, moved.Position[f]);
                Assert.InRange(moved.X[f], CENTRE + 0.01 * f - 0.15, CENTRE + 0.01 * f + 0.15);
                Assert.InRange(moved.Y[f], CENTRE + 0.35, CENTRE + 0.65);
            }
            // By the last frame, 149, the star has moved 1.49 px, inside the allowed 1.3-1.7.
            Assert.InRange(moved.MaxShift, 1.3, 1.7);
            Assert.InRange(result.Fwhm, 2.5, 3.5);
        }

        [Fact]
        public void ThePixelAreaGivesTheStarsFluxPositionAndHotPixels()
        {
            var random = new Random(72);
            double[] target = { 101.3, 98.6, 1500 };
            uint[,] stamp = Stamp(random, target, new[] { 92.0, 108.0, 600 });

            double x, y;
            int stars;
            Assert.True(PixelAreaAnalysis.FindStar(stamp, CENTRE, CENTRE, 3, out x, out y, out stars));
            Assert.InRange(x, 101.1, 101.5);
            Assert.InRange(y, 98.4, 98.8);
            Assert.Equal(2, stars);

            double[] fluxes = PixelAreaAnalysis.ApertureFluxes(stamp, CENTRE, CENTRE, x, y, new[] { 1.5, 5.0 });
            // This is the volume of a 2-D Gaussian, 2 pi times the peak times sigma squared, about
            // 15,300 here.
            double total = 2 * Math.PI * 1500 * SIGMA * SIGMA;
            Assert.InRange(fluxes[1], 0.95 * total, 1.05 * total);
            // A 1.5 px radius misses much of a star with sigma 1.27, so it must hold under 80% of
            // the 5 px aperture's flux.
            Assert.True(fluxes[0] < 0.8 * fluxes[1]);

            // Indices 17 + 7 = 24 and 17 - 9 = 8 map to frame x 107 and y 91.
            stamp[STAMP / 2 + 7, STAMP / 2 - 9] = 2500; // a hot pixel at frame (107, 91)
            List<SharpPixel> sharp = PixelAreaAnalysis.SharpPixels(stamp, CENTRE, CENTRE, 3);
            SharpPixel hot = Assert.Single(sharp);
            Assert.Equal(107, hot.X);
            Assert.Equal(91, hot.Y);
            // The hot pixel is in two of the three frame lists, so it is reported once with two
            // readings.
            FixedBrightPixel[] fixedPixels = PixelAreaAnalysis.FixedPixels(new[] { sharp, sharp, new List<SharpPixel>() }, 0.6);
            Assert.Equal(2, Assert.Single(fixedPixels).Readings);

            // The stamp's sources, found and fitted on their own: both stars, the brightest first
            double[,] pixels = new double[STAMP, STAMP];
            bool[,] valid = new bool[STAMP, STAMP];
            for (int i = 0; i < STAMP; i++)
                for (int j = 0; j < STAMP; j++) { pixels[i, j] = stamp[i, j]; valid[i, j] = true; }
            // The hot pixel is set back to the background level, so only the two stars remain as
            // sources.
            pixels[STAMP / 2 + 7, STAMP / 2 - 9] = 100;
            double background, noise;
            List<StampSource> sources = StampSourceFinder.FindSources(pixels, valid, SIGMA, 5, 5, STAMP / 2, STAMP / 2, 15, out background, out noise);
            Assert.Equal(2, sources.Count);
            StampSource brightest = sources.OrderByDescending(s => s.Amplitude).First();
            // In stamp coordinates the target's 101.3 becomes 17 + 1.3 = 18.3.
            Assert.InRange(brightest.X, STAMP / 2 + 1.1, STAMP / 2 + 1.5);
            Assert.InRange(brightest.Amplitude, 0.95 * total, 1.05 * total); // the fitted volume
            Assert.InRange(background, 99, 101);
        }
    }
}
