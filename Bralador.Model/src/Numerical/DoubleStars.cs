using System;
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
    /// <summary>
    /// What can be told, after the event has been timed, about a recording that may
    /// hold two stars overlapping so closely that only one event was found.
    /// </summary>
    public class DoubleStarCheckInput
    {
        public IList<FluxPoint[]> Comparisons;
        public IList<string> ComparisonNames;
        public bool Binned;

        // Target flux per the same read-outs: the small aperture where that was asked for,
        // the session aperture, and the large one where one was asked for.
        public double[] SmallApertureFlux;
        public double[] ApertureFlux;
        public double SmallApertureRadius;
        public double ApertureRadius;
        public double[] LargeApertureFlux;
        public double LargeApertureRadius;

        /// <summary>
        /// The session's light-curve aperture as a share of the real star's: how much of the
        /// star the light curve counts.
        /// </summary>
        public double LightCurveApertureShare = double.NaN;
    }

    public class DoubleStarCheckResult
    {
        public bool ComparisonChecked;
        public bool FromComparison;
        public string ComparisonStar;
        public double ComparisonDrop;
        public double TargetDrop;
        public double ComparisonRatio;
        public double ComparisonSigma;

        public bool IntegrationChecked;
        public bool FromIntegration;
        public int IntegrationInterval;
        public int MiddleLevelFrames;
        public double IntegrationScore;

        public bool ApertureChecked;
        public bool FromAperture;
        public double SmallApertureRadius;
        public double ApertureRadius;
        public double SmallApertureShare;
        public double ApertureShare;
        public double ApertureSigma;
        /// <summary>
        /// The session's light-curve aperture as a share of the real star's: how much of
        /// the star the light curve counts.
        /// </summary>
        public double LightCurveApertureShare = double.NaN;

        public bool LargeApertureChecked;
        public bool FromLargeAperture;
        public double LargeApertureRadius;
        public double LargeAperturePValue = double.NaN;
        public double LargeApertureLightCurveLevel;
        public double LargeApertureLevel;
        public double LargeApertureShiftSigma;
        public string LargeApertureVerdict;

        /// <summary>
        /// True as soon as any of the four From flags is set; the Checked flags alone never make it
        /// true.
        /// </summary>
        public bool Doubtful
        {
            get { return FromComparison || FromIntegration || FromAperture || FromLargeAperture; }
        }

        /// <summary>
        /// The doubt and where it came from, put into words. Empty when nothing is doubted.
        /// </summary>
        public string Reason = string.Empty;
    }

    public class DoubleStarFullDisappearanceResult
    {
        public bool Checked;

        public double BottomShare;
        public double MiddleShare;

        public int MiddlePoints;
        public double TBottom;
        public double TFull;
        public double Score;
        public int Trials;
        public bool Lifted;

        public double PValue = double.NaN;
    }

    public class WideDoubleStarResult
    {
        public bool Found;

        /// <summary>Satisfies the conditions that admit the companion to the fit.</summary>
        public bool PassesGates;

        /// <summary>
        /// The observer asked for it: the fit went ahead regardless, and <see cref="Reason"/>
        /// carries TOTA's own look at it next to the observer's call.
        /// </summary>
        public bool UserAsked;

        public string Reason;

        public OccultationEventFitResult Main;

        /// <summary>
        /// The night did not hold one dip but two whole dips with the light full between.
        /// </summary>
        public bool FromSplit;

        public OccultationEventFitResult Companion;

        /// <summary>The light left at the main event's bottom, as a share of the baseline.</summary>
        public double MainLightLeft = double.NaN;

        /// <summary>The companion's own depth, as a share of the baseline.</summary>
        public double CompanionDepth = double.NaN;

        /// <summary>The window the companion was taken for.</summary>
        public int ScanFromFrame, ScanToFrame;
        /// <summary>
        /// Stays NaN on the split path and when no window was found; otherwise it holds the scanned
        /// window's z in FindCompanion or the WindowZ score in WithCompanion.
        /// </summary>
        public double Z = double.NaN;

        /// <summary>The main event's depth plus the companion's depth: one for an obvious pair.</summary>
        public double DepthSum { get { return (1 - MainLightLeft) + CompanionDepth; } }
    }

    public static class WideDoubleStar
    {
        /// <summary>
        /// Minimum scan z for a companion fitted as High Confidence; a Marginal fit needs
        /// MIN_Z_MARGINAL, and any other verdict gets an infinite threshold, so it always fails the
        /// z gate.
        /// </summary>
        public const double MIN_Z_HIGH_CONFIDENCE = 4;
        public const double MIN_Z_MARGINAL = 7;

        /// <summary>
        /// Used three ways: as the slack DepthFits allows above the light left, as the floor of the
        /// per-length minDepth in Scan, and as the floor on the main event's SNR in DepthFits.
        /// </summary>
        public const double MAX_DEPTH_EXCESS = 0.1;

        /// <summary>
        /// Number of combined standard deviations added to the depth allowance in DepthFits and to
        /// minDepth in Scan.
        /// </summary>
        public const double DEPTH_SIGMAS = 3;

        /// <summary>The main event must leave at least this share of the light.</summary>
        public const double MIN_LIGHT_LEFT = 0.05;

        private const int MIN_AWAY_POINTS = 3;
        /// <summary>
        /// Shortest flank that Contrast and ContrastSigma use, whatever the window length.
        /// </summary>
        private const int MIN_FLANK_POINTS = 10;
        /// <summary>
        /// Growth factor between successive trial window lengths in Scan.
        /// </summary>
        private const double LENGTH_STEP = 1.2;

        public const double OBVIOUS_MIN_LIGHT_LEFT = 0.2;
        public const double OBVIOUS_DEPTH_SUM_TOLERANCE = 0.15;

        /// <summary>
        /// Returns a result even on failure, with Reason saying why; Found is set only by Conclude,
        /// so every early return leaves it false.
        /// </summary>
        public static WideDoubleStarResult FindCompanion(FluxPoint[] points, OccultationEventFitResult main, FluxStatistic statistic, bool userAsked = false)
        {
            var result = new WideDoubleStarResult { UserAsked = userAsked };

            // The negated test also rejects a NaN baseline. Without userAsked the main event must
            // be High Confidence here; with it, that check is deferred to the gates below so the
            // reason still reaches the user.
            if (points == null || main == null || !main.Success || !(main.BaselineFlux > 0) || (!userAsked && main.Verdict != OccultationEventVerdict.HighConfidence))
            {
                result.Reason = userAsked ? "no event located" : "no High Confidence main event";
                return result;
            }

            // The night held one deep dip and a second whole dip of its own with the
            // light full between them.
            var split = OccultationEventFinder.FindSplit(points, main);
            if (split != null)
                return FromSplit(points, main, split, statistic, userAsked);

            var baseline = main.BaselineFlux;
            result.Main = main;
            // Example: a bottom of 300 against a baseline of 1000 gives 0.3, so 30% of the light
            // remains at the bottom.
            result.MainLightLeft = main.BottomFlux / baseline;

            // The negated comparison also catches NaN. A user-asked search goes on past this
            // point, and the reason set here is always overwritten later.
            if (!(result.MainLightLeft >= MIN_LIGHT_LEFT))
            {
                result.Reason = string.Format("the main event leaves {0:0%} of the light", result.MainLightLeft);
                if (!userAsked)
                    return result;
            }

            // Valid points inside the main event, at least one; Scan and the z noise scale their
            // window lengths and their distance from the break on this count.
            int mainPoints = Math.Max(1, points.Count(p => p.IsValid && p.FrameNo >= main.IngressFrameNo && p.FrameNo <= main.EgressFrameNo));

            int exFrom, exTo;
            // Points from exFrom to exTo are left out of the scan, so the main event itself is not
            // picked up as the companion.
            OccultationEventFinder.GetExclusionRange(points, main, out exFrom, out exTo);

            // A negative light left (bottom below zero) is clamped to zero so Scan's depth cap
            // cannot fall below its minDepth.
            var window = Scan(points, exFrom, exTo, baseline, Math.Max(0, result.MainLightLeft), mainPoints);
            if (window == null)
            {
                result.Reason = "no dip outside the main event";
                return result;
            }

            result.Z = window.Z;
            result.ScanFromFrame = window.FromFrame;
            result.ScanToFrame = window.ToFrame;

            // The companion is fitted with the main event excluded, over the scanned window
            // widened by some points on each side.
            var points2 = OccultationEventFinder.ExcludeEvent(points, main);
            // pad is in frames but taken from the window's point count: a window of 8 points at
            // frames 100-107 is fitted over 92-115, and short windows still get 5 frames each
            // side.
            int pad = Math.Max(5, window.Points);
            // points2 has the main event excluded, so the fit cannot lock on to the main dip even
            // when the padded range reaches it.
            var companion = OccultationEventFit.LocateWithin(points2, window.FromFrame - pad, window.ToFrame + pad, statistic);
            if (companion == null || !companion.Success)
            {
                result.Reason = string.Format("the dip at {0}-{1} (z {2:0.0}) doesn't fit as an event",
                    window.FromFrame, window.ToFrame, window.Z);
                return result;
            }

            result.Companion = companion;
            // Measured against the main event's baseline rather than the companion's own, so both
            // depths are shares of one level and can be summed in DepthSum.
            result.CompanionDepth = (companion.BaselineFlux - companion.BottomFlux) / baseline;

            // Threshold on the scan z, set by the companion's fit verdict: 4 for High Confidence,
            // 7 for Marginal, infinite otherwise.
            double zThreshold = companion.Verdict == OccultationEventVerdict.HighConfidence ? MIN_Z_HIGH_CONFIDENCE
                : companion.Verdict == OccultationEventVerdict.Marginal ? MIN_Z_MARGINAL
                                                                        : double.PositiveInfinity;
            string failed = null;

            // The gates run in order and only the first failure is reported; the first two repeat
            // the entry checks that a user-asked search skipped.
            if (!(result.MainLightLeft >= MIN_LIGHT_LEFT))
                failed = string.Format("the main event leaves {0:0%} of the light", result.MainLightLeft);
            else if (main.Verdict != OccultationEventVerdict.HighConfidence)
                failed = "the main event isn't High Confidence";
            else if (!(window.Z >= zThreshold))
                failed = string.Format("the dip at {0}-{1}: z {2:0.0}, {3} fit",
                    companion.IngressFrameNo, companion.EgressFrameNo, window.Z, companion.Verdict);
            else if (!DepthFits(points, main, companion, result.MainLightLeft, result.CompanionDepth))
                failed = string.Format("the dip at {0}-{1} is {2:0%} deep, the main event leaves {3:0%}: not the other star",
                    companion.IngressFrameNo, companion.EgressFrameNo, result.CompanionDepth, result.MainLightLeft);

            // Built whether or not a gate failed; Conclude decides whether it, the failure, or
            // both become the Reason.
            string found = string.Format("the other star's dip at {0}-{1}: {2:0%} deep (main event leaves {3:0%}), z {4:0.0}, {5} fit",
                companion.IngressFrameNo, companion.EgressFrameNo, result.CompanionDepth, result.MainLightLeft, window.Z, companion.Verdict);

            return Conclude(result, failed, found);
        }

        private static WideDoubleStarResult Conclude(WideDoubleStarResult result, string failed, string found)
        {
            // failed is null only when every gate in the caller passed.
            result.PassesGates = failed == null;
            // A dip the user asked for is handed over even when it fails the gates.
            result.Found = result.PassesGates || result.UserAsked;
            // Example: a user-asked dip that fails the z gate gets the found text followed by the
            // failure; a passing dip gets the found text alone.
            result.Reason = failed == null ? found : result.UserAsked ? found + " - as asked; TOTA's own look: " + failed : failed;
            return result;
        }

        /// <summary>
        /// The night holds the main event and a second whole dip with the full light between.
        /// </summary>
        private static WideDoubleStarResult FromSplit(FluxPoint[] points, OccultationEventFitResult located, OccultationEventSplit split, FluxStatistic statistic, bool userAsked)
        {
            var result = new WideDoubleStarResult { UserAsked = userAsked };
            // Integer midpoint of the full-light stretch: a gap at 120-125 gives 122, so the first
            // search ends at 122 and the second starts at 123.
            int gap = (split.GapFromFrame + split.GapToFrame) / 2;

            // Each dip is searched only on its own side of the light between them.
            var a = OccultationEventFit.LocateWithin(points, located.IngressFrameNo - 3, gap, statistic);
            var b = OccultationEventFit.LocateWithin(points, gap + 1, located.EgressFrameNo + 3, statistic);
            if (a == null || !a.Success || b == null || !b.Success)
            {
                result.Reason = "two dips with the full light between them, not both fitted";
                return result;
            }

            // depth uses the located event's baseline for both dips, so they compare on one scale.
            var baseline = located.BaselineFlux;
            System.Func<OccultationEventFitResult, double>
                depth = e => (e.BaselineFlux - e.BottomFlux) / baseline;
            // The deeper dip becomes the main one; on equal depth the earlier dip, a, wins.
            bool aIsMain = depth(a) >= depth(b);
            var main = aIsMain ? a : b;
            var companion = aIsMain ? b : a;

            result.Main = main;
            result.Companion = companion;
            result.FromSplit = true;
            // Here MainLightLeft comes from the main dip's depth, not its bottom flux: a 0.6 deep
            // main dip leaves 0.4.
            result.MainLightLeft = 1 - depth(main);
            result.CompanionDepth = depth(companion);
            // The scan frames take the companion's fitted span, and Z stays NaN since no window
            // scan is run on this path.
            result.ScanFromFrame = companion.IngressFrameNo;
            result.ScanToFrame = companion.EgressFrameNo;

            string failed = null;
            // Relies on verdict ordering: any verdict below Marginal on either dip fails. The
            // remaining gates mirror FindCompanion's, without a z test.
            if (a.Verdict < OccultationEventVerdict.Marginal || b.Verdict < OccultationEventVerdict.Marginal)
                failed = "two dips with the full light between them, one of them Unreliable";
            else if (!(result.MainLightLeft >= MIN_LIGHT_LEFT))
                failed = string.Format("two dips, the deeper leaves {0:0%} of the light: not a double star's", result.MainLightLeft);
            else if (!DepthFits(points, main, companion, result.MainLightLeft, result.CompanionDepth))
                failed = string.Format("two dips, {0:0%} and {1:0%} deep: the shallower is deeper than the light the other leaves", depth(main), result.CompanionDepth);

            string found = string.Format("two dips with the full light between them: {0}-{1} {2:0%} deep (leaves {3:0%}) and the other star's {4}-{5} {6:0%} deep",
                main.IngressFrameNo, main.EgressFrameNo, depth(main), result.MainLightLeft,
                companion.IngressFrameNo, companion.EgressFrameNo, result.CompanionDepth);
            return Conclude(result, failed, found);
        }

        public static bool IsObvious(WideDoubleStarResult r)
        {
            // Requires passing gates, so a user-asked dip that failed them is never obvious.
            // Example: light left 0.4 and companion depth 0.45 give DepthSum 1.05, within 0.15 of
            // one, so it is obvious.
            return r != null && r.Found && r.PassesGates
                && r.MainLightLeft >= OBVIOUS_MIN_LIGHT_LEFT
                && Math.Abs(r.DepthSum - 1) <= OBVIOUS_DEPTH_SUM_TOLERANCE;
        }

        /// <summary>
        /// Probable for an obvious companion, Possible for one that passes the gates, Fail otherwise.
        /// </summary>
        public static ShortEventTestVerdict Star2Verdict(WideDoubleStarResult r)
        {
            // Null or failing gates give Fail, user-asked dips included; passing but not obvious
            // gives Possible.
            if (!IsObvious(r))
                return r == null || !r.PassesGates ? ShortEventTestVerdict.Fail : ShortEventTestVerdict.Possible;
            return ShortEventTestVerdict.Probable;
        }

        public static DoubleStarFitResult Fit(FluxPoint[] points, OccultationEventFitResult located, FluxStatistic statistic, bool userAsked)
        {
            return ToDoubleStarFit(FindCompanion(points, located, statistic, userAsked), located);
        }

        /// <summary>
        /// The user, looking at the plot, has chosen the companion's dip.
        /// </summary>
        public static WideDoubleStarResult WithCompanion(FluxPoint[] points, OccultationEventFitResult located, WideDoubleStarResult previous, OccultationEventFitResult companion)
        {
            // The main event from an earlier search is kept when there is one, so a split night's
            // main dip is not replaced by the located event.
            var main = previous != null && previous.Main != null ? previous.Main : located;
            if (points == null || main == null || located == null || companion == null || !companion.Success || !(located.BaselineFlux > 0))
                return null;

            var baseline = located.BaselineFlux;
            // MainLightLeft is reused from the previous result unless it is NaN; CompanionDepth is
            // again a share of the located baseline.
            var result = new WideDoubleStarResult
            {
                UserAsked = true,
                Main = main,
                FromSplit = previous != null && previous.FromSplit,
                MainLightLeft = previous != null && !double.IsNaN(previous.MainLightLeft) ? previous.MainLightLeft : main.BottomFlux / baseline,
                Companion = companion,
                CompanionDepth = (companion.BaselineFlux - companion.BottomFlux) / baseline,
                ScanFromFrame = companion.IngressFrameNo,
                ScanToFrame = companion.EgressFrameNo
            };

            int mainPoints = Math.Max(1, points.Count(p => p.IsValid && p.FrameNo >= main.IngressFrameNo && p.FrameNo <= main.EgressFrameNo));
            int exFrom, exTo;
            OccultationEventFinder.GetExclusionRange(points, main, out exFrom, out exTo);
            // Scored with the same noise model as Scan but over exactly the chosen dip's frames; a
            // NaN here fails the z gate below.
            result.Z = WindowZ(points, exFrom, exTo, companion.IngressFrameNo, companion.EgressFrameNo, mainPoints);

            double zThreshold = companion.Verdict == OccultationEventVerdict.HighConfidence ? MIN_Z_HIGH_CONFIDENCE
                : companion.Verdict == OccultationEventVerdict.Marginal ? MIN_Z_MARGINAL
                                                                        : double.PositiveInfinity;
            string failed = null;

            // Same gates in the same order as FindCompanion; since UserAsked makes the result
            // Found regardless, they only set PassesGates and the wording.
            if (!(result.MainLightLeft >= MIN_LIGHT_LEFT))
                failed = string.Format("the main event leaves {0:0%} of the light", result.MainLightLeft);
            else if (main.Verdict != OccultationEventVerdict.HighConfidence)
                failed = "the main event isn't High Confidence";
            else if (!(result.Z >= zThreshold))
                failed = string.Format("the dip at {0}-{1}: z {2:0.0}, {3} fit", companion.IngressFrameNo, companion.EgressFrameNo, result.Z, companion.Verdict);
            else if (!DepthFits(points, main, companion, result.MainLightLeft, result.CompanionDepth))
                failed = string.Format("the dip at {0}-{1} is {2:0%} deep, the main event leaves {3:0%}: not the other star",
                    companion.IngressFrameNo, companion.EgressFrameNo, result.CompanionDepth, result.MainLightLeft);

            string found = string.Format("the other star's dip at {0}-{1} as the user chose: {2:0%} deep (main event leaves {3:0%}), z {4:0.0}, {5} fit",
                companion.IngressFrameNo, companion.EgressFrameNo, result.CompanionDepth, result.MainLightLeft, result.Z, companion.Verdict);

            return Conclude(result, failed, found);
        }

        /// <summary>
        /// The companion's own Probable/Possible/Fail display in the confidence panel.
        /// </summary>
        public static DoubleStarConfidenceResult Star2Test(DoubleStarFitResult ds)
        {
            // Completed only when the fit carries a wide result; without one Star2Verdict(null)
            // gives Fail. PValue stays NaN and the one verdict serves both fields.
            var w = ds != null ? ds.Wide : null;
            var verdict = Star2Verdict(w);
            return new DoubleStarConfidenceResult
            {
                Completed = w != null,
                Reason = w == null ? "not a 1-1 2-2" : string.Empty,
                Hint = DoubleStarHint.Separate,
                Separate = true,
                SeparateZ = w != null ? w.Z : double.NaN,
                Verdict = verdict,
                PValueVerdict = verdict,
                PValue = double.NaN
            };
        }

        public static DoubleStarFitResult ToDoubleStarFit(WideDoubleStarResult r, OccultationEventFitResult located)
        {
            // Pattern Separate is set even when nothing is found; the hint becomes AsAsked for a
            // user-asked result.
            var result = new DoubleStarFitResult
            {
                Pattern = DoubleStarPattern.Separate,
                Wide = r,
                UserPlaced = r != null && r.UserAsked
            };
            result.Hint = result.UserPlaced ? DoubleStarHint.AsAsked : DoubleStarHint.Separate;

            // Nothing found or an event missing: only Pattern, Hint and Reason carry meaning, and
            // Found stays false.
            if (r == null || !r.Found || r.Main == null || r.Companion == null)
            {
                result.Reason = r != null ? r.Reason : "no 1-1 2-2";
                return result;
            }

            result.Found = true;
            result.Reason = r.Reason;

            // Orders the two dips in time by their D position; a tie puts the main dip first.
            bool mainFirst = r.Main.DPosition <= r.Companion.DPosition;
            var first = mainFirst ? r.Main : r.Companion;
            var second = mainFirst ? r.Companion : r.Main;
            // Prefers the located baseline, falling back to the main fit's when located is missing
            // or its baseline isn't positive.
            var baseline = located != null && located.BaselineFlux > 0 ? located.BaselineFlux : r.Main.BaselineFlux;

            // Holds the main dip's depth share, one less the light it leaves; firstLightLeft and
            // secondLightLeft likewise hold depths.
            double mainLightLeft = 1 - r.MainLightLeft;
            double firstLightLeft = mainFirst ? mainLightLeft : r.CompanionDepth;
            double secondLightLeft = mainFirst ? r.CompanionDepth : mainLightLeft;

            result.DA = first.DPosition;
            result.RA = first.RPosition;
            result.DB = second.DPosition;
            result.RB = second.RPosition;
            // The outer contacts are the first dip's D and the second's R; the bottom spans the
            // full light between the dips, which is why BottomFlux equals the baseline.
            result.OuterD = result.DA;
            result.BottomFrom = result.RA;
            result.BottomTo = result.DB;
            result.OuterR = result.RB;

            result.BaselineFlux = result.BaselineBefore = result.BaselineAfter = result.BottomFlux = baseline;

            // Each middle flux is the level at the bottom of that dip: a baseline of 1000 and a
            // 0.6 deep first dip give 400.
            result.FirstMiddleFlux = result.BaselineFlux * (1 - firstLightLeft);
            result.SecondMiddleFlux = result.BaselineFlux * (1 - secondLightLeft);
            double sum = firstLightLeft + secondLightLeft;
            // Each star's share of the light is its dip's share of the summed depths. Example:
            // depths 0.6 then 0.35 sum to 0.95, giving FractionA 0.632, FractionB 0.368 and a
            // magnitude difference of -2.5·log10(0.368/0.632) ≈ 0.59. A zero sum splits evenly.
            result.FractionA = sum > 0 ? firstLightLeft / sum : 0.5;
            result.FractionB = 1 - result.FractionA;
            result.MagnitudeDifference = result.FractionA > 0 && result.FractionB > 0
                ? -2.5 * Math.Log10(result.FractionB / result.FractionA)
                : double.NaN;
            // Recovery is fixed at 1 and the nested and overlapping deviations are left NaN, as no
            // such fit is made on this path.
            result.Recovery = 1;
            result.NestedDeviation = result.OverlappingDeviation = double.NaN;

            return result;
        }

        /// <summary>
        /// The companion cannot be deeper than the light the main event leaves, beyond
        /// <see cref="MAX_DEPTH_EXCESS"/> and the combined uncertainty of both depths.
        /// </summary>
        private static bool DepthFits(FluxPoint[] points, OccultationEventFitResult main, OccultationEventFitResult companion, double mainLightLeft, double companionDepth)
        {
            // Valid points inside each event, at least one each, scale the two depth errors.
            int mainPoints = Math.Max(1, points.Count(p => p.IsValid && p.FrameNo >= main.IngressFrameNo && p.FrameNo <= main.EgressFrameNo));
            int companionPoints = Math.Max(1, points.Count(p => p.IsValid && p.FrameNo >= companion.IngressFrameNo && p.FrameNo <= companion.EgressFrameNo));

            // Each depth's error is its depth over SNR·sqrt(points); a companion SNR of zero or
            // less makes the error infinite, so the check passes for any finite depth.
            double companionLate = companion.EventSNR > 0 ? companionDepth / (companion.EventSNR * Math.Sqrt(companionPoints)) : double.PositiveInfinity;
            // The main event's SNR is floored at MAX_DEPTH_EXCESS before dividing.
            double mainLate = (1 - mainLightLeft) / (Math.Max(MAX_DEPTH_EXCESS, main.EventSNR) * Math.Sqrt(mainPoints));

            // Worked: a companion 0.35 deep with SNR 5 over 16 points gives 0.0175; a main dip 0.6
            // deep with SNR 10 over 25 points gives 0.012. Then 3·sqrt(0.0175²+0.012²) ≈ 0.064, so
            // the bound is 0.4 + 0.1 + 0.064 ≈ 0.56 and 0.35 fits.
            return companionDepth <= mainLightLeft + MAX_DEPTH_EXCESS + DEPTH_SIGMAS * Math.Sqrt(companionLate * companionLate + mainLate * mainLate);
        }

        /// <summary>
        /// The valid points outside the excluded range, ordered by frame, with their running
        /// sums and the white noise estimated from point-to-point differences.
        /// </summary>
        private static ScanData Prepare(FluxPoint[] points, int exFrom, int exTo)
        {
            // Invalid points and those in the exclusion range are dropped, and the rest are
            // ordered by frame; every index below refers to this array, not to frames.
            var v = points.Where(p => p.IsValid && (p.FrameNo < exFrom || p.FrameNo > exTo)).OrderBy(p => p.FrameNo).ToArray();
            int n = v.Length;
            // With fewer than 20 points there is no scan; Scan turns null into no dip and WindowZ
            // into a NaN z.
            if (n < 20)
                return null;

            // The index where the points resume after the excluded range.
            int brk = Array.FindIndex(v, p => p.FrameNo > exTo);
            if (brk > 0 && v[brk - 1].FrameNo > exFrom)
                brk = -1;

            // prefix[k] is the sum of the first k fluxes, so any window mean costs one subtraction
            // in ScanData.Mean.
            var prefix = new double[n + 1];
            for (int k = 0; k < n; k++)
                prefix[k + 1] = prefix[k] + v[k].Flux;

            var diffs = new List<double>();
            for (int k = 1; k < n; k++)
            {
                // The difference across the break is skipped so that the jump over the excluded
                // event does not enter the noise estimate.
                if (k != brk)
                    diffs.Add(Math.Abs(v[k].Flux - v[k - 1].Flux));
            }
            diffs.Sort();

            // The median absolute neighbour difference times 1.4826 estimates the difference's
            // standard deviation for Gaussian noise, and dividing by sqrt(2) gives one point's.
            // Example: a median difference of 14.3 gives about 15.0. With at least 20 points,
            // diffs is never empty.
            double sigmaWhite = 1.4826 * diffs[diffs.Count / 2] / Math.Sqrt(2);
            // A zero or NaN noise, as from constant flux, returns null rather than dividing by it
            // later.
            if (!(sigmaWhite > 0))
                return null;

            return new ScanData { V = v, N = n, Brk = brk, Prefix = prefix, SigmaWhite = sigmaWhite };
        }

        /// <summary>
        /// The level step a window makes against its flanks: the mean of the flanking points
        /// less the mean inside the window. A window beside the break may use one flank only.
        /// </summary>
        private static double Contrast(ScanData d, int i, int j, int away)
        {
            // The window is [i, j) in Prepare's indices. flank is at least MIN_FLANK_POINTS, so
            // need works out to 5 for every window.
            int flank = Math.Max(j - i, MIN_FLANK_POINTS);
            int need = Math.Max(3, Math.Min(flank, MIN_FLANK_POINTS) / 2);
            int bottom = 0;
            int top = d.N;

            // With a break, the flanks are confined to the side of the break the window starts on.
            if (d.Brk > 0)
            {
                if (i < d.Brk) top = d.Brk;
                else bottom = d.Brk;
            }

            // A window that crosses the break gets no contrast.
            if (j > top)
                return double.NaN;

            bool afterBreak = d.Brk > 0 && bottom == d.Brk;
            bool beforeBreak = d.Brk > 0 && top == d.Brk;

            // A non-negative away asks the window to keep that many points from the break on its
            // side; WindowZ passes -1 to skip this.
            if (away >= 0)
            {
                if (beforeBreak && top - j < away)
                    return double.NaN;
                if (afterBreak && i - bottom < away)
                    return double.NaN;
            }

            // L and R are the flank ends, clipped to the segment; left and right count the points
            // each flank holds.
            int L = Math.Max(bottom, i - flank);
            int R = Math.Min(top, j + flank);
            int left = i - L;
            int right = R - j;
            bool robust = left >= need;
            bool usable = right >= need;

            // Both flanks need at least need points, except that a window before the break may use
            // its left flank alone and one after the break its right flank alone.
            if (!(robust && usable) && !(robust && beforeBreak) && !(usable && afterBreak))
                return double.NaN;

            // Two good flanks are averaged; otherwise the single usable one is taken.
            double flanks = robust && usable ? 0.5 * (d.Mean(L, i) + d.Mean(j, R)) : (robust ? d.Mean(L, i) : d.Mean(j, R));

            // Positive for a dip. Example: flanks at 980 and 1000 and a window mean of 650 give
            // 990 - 650 = 340.
            return flanks - d.Mean(i, j);
        }

        private static void Contrasts(ScanData d, int len, int away, List<double> contrasts, List<int> starts)
        {
            // Windows start every quarter length, so a length of 12 steps by 3 and neighbours
            // overlap; starts keeps each kept contrast's start index beside it.
            int step = Math.Max(1, len / 4);

            for (int i = 0; i + len <= d.N; i += step)
            {
                double c = Contrast(d, i, i + len, away);
                if (!double.IsNaN(c))
                {
                    contrasts.Add(c);
                    starts.Add(i);
                }
            }
        }

        /// <summary>
        /// The noise of the contrast estimator: the robust scatter of the contrasts of
        /// non-overlapping windows, with the propagated white noise as a floor.
        /// </summary>
        private static double ContrastSigma(ScanData d, int len, List<double> contrasts, List<int> starts)
        {
            int flank = Math.Max(len, MIN_FLANK_POINTS);
            var disjoint = new List<double>();
            int taken = int.MinValue;

            // Greedy pick of windows that don't overlap the last one taken; starts ascend, so the
            // first window is always taken.
            for (int k = 0; k < contrasts.Count; k++)
            {
                if (starts[k] >= taken + len)
                {
                    disjoint.Add(contrasts[k]);
                    taken = starts[k];
                }
            }

            double empirical = 0;
            // With fewer than 5 disjoint windows, empirical stays 0 and the white-noise floor
            // decides.
            if (disjoint.Count >= 5)
            {
                double med = Median(disjoint);
                // 1.4826 times the median absolute deviation gives the Gaussian-equivalent scatter
                // of the disjoint contrasts.
                empirical = 1.4826 * Median(disjoint.Select(x => Math.Abs(x - med)).ToList());
            }
            // The floor adds the noise of a mean of len points to that of the average of two
            // flanks of flank points each. Example: white noise 15, len 8 and flank 10 give
            // 15·sqrt(0.125 + 0.05) ≈ 6.3.
            return Math.Max(d.SigmaWhite * Math.Sqrt(1.0 / len + 1.0 / (2 * flank)), empirical);
        }

        private class ScanData
        {
            public FluxPoint[] V;
            public int N;
            public int Brk;
            public double[] Prefix;
            public double SigmaWhite;
            /// <summary>
            /// Mean of the points from index from up to, but not including, to; from must be below
            /// to.
            /// </summary>
            public double Mean(int from, int to) { return (Prefix[to] - Prefix[from]) / (to - from); }
        }

        private static double Median(List<double> values)
        {
            var s = values.OrderBy(x => x).ToArray();
            // For an even count this takes the upper of the two middle values.
            return s[s.Length / 2];
        }

        private class Window
        {
            public double Z;
            public double Depth;
            /// <summary>
            /// Points is the window's point count; FromFrame and ToFrame are the frames of its
            /// first and last point.
            /// </summary>
            public int Points;
            public int FromFrame;
            public int ToFrame;
        }

        private static double WindowZ(FluxPoint[] points, int exFrom, int exTo, int fromFrame, int toFrame, int mainPoints)
        {
            var d = Prepare(points, exFrom, exTo);
            if (d == null)
                return double.NaN;

            // i0 is the first prepared point at or after fromFrame; j0 is one past the last point
            // at or before toFrame, or N when none follows.
            int i0 = Array.FindIndex(d.V, p => p.FrameNo >= fromFrame);
            if (i0 < 0)
                return double.NaN;

            int j0 = Array.FindIndex(d.V, p => p.FrameNo > toFrame);
            if (j0 < 0)
                j0 = d.N;

            int len = j0 - i0;
            // No prepared point falls within the frames, as when the whole span lies inside the
            // excluded range.
            if (len < 1)
                return double.NaN;

            // A range spanning the break is not scored.
            if (d.Brk > i0 && d.Brk < j0)
                return double.NaN;

            double c = Contrast(d, i0, j0, -1);
            if (double.IsNaN(c))
                return double.NaN;

            var contrasts = new List<double>();
            var starts = new List<int>();
            // The noise comes from all windows of the same length kept max(3, mainPoints/4) points
            // from the break, as in Scan; with fewer than 4 contrasts the white-noise floor alone
            // is used.
            Contrasts(d, len, Math.Max(3, mainPoints / 4), contrasts, starts);
            double sigma = contrasts.Count >= 4 ? ContrastSigma(d, len, contrasts, starts)
                                                : d.SigmaWhite * Math.Sqrt(1.0 / len + 1.0 / (2 * Math.Max(len, MIN_FLANK_POINTS)));

            // z is contrast over noise, so a dip scores positive.
            return c / sigma;
        }

        /// <summary>
        /// Scans the light curve outside the main event for the window of highest contrast z
        /// whose depth does not exceed the light the main event leaves.
        /// </summary>
        private static Window Scan(FluxPoint[] points, int exFrom, int exTo, double baseline, double lightLeft, int mainPoints)
        {
            var d = Prepare(points, exFrom, exTo);
            if (d == null)
                return null;

            var V = d.V;
            int N = d.N;

            // minLen is passed as the away distance from the break, not as a length; W is the
            // shortest window length.
            int minLen = Math.Max(3, mainPoints / 4);
            int W = Math.Max(2, mainPoints / 4);
            // The longest length is four times the main event's points, but no more than half the
            // points and no less than W.
            int longLen = Math.Max(W, Math.Min(N / 2, 4 * mainPoints));

            var lengths = new List<int>();
            // Lengths grow by LENGTH_STEP and are rounded, with repeats dropped: W = 5 gives 5, 6,
            // 7, 9, 10, 12 and onward up to longLen.
            for (double w = W; w <= longLen; w *= LENGTH_STEP)
            {
                int len = (int)Math.Round(w);
                if (!lengths.Contains(len))
                    lengths.Add(len);
            }

            Window best = null;

            foreach (var len in lengths)
            {
                var contrasts = new List<double>();
                var starts = new List<int>();
                Contrasts(d, len, minLen, contrasts, starts);
                // Lengths that yield fewer than 4 contrasts are skipped.
                if (contrasts.Count < 4)
                    continue;

                double sigma = ContrastSigma(d, len, contrasts, starts);
                // Depth allowance for this length: at least MAX_DEPTH_EXCESS, or three noise
                // sigmas as a share of the baseline if that is larger.
                double minDepth = Math.Max(MAX_DEPTH_EXCESS, DEPTH_SIGMAS * sigma / baseline);

                for (int k = 0; k < contrasts.Count; k++)
                {
                    double depth = contrasts[k] / baseline;
                    double z = contrasts[k] / sigma;
                    // Windows deeper than the light left plus that allowance are skipped: with 0.3
                    // left and a 0.1 allowance, a 0.45 deep window is dropped.
                    if (depth > lightLeft + minDepth)
                        continue;
                    // Keeps the highest z over all lengths; a tie keeps the earlier window, and
                    // the negated test also replaces a NaN best.
                    if (best == null || !(z <= best.Z))
                        best = new Window { Z = z, Depth = depth, Points = len, FromFrame = V[starts[k]].FrameNo, ToFrame = V[starts[k] + len - 1].FrameNo };
                }
            }

            return best;
        }
    }
}
