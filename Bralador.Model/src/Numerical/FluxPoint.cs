using System;
using System.Linq;

namespace Bralador.Model.Numerical
{
    [Serializable]
    public struct FluxPoint
    {
        /// <summary>
        /// Integer frame index.
        /// </summary>
        public int FrameNo;
        public double Flux;
        public bool IsValid;

        /// <summary>
        /// The tracking for this frame did not achieve a successful fit.
        /// </summary>
        public bool TrackingFailed;

        /// <summary>Observation time of the frame.</summary>
        public double Time;
        public double Exposure;

        /// <summary>
        /// Without timing, the frame number serves as the time and the exposure is one unit, so
        /// Start and End are frameNo ± 0.5.
        /// </summary>
        public FluxPoint(int frameNo, double flux, bool isValid)
            : this(frameNo, flux, isValid, frameNo, 1)
        {
        }

        public FluxPoint(int frameNo, double flux, bool isValid, double time, double exposure)
        {
            FrameNo = frameNo;
            Flux = flux;
            IsValid = isValid;
            TrackingFailed = false;
            Time = time;
            Exposure = exposure;
        }

        public double Start
        {
            // The exposure is centred on Time: Time 10 with Exposure 2 spans 9 to 11.
            get { return Time - Exposure / 2; }
        }

        public double End
        {
            get { return Time + Exposure / 2; }
        }

        /// <summary>
        /// Only flux and validity change; frame, timing and TrackingFailed carry over.
        /// </summary>
        public FluxPoint WithFlux(double flux, bool isValid)
        {
            return new FluxPoint(FrameNo, flux, isValid, Time, Exposure)
            {
                TrackingFailed = TrackingFailed
            };
        }

        /// <summary>
        /// Median exposure of the valid points, or 1 when there is none.
        /// </summary>
        public static double TypicalExposure(FluxPoint[] points)
        {
            if (points == null)
                return 1;
            // Points without an exposure would drag the median down.
            double[] exposures = points.Where(p => p.IsValid && p.Exposure > 0).Select(p => p.Exposure).OrderBy(e => e).ToArray();
            if (exposures.Length == 0)
                return 1;
            // With an even count the two middle exposures are averaged: 1, 2, 3, 4 gives 2.5.
            int mid = exposures.Length;
            return mid % 2 == 1 ? exposures[mid / 2] : (exposures[mid / 2 - 1] + exposures[mid / 2]) / 2;
        }
    }
}
