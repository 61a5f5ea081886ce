/*
 * Data holders for a cloud check. They record the target's dip over a frame range and the result
 * flag, plus each other star on the CCD with its own dip depth, significance and depth ratio.
 */
using System.Collections.Generic;

namespace Bralador.Model.Numerical
{
    // Another star on the CCD for light curve normalisation
    public class OtherStar
    {
        public int ObjectIndex;
        public string Name;
        public FluxPoint[] Points;
    }

    public class EventInOtherStar
    {
        public OtherStar Star;
        public double Depth;
        public double Significance;
        public double DepthRatio;
    }

    public class CloudCheckResult
    {
        public bool LooksLikeCloud;
        public int FromFrame;
        public int ToFrame;
        public double TargetDepth;
        public List<EventInOtherStar> Stars = new List<EventInOtherStar>();
    }
}
