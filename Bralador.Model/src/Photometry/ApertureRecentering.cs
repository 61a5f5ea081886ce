/*
 * Finds where each tracked object really lies in every frame, working on fixed-size pixel stamps
 * cut around each object, and returns a per-frame position with a label of how it was obtained.
 * Run first centroids every non-fixed object frame by frame, then may refine the PSF width from
 * stacked stamps. It then takes median offsets between objects and references, positions fixed and
 * may-disappear objects from a stack along a predicted track, and fills gaps for the others.
 * Finally it marks unusable frames Unchanged and summarises. LoadStamp fills the shared m_Pixels
 * and m_Valid that each following photometry call reads, so a stamp must be loaded right before it
 * is measured.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Photometry
{
    /// <summary>
    /// Keeps the current stamp, the per-run centroid tables and the PSF width as fields that Run's
    /// steps read and write in order. m_Pixels and m_ValidBuffer are reused for every stamp, so two
    /// Run calls on one instance at the same time would overwrite each other's stamp.
    /// </summary>
    public class ApertureRecentering
    {
        /// <summary>
        /// Stamp side in pixels; every stamp must be exactly 35 by 35 or LoadStamp rejects it.
        /// </summary>
        private const int STAMP = 35;
        /// <summary>
        /// Integer division gives 17, the index of the centre pixel, which sits on the integer
        /// stamp centre in frame coordinates.
        /// </summary>
        private const int HALF = STAMP / 2;
        private const double DEFAULT_FWHM = 4;
        private const double FWHM_PER_SIGMA = 2.354820045;
        private const int MIN_FRAMES_FOR_STATISTICS = 20;
        /// <summary>
        /// Also used in Run and PositionFromOtherStars as the interval between cancellation checks
        /// and progress reports, so both happen every 50 frames.
        /// </summary>
        private const int MIN_FRAMES_FOR_DRIFT = 50;
        private const int MAX_NEIGHBOURS = 4;
        /// <summary>
        /// Search radius handed to StampSourceFinder.FindSources around the centre of the stacked
        /// stamp.
        /// </summary>
        private const double STACK_RADIUS = 14; // px from the stamp centre
        private const double MIN_NEIGHBOUR_SEPARATION = 0.8; // FWHM
        private const double MIN_FLUX_FRACTION_FOR_CENTRING = 0.6;
        private const double MIN_ANNULUS_GAP = 1.5; // px
        /// <summary>
        /// Added in quadrature to the PSF sigma to get the stacked sigma; with the default FWHM of
        /// 4, sigma is 1.699 and the stack sigma is sqrt(2.885 + 0.167) = 1.747.
        /// </summary>
        private const double INTERPOLATION_VARIANCE = 1.0 / 6.0; // px^2, linear interpolation of the stamps

        private readonly RecenterObject[] m_Objects;
        private readonly RecenteringSettings m_Settings;
        private readonly int m_Frames;
        private readonly int m_Count;
        /// <summary>
        /// Copy of the last stamp loaded by LoadStamp, indexed [x, y]; overwritten by every
        /// LoadStamp call.
        /// </summary>
        private readonly double[,] m_Pixels = new double[STAMP, STAMP];
        private readonly bool[,] m_ValidBuffer = new bool[STAMP, STAMP];
        /// <summary>
        /// Null when every pixel of the current stamp lies inside the image; otherwise it points at
        /// m_ValidBuffer, so it is only good until the next LoadStamp.
        /// </summary>
        private bool[,] m_Valid;

        /// <summary>
        /// The three widths are set in Run from the settings and may be replaced together by
        /// MeasureStarWidth, so every step after that uses the measured width.
        /// </summary>
        private double m_SigmaPsf;   // sigma of the real PSF, px
        private double m_SigmaStack; // sigma of the stacked star, px
        private double m_Fwhm;       // px

        /// <summary>
        /// Frame coordinates, filled only for non-fixed objects and only meaningful where m_Found
        /// is true.
        /// </summary>
        private double[][] m_CentreX; // per object, per frame centroid
        private double[][] m_CentreY;
        private bool[][] m_Found;
        /// <summary>
        /// Starts at 1 and is clamped to 1..10 by MeasureNoiseFactor; it divides every SNR from
        /// Snr.
        /// </summary>
        private double[] m_NoiseFactor; // per object, scales the variance of the flux errors
        /// <summary>
        /// [o, ro] holds the median of centre(o) minus centre(ro), set only where m_HasOffset[o,
        /// ro] is true; the diagonal is never set.
        /// </summary>
        private double[,] m_OffsetX; // observed - reference, per object pair
        private double[,] m_OffsetY;
        private bool[,] m_HasOffset;

        private Func<bool> m_IsCancelled;

        /// <summary>
        /// The frame count is taken from the first object's stamps, and later loops index every
        /// object's Stamps, X, Y and StampCentre arrays up to that count, so each must have at
        /// least that many entries; no objects gives zero frames.
        /// </summary>
        public ApertureRecentering(RecenterObject[] objects, RecenteringSettings settings)
        {
            m_Objects = objects;
            m_Settings = settings;
            m_Count = objects.Length;
            m_Frames = m_Count > 0 ? objects[0].Stamps.Length : 0;
        }

        /// <summary>
        /// These objects are placed by PositionFromOtherStars and are never used as references;
        /// every other object is a reference.
        /// </summary>
        private static bool IsPositionedFromOtherStars(RecenterObject obj)
        {
            return obj.IsFixed || obj.MayDisappear;
        }

        /// <summary>
        /// Returns null whenever a cancellation check sees true. Progress runs 0 to 25 during
        /// centring, 30 after the width step, 30 to 90 across the objects positioned from other
        /// stars, then 90 and 100; the reporter clamps to 0..100 and truncates to int.
        /// </summary>
        public RecenteringResult Run(Action<int> reportProgressPercent = null, Func<bool> isCancelled = null)
        {
            m_IsCancelled = isCancelled ?? (() => false);
            Action<double> progress =
                p => { if (reportProgressPercent != null) reportProgressPercent((int)Math.Max(0, Math.Min(100, p))); };

            RecenteringResult result = new RecenteringResult
            {
                Objects = new RecenteredObject[m_Count]
            };
            // Every object gets per-frame arrays even if it is fixed, so later passes can fill
            // each frame without null checks.
            for (int o = 0; o < m_Count; o++)
                result.Objects[o] = new RecenteredObject
                {
                    X = new double[m_Frames],
                    Y = new double[m_Frames],
                    StarFound = new bool[m_Frames],
                    Position = new RecenteredPosition[m_Frames],
                    IsPositionedFromOtherStars = IsPositionedFromOtherStars(m_Objects[o])
                };

            // The configured FWHM is used only strictly between 1 and 15 px; 0, 1, 15 or 20 all
            // fall back to 4.
            m_Fwhm = m_Settings.AverageFwhm > 1 && m_Settings.AverageFwhm < 15
                ? m_Settings.AverageFwhm : DEFAULT_FWHM;
            m_SigmaPsf = m_Fwhm / FWHM_PER_SIGMA;
            m_SigmaStack = Math.Sqrt(m_SigmaPsf * m_SigmaPsf + INTERPOLATION_VARIANCE);

            // ----------------------------------------------------------
            // Re-centre each tracked star on the actual star in the frame.
            // ----------------------------------------------------------
            m_CentreX = new double[m_Count][];
            m_CentreY = new double[m_Count][];
            m_Found = new bool[m_Count][];
            m_NoiseFactor = new double[m_Count];
            // Fixed objects keep noise factor 1 and have no centroids, so m_Found stays all false
            // for them and they take part in no offset.
            for (int o = 0; o < m_Count; o++)
            {
                m_CentreX[o] = new double[m_Frames];
                m_CentreY[o] = new double[m_Frames];
                m_Found[o] = new bool[m_Frames];
                m_NoiseFactor[o] = 1;

                if (m_Objects[o].IsFixed) continue;

                // Measured at the input positions before any centring, because the centroids below
                // already use this factor in their SNR test.
                m_NoiseFactor[o] = MeasureNoiseFactor(o, m_Objects[o].X, m_Objects[o].Y);

                for (int f = 0; f < m_Frames; f++)
                {
                    // For example, with 4 objects, object 1 at frame 0 reports 25 * 1 / 4 = 6.25
                    // percent.
                    if (f % MIN_FRAMES_FOR_DRIFT == 0)
                    {
                        if (m_IsCancelled()) return null;
                        progress(25.0 * (o + (double)f / m_Frames) / m_Count);
                    }

                    m_Found[o][f] = CentreTrackedStar(o, f, out m_CentreX[o][f], out m_CentreY[o][f]);
                }
            }

            // Centroids above used the configured width; the offsets, stacks and fits from here on
            // use the width MeasureStarWidth sets when it succeeds, and result.Fwhm reports
            // whichever width is in force.
            result.FwhmMeasured = MeasureStarWidth();
            result.Fwhm = m_Fwhm;
            progress(30);

            // Needs the centroids of all objects, so it runs only after the centring loop has
            // covered every object.
            ComputeOffsets();

            // The 30..90 band is split evenly by object index; with 4 objects, object 2 reports
            // from 60 to 75 as its own fraction goes 0 to 1.
            for (int o = 0; o < m_Count; o++)
            {
                if (!IsPositionedFromOtherStars(m_Objects[o])) continue;

                double from = 30 + 60.0 * o / m_Count;
                double to = 30 + 60.0 * (o + 1) / m_Count;
                if (!PositionFromOtherStars(o, result.Objects[o],
                    p => progress(from + (to - from) * p)))
                    return null;
            }

            // Reference objects take their own centroid where found; otherwise the mean prediction
            // from other references, then interpolation along their own track, and last the input
            // position, which is still labelled Predicted.
            for (int o = 0; o < m_Count; o++)
            {
                if (IsPositionedFromOtherStars(m_Objects[o])) continue;

                RecenteredObject ro = result.Objects[o];
                for (int f = 0; f < m_Frames; f++)
                {
                    ro.StarFound[f] = m_Found[o][f];
                    if (m_Found[o][f])
                    {
                        ro.X[f] = m_CentreX[o][f];
                        ro.Y[f] = m_CentreY[o][f];
                        ro.Position[f] = RecenteredPosition.Measured;
                    }
                    else if (PredictFromOtherStars(o, f, out double px, out double py) ||
                        Interpolate(o, f, out px, out py))
                    {
                        ro.X[f] = px;
                        ro.Y[f] = py;
                        ro.Position[f] = RecenteredPosition.Predicted;
                    }
                    else
                    {
                        ro.X[f] = m_Objects[o].X[f];
                        ro.Y[f] = m_Objects[o].Y[f];
                        ro.Position[f] = RecenteredPosition.Predicted;
                    }
                }
            }

            progress(90);

            // Reloads each stamp to check the final position; if the stamp is missing, empty or
            // the position lies too close to its edge, the frame becomes Unchanged and Summarise
            // puts the input position back.
            for (int o = 0; o < m_Count; o++)
            {
                if (m_IsCancelled()) return null;

                RecenteredObject ro = result.Objects[o];
                for (int f = 0; f < m_Frames; f++)
                {
                    if (!LoadStamp(o, f) || !IsMeasurableAt(o,
                        ToStampX(o, f, ro.X[f]), ToStampY(o, f, ro.Y[f])))
                    {
                        ro.Position[f] = RecenteredPosition.Unchanged;
                    }
                }

                Summarise(o, ro);
            }

            progress(100);

            return result;
        }

        /// <summary>
        /// Returns false for a null stamp, one of the wrong size, or one whose pixels are all zero;
        /// on success m_Pixels holds the stamp and m_Valid its coverage mask.
        /// </summary>
        private bool LoadStamp(int o, int f)
        {
            uint[,] stamp = m_Objects[o].Stamps[f];
            if (stamp == null || stamp.GetLength(0) != STAMP || stamp.GetLength(1) != STAMP)
                return false;

            bool hasData = false;
            for (int i = 0; i < STAMP; i++)
                for (int j = 0; j < STAMP; j++)
                {
                    uint v = stamp[i, j];
                    m_Pixels[i, j] = v;
                    if (v != 0) hasData = true;
                }
            if (!hasData) return false;

            // Cleared first so the mask of an earlier stamp never carries over to one that lies
            // fully inside the image or when the image size is unknown.
            m_Valid = null;
            if (m_Settings.ImageWidth > 0 && m_Settings.ImageHeight > 0)
            {
                // Stamp index i runs along x and j along y; with StampCentreX 10, x0 is -7, so
                // columns i < 7 fall outside the image and are marked invalid.
                int x0 = m_Objects[o].StampCentreX[f] - HALF;
                int y0 = m_Objects[o].StampCentreY[f] - HALF;
                if (x0 < 0 || y0 < 0 || x0 + STAMP > m_Settings.ImageWidth || y0 + STAMP > m_Settings.ImageHeight)
                {
                    for (int i = 0; i < STAMP; i++)
                        for (int j = 0; j < STAMP; j++)
                            m_ValidBuffer[i, j] = x0 + i >= 0 && x0 + i < m_Settings.ImageWidth &&
                                y0 + j >= 0 && y0 + j < m_Settings.ImageHeight;
                    m_Valid = m_ValidBuffer;
                }
            }

            return true;
        }

        /// <summary>
        /// Stamp pixel HALF sits on the integer stamp centre; with StampCentreX 100, frame x 102.3
        /// maps to stamp x 19.3, and ToFrameX maps it back.
        /// </summary>
        private double ToStampX(int o, int f, double x) { return x - m_Objects[o].StampCentreX[f] + HALF; }
        private double ToStampY(int o, int f, double y) { return y - m_Objects[o].StampCentreY[f] + HALF; }
        private double ToFrameX(int o, int f, double x) { return x + m_Objects[o].StampCentreX[f] - HALF; }
        private double ToFrameY(int o, int f, double y) { return y + m_Objects[o].StampCentreY[f] - HALF; }

        /// <summary>
        /// The position must keep a margin of the aperture plus 1 px from every stamp edge, capped
        /// at 15 px; aperture 5 gives r = 6, so x and y must lie in 6..28.
        /// </summary>
        private bool IsMeasurableAt(int o, double x, double y)
        {
            double r = Math.Min(m_Objects[o].Aperture + 1, HALF - 2);
            return x >= r && x <= STAMP - 1 - r && y >= r && y <= STAMP - 1 - r;
        }

        /// <summary>
        /// Takes the larger of the configured multiple of the aperture and aperture + 1, but never
        /// beyond the larger of aperture + 1.5 and the radius left over by the pixel-count term;
        /// with aperture 4, factor 2 and 200 minimum pixels, that is min(8, max(5.5, 17.87)) = 8.
        /// </summary>
        private double InnerRadius(int o)
        {
            double aperture = m_Objects[o].Aperture;
            double proportional = Math.Max(m_Settings.AnnulusInnerRadius * aperture, aperture + 1.0);
            double fortheSoftness = m_Settings.AnnulusMinPixels / 0.9;
            double forCount = Math.Sqrt(Math.Max(0.0, STAMP * STAMP - fortheSoftness) / Math.PI);
            return Math.Min(proportional, Math.Max(aperture + MIN_ANNULUS_GAP, forCount));
        }

        /// <summary>
        /// Chooses the outer radius so the annulus area pi * (outer^2 - inner^2) equals
        /// AnnulusMinPixels; inner 8 with 200 pixels gives 11.30, and anything beyond 16 px is
        /// returned as double.MaxValue instead.
        /// </summary>
        private double OuterRadius(int o)
        {
            double inner = InnerRadius(o);
            double outer = Math.Sqrt(m_Settings.AnnulusMinPixels / Math.PI + inner * inner);
            return outer > HALF - 1 ? double.MaxValue : outer;
        }

        /// <summary>
        /// The aperture clamped to between one and two FWHM; with FWHM 4, aperture 10 gives 8 and
        /// aperture 2 gives 4.
        /// </summary>
        private double FitRadius(int o)
        {
            return Math.Max(m_Fwhm, Math.Min(m_Objects[o].Aperture, 2.0 * m_Fwhm));
        }

        private double MaskRadius
        {
            // Three PSF sigmas, at least 2.5 px; with FWHM 4 this is 5.10 px.
            get { return Math.Max(2.5, 3.0 * m_SigmaPsf); }
        }

        private double MaxTrackedShift
        {
            // With FWHM 4 a per-frame centroid may move 3 px from its start.
            get { return Math.Max(2.0, 0.75 * m_Fwhm); }
        }

        private double MaxSystematicShift
        {
            // With FWHM 4 the stack offset may be at most 2 px; never below 1.5 px.
            get { return Math.Max(MIN_ANNULUS_GAP, 0.5 * m_Fwhm); }
        }

        private double MaxFixedFrameShift
        {
            // Between 0.5 px and 0.3 FWHM, and never above the configured cap; FWHM 4 gives 1.2 px
            // unless the cap is lower.
            get { return Math.Min(m_Settings.MaxFixedFrameShift, Math.Max(0.5, 0.3 * m_Fwhm)); }
        }

        /// <summary>
        /// Flux divided by its predicted error, scaled by the object's noise factor; flux 500,
        /// sigma 10, variance factor 0.25 and noise factor 2 give 500 / (10 * 0.5 * 2) = 50.
        /// </summary>
        private double Snr(int o, double flux, double varianceFactor, double pixelSigma)
        {
            // The negated test also catches a NaN variance factor and gives SNR 0.
            if (!(varianceFactor > 0)) return 0;
            if (pixelSigma <= 0) return flux > 0 ? double.MaxValue : 0;

            return flux / (pixelSigma * Math.Sqrt(varianceFactor) * m_NoiseFactor[o]);
        }

        // How many times too small my errors are, as the real scatter over
        // blank sky says they are
        private double MeasureNoiseFactor(int o, double[] xs, double[] ys)
        {
            // Fits are placed at six points on a circle around the star at angles 30, 90 ... 330
            // degrees. With fit radius 4 the circle radius is min(11, 12.5) = 11; with fit radius
            // 8 it would be 8.5, less than 10, and the factor stays 1.
            double fit = FitRadius(o);
            double off = Math.Min(HALF - 6, HALF - fit - 0.5);
            if (off < fit + 2) return 1;

            List<double>[] ratios = new List<double>[6];
            for (int s = 0; s < 6; s++) ratios[s] = new List<double>();

            // A single source entry is reused for each of the six points, with only its position
            // changed before each fit.
            List<StampSource> sources = new List<StampSource> { new StampSource() };
            // Samples at most about 300 frames; 1000 frames give step 3 and 334 sampled frames.
            int step = Math.Max(1, m_Frames / 300);

            for (int f = 0; f < m_Frames; f += step)
            {
                if (!LoadStamp(o, f)) continue;

                double cx = ToStampX(o, f, xs[f]);
                double cy = ToStampY(o, f, ys[f]);
                if (!IsMeasurableAt(o, cx, cy)) continue;

                double pixelSigma;
                int nBackground;
                double background = StampPhotometry.Background(m_Pixels, m_Valid, cx, cy,
                    InnerRadius(o), OuterRadius(o), null, 0, out pixelSigma, out nBackground);
                // Frames without a positive pixel noise give no ratio, since the ratio divides by
                // it.
                if (pixelSigma <= 0) continue;

                for (int s = 0; s < 6; s++)
                {
                    double phi = (s + 0.5) * 2 * Math.PI / 6;
                    sources[0].X = cx + off * Math.Cos(phi);
                    sources[0].Y = cy + off * Math.Sin(phi);
                    // Skips a point whose fit window would reach past the stamp edge.
                    if (sources[0].X < fit || sources[0].X > STAMP - 1 - fit ||
                        sources[0].Y < fit || sources[0].Y > STAMP - 1 - fit) continue;

                    double variance;
                    if (StampPhotometry.FitFluxes(m_Pixels, m_Valid, background, sources, m_SigmaPsf,
                        sources[0].X, sources[0].Y, fit, out variance))
                        ratios[s].Add(sources[0].Amplitude / (pixelSigma * Math.Sqrt(variance)));
                }
            }

            List<double> spreads = new List<double>();
            for (int s = 0; s < 6; s++)
            {
                // A direction needs at least 20 ratios; the spread is the median absolute
                // deviation scaled by 1.4826, the usual Gaussian factor.
                if (ratios[s].Count < MIN_FRAMES_FOR_STATISTICS) continue;

                double median = StampPhotometry.Median(ratios[s]);
                spreads.Add(1.4826 * StampPhotometry.Median(ratios[s].Select(r => Math.Abs(r - median))));
            }
            if (spreads.Count == 0) return 1;

            // The median of the per-direction spreads, clamped to 1..10, so a factor below 1 never
            // makes errors smaller than predicted.
            return Math.Max(1, Math.Min(10, StampPhotometry.Median(spreads)));
        }

        // -----------------------------------------------------------------

        private double[,] BuildStack(int o, double[] x, double[] y, Func<int, bool> useFrame,
            out bool[,] valid, out int framesUsed)
        {
            // Shift-and-add stack: each chosen frame is resampled bilinearly so the given position
            // lands on stamp pixel HALF, HALF, and every output pixel is the mean of the frames
            // that cover it.
            double[,] sum = new double[STAMP, STAMP];
            int[,] count = new int[STAMP, STAMP];
            framesUsed = 0;

            for (int f = 0; f < m_Frames; f++)
            {
                if (!useFrame(f) || !LoadStamp(o, f)) continue;

                double dx = ToStampX(o, f, x[f]) - HALF;
                double dy = ToStampY(o, f, y[f]) - HALF;
                // Frames whose position lies more than 8 px from the stamp centre are left out of
                // the stack and not counted.
                if (Math.Abs(dx) > 8 || Math.Abs(dy) > 8) continue;

                // Floor splits the offset into whole and fractional parts even when negative: dx
                // 1.3 gives 1 and 0.3, dx -0.4 gives -1 and 0.6, so output pixel i blends source
                // pixels i + dxi and i + dxi + 1.
                int dxi = (int)Math.Floor(dx);
                int dyi = (int)Math.Floor(dy);
                double fx = dx - dxi;
                double fy = dy - dyi;

                // Counted before any pixel is added, so a frame counts as used even if none of its
                // pixels pass the checks below.
                framesUsed++;
                for (int i = 0; i < STAMP; i++)
                {
                    int i1 = i + dxi;
                    if (i1 < 0 || i1 + 1 >= STAMP) continue;

                    for (int j = 0; j < STAMP; j++)
                    {
                        int j1 = j + dyi;
                        if (j1 < 0 || j1 + 1 >= STAMP) continue;

                        // Only pixels the frame really covers
                        if (m_Valid != null && !(m_Valid[i1, j1] && m_Valid[i1 + 1, j1] &&
                            m_Valid[i1, j1 + 1] && m_Valid[i1 + 1, j1 + 1])) continue;

                        sum[i, j] +=
                            (1 - fx) * (1 - fy) * m_Pixels[i1, j1] +
                            fx * (1 - fy) * m_Pixels[i1 + 1, j1] +
                            (1 - fx) * fy * m_Pixels[i1, j1 + 1] +
                            fx * fy * m_Pixels[i1 + 1, j1 + 1];
                        count[i, j]++;
                    }
                }
            }

            valid = new bool[STAMP, STAMP];
            double[,] stack = new double[STAMP, STAMP];
            for (int i = 0; i < STAMP; i++)
                for (int j = 0; j < STAMP; j++)
                {
                    // A stacked pixel is valid only if at least half the used frames cover it
                    // (integer division, minimum 1); 41 frames need 20, and pixels no frame covers
                    // stay 0.
                    valid[i, j] = framesUsed > 0 && count[i, j] >= Math.Max(1, framesUsed / 2);
                    if (count[i, j] > 0) stack[i, j] = sum[i, j] / count[i, j];
                }

            return stack;
        }

        /// <summary>
        /// Starts at the input position, takes the annulus background, moves by a windowed centroid
        /// at most MaxTrackedShift, then fits one PSF flux there. The frame counts as found only if
        /// that flux reaches DetectionSnr; outputs are frame coordinates and stay 0 on failure.
        /// </summary>
        private bool CentreTrackedStar(int o, int f, out double centreX, out double centreY)
        {
            centreX = centreY = 0;
            if (!LoadStamp(o, f)) return false;

            double x = ToStampX(o, f, m_Objects[o].X[f]);
            double y = ToStampY(o, f, m_Objects[o].Y[f]);
            if (!IsMeasurableAt(o, x, y)) return false;

            double pixelSigma;
            int nBackground;
            double background = StampPhotometry.Background(m_Pixels, m_Valid, x, y,
                InnerRadius(o), OuterRadius(o), null, 0, out pixelSigma, out nBackground);

            bool converged;
            if (!StampPhotometry.WindowedCentroid(m_Pixels, m_Valid, background, null, m_SigmaPsf,
                ref x, ref y, MaxTrackedShift, out converged)) return false;

            List<StampSource> sources = new List<StampSource> { new StampSource { X = x, Y = y } };
            double variance;
            if (!StampPhotometry.FitFluxes(m_Pixels, m_Valid, background, sources, m_SigmaPsf,
                x, y, FitRadius(o), out variance)) return false;

            if (Snr(o, sources[0].Amplitude, variance, pixelSigma) < m_Settings.DetectionSnr) return false;

            centreX = ToFrameX(o, f, x);
            centreY = ToFrameY(o, f, y);
            return true;
        }

        /// <summary>
        /// Stacks each non-fixed object with at least 20 found frames on its own centroids and fits
        /// a Gaussian sigma. It keeps the smallest sigma among stacks whose central 5x5 peak is
        /// below 90 percent of SaturationLevel, else the smallest among the others. Returns false
        /// and leaves the widths unchanged when none qualifies.
        /// </summary>
        private bool MeasureStarWidth()
        {
            double faintest = double.NaN;
            double brightest = double.NaN;

            for (int o = 0; o < m_Count; o++)
            {
                if (m_Objects[o].IsFixed) continue;
                if (m_Found[o].Count(f => f) < MIN_FRAMES_FOR_STATISTICS) continue;

                // Copied so the frame filter lambda captures a local rather than the loop
                // variable.
                int obj = o;
                bool[,] valid;
                int framesUsed;
                double[,] stack = BuildStack(o, m_CentreX[o], m_CentreY[o], f => m_Found[obj][f],
                    out valid, out framesUsed);
                if (framesUsed < MIN_FRAMES_FOR_STATISTICS) continue;

                double pixelSigma;
                int nBackground;
                double background = StampPhotometry.Background(stack, valid, HALF, HALF,
                    InnerRadius(o), OuterRadius(o), null, 0, out pixelSigma, out nBackground);

                double x = HALF;
                double y = HALF;
                bool converged;
                if (!StampPhotometry.WindowedCentroid(stack, valid, background, null, m_SigmaStack,
                    ref x, ref y, MIN_ANNULUS_GAP, out converged)) continue;

                double sigma = StampPhotometry.FitSigma(stack, valid, background, x, y,
                    Math.Max(5, MIN_ANNULUS_GAP * m_Fwhm), 0.45, 6.0);
                // Sigmas within about 0.01 of the 0.45 and 6.0 fit bounds are treated as pinned to
                // a bound and dropped.
                if (sigma <= 0.46 || sigma >= 5.99) continue;

                double peak = 0;
                for (int i = HALF - 2; i <= HALF + 2; i++)
                    for (int j = HALF - 2; j <= HALF + 2; j++)
                        peak = Math.Max(peak, stack[i, j]);

                if (peak >= 0.9 * m_Settings.SaturationLevel)
                    brightest = double.IsNaN(brightest) ? sigma : Math.Min(brightest, sigma);
                else
                    faintest = double.IsNaN(faintest) ? sigma : Math.Min(faintest, sigma);
            }

            if (double.IsNaN(faintest)) faintest = brightest;
            if (double.IsNaN(faintest)) return false;

            m_SigmaStack = faintest;
            // Removes the interpolation broadening, with PSF sigma at least 0.4 px; a stacked
            // sigma of 2.0 gives sqrt(4 - 0.167) = 1.958, so FWHM 4.61.
            m_SigmaPsf = Math.Sqrt(Math.Max(0.16, faintest * faintest - INTERPOLATION_VARIANCE));
            m_Fwhm = m_SigmaPsf * FWHM_PER_SIGMA;
            return true;
        }

        private bool IsReference(int o)
        {
            return !IsPositionedFromOtherStars(m_Objects[o]);
        }

        /// <summary>
        /// For every non-fixed object, including may-disappear ones, and each reference, stores the
        /// median separation over frames where both were found; at least 10 shared frames are
        /// needed.
        /// </summary>
        private void ComputeOffsets()
        {
            m_OffsetX = new double[m_Count, m_Count];
            m_OffsetY = new double[m_Count, m_Count];
            m_HasOffset = new bool[m_Count, m_Count];

            for (int o = 0; o < m_Count; o++)
            {
                if (m_Objects[o].IsFixed) continue;

                for (int ro = 0; ro < m_Count; ro++)
                {
                    if (ro == o || !IsReference(ro)) continue;

                    List<double> dxs = new List<double>();
                    List<double> dys = new List<double>();
                    for (int f = 0; f < m_Frames; f++)
                        if (m_Found[o][f] && m_Found[ro][f])
                        {
                            dxs.Add(m_CentreX[o][f] - m_CentreX[ro][f]);
                            dys.Add(m_CentreY[o][f] - m_CentreY[ro][f]);
                        }

                    if (dxs.Count < MIN_FRAMES_FOR_STATISTICS / 2) continue;

                    m_OffsetX[o, ro] = StampPhotometry.Median(dxs);
                    m_OffsetY[o, ro] = StampPhotometry.Median(dys);
                    m_HasOffset[o, ro] = true;
                }
            }
        }

        // The mean of where all the reference stars say star o is
        private bool PredictFromOtherStars(int o, int f, out double x, out double y)
        {
            x = y = 0;

            int n = 0;
            for (int ro = 0; ro < m_Count; ro++)
            {
                // Only references found in this very frame and with a stored offset vote; frame
                // f's own centroid of o is never used.
                if (ro == o || !m_HasOffset[o, ro] || !m_Found[ro][f]) continue;

                x += m_CentreX[ro][f] + m_OffsetX[o, ro];
                y += m_CentreY[ro][f] + m_OffsetY[o, ro];
                n++;
            }

            if (n == 0) return false;

            x /= n;
            y /= n;
            return true;
        }

        /// <summary>
        /// Uses the nearest found frames on either side of f; found in frames 10 (x 5) and 14 (x
        /// 7), frame 11 gets fraction 0.25 and x 5.5. With only one side found it holds that
        /// position, and with none it returns false.
        /// </summary>
        private bool Interpolate(int o, int f, out double x, out double y)
        {
            x = y = 0;

            int before = f - 1;
            while (before >= 0 && !m_Found[o][before]) before--;
            int after = f + 1;
            while (after < m_Frames && !m_Found[o][after]) after++;

            if (before < 0 && after >= m_Frames) return false;

            if (before < 0) { x = m_CentreX[o][after]; y = m_CentreY[o][after]; return true; }
            if (after >= m_Frames) { x = m_CentreX[o][before]; y = m_CentreY[o][before]; return true; }

            double fraction = (double)(f - before) / (after - before);
            x = m_CentreX[o][before] + fraction * (m_CentreX[o][after] - m_CentreX[o][before]);
            y = m_CentreY[o][before] + fraction * (m_CentreY[o][after] - m_CentreY[o][before]);
            return true;
        }

        // -----------------------------------------------------------------

        private bool PositionFromOtherStars(int o, RecenteredObject res, Action<double> progress)
        {
            // Builds a base track, stacks along it, finds the star and its neighbours in the
            // stack, then fits and centroids each frame with the neighbours modelled. It turns the
            // per-frame shifts into a constant or drifting systematic shift and writes final
            // positions. Returns false only on cancellation.
            RecenterObject obj = m_Objects[o];

            double[] baseX = new double[m_Frames];
            double[] baseY = new double[m_Frames];
            for (int f = 0; f < m_Frames; f++)
            {
                // Non-fixed objects follow the mean prediction from references or their own
                // interpolation; fixed objects, and frames with neither, keep the input position.
                if (!obj.IsFixed &&
                    (PredictFromOtherStars(o, f, out double px, out double py) ||
                     Interpolate(o, f, out px, out py)))
                { baseX[f] = px; baseY[f] = py; continue; }

                baseX[f] = obj.X[f];
                baseY[f] = obj.Y[f];
            }

            bool[,] valid;
            int framesUsed;
            double[,] stack = BuildStack(o, baseX, baseY, f => true, out valid, out framesUsed);
            if (m_IsCancelled()) return false;
            // Stored even if no frame was usable, in which case the stack is all zeros.
            res.AveragedPixels = stack;
            // Progress here is a fraction 0..1 of this object's band in Run.
            progress(0.3);

            // Replaces the earlier factor, measured along the base track; the stack error below
            // and every per-frame SNR use it.
            m_NoiseFactor[o] = MeasureNoiseFactor(o, baseX, baseY);

            double offsetX = 0;
            double offsetY = 0;
            // Despite its name this holds the position error of the stack centroid, sqrt(2) *
            // sigma * noise factor / SNR; sigma 1.75, noise factor 1 and SNR 50 give 0.0495 px. It
            // stays NaN without a tracked source.
            double maximumSnr = double.NaN;
            List<StampSource> neighbours = new List<StampSource>();
            if (framesUsed > 0)
            {
                double background;
                double pixelSigma;
                List<StampSource> sources = StampSourceFinder.FindSources(stack, valid, m_SigmaStack,
                    m_Settings.StackSourceSnr, 5, HALF, HALF, STACK_RADIUS, out background, out pixelSigma);

                StampSource tracked = null;
                // The tracked star is the source nearest the stack centre within
                // MaxSystematicShift; on equal distance the earlier source is kept.
                foreach (StampSource s in sources)
                {
                    double dx = s.X - HALF;
                    double dy = s.Y - HALF;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (distance > MaxSystematicShift) continue;
                    if (tracked == null || distance < Math.Sqrt((tracked.X - HALF) * (tracked.X - HALF) +
                        (tracked.Y - HALF) * (tracked.Y - HALF)))
                        tracked = s;
                }

                // An image overlapping two stars shows the tracked star together
                // with the other one as a single blob
                bool overlapping = false;
                // Other sources become neighbours only if they are distinct peaks and, when a
                // tracked star exists, at least 0.8 FWHM from it (3.2 px at FWHM 4). Neighbours
                // are stored relative to the stack centre. Any other source sets the overlap flag
                // when a tracked star exists, and is dropped otherwise.
                foreach (StampSource s in sources)
                {
                    if (ReferenceEquals(s, tracked)) continue;
                    bool distinct = s.IsDistinctPeak;
                    if (distinct && tracked != null)
                        distinct = Math.Sqrt((s.X - tracked.X) * (s.X - tracked.X) +
                            (s.Y - tracked.Y) * (s.Y - tracked.Y)) >= MIN_NEIGHBOUR_SEPARATION * m_Fwhm;

                    if (distinct)
                        neighbours.Add(new StampSource { X = s.X - HALF, Y = s.Y - HALF, Amplitude = s.Amplitude, Snr = s.Snr });
                    else if (tracked != null)
                        overlapping = true;
                }

                if (tracked != null)
                {
                    double trackedX = tracked.X;
                    double trackedY = tracked.Y;

                    // With an overlapping blob the peak position is not trusted: the centroid
                    // restarts at the centre with the neighbours modelled, and failing to converge
                    // within MaxSystematicShift drops the tracked star.
                    if (overlapping)
                    {
                        List<StampSource> allSources = new List<StampSource>();
                        foreach (StampSource n in neighbours)
                            allSources.Add(new StampSource { X = n.X + HALF, Y = n.Y + HALF, Amplitude = n.Amplitude });
                        trackedX = trackedY = HALF;

                        bool converged;
                        if (!StampPhotometry.WindowedCentroid(stack, valid, background, allSources,
                            m_SigmaStack, ref trackedX, ref trackedY, MaxSystematicShift, out converged))
                            tracked = null;
                    }

                    if (tracked != null)
                    {
                        res.SeenInStack = true;
                        // The stack offset, added to the base track in every frame below.
                        offsetX = trackedX - HALF;
                        offsetY = trackedY - HALF;
                        maximumSnr = tracked.Snr > 0
                            ? Math.Sqrt(2.0) * m_SigmaStack * m_NoiseFactor[o] / tracked.Snr : double.NaN;
                    }
                }
            }
            res.Neighbours = neighbours;

            // Fixed objects get the tighter per-frame limit.
            double maxShift = obj.IsFixed ? MaxFixedFrameShift : MaxTrackedShift;
            double[] frameDx = new double[m_Frames];
            double[] frameDy = new double[m_Frames];
            bool[] frameCentred = new bool[m_Frames];
            bool[] frameFound = new bool[m_Frames];
            double[] frameSnr = new double[m_Frames];
            List<StampSource> all = new List<StampSource>();
            List<StampSource> fitted = new List<StampSource>();

            for (int f = 0; f < m_Frames; f++)
            {
                if (f % MIN_FRAMES_FOR_DRIFT == 0)
                {
                    if (m_IsCancelled()) return false;
                    progress(0.3 + 0.7 * f / m_Frames);
                }

                if (!LoadStamp(o, f)) continue;

                // Each frame starts from the base track plus the stack offset.
                double x = ToStampX(o, f, baseX[f]) + offsetX;
                double y = ToStampY(o, f, baseY[f]) + offsetY;
                if (!IsMeasurableAt(o, x, y)) continue;

                PlaceNeighbours(o, f, baseX[f], baseY[f], neighbours, x, y, all, fitted);

                double pixelSigma;
                int nBackground;
                // All placed neighbours are masked from the background annulus by MaskRadius.
                double background = StampPhotometry.Background(m_Pixels, m_Valid, x, y,
                    InnerRadius(o), OuterRadius(o), all, MaskRadius, out pixelSigma, out nBackground);

                // The tracked star goes first so fitted[0] is its flux, while the neighbours near
                // it are fitted together with it so their light is not counted as its own.
                fitted.Insert(0, new StampSource { X = x, Y = y });
                double variance;
                if (!StampPhotometry.FitFluxes(m_Pixels, m_Valid, background, fitted, m_SigmaPsf,
                    x, y, FitRadius(o), out variance)) continue;

                if (Snr(o, fitted[0].Amplitude, variance, pixelSigma) < m_Settings.DetectionSnr) continue;

                frameFound[f] = true;
                // Stores the fitted amplitude, used below only to compare frames against each
                // other.
                frameSnr[f] = fitted[0].Amplitude;
                // Removed again so the centroid below treats the neighbours as other sources and
                // moves only the tracked star.
                fitted.RemoveAt(0);

                double centreX = x;
                double centreY = y;
                bool converged;
                if (StampPhotometry.WindowedCentroid(m_Pixels, m_Valid, background, fitted, m_SigmaPsf,
                    ref centreX, ref centreY, maxShift, out converged))
                {
                    // Per-frame shift measured from the start position, that is, on top of the
                    // stack offset.
                    frameDx[f] = centreX - x;
                    frameDy[f] = centreY - y;
                    frameCentred[f] = true;
                }
            }

            List<double> snrs = new List<double>();
            for (int f = 0; f < m_Frames; f++)
                if (frameFound[f]) snrs.Add(frameSnr[f]);
            if (snrs.Count > 0)
            {
                // Frames whose flux is below 60 percent of the median found flux keep their found
                // flag but lose their centroid; with median 1000, frames under 600 drop out.
                double limit = MIN_FLUX_FRACTION_FOR_CENTRING * StampPhotometry.Median(snrs);
                for (int f = 0; f < m_Frames; f++)
                    if (frameCentred[f] && frameSnr[f] < limit) frameCentred[f] = false;
            }

            int framesCentred = frameCentred.Count(f => f);
            double systematicDx = offsetX;
            double systematicDy = offsetY;
            double systematicError = maximumSnr;
            double driftX = 0;
            double driftY = 0;
            // The line is fitted in frames counted from the middle so its mean is the value at the
            // middle frame; 101 frames give 50.
            double middle = (m_Frames - 1) / 2.0;

            // With at least 20 centred frames the systematic shift becomes the stack offset plus
            // the median per-frame shift, with the x and y errors combined in quadrature.
            if (framesCentred >= MIN_FRAMES_FOR_STATISTICS)
            {
                List<double> allX = new List<double>();
                List<double> allY = new List<double>();
                for (int f = 0; f < m_Frames; f++)
                    if (frameCentred[f]) { allX.Add(frameDx[f]); allY.Add(frameDy[f]); }

                double xError, yError;
                systematicDx = offsetX + MedianWithError(allX, out xError);
                systematicDy = offsetY + MedianWithError(allY, out yError);
                systematicError = Math.Sqrt(xError * xError + yError * yError);

                // With at least 50 centred frames, a slope beyond 4 of its errors on either axis
                // counts as drift only if it moves the star 0.3 px over the series; 0.001 px per
                // frame over 400 frames gives 0.399.
                if (framesCentred >= MIN_FRAMES_FOR_DRIFT)
                {
                    double meanX, meanY, sigmaX, sigmaY;
                    double slopeX;
                    double slopeY;
                    FitLine(frameDx, frameCentred, middle, out meanX, out slopeX, out sigmaX);
                    FitLine(frameDy, frameCentred, middle, out meanY, out slopeY, out sigmaY);

                    bool hasDrift = (sigmaX > 0 && Math.Abs(slopeX) > 4 * sigmaX) ||
                        (sigmaY > 0 && Math.Abs(slopeY) > 4 * sigmaY);
                    // The drift gets the whole series - keep only a real drift
                    if (hasDrift && Math.Sqrt(slopeX * slopeX + slopeY * slopeY) * (m_Frames - 1) >= 0.3)
                    {
                        res.HasDrift = true;
                        // With drift, the line's value at the middle frame replaces the median.
                        systematicDx = offsetX + meanX;
                        systematicDy = offsetY + meanY;
                        driftX = slopeX;
                        driftY = slopeY;
                    }
                }
            }

            // A drift is always applied; otherwise the shift must exceed 3 errors, and a NaN error
            // prevents it. Either way a shift beyond MaxSystematicShift plus maxShift is rejected;
            // at FWHM 4 for a tracked object that is 5 px.
            double shift = Math.Sqrt(systematicDx * systematicDx + systematicDy * systematicDy);
            bool applied = res.HasDrift || (!double.IsNaN(systematicError) && shift > 3 * systematicError);
            if (shift > MaxSystematicShift + maxShift) applied = false;

            res.SystematicDx = systematicDx;
            res.SystematicDy = systematicDy;
            res.SystematicError = systematicError;
            res.SystematicApplied = applied;
            res.DriftX = res.HasDrift ? driftX : 0;
            res.DriftY = res.HasDrift ? driftY : 0;

            for (int f = 0; f < m_Frames; f++)
            {
                // Systematic shift at frame f, with drift growing linearly away from the middle
                // frame.
                double systematic = applied ? systematicDx + driftX * (f - middle) : 0;
                double systematicY = applied ? systematicDy + driftY * (f - middle) : 0;

                res.StarFound[f] = frameFound[f];
                res.X[f] = baseX[f] + systematic;
                res.Y[f] = baseY[f] + systematicY;
                // Every frame starts as Predicted at the shifted base track; a frame becomes
                // Measured only if its own centroid lies within maxShift of that.
                res.Position[f] = RecenteredPosition.Predicted;

                if (frameCentred[f])
                {
                    // The measured position: base track, stack offset and the frame's own shift.
                    double x = baseX[f] + offsetX + frameDx[f];
                    double y = baseY[f] + offsetY + frameDy[f];
                    if (Math.Sqrt((x - res.X[f]) * (x - res.X[f]) + (y - res.Y[f]) * (y - res.Y[f])) <= maxShift)
                    {
                        res.X[f] = x;
                        res.Y[f] = y;
                        res.Position[f] = RecenteredPosition.Measured;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Places each stacked neighbour at the same offset from this frame's base position,
        /// without the stack offset. all receives every neighbour for background masking, fitted
        /// only those sharing light with the measured position. Both lists are cleared first
        /// because they are reused for every frame.
        /// </summary>
        private void PlaceNeighbours(int o, int f, double baseX, double baseY,
            List<StampSource> neighbours, double x, double y, List<StampSource> all, List<StampSource> fitted)
        {
            all.Clear();
            fitted.Clear();
            if (neighbours == null) return;

            // Neighbours farther than the fit radius plus 3 PSF sigma are left out of the fit;
            // FWHM 4 and aperture 6 give 6 + 5.1 = 11.1 px.
            double reach = FitRadius(o) + 3 * m_SigmaPsf;
            double baseStampX = ToStampX(o, f, baseX);
            double baseStampY = ToStampY(o, f, baseY);
            foreach (StampSource n in neighbours)
            {
                StampSource placed = new StampSource
                {
                    X = baseStampX + n.X,
                    Y = baseStampY + n.Y,
                    Amplitude = n.Amplitude
                };
                all.Add(placed);

                if (SharesLight(placed, x, y, reach)) fitted.Add(placed);
            }
        }

        private bool SharesLight(StampSource other, double x, double y, double reach)
        {
            double distance = Math.Sqrt((other.X - x) * (other.X - x) + (other.Y - y) * (other.Y - y));
            // A neighbour closer than 0.8 FWHM is excluded as well, so it is not fitted as a
            // second star on top of the tracked one.
            return distance <= reach && distance >= MIN_NEIGHBOUR_SEPARATION * m_Fwhm;
        }

        /// <summary>
        /// The median and an error taken from the median absolute deviation divided by sqrt(n); MAD
        /// 0.2 with 100 values gives 0.0372. Callers pass at least 20 values.
        /// </summary>
        private static double MedianWithError(List<double> values, out double error)
        {
            double median = StampPhotometry.Median(values);
            double mad = StampPhotometry.Median(values.Select(v => Math.Abs(v - median)));
            error = 1.85814258 * mad / Math.Sqrt(values.Count);
            return median;
        }

        // A straight line fitted to the values of the frames it is used for,
        // robust to a few frames that were measured badly
        private static void FitLine(double[] values, bool[] use, double middleFrame,
            out double mean, out double slope, out double slopeError)
        {
            mean = slope = slopeError = 0;

            double limit = double.MaxValue;
            // The first pass fits every used frame; the second refits without frames whose
            // residual from the first exceeds 3 sigma.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                double n = 0, sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
                for (int f = 0; f < values.Length; f++)
                {
                    if (!use[f]) continue;

                    double x = f - middleFrame;
                    if (Math.Abs(values[f] - mean - slope * x) > limit) continue;

                    n++;
                    sumX += x;
                    sumY += values[f];
                    sumXX += x * x;
                    sumXY += x * values[f];
                }

                double determinant = n * sumXX - sumX * sumX;
                // With fewer than 3 points or all x equal, the results stay at zero on the first
                // pass, or at the first pass's values on the second.
                if (n < 3 || determinant <= 0) return;

                slope = (n * sumXY - sumX * sumY) / determinant;
                mean = (sumY - slope * sumX) / n;

                double residuals = 0;
                for (int f = 0; f < values.Length; f++)
                {
                    if (!use[f]) continue;

                    double x = f - middleFrame;
                    double residual = values[f] - mean - slope * x;
                    if (Math.Abs(residual) > limit) continue;

                    residuals += residual * residual;
                }

                double sigma = Math.Sqrt(residuals / (n - 2));
                // Standard least-squares slope error; n is at least 3 here, so n - 2 is never
                // zero.
                slopeError = sigma * Math.Sqrt(n / determinant);
                limit = 3 * sigma;
            }
        }

        /// <summary>
        /// Puts the input position back on Unchanged frames and counts the rest. MedianShift and
        /// MaxShift are the median and largest distances from the input position, left untouched
        /// when every frame is Unchanged.
        /// </summary>
        private void Summarise(int o, RecenteredObject res)
        {
            List<double> shifts = new List<double>();
            for (int f = 0; f < m_Frames; f++)
            {
                if (res.Position[f] == RecenteredPosition.Unchanged)
                {
                    res.X[f] = m_Objects[o].X[f];
                    res.Y[f] = m_Objects[o].Y[f];
                    continue;
                }

                res.FramesRecentered++;
                if (res.StarFound[f]) res.FramesStarFound++;
                if (res.Position[f] == RecenteredPosition.Measured) res.FramesMeasuredPosition++;

                double dx = res.X[f] - m_Objects[o].X[f];
                double dy = res.Y[f] - m_Objects[o].Y[f];
                shifts.Add(Math.Sqrt(dx * dx + dy * dy));
            }

            if (shifts.Count > 0)
            {
                res.MedianShift = StampPhotometry.Median(shifts);
                res.MaxShift = shifts.Max();
            }
        }
    }
}
