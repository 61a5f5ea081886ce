/*
 * Builds the plain-text detail blocks for the Fit Log. These cover the short-event test with its
 * comparison stars, normalisation ensemble, aperture and hot-pixel checks and background handling,
 * plus the physical, stellar and diffraction edge fits, the event's identity and frame timing.
 * Each Format method returns a string made of FormatDetailLine rows and indented continuation
 * lines ending in CRLF, and returns an empty string when there is nothing to show, so callers can
 * concatenate the blocks freely. The methods read shared form state such as m_ShortEventTest,
 * CurrentFit, m_Settings, m_DataProvider and the frame range rather than taking it as arguments.
 * The timing helpers at the end let TimeOfFrame add a delay from TryGetTotaDelay through the
 * overflow-clamping Shifted, and InstrumentalDelayStatusText reports which delay source wins.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Numerical;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
    public partial class frmOccultationFit : Form
    {
        /// <summary>
        /// Adds nothing unless the test found interruption points. Otherwise it builds one detail
        /// row describing the run, its sigma and its recovery, with the recovery shown as a
        /// percentage (0.85 gives "85%"). When a longer piece was scored alone, the trailing remark
        /// is chosen in this order: a run not back at the baseline gives "not applied"; otherwise p
        /// below 0.01, the same threshold printed for Probable, gives "it stands on its own" (p
        /// 0.004); and anything else gives "not Probable on its own" (p 0.03).
        /// </summary>
        private string FormatInterruptionCheck(ShortEventTestResult test)
        {
            string text = string.Empty;
            if (test.InterruptionPoints > 0)
            {
                text += FormatDetailLine(
                    "Interruption",
                    string.Format(
                        "{0}-{1} ({2} points) is {3}\r\n  ({4:0.0}σ of a mean over as many below it;\r\n  {5:0}% of the way back from the rest's level){6}",
                        FormatTestFrame(test.InterruptionFrom),
                        FormatTestFrame(test.InterruptionTo),
                        test.InterruptionPoints,
                        test.InterruptionBackAtBaseline
                            ? "a run back at the baseline"
                            : "the run nearest the baseline, not back at it",
                        test.InterruptionSigmas,
                        100.0 * test.InterruptionRecovery,
                        test.InterruptionPiecePoints > 0
                            ? string.Format(
                                ";\r\n  the longer piece, {0}-{1} ({2} points), scored alone:\r\n  box score {3:0.0}, p {4:0.000}{5}",
                                FormatTestFrame(test.InterruptionPieceFrom),
                                FormatTestFrame(test.InterruptionPieceTo),
                                test.InterruptionPiecePoints,
                                test.WithoutInterruptionDropScore,
                                test.WithoutInterruptionProbability,
                                !test.InterruptionBackAtBaseline
                                    ? " (not applied: the run\r\n  isn't back at the baseline)"
                                    : test.WithoutInterruptionProbability < 0.01
                                        ? " - it stands\r\n  on its own"
                                        : " - not Probable on its own")
                            : string.Empty));
            }

            return text;
        }

        /// <summary>
        /// Decides which form the short-event section takes, checking in this order: no result yet,
        /// an autoregressive verdict, a run that did not complete, or a full result. Only the last
        /// case builds the detailed block with the comparison stars, ensemble and aperture
        /// sections.
        /// </summary>
        private string FormatShortEventTestDetails()
        {
            ShortEventTestResult test = m_ShortEventTest;
            if (test == null)
            {
                // PendingTestName is only asked for while a test is pending. A null name means no
                // section is written at all, rather than a "Still running" notice.
                string pendingName = ShortEventTestPending ? PendingTestName() : null;
                return pendingName != null
                    ? string.Format(
                        "\r\n--- {0} Test ---\r\nStill running in the background - the Fit Log is updated when it is done.\r\n",
                        pendingName)
                    : string.Empty;
            }

            if (test.Autoregressive)
            {
                return FormatAutoregressiveVerdictDetails(test);
            }

            if (!test.Completed)
            {
                return "\r\n--- STE Test (Student-t Evaluation Test) ---\r\nNot run: " + test.Message + "\r\n";
            }

            // Reads frames[0] directly, so the full block expects at least one event frame. A
            // single frame shows as one label; several frames show the first and last elements
            // joined by a dash, followed by the count, for example "first-last (4 frames)".
            int[] frames = test.EventFrames;
            string framesText = frames.Length == 1
                ? FormatTestFrame(frames[0])
                : FormatTestFrame(frames[0]) + "-" + FormatTestFrame(frames[frames.Length - 1]);
            // Checked against the fitted event's own D-R window.
            bool onFittedEvent = frames.Any(frame =>
            {
                // A frame counts as on the fitted event when its point's Start-End span overlaps
                // the D-R window. The overlap test is inclusive at both ends, and a frame with no
                // point never counts.
                FluxPoint? point = PointOf(frame);
                return point.HasValue && point.Value.End >= CurrentFit.DPosition && point.Value.Start <= CurrentFit.RPosition;
            });

            // When the deepest drop is beyond every simulation, FormatPValue supplies the p text;
            // otherwise the raw false-alarm probability is printed to four decimals. The "the
            // fitted event's" and "NOT the fitted event's frames" notes are tested independently,
            // so both can appear for one result.
            string text = "\r\n--- STE Test (Student-t Evaluation Test) ---\r\n"
                + FormatDetailLine(
                    "Result",
                    string.Format(
                        "{0} {1} ({2})",
                        IsBeyondEverySimulation(test) ? FormatPValue(test) : "p " + test.FalseAlarmProbability.ToString("0.0000"),
                        test.Symbol,
                        test.VerdictName))
                  + FormatPredictionNoteOnTest(test)
                  + FormatChance(test)
                  + FormatDoubtfulReason(test)
                  + FormatDetailLine(
                      "Deepest drop",
                      string.Format("{0:0.00}σ at {1}", test.DeepestDepth, FormatTestFrame(test.DeepestFrame)))
                  + FormatDetailLine(
                      "Event frames",
                      framesText + (frames.Length > 1 ? string.Format(" ({0} frames)", frames.Length) : string.Empty))
                  + (test.FromFittedEvent ? "  the fitted event's\r\n" : string.Empty)
                  + (onFittedEvent ? string.Empty : "  NOT the fitted event's frames\r\n")
                  + FormatDetailLine(
                      "Next drop",
                      string.Format("{0:0.00}σ at {1}", test.NextDepth, FormatTestFrame(test.NextFrame)))
                  + FormatStudentTRunDetails(test)
                  + FormatDetailLine("Running mean", test.RunningAverage + " points")
                  + FormatShortEventBackground(test)
                  + FormatDetailLine("Comparisons", string.Format("{0} usable of {1}", test.UsableComparisons, test.Comparisons.Length));

            // m_ComparisonPoints, m_ComparisonObjectIndexes and m_ComparisonNames are walked with
            // one index, so they must stay parallel and equally long. Any comparison whose object
            // is the normalisation star is listed here as left out.
            for (int i = 0; i < m_ComparisonPoints.Length; i++)
            {
                if (m_ComparisonObjectIndexes[i] == m_NormalisationObjectIndex)
                {
                    text += "  " + m_ComparisonNames[i] + ": the normalisation star, left out\r\n";
                }
            }

            foreach (ShortEventTestComparison comparison in test.Comparisons)
            {
                // A comparison whose index has no stored name is labelled by its 1-based position,
                // so Index 3 with only two names becomes "Comparison 4".
                string name = comparison.Index < m_ShortEventTestComparisonNames.Length
                    ? m_ShortEventTestComparisonNames[comparison.Index]
                    : "Comparison " + (comparison.Index + 1);
                string usage = comparison.Usable ? "used" : "not used";
                // The two flags differ only when the user's tick overrides the brightness rule. A
                // star ticked while its ratio lies outside 0.2-5x is marked "ticked", and a star
                // inside the range that the user unticked is marked "unticked".
                if (comparison.Usable != comparison.UsableByBrightness)
                {
                    usage += comparison.Usable ? " (ticked; outside 0.2-5x)" : " (unticked)";
                }

                text += string.Format(
                    "  {0}: {1:0.00}x, {2}\r\n    deepest {3:0.00}σ at {4}\r\n",
                    name,
                    comparison.BrightnessRatio,
                    usage,
                    comparison.DeepestDepth,
                    FormatTestFrame(comparison.DeepestFrame));
                // A NaN probability means the comparison was not scored this way, and the line is
                // skipped. A usable comparison whose p is at or below the event's own p is flagged
                // as being as unlikely as the event.
                if (!double.IsNaN(comparison.FalseAlarmProbability))
                {
                    text += string.Format(
                        "    p {0:0.0000} (its most extreme anywhere){1}\r\n",
                        comparison.FalseAlarmProbability,
                        comparison.Usable && comparison.FalseAlarmProbability <= test.FalseAlarmProbability
                            ? " - as unlikely as the event" : string.Empty);
                }

                if (!double.IsNaN(comparison.SameTimeProbability))
                {
                    text += string.Format(
                        "    p {0:0.0000} (at the event's frames){1}\r\n",
                        comparison.SameTimeProbability,
                        comparison.Usable && ShortEventTest.DropsWithTheEvent(comparison) ? " - drops with the event" : string.Empty);
                    // The drop share is only printed inside the same-time block and is shown as a
                    // percentage (0.3 gives "30%"). The "too little to explain it" remark needs
                    // all three conditions: the comparison is usable, it is significant at the
                    // event's frames (p at most 0.01), and DropsWithTheEvent still says it does
                    // not drop with the event.
                    if (!double.IsNaN(comparison.SameTimeDropShare))
                    {
                        text += string.Format(
                            "    dims {0:0}% as much as the target there{1}\r\n",
                            100.0 * comparison.SameTimeDropShare,
                            comparison.Usable
                                && comparison.SameTimeProbability <= 0.01
                                && !ShortEventTest.DropsWithTheEvent(comparison)
                                    ? " - too little to explain it"
                                    : string.Empty);
                    }
                }

                // The extra per-comparison row depends on the test's background mode. Weighted
                // running mean prints the weight, Veto prints the vetoed count only when it is
                // above zero and pluralises it, and any other mode prints nothing.
                if (test.Background == ShortEventTestBackground.WeightedRunningMean)
                {
                    text += string.Format("    background weight {0:0.00}\r\n", comparison.BackgroundWeight);
                }
                else if (test.Background == ShortEventTestBackground.Veto && comparison.VetoedPoints > 0)
                {
                    text += string.Format(
                        "    {0} point{1} vetoed\r\n",
                        comparison.VetoedPoints,
                        comparison.VetoedPoints == 1 ? "" : "s");
                }
            }

            // The ensemble and aperture sections come after every comparison row, in that order.
            return text + FormatEnsembleDetails(test) + FormatApertureDetails(test);
        }

        /// <summary>
        /// Without saved pixel areas, the result is a single "not checked" row. Otherwise the first
        /// row is chosen three ways: fewer than 5 reference readings leaves the check not judged; a
        /// NaN offset at the event is explained by the star count (0 means not found, more than 1
        /// is ambiguous, exactly 1 means no readings); and anything else reports on or off. The
        /// other-objects, doubtful and hot-pixel rows are then appended.
        /// </summary>
        private static string FormatApertureDetails(ShortEventTestResult test)
        {
            if (!test.ApertureChecked)
            {
                return FormatDetailLine("Aperture", "not checked (no saved pixel areas)");
            }

            bool autoregressive = test.Autoregressive;
            string text;
            if (test.ApertureReferenceReadings < 5)
            {
                text = FormatDetailLine(
                           "Aperture",
                           string.Format(
                               "not judged: the star found alone in {0} of\r\n  the frames round the event (at least {1} needed)",
                               test.ApertureReferenceReadings,
                               5));
            }
            else if (double.IsNaN(test.ApertureOffsetAtEvent))
            {
                text = FormatDetailLine(
                    "Aperture",
                    test.ApertureStarsAtEvent == 0
                        ? "the star not found in its area at the event"
                        : test.ApertureStarsAtEvent > 1
                            ? string.Format("{0} stars in the area at the event - can't tell", test.ApertureStarsAtEvent)
                            : "no readings at the event");
            }
            else
            {
                // The autoregressive form counts off frames among the judged frames, while the
                // other form gives the single offset at the event. The "off from" threshold shown
                // is max(1, half the radius): a radius of 1.6 prints 1.0 px and a radius of 4
                // prints 2.0 px. The 50% figure is a literal in this text and is not read from the
                // result.
                text = FormatDetailLine(
                           "Aperture",
                           autoregressive
                               ? string.Format(
                                   "{0} the star: off in {1} of the event's {2}\r\n  judged frames (up to {3:0.0} px, frame {4})",
                                   test.ApertureOffStar ? "OFF" : "on",
                                   test.ApertureOffFrames,
                                   test.ApertureJudgedFrames,
                                   test.ApertureOffsetAtEvent,
                                   test.ApertureOffFrame)
                               : string.Format(
                                   "{0} the star: {1:0.0} px off at frame {2}",
                                   test.ApertureOffStar ? "OFF" : "on",
                                   test.ApertureOffsetAtEvent,
                                   test.ApertureOffFrame))
                       + string.Format(
                           "  typical {0:0.00} px; off from {1:0.0} px (radius {2:0.0}){3}\r\n",
                           test.ApertureOffsetTypical,
                           Math.Max(1.0, 0.5 * test.ApertureRadius),
                           test.ApertureRadius,
                           autoregressive
                               ? string.Format(";\r\n  off the star from {0:0}% of the frames", 50.0)
                               : string.Empty);
            }

            // Only printed when at least one other object's aperture was judged.
            // ApertureTrackingJump adds the tracking-jump remark.
            if (test.OtherObjectsJudged > 0)
            {
                text += string.Format(
                    "  the other objects' apertures: {0} of {1} off\r\n  their stars{2}\r\n",
                    test.OtherObjectsOff,
                    test.OtherObjectsJudged,
                    test.ApertureTrackingJump ? " - a tracking jump" : string.Empty);
            }

            // The aperture doubt note is written only for non-autoregressive results.
            // ApertureOffStar picks the cause: the target's own aperture left its star, or else
            // every aperture moved off together.
            if (test.DoubtfulFromAperture && !autoregressive)
            {
                text += test.ApertureOffStar
                    ? "  Doubtful: the drop is the aperture off the star,\r\n  not the star's light\r\n"
                    : "  Doubtful: every aperture was off its star - a\r\n  tracking jump, not the star's light\r\n";
            }

            // The hot-pixel check has three states: not checked, checked with nothing found, and
            // found. Only the found state adds the position, excess, reading share and distance
            // rows.
            if (!test.HotPixelChecked)
            {
                text += FormatDetailLine("Hot pixel", "not checked");
            }
            else if (!test.HotPixelFound)
            {
                text += FormatDetailLine("Hot pixel", "none near the aperture");
            }
            else
            {
                text += FormatDetailLine(
                            "Hot pixel",
                            string.Format(
                                "({0}, {1}), +{2:0} ADU, in {3:0}% of the readings",
                                test.HotPixelX,
                                test.HotPixelY,
                                test.HotPixelExcess,
                                100.0 * test.HotPixelShare))
                        + string.Format(
                            "  {0:0.0} px from the aperture's centre as a rule{1}\r\n",
                            test.HotPixelMedianDistance,
                            test.HotPixelCrossesEdge ? ",\r\n  crossing its edge" : string.Empty);
                // Autoregressive results give the share of readings with the pixel inside the
                // aperture around and at the event, and note whether it left for the event. Other
                // results give the pixel's distance from the edge at one event frame instead.
                if (autoregressive)
                {
                    text += string.Format(
                        "  inside the aperture in {0:0}% of the readings round\r\n  the event, {1:0}% at the event{2}\r\n",
                        100.0 * test.HotPixelInsideShareAround,
                        100.0 * test.HotPixelInsideShareAtEvent,
                        test.HotPixelLeftTheAperture ? " - it left the\r\n  aperture for the event" : string.Empty);
                }
                else
                {
                    text += string.Format(
                    "  {0:0.0} px from the edge at the event (frame {1})\r\n",
                    test.HotPixelEdgeDistanceAtEvent,
                    test.HotPixelEdgeFrame);
                }

                // The 1.5 px edge distance in this note is a literal in the text, not a value
                // taken from the result.
                if (test.DoubtfulFromHotPixel && !autoregressive)
                {
                    text += string.Format(
                        "  Doubtful: a hot pixel on the aperture's edge\r\n  (within {0:0.0} px) can make the drop\r\n",
                        1.5);
                }
            }

            return text;
        }

        /// <summary>
        /// Has three outcomes: no usable comparison stars gives one row; an ensemble that was not
        /// used gives "no" plus its noise ratio when known, with 3x printed as the limit; and a
        /// used ensemble reports the star count, its noise and the normalised p next to the raw p.
        /// </summary>
        private static string FormatEnsembleDetails(ShortEventTestResult test)
        {
            if (test.EnsembleStars == 0)
            {
                return FormatDetailLine("Normalised", "no - no usable comparison stars");
            }

            if (!test.EnsembleUsed)
            {
                return FormatDetailLine("Normalised", "no")
                       + (double.IsNaN(test.EnsembleNoiseRatio)
                           ? string.Empty
                           : string.Format(
                               "  the comparison stars' ensemble is {0:0.00}x as\r\n  noisy as the target (at most {1:0.#}x used)\r\n",
                               test.EnsembleNoiseRatio,
                               3.0));
            }

            string text = FormatDetailLine(
                              "Normalised",
                              string.Format(
                                  "by {0} comparison star{1}' ensemble",
                                  test.EnsembleStars,
                                  test.EnsembleStars == 1 ? "" : "s"))
                          + string.Format("  its noise {0:0.00}x the target's\r\n", test.EnsembleNoiseRatio)
                          + string.Format(
                              "  p {0:0.0000} (raw {1:0.0000})\r\n",
                              test.NormalisedFalseAlarmProbability,
                              test.FalseAlarmProbability);
            // Index 0 of both depth arrays is the single deepest point, matching the "Deepest
            // point" row in FormatStudentTRunDetails. Both arrays must be non-empty before that
            // index is read.
            if (test.NormalisedRunDepths.Length != 0 && test.RunDepths.Length != 0)
            {
                text += string.Format(
                    "  deepest point {0:0.00}σ (raw {1:0.00}σ)\r\n",
                    test.NormalisedRunDepths[0],
                    test.RunDepths[0]);
            }

            if (!double.IsNaN(test.EnsembleDropShare))
            {
                text += string.Format(
                    "  the ensemble dims {0:0}% as much as the\r\n  target at the event ({1:0.0}σ)\r\n",
                    100.0 * test.EnsembleDropShare,
                    test.EnsembleDropSigma);
            }

            // The thresholds printed here (p 0.2, 50% and 1.645σ) are literals in the text. The
            // measured values come from the result.
            if (test.DoubtfulFromNormalisation)
            {
                text += string.Format(
                    "  Doubtful: the dip fades when normalised\r\n  (p {0:0.00}, at least {1:0.00}) and the comparison\r\n  stars dim with it ({2:0}%, {3:0.0}σ; at least {4:0}%,\r\n  {5:0.0#}σ) - a cloud, seeing or tracking change\r\n",
                    test.NormalisedFalseAlarmProbability,
                    0.2,
                    100.0 * test.EnsembleDropShare,
                    test.EnsembleDropSigma,
                    50.0,
                    1.645);
            }

            return text;
        }

        /// <summary>
        /// RunDepths[i] is the depth for i+1 points in a row, and RunProbabilities is read with the
        /// same index, so it must be at least as long. For example, i=0 is labelled "Deepest point"
        /// and i=1 "2 in a row".
        /// </summary>
        private string FormatStudentTRunDetails(ShortEventTestResult test)
        {
            string text = string.Empty;
            for (int i = 0; i < test.RunDepths.Length; i++)
            {
                text += FormatDetailLine(
                    i == 0 ? "Deepest point" : string.Format("{0} in a row", i + 1),
                    string.Format("{0:0.00}σ, p {1:0.0000}", test.RunDepths[i], test.RunProbabilities[i]));
            }

            // The Probable (0.01) and Possible (0.05) cut-offs are printed as literals. A noise
            // model with infinite degrees of freedom is reported as Gaussian instead of Student-t.
            // The correlation row appears only when it is positive, and the tracking and
            // repeated-frame rows appear only when there is something to list.
            text += FormatDetailLine("Probable", string.Format("p < {0:0.00}", 0.01))
                  + FormatDetailLine("Possible", string.Format("p < {0:0.00}", 0.05))
                  + FormatDetailLine(
                      "Noise model",
                      double.IsPositiveInfinity(test.NoiseDegreesOfFreedom)
                          ? string.Format("Gaussian, scale {0:0.00}σ", test.NoiseScale)
                          : string.Format(
                              "Student-t, {0:0.#} d.o.f., scale {1:0.00}σ",
                              test.NoiseDegreesOfFreedom,
                              test.NoiseScale))
                  + (test.NoiseCorrelation > 0.0
                      ? string.Format("  correlated {0:0.00} point to point\r\n", test.NoiseCorrelation)
                      : string.Empty)
                  + string.Format("  {0} simulated light curves ({1} points)\r\n", test.Trials, test.PointCount)
                  + (test.TrackingFailedPoints > 0
                      ? string.Format("  {0} of them points the tracking missed\r\n", test.TrackingFailedPoints)
                      : string.Empty)
                  + (test.RepeatedFrames.Length == 0
                      ? string.Empty
                      : string.Format(
                          "  {0} repeated frame{1} left out: {2}\r\n",
                          test.RepeatedFrames.Length,
                          test.RepeatedFrames.Length == 1 ? "" : "s",
                          string.Join(", ", test.RepeatedFrames.Select(FormatTestFrame))));

            return text;
        }

        /// <summary>
        /// Any background mode other than signal, weighted running mean or veto falls to the
        /// default "Subtracted" row. That row names the weighted mode through its enum text. The
        /// event's background share is shown as a percentage with a signed sigma, so 1.234 prints
        /// "+1.2" and -0.5 prints "-0.5".
        /// </summary>
        private string FormatShortEventBackground(ShortEventTestResult test)
        {
            string text;
            switch (test.Background)
            {
                case ShortEventTestBackground.Signal:
                    text = FormatDetailLine("Background", "None (signal only)");
                    break;
                case ShortEventTestBackground.WeightedRunningMean:
                    text = FormatDetailLine("Background", string.Format("Weighted, w = {0:0.00}", test.BackgroundWeight));
                    break;
                case ShortEventTestBackground.Veto:
                    text = FormatDetailLine("Background", "Vetoed")
                           + (test.VetoedFrames.Length == 0
                               ? "  no points vetoed\r\n"
                               : "  vetoed " + string.Join(", ", test.VetoedFrames.Select(FormatTestFrame)) + "\r\n");
                    break;
                default:
                    text = FormatDetailLine("Background", "Subtracted");
                    text += string.Format(
                        "  not {0}: the light curve doesn't show signal minus background\r\n",
                        ShortEventTestBackground.WeightedRunningMean);
                    break;
            }

            if (!double.IsNaN(test.EventBackgroundShare))
            {
                text += string.Format(
                    "  event's drop: {0:0}% background ({1:+0.0;-0.0}σ)\r\n",
                    100.0 * test.EventBackgroundShare,
                    test.EventBackgroundSigma);
            }

            if (test.DoubtfulFromBackground)
            {
                text += string.Format(
                    "  Doubtful: {0:0}% or more of the drop is the\r\n  background's rise, not the star's light\r\n",
                    50.0);
            }

            return text;
        }

        /// <summary>
        /// A physical fit takes precedence over everything else. With neither a stellar nor a
        /// diffraction result, a single "no frame times" row appears only when the physical edge
        /// model is selected in the settings, and otherwise nothing appears. In the remaining case,
        /// the model-choice row is followed by one block for each result that exists.
        /// </summary>
        private string FormatGradualDetails()
        {
            if (CurrentFit.Physical != null)
            {
                return FormatPhysicalDetails(CurrentFit.Physical);
            }

            if (CurrentFit.Gradual == null && CurrentFit.Diffraction == null)
            {
                return m_Settings.EdgeModel == EdgeModelChoice.Physical
                    ? FormatDetailLine("Physical", "no frame times")
                    : string.Empty;
            }

            string text = FormatDetailLine(
                "Model choice",
                m_Settings.EdgeModel == EdgeModelChoice.SingleAuto ? "Single-Auto" : "forced");

            if (CurrentFit.Gradual != null)
            {
                text += FormatProfileTest("Stellar test", CurrentFit.Gradual);
            }

            if (CurrentFit.Diffraction != null)
            {
                text += FormatProfileTest("Diffr. test", CurrentFit.Diffraction);
            }

            return text;
        }

        /// <summary>
        /// The describe helper turns a tau in points into frames and milliseconds. With
        /// SecondsPerPoint 0.04, msPerPoint is 40, so a tau of 0.5 shows as 20 ms. An event too
        /// short to fit returns after the predicted, expected and allowed tau ranges, before any
        /// fitted D or R values.
        /// </summary>
        private string FormatPhysicalDetails(OccultationGradualFitResult gradual)
        {
            PhysicalEdgeParameters parameters = gradual.PhysicalParameters;
            PhysicalTauRange tauRange = gradual.TauRange;
            double msPerPoint = parameters.SecondsPerPoint * 1000.0;
            Func<double, string> describe =
                t => string.Format("{0:0.00} fr ({1:0} ms)", ToFrames(t), t * msPerPoint);

            string text = FormatDetailLine("Physical", gradual.Status == GradualFitStatus.TooShortToFit ? "event too short" : "fitted")
                        + FormatDetailLine("  Fresnel scale", parameters.FresnelScaleKm.ToString("0.000") + " km")
                        + FormatDetailLine("  Star size", parameters.StarDiameterMas > 0.0 ? string.Format("{0:0.000} km", parameters.StarDiameterKm) : "point source");
            // The star-to-Fresnel ratio only means something for a star of finite size, so a point
            // source (diameter 0 mas) skips this row.
            if (parameters.StarDiameterMas > 0.0)
            {
                text += FormatDetailLine("  Star/Fresnel", gradual.StarToFresnelRatio.ToString("0.00"));
            }

            if (tauRange.LimbAngleFromChord)
            {
                text += FormatDetailLine("  Chord", string.Format("{0:0.0} km", tauRange.ChordKm))
                      + FormatDetailLine("  Limb angle", string.Format("{0:0}° if round", tauRange.LimbAngleDeg));
            }

            text += FormatDetailLine("  tau predicted", describe(tauRange.Predicted))
                  + FormatDetailLine("  tau expected", string.Format("{0:0.00}-{1:0.00} fr", ToFrames(tauRange.ExpectedMin), ToFrames(tauRange.ExpectedMax)))
                  + FormatDetailLine("  tau allowed", string.Format("{0:0.00}-{1:0.00} fr", ToFrames(tauRange.Min), ToFrames(tauRange.Max)));

            if (gradual.Status == GradualFitStatus.TooShortToFit)
            {
                return text;
            }

            text += FormatDetailLine("  D tau", describe(gradual.DWidth) + FormatTauLimit(gradual.DTauAtLimit))
                  + FormatDetailLine("    D limb", string.Format("{0:0}°", parameters.LimbAngleForTau(gradual.DWidth)) + (gradual.DTauBeyondExpected ? " (beyond expected)" : string.Empty))
                  + FormatDetailLine("  R tau", describe(gradual.RWidth) + FormatTauLimit(gradual.RTauAtLimit))
                  + FormatDetailLine("    R limb", string.Format("{0:0}°", parameters.LimbAngleForTau(gradual.RWidth)) + (gradual.RTauBeyondExpected ? " (beyond expected)" : string.Empty))
                  + FormatDetailLine("  Δχ² vs instant", gradual.DeltaChiSquareGradual.ToString("0.0"))
                  + FormatDetailLine("  Δχ² D≠R", gradual.DeltaChiSquareSeparate.ToString("0.0"));
            // A non-zero limit flag on either edge means the fitted tau sits at one end of its
            // allowed range. FormatTauLimit has already tagged the value as max or min.
            if (gradual.DTauAtLimit != 0 || gradual.RTauAtLimit != 0)
            {
                text += "  tau is at the end of its\r\n"
                      + "  range - check the event\r\n"
                      + "  details.\r\n";
            }

            return text;
        }

        /// <summary>
        /// Returns an empty string unless the physical parameters are valid and the star has a
        /// finite diameter. Each finding from LimbCoverageCheck adds one paragraph, with the
        /// covered fraction shown as a percentage (0.35 gives "about 35%"). The paragraph names the
        /// edge next to the finding: R for findings after R and D for those before D.
        /// </summary>
        private string FormatLimbCoverageNote()
        {
            PhysicalEdgeParameters parameters = GetPhysicalParameters();
            if (!parameters.IsValid || parameters.StarDiameterMas <= 0.0)
            {
                return string.Empty;
            }

            string note = string.Empty;
            foreach (LimbCoverageFinding finding in LimbCoverageCheck.Run(m_Points, CurrentFit, parameters))
            {
                note += string.Format(
                    "  {0}: the star appears\r\n"
                    + "  about {1:0}% covered for {2:0.00} s\r\n"
                    + "  ({3:0.0} km along the track) -\r\n"
                    + "  a limb feature running along\r\n"
                    + "  the track, or scintillation;\r\n"
                    + "  {4} is not affected.\r\n",
                    finding.AfterR ? "After R" : "Before D",
                    100.0 * finding.CoveredFraction,
                    finding.DurationSec,
                    finding.LengthKm,
                    finding.AfterR ? "R" : "D");
            }

            return note;
        }

        /// <summary>
        /// The sign of the limit flag selects the tag: positive gives " max", negative gives "
        /// min", and zero adds nothing.
        /// </summary>
        private static string FormatTauLimit(int atLimit)
        {
            return atLimit == 0 ? string.Empty : (atLimit > 0 ? " max" : " min");
        }

        /// <summary>
        /// A diffraction profile is treated as the square case and reports tau in frames and
        /// milliseconds. Any other profile reports widths in frames and may add the brightening
        /// warning. TooShortToFit returns a single row at once, skipping the Δχ² and flat-bottom
        /// rows.
        /// </summary>
        private string FormatProfileTest(string label, OccultationGradualFitResult gradual)
        {
            bool square = gradual.Profile == TransitionProfile.Diffraction;
            string state;
            switch (gradual.Status)
            {
                case GradualFitStatus.TooShortToFit: return FormatDetailLine(label, "event too short");
                case GradualFitStatus.NotMeaningful: state = "not significant"; break;
                case GradualFitStatus.TooSmallToFind: state = square ? "tau too small" : "< 1 point wide"; break;
                case GradualFitStatus.NoFlatTop: state = "no flat bottom"; break;
                default: state = square ? "diffraction" : "gradual"; break;
            }

            string text = FormatDetailLine(label, state)
                        + FormatDetailLine("  Δχ² vs instant", gradual.DeltaChiSquareGradual.ToString("0.0"))
                        + FormatDetailLine("  Δχ² D≠R", gradual.DeltaChiSquareSeparate.ToString("0.0"))
                        + FormatDetailLine("  Flat bottom", gradual.FlatBottomPoints.ToString() + " points");
            if (square)
            {
                text += FormatDetailLine("  D tau", string.Format("{0:0.00} fr ({1:0} ms)", ToFrames(gradual.DWidth), ToMilliseconds(gradual.DWidth)))
                      + FormatDetailLine("  R tau", string.Format("{0:0.00} fr ({1:0} ms)", ToFrames(gradual.RWidth), ToMilliseconds(gradual.RWidth)));
            }
            else
            {
                text += FormatDetailLine("  D width", ToFrames(gradual.DWidth).ToString("0.0") + " frames")
                      + FormatDetailLine("  R width", ToFrames(gradual.RWidth).ToString("0.0") + " frames");
                if (gradual.BrighteningNextToEdge)
                {
                    text += "  Brightening next to an edge -\r\n"
                          + "  may be diffraction, not\r\n"
                          + "  stellar size.\r\n";
                }
            }

            return text;
        }

        /// <summary>
        /// Measures the time from DFrame to the next frame. Math.Abs keeps the duration positive
        /// even when the frame times run backwards.
        /// </summary>
        private double FrameDurationMs()
        {
            double frame = DFrame;
            return Math.Abs(
                (m_DataProvider.GetTimeForFrame(frame + 1.0) - m_DataProvider.GetTimeForFrame(frame)).TotalMilliseconds);
        }

        /// <summary>
        /// When the date came from the light-curve folder path, the folder details are read from
        /// FromLcPath with the label ".lc"; otherwise they come from the video path. The OWC/Occult
        /// event and prediction blocks are written first, whenever those objects exist.
        /// </summary>
        private string FormatEventDetails()
        {
            Bralador.Model.Helpers.OccultationEventIdentity identity = m_EventIdentity;
            Bralador.Model.Helpers.VideoPathInfo folder = identity.DateSource == Bralador.Model.Helpers.EventIdentitySource.LightCurveFolderPath
                ? identity.FromLcPath
                : identity.FromVideoPath;
            string folderKind = identity.DateSource == Bralador.Model.Helpers.EventIdentitySource.LightCurveFolderPath
                ? ".lc"
                : "video";
            string text = string.Empty;

            if (m_OwcEvent != null)
            {
                text += FormatDetailLine(
                            m_OwcEvent.IsFromOccult ? "Occult event" : "OWC event",
                            string.Format("{0} occults {1}", m_OwcEvent.Asteroid, m_OwcEvent.Star))
                      + FormatDetailLine("  time", m_OwcEvent.Time + " UT")
                      + FormatDetailLine("  id", m_OwcEvent.Id);
            }
            if (m_Prediction != null)
            {
                text += FormatDetailLine("Prediction", m_Prediction.ToString())
                      + FormatDetailLine("  time", m_Prediction.EventTimeUtc.ToString("yyyy-MM-dd HH:mm:ss") + " UT")
                      + FormatDetailLine("  distance", m_Prediction.DistanceAU.ToString("0.0000") + " AU")
                      + FormatDetailLine("  shadow speed", m_Prediction.ShadowSpeedKmPerSec.ToString("0.00") + " km/s")
                      + FormatDetailLine("  diameter", m_Prediction.AsteroidDiameterKm.ToString("0.0") + " km")
                      + FormatDetailLine("  star diameter", m_Prediction.StarDiameterMas > 0.0 ? m_Prediction.StarDiameterMas.ToString("0.000") + " mas" : "-")
                      + FormatDetailLine("  max duration", m_Prediction.MaxDurationSec.ToString("0.00") + " s")
                      + FormatShadowOnEarth();
            }

            string eventName = Bralador.Model.Helpers.OccultationObjectNames.FormatEvent(
                identity.BestAsteroidNumber,
                identity.BestAsteroidName,
                identity.BestStarName);
            // With neither an event name nor a date, only the frame rows follow. Both return paths
            // end with the same frame rows and blank line.
            if (eventName.Length == 0 && identity.EventDate == null)
            {
                return text + FormatFrameDetails() + "\r\n";
            }

            text += FormatDetailLine("Event", eventName.Length > 0 ? eventName : "-");
            if (eventName.Length > 0)
            {
                text += FormatDetailLine("  from", DescribeSource(identity.AsteroidSource));
            }
            if (identity.EventDate.HasValue)
            {
                // The date's source is labelled ".lc file name" when the date came from the
                // light-curve file name. Otherwise the chosen folder's DateFromFileName decides
                // between "file name" and "folder".
                text += FormatDetailLine(
                    "Date",
                    string.Format(
                        "{0:yyyy-MM-dd} ({1})",
                        identity.EventDate.Value,
                        identity.DateSource == Bralador.Model.Helpers.EventIdentitySource.LightCurveFileName
                            ? ".lc file name"
                            : folder.DateFromFileName ? folderKind + " file name" : folderKind + " folder"));
            }
            // The local start time comes from the folder details, so it is only shown when the
            // date came from a path and that path held a time.
            if (identity.DateSource == Bralador.Model.Helpers.EventIdentitySource.VideoPath
                || identity.DateSource == Bralador.Model.Helpers.EventIdentitySource.LightCurveFolderPath)
            {
                if (folder.LocalTime.HasValue)
                {
                    text += FormatDetailLine("  started", folder.LocalTime.Value.ToString("hh\\:mm\\:ss") + " local");
                }
            }

            Bralador.Model.Helpers.LcFileNameInfo fileName = identity.FromLcFileName;
            // Only a matched light-curve file name adds the reporter row, and the
            // positive/negative wording is added only when the name carried it.
            if (fileName.Matched)
            {
                text += FormatDetailLine(
                    "Reported",
                    fileName.IsPositive.HasValue
                        ? string.Format("{0}, by {1}", fileName.IsPositive.Value ? "positive" : "negative", fileName.Observer)
                        : "by " + fileName.Observer);
            }

            return text + FormatFrameDetails() + "\r\n";
        }

        /// <summary>
        /// Counts frames inclusively, so frames 100 to 200 make 101. The duration is the mean
        /// spacing across the span: 4 s between those two frames gives 4000/100 = 40.0 ms. A
        /// MinValue time, or times that do not increase, leave "-".
        /// </summary>
        private string FormatFrameDetails()
        {
            int totalFrames = m_MaxFrame - m_MinFrame + 1;
            string frameDuration = "-";
            if (m_MaxFrame > m_MinFrame)
            {
                DateTime first = m_DataProvider.GetTimeForFrame(m_MinFrame);
                DateTime last = m_DataProvider.GetTimeForFrame(m_MaxFrame);
                if (first != DateTime.MinValue && last != DateTime.MinValue && last > first)
                {
                    frameDuration = ((last - first).TotalMilliseconds / (m_MaxFrame - m_MinFrame)).ToString("0.0") + " ms";
                }
            }

            return FormatDetailLine("Total Frames", totalFrames.ToString())
                 + FormatDetailLine("Frame Duration", frameDuration);
        }

        /// <summary>
        /// Maps each identity source to a short label. Any source not listed here shows as "-".
        /// </summary>
        private static string DescribeSource(Bralador.Model.Helpers.EventIdentitySource source)
        {
            switch (source)
            {
                case Bralador.Model.Helpers.EventIdentitySource.LightCurveFilePath: return ".lc file";
                case Bralador.Model.Helpers.EventIdentitySource.LightCurveFileName: return ".lc file name";
                case Bralador.Model.Helpers.EventIdentitySource.LightCurveFolderPath: return ".lc folder";
                case Bralador.Model.Helpers.EventIdentitySource.VideoPath: return "video path";
                default: return "-";
            }
        }

        /// <summary>
        /// The delay is looked up only while the status field still equals DELAYS_NOT_APPLIED and a
        /// camera model is set. In every other case the method returns false with delay 0. The
        /// integration passed on is at least 1.
        /// </summary>
        private bool TryGetTotaDelay(double frame, out double delay)
        {
            delay = 0.0;
            string cameraModel = m_Settings.CameraModel;
            if (m_InstrumentalDelayStatus != DELAYS_NOT_APPLIED || string.IsNullOrEmpty(cameraModel))
            {
                return false;
            }

            // The integration is the one the light curve itself reported, not
            // whatever happens to be selected in the UI.
            return m_DataProvider.TryGetInstrumentalDelay(
                cameraModel,
                Math.Max(1, ReportedIntegration),
                frame,
                out delay);
        }

        /// <summary>
        /// The delay in seconds becomes ticks by multiplying by 1e7 and rounding, so 0.0334 s
        /// becomes 334000 ticks. That shift is added to the frame time; with no delay, the raw time
        /// is returned.
        /// </summary>
        private DateTime TimeOfFrame(double frame)
        {
            DateTime time = m_DataProvider.GetTimeForFrame(frame);
            double delay;
            return TryGetTotaDelay(frame, out delay)
                ? Shifted(time, TimeSpan.FromTicks((long)Math.Round(delay * 1e7)))
                : time;
        }

        private static DateTime Shifted(DateTime time, TimeSpan shift)
        {
            // MinValue is returned untouched so the no-time marker survives any shift.
            if (time == DateTime.MinValue)
            {
                return time;
            }

            // A shift past the limits of representable time would overflow the
            // DateTime it is applied to; MinValue already means "no time for
            // this frame".
            if (shift.Ticks < 0 && time.Ticks < -shift.Ticks)
            {
                return DateTime.MinValue;
            }
            // A positive shift that would pass the last representable tick is clamped to MaxValue,
            // matching the MinValue clamp for negative shifts.
            if (shift.Ticks > 0 && DateTime.MaxValue.Ticks - time.Ticks < shift.Ticks)
            {
                return DateTime.MaxValue;
            }

            return time + shift;
        }

        /// <summary>
        /// Uses the fitted D frame when the fit succeeded, otherwise the middle of the frame range;
        /// frames 100 to 301 give 200.5.
        /// </summary>
        private double DelayFrame
        {
            get
            {
                return CurrentFit != null && CurrentFit.Success ? DFrame : (m_MinFrame + m_MaxFrame) / 2.0;
            }
        }

        /// <summary>
        /// Picks the first status that applies: a delay available from TryGetTotaDelay, then a
        /// non-null rolling-corrections status, then the stored status text, with "Unknown" when
        /// that text is empty.
        /// </summary>
        private string InstrumentalDelayStatusText
        {
            get
            {
                double delay;
                if (TryGetTotaDelay(DelayFrame, out delay))
                {
                    return "ID: Applied by TOTA";
                }

                string rolling = RollingCorrectionsStatus;
                if (rolling != null)
                {
                    return "ID: " + rolling;
                }

                return "ID: " + (m_InstrumentalDelayStatus.Length > 0 ? m_InstrumentalDelayStatus : "Unknown");
            }
        }
    }
}
