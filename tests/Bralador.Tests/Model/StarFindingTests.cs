/*
 * Builds synthetic 200 by 150 frames holding two Gaussian stars and one hot pixel, then checks two
 * things. FieldStarDetector must fit both stars. FixedPatternMap must keep only the hot pixel when
 * fed frames whose stars drift while that pixel stays put. The map starts from a first frame and
 * the detector, and each later frame is observed with the detector's Background and Sigma and that
 * frame's shift.
 */
namespace Bralador.Tests.Model
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Bralador.Model.Astro.Tracking;
    using Xunit;

    public class StarFindingTests
    {
        private const int WIDTH = 200;
        private const int HEIGHT = 150;
        /// <summary>
        /// Converts a full width at half maximum of 3 px into a Gaussian sigma of about 1.274 px,
        /// since FWHM = 2·sqrt(2 ln 2)·sigma.
        /// </summary>
        private const double SIGMA = 3.0 / 2.354820045; // FWHM 3 px

        // Two stars, moved by dx, on a background of 100 with noise 3, and a hot pixel at (150, 30).
        private static uint[] Frame(double dx, int seed)
        {
            var random = new Random(seed);
            var pixels = new uint[WIDTH * HEIGHT];
            // Each star is x, y and peak height above the background; dx moves only x.
            var stars = new[] { new[] { 50.3 + dx, 40.7, 2000 }, new[] { 120.6 + dx, 90.2, 800 } };
            for (int y = 0; y < HEIGHT; y++)
            {
                for (int x = 0; x < WIDTH; x++)
                {
                    double value = 100 + 3 * LightCurves.Gauss(random);
                    foreach (double[] s in stars)
                        value += s[2] * Math.Exp(-((x - s[0]) * (x - s[0]) + (y - s[1]) * (y - s[1])) / (2 * SIGMA * SIGMA));
                    // Noise can push a value below zero, so it is clamped to 0 before the cast to
                    // uint.
                    pixels[y * WIDTH + x] = (uint)Math.Max(0, Math.Round(value));
                }
            }
            pixels[30 * WIDTH + 150] = 3000;
            return pixels;
        }

        [Fact]
        public void TheStarsAreFittedAndTheHotPixelIsFixedPattern()
        {
            var detector = new FieldStarDetector();
            List<DetectedStar> stars = detector.FindStars(Frame(0, 61), WIDTH, HEIGHT, 65535);

            Assert.Equal(2, stars.Count);
            // Brightest first, at the Gaussian fit's centre, width and volume
            Assert.Equal(50.3, stars[0].X, 1);
            Assert.Equal(40.7, stars[0].Y, 1);
            Assert.Equal(3.0, stars[0].Fwhm, 1);
            Assert.InRange(stars[0].Peak, 1900, 2100);
            Assert.InRange(stars[0].Background, 98, 102);
            // The expected flux is the Gaussian's volume, 2·π·peak·sigma² ≈ 2π × 2000 × 1.623 ≈
            // 20,400, allowed 5% either way.
            Assert.InRange(stars[0].Flux, 0.95 * 2 * Math.PI * 2000 * SIGMA * SIGMA, 1.05 * 2 * Math.PI * 2000 * SIGMA * SIGMA);
            Assert.False(stars[0].IsSaturated);
            Assert.Equal(120.6, stars[1].X, 1);
            Assert.True(stars[1].Flux < stars[0].Flux);

            var map = new FixedPatternMap();
            map.Begin(Frame(0, 61), WIDTH, HEIGHT, 65535, detector, 0);
            for (int f = 1; f <= 10; f++)
                map.Observe(Frame(0.4 * f, 61 + f), WIDTH, HEIGHT, detector.Background, detector.Sigma, 0.4 * f, 0.05, f);

            Assert.Contains(map.Entries, e => Math.Abs(e.X - 150) < 1 && Math.Abs(e.Y - 30) < 1);
            Assert.DoesNotContain(map.Entries, e => Math.Abs(e.Y - 40.7) < 3 || Math.Abs(e.Y - 90.2) < 3);
            // Neither fitted star is removed as a known fixed-pattern source, since no map entry
            // lies on their rows.
            Assert.Equal(0, map.RemoveKnown(stars, 2));
        }
    }
}
