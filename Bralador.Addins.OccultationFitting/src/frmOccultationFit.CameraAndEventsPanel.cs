/*
 * Turns the light curve's camera and timing state into text and controls on the fit window, and
 * builds the strip of event buttons under the chart. The status bar, the fit log and the report
 * all take their wording from the same two properties: RollingCorrectionsStatus, which decides
 * whether a correction can be described, and RollingCorrectionsDetails, which spells it out. A
 * change of camera goes through AutoSelectCamera or a choice by hand into OnCameraChanged. That
 * method saves the choice against the file and counts it toward offering auto-selection, then
 * refreshes the status, results and chart. The m_SelectingCamera flag, shared between these
 * methods, tells an automatic change from one made by hand.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Config;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using ZedGraph;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
        /// <summary>
        /// Fills only the report's shutter and rolling-correction fields; without processing data
        /// the report is left as it is. A ShutterType other than 1 or 2 leaves Shutter unset.
        /// </summary>
        private void FillShutterTiming(TotaReport report)
        {
            if (m_Processing == null)
                return;

            if (m_Processing.ShutterType == 1)  // Global
                report.Shutter = "Global";
            else if (m_Processing.ShutterType == 2)  // Rolling
                report.Shutter = "Rolling";

            // With no usable correction (status null), none of the correction, delay or readout
            // fields below are written.
            if (RollingCorrectionsStatus == null)
                return;

            switch (m_Processing.RollingCorrections)
            {
                case BraladorConfig.RollingShutterCorrections.LineDelay:
                    report.RollingCorrections = "LineDelay";
                    break;
                case BraladorConfig.RollingShutterCorrections.TotalTimingCorrection:
                    report.RollingCorrections = "TotalTimingCorrection";
                    break;
                case BraladorConfig.RollingShutterCorrections.CombinedLineDelay:
                    report.RollingCorrections = "CombinedLineDelay";
                    break;
                case BraladorConfig.RollingShutterCorrections.SeparateLineDelay:
                    report.RollingCorrections = "SeparateLineDelay";
                    break;
                case BraladorConfig.RollingShutterCorrections.FrameCenter:
                    report.RollingCorrections = "FrameCenter";
                    break;
                // TruncatedFrame is reported under the name "ReadoutCorrection", matching its
                // status and detail wording.
                case BraladorConfig.RollingShutterCorrections.TruncatedFrame:
                    report.RollingCorrections = "ReadoutCorrection";
                    break;
            }

            // One value serves two modes: in TruncatedFrame the LineDelayMs value is the readout
            // correction, so it goes to ReadoutCorrectionMs and LineDelayMs stays unset.
            if (m_Processing.RollingCorrections == BraladorConfig.RollingShutterCorrections.TruncatedFrame)
                report.ReadoutCorrectionMs = m_Processing.LineDelayMs;
            else
                report.LineDelayMs = m_Processing.LineDelayMs;
            report.TotalTimingCorrectionMs = m_Processing.TotalTimingCorrectionMs;
            report.StarLine = m_Processing.StarLine;
            report.FrameHeight = m_Processing.FrameHeight;
            // Readout time and error are reported only together, and only when a positive error
            // exists.
            if (m_Processing.ReadoutErrorMs > 0)
            {
                report.ReadoutTimeMs = m_Processing.ReadoutTimeMs;
                report.ReadoutErrorMs = m_Processing.ReadoutErrorMs;
            }
        }
        /// <summary>
        /// Null means there is no correction to describe: no processing data, or the value the
        /// current mode depends on is missing. RollingCorrectionsDetails and FillShutterTiming rely
        /// on this null check before they read those values.
        /// </summary>
        private string RollingCorrectionsStatus
        {
            get
            {
                if (m_Processing == null)
                    return null;

                switch (m_Processing.RollingCorrections)
                {
                    case BraladorConfig.RollingShutterCorrections.LineDelay:
                        return m_Processing.LineDelayMs == null ? null : LINE_DELAY_APPLIED;
                    case BraladorConfig.RollingShutterCorrections.TruncatedFrame:
                        // TruncatedFrame has two outcomes: a readout correction when a line delay
                        // exists, otherwise the readout time counted in the errors, but only when
                        // that error is positive.
                        if (m_Processing.LineDelayMs == null)
                            return m_Processing.ReadoutErrorMs > 0 ? FRAME_READOUT_TIME_IN_ERRORS : null;
                        return READOUT_CORRECTION_APPLIED;
                    case BraladorConfig.RollingShutterCorrections.TotalTimingCorrection:
                        return m_Processing.AcquisitionDelayMs == null ? null : TOTAL_TIMING_CORRECTION_APPLIED;
                    case BraladorConfig.RollingShutterCorrections.CombinedLineDelay:
                        return m_Processing.AcquisitionDelayMs == null ? null : ACQUISITION_DELAY_AT_STAR_LINE_APPLIED;
                    case BraladorConfig.RollingShutterCorrections.SeparateLineDelay:
                        return m_Processing.AcquisitionDelayMs == null ? null : ACQUISITION_AND_LINE_DELAY_APPLIED;
                    case BraladorConfig.RollingShutterCorrections.FrameCenter:
                        return m_Processing.AcquisitionDelayMs == null ? null : FRAME_CENTER_CORRECTION_APPLIED;
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// Relies on RollingCorrectionsStatus being non-null, which guarantees that each .Value
        /// read below has a value. For example, LineDelay needs LineDelayMs, and the
        /// acquisition-delay modes need AcquisitionDelayMs.
        /// </summary>
        private string RollingCorrectionsDetails
        {
            get
            {
                if (RollingCorrectionsStatus == null)
                    return null;

                LightCurveProcessing p = m_Processing;
                string starLine = LightCurveProcessing.StarLineText(p.StarLine, p.FrameHeight);
                string starLineSuffix = starLine != null ? " (" + starLine + ")" : string.Empty;
                // Milliseconds are always written with a dot and three decimals, whatever the
                // user's culture, e.g. 12.5 gives "12.500 ms".
                Func<double, string> ms = v => string.Format(CultureInfo.InvariantCulture, "{0:0.000} ms", v);
                // The clock-correction suffix is built for every mode but LineDelay. Only
                // FrameCenter, SeparateLineDelay and the default case append it;
                // TotalTimingCorrection and TruncatedFrame leave it out.
                string reference = p.RollingCorrections != BraladorConfig.RollingShutterCorrections.LineDelay && p.ReferenceTimeToUtcOffsetMs.HasValue
                    ? ", " + p.ClockCorrectionName + " " + ms(p.ReferenceTimeToUtcOffsetMs.Value)
                    : string.Empty;

                switch (p.RollingCorrections)
                {
                    case BraladorConfig.RollingShutterCorrections.LineDelay:
                        return "Line Delay " + ms(p.LineDelayMs.Value) + starLineSuffix;
                    case BraladorConfig.RollingShutterCorrections.TruncatedFrame:
                        // Reached with a null line delay only when ReadoutErrorMs is positive,
                        // because the status is null otherwise; the readout time falls back to 0
                        // when missing.
                        if (p.LineDelayMs == null)
                        {
                            return "Frame Readout Time " + ms(p.ReadoutTimeMs ?? 0)
                                + " (±" + string.Format(CultureInfo.InvariantCulture, "{0:0.0}", p.ReadoutErrorMs) + " ms in the D and R errors"
                                + (starLine != null ? ", " + starLine : string.Empty) + ")";
                        }
                        return "Readout Correction " + ms(p.LineDelayMs.Value) + starLineSuffix;
                    case BraladorConfig.RollingShutterCorrections.TotalTimingCorrection:
                        return "Total Timing Correction " + ms(p.AcquisitionDelayMs.Value) + starLineSuffix;
                    case BraladorConfig.RollingShutterCorrections.FrameCenter:
                        return "Acquisition Delay at the Frame Center " + ms(p.AcquisitionDelayMs.Value) + reference
                            + (p.ReadoutTimeMs.HasValue
                                ? ", Frame Readout Time " + ms(p.ReadoutTimeMs.Value)
                                    + " (star's line ±" + string.Format(CultureInfo.InvariantCulture, "{0:0.0}", p.ReadoutErrorMs) + " ms"
                                    + (starLine != null ? ", " + starLine : string.Empty) + ", in the D and R errors)"
                                : string.Empty);
                    case BraladorConfig.RollingShutterCorrections.SeparateLineDelay:
                        // Example: AcquisitionDelayMs 12.5 and LineDelayMs 0.03 give "Acquisition
                        // Delay 12.530 ms less Line Delay 0.030 ms", so the first figure is the
                        // sum of the two.
                        if (p.LineDelayMs == null)
                            return "Acquisition & Line Delay " + ms(p.AcquisitionDelayMs.Value) + starLineSuffix + reference;
                        return "Acquisition Delay " + ms(p.AcquisitionDelayMs.Value + p.LineDelayMs.Value) + " less Line Delay "
                            + ms(p.LineDelayMs.Value) + starLineSuffix + reference;
                    // CombinedLineDelay lands here; its status already required
                    // AcquisitionDelayMs.
                    default:
                        return "Acquisition Delay at the star's line " + ms(p.AcquisitionDelayMs.Value) + starLineSuffix + reference;
                }
            }
        }

        /// <summary>
        /// An exact, case-sensitive match against the known "applied" texts. Any other text, null
        /// included, counts as not applied and turns the status red.
        /// </summary>
        private static bool IsDelayStatusApplied(string statusText)
        {
            return statusText == "ID: Applied"
                || statusText == "ID: Not Required"
                || statusText == "ID: Acquisition Delay Applied"
                || statusText == "ID: Applied by TOTA"
                || statusText == "ID: Line Delay Applied"
                || statusText == "ID: Total Timing Correction Applied"
                || statusText == "ID: Acquisition & Line Delay Applied"
                || statusText == "ID: Frame Center Correction Applied"
                || statusText == "ID: Acquisition Delay Applied (Star's Line)"
                || statusText == "ID: Readout Correction Applied"
                || statusText == "ID: Frame Readout Time in Errors";
        }

        /// <summary>
        /// Refreshes the status-bar label, its tooltip and the X axis title together, so all three
        /// agree on whether times are corrected.
        /// </summary>
        private void UpdateInstrumentalDelayStatus()
        {
            string text = InstrumentalDelayStatusText;
            bool timesApplied = IsDelayStatusApplied(text);
            tsslDelayStatus.Text = text;
            tsslDelayStatus.ForeColor = timesApplied ? Color.Green : Color.Red;

            ssStatus.ShowItemToolTips = true;
            // The text must begin with the four-character "ID: " prefix, which Substring strips; a
            // shorter text would throw here. Details and the unmatched-camera note are added only
            // when they exist.
            tsslDelayStatus.ToolTipText = "Instrumental Delay (ID): " + text.Substring("ID: ".Length) +
                (RollingCorrectionsDetails != null ? "\r\n" + RollingCorrectionsDetails : string.Empty) +
                (UnmatchedCameraNote != null ? "\r\n\r\n" + UnmatchedCameraNote : string.Empty);

            // The axis title warns when the plotted UT has no instrumental delays applied.
            zgcChart.GraphPane.XAxis.Title.Text = timesApplied ? "UT" : "UT (uncorrected)";
        }

        /// <summary>
        /// Non-null only when delays are not applied because the camera recorded in the file
        /// matched none with known delays. The fit log and tooltip then tell the user to pick one.
        /// </summary>
        private string UnmatchedCameraNote
        {
            get
            {
                if (m_InstrumentalDelayStatus != DELAYS_NOT_APPLIED ||
                    !m_Settings.UnmatchedRecordedCameraSelected)
                    return null;

                return "The camera '" + m_Settings.CameraModel +
                    "' named in the light curve file doesn't exactly match any camera with known delays" +
                    " - the instrumental delays could not be applied. Choose the camera from the list.";
            }
        }

        /// <summary>
        /// Selects the camera named in the 'Auto-select ID camera' setting -
        /// only when the file leaves the choice open and no camera is already
        /// chosen or remembered for it.
        /// </summary>
        private void AutoSelectCamera()
        {
            // A missing host or setting reads as an empty name. Nothing is selected when the file
            // fixes the camera, a camera is already set, or one is remembered for this light
            // curve.
            string name = (OwcHost != null && OwcHost.TotaAutoSelectCamera != null) ? OwcHost.TotaAutoSelectCamera.Trim() : string.Empty;
            if (name.Length == 0 || !m_Settings.CameraCanBeChosen || m_Settings.CameraModel != null || m_RememberedCamera != null)
                return;

            // While selecting, the change is neither saved nor counted as a choice by hand.
            m_SelectingCamera = true;
            // The finally block clears the flag even if SelectCamera throws, so later changes by
            // hand are still saved and counted.
            try
            {
                // A null result means the named camera is not offered for this video system. The
                // note is kept for the fit log, where FormatProcessingDetails appends it.
                if (m_Settings.SelectCamera(name) != null)
                    m_CameraAutoSelected = true;
                else
                    m_AutoSelectCameraNote = string.Format("  Auto-select ID camera {0} is not one for {1} video - not selected.\r\n", name, m_DataProvider.VideoSystem);
            }
            finally
            {
                m_SelectingCamera = false;
            }
        }

        /// <summary>
        /// Saves the chosen camera against the light curve and recalculates what
        /// depends on it.
        /// </summary>
        private void OnCameraChanged()
        {
            // Changes made while AutoSelectCamera runs skip saving and counting, but still refresh
            // the display below.
            if (!m_SelectingCamera)
            {
                // A choice made by hand wins over the automatic one.
                m_CameraAutoSelected = false;
                m_AutoSelectCameraNote = null;

                // Loads any existing record so its other saved fields survive, and starts a new
                // one when none exists. A cleared camera is stored as an empty string, not null.
                TotaEventRecord saved = TotaEventStore.Load(m_DataProvider.FileName) ?? new TotaEventRecord();
                saved.SavedUtc = DateTime.UtcNow;
                saved.CameraModel = m_Settings.CameraModel ?? string.Empty;
                // A failed save is only reported in the status label; the choice still applies to
                // this session.
                if (!TotaEventStore.Save(m_DataProvider.FileName, saved))
                    lblProgressStatus.Text = "The camera can't be remembered for next time - the light curve isn't saved, or its folder can't be written to.";

                CountCameraChoice();
            }

            // The refresh runs for both automatic and manual changes: the status first, then
            // results if a fit exists, then the X origin, and the chart is redrawn only when
            // fitting in time.
            UpdateInstrumentalDelayStatus();

            if (CurrentFit != null)
                DisplayResults();

            UpdateXOrigin();
            if (m_FitInTime)
                DrawChart();

            zgcChart.Invalidate();
        }

        /// <summary>
        /// Counts the camera chosen by hand - the same choice two times running
        /// makes TOTA offer to select it automatically.
        /// </summary>
        private void CountCameraChoice()
        {
            // Counts at most one choice per window, and none for a light curve that already has a
            // remembered camera or when no host or settings store is available.
            string camera = m_Settings.CameraModel;
            if (m_CameraChoiceCounted || !string.IsNullOrEmpty(m_RememberedCamera) || camera == null ||
                OwcHost == null || SettingsProvider == null)
                return;

            // Set before the remaining checks, so later changes in this window are not counted
            // even if this one returns early.
            m_CameraChoiceCounted = true;

            if (!string.IsNullOrEmpty(OwcHost.TotaAutoSelectCamera))
                return; // Already automatic.

            TotaAddinSettings settings = TotaAddinSettings.Load(SettingsProvider);
            if (settings.AutoSelectCameraOffered)
                return;

            // Example: choosing 'A' sets LastChosenCamera to A with a count of 1; choosing 'a' on
            // the next light curve matches case-insensitively, raises the count to 2 and triggers
            // the offer. Choosing 'B' in between restarts the count at 1.
            if (string.Equals(settings.LastChosenCamera, camera, StringComparison.OrdinalIgnoreCase))
                settings.LastChosenCameraCount++;
            else
            {
                settings.LastChosenCamera = camera;
                settings.LastChosenCameraCount = 1;
            }

            bool offer = settings.LastChosenCameraCount >= 2;
            // The offer is marked as made and saved before the dialog appears, so it is shown only
            // once, whatever the answer.
            if (offer)
                settings.AutoSelectCameraOffered = true;
            settings.Save(SettingsProvider);

            // BeginInvoke defers the dialog until the current camera-change handling has finished.
            if (offer)
                BeginInvoke((Action)(() => OfferAutoSelectCamera(camera)));
        }

        private void OfferAutoSelectCamera(string camera)
        {
            // The dialog runs later through BeginInvoke, so the window may already be closed by
            // then.
            if (IsDisposed)
                return;

            DialogResult result = MessageBox.Show(this,
                "You have chosen the camera '" + camera + "' for two light curves in a row.\r\n\r\n" +
                "TOTA can remember this camera and select it automatically each time a camera needs to be selected for the"
                + " instrumental delays (analogue video whose times have no delays applied)."
                + " The Fit Log then says that the camera was selected automatically.\r\n\r\n" +
                "This is recommended when you use Bralador only for your own videos.\r\n\r\n" +
                "If you use Bralador/TOTA to review other observers' light curves, keep selecting the camera manually"
                + " - their cameras are different.\r\n\r\n" +
                "You can change this at any time in Settings > Analysis and Reporting > 'Auto-select ID camera'.\r\n\r\n" +
                "Select '" + camera + "' automatically from now on?",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // The default button is No, so only an explicit Yes stores the camera in the host's
            // settings.
            if (result != DialogResult.Yes)
                return;

            // A failure to store the setting is traced and shown in the status label, not thrown.
            try
            {
                OwcHost.SetTotaAutoSelectCamera(camera);
                lblProgressStatus.Text = string.Format("'{0}' will be selected automatically when a camera is to be chosen (Settings > Analysis and Reporting).", camera);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                lblProgressStatus.Text = "The camera couldn't be saved in Bralador's settings.";
            }
        }


        // Camera chosen by hand, or automatically by TOTA's 'Auto-select ID
        // camera' setting - a checker of the light curve can
        // see at a glance which of them chose it.
        private string CameraForFitLog
        {
            // A null CameraModel concatenates as empty, so only the suffix can remain.
            get { return m_Settings.CameraModel + (m_CameraAutoSelected ? " (selected automatically)" : string.Empty); }
        }
        /// <summary>
        /// Builds the processing block of the fit log, one padded line per item: delays, shutter,
        /// timing, camera and delay, binning, normalisation, fit unit, frame-time note and dropped
        /// frames. Optional items are skipped when they have no data, and the block ends with a
        /// blank line.
        /// </summary>
        private string FormatProcessingDetails()
		{
            string text = FormatDetailLine("Inst. delays", InstrumentalDelayStatusText);

            if (m_Processing != null && m_Processing.ShutterType != 0)
                text += FormatDetailLine("Shutter", m_Processing.ShutterType == 2 ? "Rolling" : "Global");

            if (RollingCorrectionsDetails != null)
                text += FormatDetailLine("Timing", RollingCorrectionsDetails);

			double totaDelay;
			// Three exclusive cases: delays found for this camera and integration, the unmatched
			// recorded camera, or a chosen camera without delays. The integration factor is shown
			// as at least x1.
			if (TryGetTotaDelay(DelayFrame, out totaDelay))
                text += FormatDetailLine("  camera", CameraForFitLog) +
                    FormatDetailLine("  delay", string.Format("{0:0.000} s (x{1})", totaDelay, Math.Max(1, ReportedIntegration)));
            else if (UnmatchedCameraNote != null)
                text += "  " + UnmatchedCameraNote + "\r\n";
            else if (m_InstrumentalDelayStatus == DELAYS_NOT_APPLIED && !string.IsNullOrEmpty(m_Settings.CameraModel))
                text += string.Format("  No delays for {0} at x{1}.\r\n",
                    CameraForFitLog, Math.Max(1, ReportedIntegration));

            if (m_AutoSelectCameraNote != null)
                text += m_AutoSelectCameraNote;

            if (m_Series != null)
            {
                string gaps = IntegrationDetector.IrregularFramesText(m_Series.DroppedFrames, m_Series.ExtraFrames);
                // The bin count is the number of fitted points; dropped or extra frames are
                // described only when IntegrationDetector reports them.
                text += FormatDetailLine("Binning", string.Format("{0} frames, {1} bins", m_Series.Interval, m_Points.Length) +
                    (gaps != null ? string.Format(" - along the exposures as recorded, {0}", gaps) : string.Empty));
            }

            if (m_NormalisedBy != null)
                // The method, so the astrometrist can say which is applied.
                text += FormatDetailLine("Normalised by", m_NormalisedBy) +
                    "  " + LightCurveNormalisation.NameOf(m_NormalisationMethod) + "\r\n" + NormalisationFadedText();

            // Fitting in frames always carries its reason on the next line; fitting in time shows
            // the point spacing through FormatSeconds.
            text += m_FitInTime
                ? FormatDetailLine("Fitted in", string.Format("time ({0} per point)", FormatSeconds(m_Unit)))
                : FormatDetailLine("Fitted in", "frames") +
                  string.Format("  {0}\r\n", m_FitInFramesReason);

            // The frame-times note applies only to fits in time, so it is left out when fitting in
            // frames.
            if (m_FitInTime && m_Processing != null && !string.IsNullOrEmpty(m_Processing.FrameTimesNote))
                text += "  " + m_Processing.FrameTimesNote + "\r\n";

            if (m_DroppedFrames != null)
				text += FormatDetailLine("Dropped frames", m_DroppedFrames.Summary());

			return text + "\r\n";
		}

        /// <summary>
        /// Notes where nothing was recorded next to the D or R position (a
        /// dropped frame?). Empty unless there is a successful fit in time.
        /// </summary>
        private string FormatEdgeGaps()
        {
            // A gap is present when its start is not NaN; its length is end minus start. For
            // example, a 0.04 s gap is written as "40.0 ms".
            if (!m_FitInTime || CurrentFit == null || !CurrentFit.Success)
                return string.Empty;

            string text = string.Empty;
            if (!double.IsNaN(CurrentFit.DGapStart))
                text += string.Format("  D is next to {0} nothing was\r\n  recorded in (a dropped frame?) -\r\n  its error bars take it in\r\n",
                    FormatSeconds(CurrentFit.DGapEnd - CurrentFit.DGapStart));
            if (!double.IsNaN(CurrentFit.RGapStart))
                text += string.Format("  R is next to {0} nothing was\r\n  recorded in (a dropped frame?) -\r\n  its error bars take it in\r\n",
                    FormatSeconds(CurrentFit.RGapEnd - CurrentFit.RGapStart));
            return text;
        }

        // ms below a second, s from a second up.
        private static string FormatSeconds(double seconds)
        {
            // Examples: 0.0334 gives "33.4 ms" and 1.5 gives "1.500 s". Unlike the timing details,
            // these use the current culture's decimal separator.
            return seconds < 1.0 ? string.Format("{0:0.0} ms", seconds * 1000) : string.Format("{0:0.000} s", seconds);
        }

        private string FormatMonteCarloDetails()
        {
            if (CurrentMonteCarlo == null)
                return string.Empty;

            // A failed run still gets a section header, holding only its failure reason.
            if (!CurrentMonteCarlo.Success)
                return "\r\n--- Monte Carlo ---\r\n" + CurrentMonteCarlo.FailureReason + "\r\n";

            OccultationMonteCarloResult r = CurrentMonteCarlo;
            // Half the 68% range, but never less than half a point.
            double dSigma = ToFrames(Math.Max(0.5 * m_Unit, (r.IngressFrameHigh68 - r.IngressFrameLow68) / 2));
            double rSigma = ToFrames(Math.Max(0.5 * m_Unit, (r.EgressFrameHigh68 - r.EgressFrameLow68) / 2));
            Func<double, double> frames = ToFrames;

            // The header shows how many trials succeeded out of all run, and the D/R correlation
            // line always comes last.
            return "\r\n" +
                   string.Format("--- Monte Carlo ({0}/{1} trials) ---\r\n", r.SuccessfulTrialCount, r.TrialCount) +

                   FormatDetailLine("Duration Precision", r.DurationPrecisionPercent.ToString("0") + "%") +
                   (r.ImpreciseTiming ? "  (imprecise: the D/R errors\r\n  are large against the\r\n  event's duration)\r\n" : string.Empty) +

                   FormatDetailLine("Ingress (D)", string.Format("{0:0.0} ± {1:0.0}", ToFrame(r.IngressFrameMedian), dSigma)) +
                   string.Format("  68%: [{0:0.0}, {1:0.0}]\r\n", ToFrame(r.IngressFrameLow68), ToFrame(r.IngressFrameHigh68)) +
                   string.Format("  95%: [{0:0.0}, {1:0.0}]\r\n", ToFrame(r.IngressFrameLow95), ToFrame(r.IngressFrameHigh95)) +

                   FormatDetailLine("Egress (R)", string.Format("{0:0.0} ± {1:0.0}", ToFrame(r.EgressFrameMedian), rSigma)) +
                   string.Format("  68%: [{0:0.0}, {1:0.0}]\r\n", ToFrame(r.EgressFrameLow68), ToFrame(r.EgressFrameHigh68)) +
                   string.Format("  95%: [{0:0.0}, {1:0.0}]\r\n", ToFrame(r.EgressFrameLow95), ToFrame(r.EgressFrameHigh95)) +

                   FormatDetailLine("Duration", frames(r.DurationMedian).ToString("0.0")) +
                   string.Format("  68%: [{0:0.0}, {1:0.0}]\r\n", frames(r.DurationLow68), frames(r.DurationHigh68)) +

                   FormatDetailLine("Depth", r.DepthMedian.ToString("0.0")) +
                   string.Format("  68%: [{0:0.0}, {1:0.0}]\r\n", r.DepthLow68, r.DepthHigh68) +

                   (CurrentFit.EdgeModel != OccultationEdgeModel.Step
                       ? FormatDetailLine(CurrentFit.EdgeModel == OccultationEdgeModel.Box ? "D width" : "D tau", frames(r.DWidthMedian).ToString("0.00")) +
                         string.Format("  68%: [{0:0.00}, {1:0.00}]\r\n", frames(r.DWidthLow68), frames(r.DWidthHigh68)) +
                         FormatDetailLine(CurrentFit.EdgeModel == OccultationEdgeModel.Box ? "R width" : "R tau", frames(r.RWidthMedian).ToString("0.00")) +
                         string.Format("  68%: [{0:0.00}, {1:0.00}]\r\n", frames(r.RWidthLow68), frames(r.RWidthHigh68)) +
                         (CurrentFit.EdgeModel == OccultationEdgeModel.Atmosphere
                             ? "  (precision assuming the\r\n  event details are right)\r\n"
                             : "  (precision assuming this\r\n  model - the Δχ² test above\r\n  says whether it's needed)\r\n")
                       : string.Empty) +

                   FormatDetailLine("D/R correlation", r.IngressEgressCorrelation.ToString("0.000"));
        }

        /// <summary>
        /// Infinity arises only from zero scatter, so it is labelled as such rather than printed as
        /// a number.
        /// </summary>
        private static string FormatSnr(double snr)
        {
            if (double.IsNaN(snr))
                return "-";
            if (double.IsPositiveInfinity(snr))
                return "∞ (zero scatter)";
            return snr.ToString("0.00");
        }

		/// <summary>
		/// Pads "label:" to 16 characters so the values line up. For example, "Shutter:" gets 8
		/// spaces; a label of 15 or more characters is not cut, and its value follows the colon
		/// directly.
		/// </summary>
		private static string FormatDetailLine(string label, string value)
		{
			return (label + ":").PadRight(16) + value + "\r\n";
		}

        private string NormalisationFadedText()
        {
            // Empty unless the light curve is normalised and some points were left out for fading.
            if (m_Processing == null || !m_Processing.IsNormalised || m_Processing.NormalisationFadedPoints <= 0)
                return string.Empty;

            string line = string.Format("  {0} data points left out: the star is below {1:0}%\r\n  of its usual light there\r\n",
                m_Processing.NormalisationFadedPoints, 25.0);
            if (m_Processing.NormalisationWarning != null)
                line += "  WARNING: " + m_Processing.NormalisationWarning + "\r\n";
            return line;
        }

        // Every event stays in the chart only with the box checked, and never
        // while zooming to one event.
        private bool ShowAllEvents
        {
            get { return m_CbxShowAllEvents != null && m_CbxShowAllEvents.Checked && !m_ZoomToOneEvent; }
        }

        /// <summary>
        /// The strip with 'Fit at Click' and the 'Event 1'...'Event 4' buttons,
        /// built in code.
        /// </summary>
        private void CreateEventsPanel()
        {
            // Built hidden; the panel, the show-all box and the per-event boxes are made visible
            // elsewhere.
            m_PnlEvents = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 29,
                Visible = false
            };

            m_FlowEvents = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                Padding = new Padding(4, 2, 4, 0)
            };
            m_CbxShowAllEvents = new CheckBox
            {
                Text = "Show all events",
                Checked = false,
                Visible = false,
                Dock = DockStyle.Right,
                AutoSize = false,
                CheckAlign = ContentAlignment.MiddleLeft,
                TextAlign = ContentAlignment.MiddleLeft
            };
            // Fixed width from the preferred size plus a margin, because AutoSize is off for a
            // docked box.
            m_CbxShowAllEvents.Width = m_CbxShowAllEvents.PreferredSize.Width + 8;
            m_PnlEvents.Controls.Add(m_CbxShowAllEvents);
            m_PnlEvents.Controls.Add(m_FlowEvents);
            // WinForms docks controls from the back of the z-order forward. Bringing the fill
            // panel to the front makes it dock last, so it takes only the space the right-docked
            // checkbox leaves.
            m_FlowEvents.BringToFront();

            m_BtnFitAtClick = new CheckBox
            {
                Appearance = Appearance.Button,
                Text = "Fit at Click",
                AutoSize = true,
                Margin = new Padding(0, 1, 8, 0),
                Enabled = false
            };
            m_CbxSeparateDips = new CheckBox
            {
                AutoSize = true,
                Margin = new Padding(4, 5, 8, 0),
                Visible = false
            };
            m_FlowEvents.Controls.Add(m_BtnFitAtClick);

            for (int idx = 0; idx < 4; idx++)
            {
                // Copies the loop counter so each handler keeps its own button number instead of
                // sharing the final one.
                int index = idx;
                FlowLayoutPanel box = new FlowLayoutPanel
                {
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    WrapContents = false,
                    Margin = new Padding(0, 0, 2, 0),
                    Padding = new Padding(0),
                    Visible = false
                };
                CheckBox button = new CheckBox
                {
                    Appearance = Appearance.Button,
                    AutoCheck = false,
                    Text = "Event " + (index + 1),
                    AutoSize = true,
                    Margin = new Padding(0)
                };
                StyleEventButton(button);
                Button delete = new Button
                {
                    Text = "×",
                    Width = RECENTER_BUTTON_SIZE,
                    Height = button.PreferredSize.Height,
                    Margin = new Padding(0),
                    Visible = false
                };

                button.Click += delegate
                {
                    if (m_UpdatingEventsPanel)
                        return;

                    // In the wide-star mode the first two buttons pick a star: index 0 passes
                    // false and index 1 passes true. The others do nothing there.
                    if (ActiveWide != null)
                    {
                        if (index < 2)
                            SelectStar(index == 1);
                    }
                    else if (index < m_Events.Count && m_Events[index] != m_Current)
                    {
                        // The chart range is kept only while SelectEvent runs with 'Show all
                        // events' on; finally resets it even if selection throws.
                        m_KeepChartRange = ShowAllEvents;
                        try
                        {
                            SelectEvent(m_Events[index]);
                        }
                        finally
                        {
                            m_KeepChartRange = false;
                        }
                    }
                };

                delete.Click += delegate
                {
                    DeleteEvent(index);
                };

                box.Controls.Add(button);
                box.Controls.Add(delete);
                m_EventButtons.Add(button);
                m_EventDeleteButtons.Add(delete);
                m_EventBoxes.Add(box);
                m_FlowEvents.Controls.Add(box);
            }

            m_FlowEvents.Controls.Add(m_CbxSeparateDips);

            m_CbxShowAllEvents.CheckedChanged += delegate
            {
                if (m_UpdatingEventsPanel)
                    return;

                // The setting is saved at once; the zoom is redone only when a successful fit
                // exists to zoom to.
                TotaAddinSettings settings = TotaAddinSettings.Load(SettingsProvider);
                settings.ShowAllEvents = m_CbxShowAllEvents.Checked;
                settings.Save(SettingsProvider);

                if (CurrentFit != null && CurrentFit.Success)
                    ZoomToEvent();
            };

            m_EventsToolTip = new ToolTip { AutoPopDelay = 15000 };
            m_EventsToolTip.SetToolTip(m_CbxShowAllEvents, "Keep every event in the chart, whichever\nevent is chosen.");
            m_EventsToolTip.SetToolTip(m_BtnFitAtClick,
                "Press, then click on a dip in the light curve\n" +
                "to fit an event there - or drag over the frames\n" +
                "the event is in, to fit an event within them only.\n" +
                "With 4 events, the new one takes Event 4's place.");
            m_EventsToolTip.SetToolTip(m_CbxSeparateDips,
                "The star is back at its full light for a while\n" +
                "inside the event. Untick to fit it as one event.");
            foreach (Button deleteButton in m_EventDeleteButtons)
                m_EventsToolTip.SetToolTip(deleteButton,
                    "Delete this event. From then on the other events\n" +
                    "are kept as they are - the Autofinder looks for no\n" +
                    "new ones until the fit window is opened again.");

            m_BtnFitAtClick.CheckedChanged += delegate
            {
                // One action on the chart at a time - arming one switches
                // the other off.
                if (m_BtnFitAtClick.Checked && m_DoubleStarArmed)
                {
                    m_DoubleStarArmed = false;
                    UpdateDoubleStarControls();
                }

                bool picking = m_BtnFitAtClick.Checked || m_DoubleStarArmed;
                // Panning is off while either pick mode is armed, so clicks and drags reach the
                // pick. Any half-made drag selection is cleared on each change.
                zgcChart.IsEnableVPan = zgcChart.IsEnableHPan = !picking;
                zgcChart.Cursor = ChartCursor;
                ClearDragSelection();
                UpdateDoubleStarControls();
            };

            m_CbxSeparateDips.CheckedChanged += delegate
            {
                if (m_UpdatingEventsPanel)
                    return;

                // Each change of the box starts a new fit; changes made while the panel is being
                // updated are ignored.
                m_FitDipsSeparately = m_CbxSeparateDips.Checked;
                RunFit();
            };

            pnlChartContainer.Controls.Add(m_PnlEvents);
            // Placed at child index 1 among the chart container's controls, which sets its z-order
            // there and so its docking order.
            pnlChartContainer.Controls.SetChildIndex(m_PnlEvents, 1);
        }

        /// <summary>
        /// Flat buttons in the BraladorLook look, with the fit colour as a ring round the
        /// current event - so which button is which event is plain on every screen.
        /// </summary>
        private void StyleEventButton(CheckBox button)
        {
            bool look = BraladorLook.IsApplied;
            button.FlatStyle = FlatStyle.Flat;
            button.UseVisualStyleBackColor = false;
            button.BackColor = look ? BraladorLook.Steel.Band : SystemColors.Control;
            button.FlatAppearance.BorderSize = 0;
            button.FlatAppearance.MouseOverBackColor = look ? BraladorLook.Steel.Highlight : SystemColors.ControlLight;
            button.FlatAppearance.MouseDownBackColor = look ? BraladorLook.Steel.BandEdge : SystemColors.ControlDark;
            button.FlatAppearance.CheckedBackColor = look ? BraladorLook.Steel.Highlight : SystemColors.ControlLight;

            button.Paint += delegate (object sender, PaintEventArgs e)
            {
                // The current event gets a two-pixel ring in the fit colour, the others one pixel
                // in the other-fit colour. Each inner pass is inset by one pixel on every side.
                int ring = button.Checked ? 2 : 1;
                using (Pen pen = new Pen(button.Checked ? m_FitColor : m_OtherFitColor))
                    for (int i = 0; i < ring; i++)
                        e.Graphics.DrawRectangle(pen, i, i, button.Width - 1 - 2 * i, button.Height - 1 - 2 * i);
            };
            // Repaints on each check change so the ring follows the current event.
            button.CheckedChanged += delegate { button.Invalidate(); };
        }

        private Cursor ChartCursor
        {
            get
            {
                // While the hints are shown, their own cursor comes first.
                if (m_Hints != null)
                    return m_HintCursor ?? ((m_Hints.Page == 0 ? !m_Hints.TimesComplete : !m_Hints.LevelsComplete)
                        ? FitAtClickCursor
                        : Cursors.Hand);

                return (m_BtnFitAtClick != null && m_BtnFitAtClick.Checked) || m_DoubleStarArmed
                    ? FitAtClickCursor
                    : Cursors.Hand;
            }
        }

        /// <summary>
        /// Fit at Click, the separate dips box and the delete buttons are
        /// enabled only when the event actions are, and no hints are shown.
        /// </summary>
        private void SetEventActionsEnabled(bool enabled)
        {
            // The requested state is stored even while hints block the controls.
            m_EventActionsEnabled = enabled;
            bool available = enabled && m_Hints == null;
            m_BtnFitAtClick.Enabled = available;
            m_CbxSeparateDips.Enabled = available;
            foreach (Button deleteButton in m_EventDeleteButtons)
                deleteButton.Enabled = available;
            // Disabling also unchecks Fit at Click, whose handler turns chart panning back on, and
            // disarms the double-star pick.
            if (!available)
            {
                m_BtnFitAtClick.Checked = false;
                if (m_DoubleStarArmed)
                    SetDoubleStarArmed(false);
            }
            UpdateDoubleStarControls();
        }

        /// <summary>
        /// The marker position described in frames, for the fit log.
        /// </summary>
        private string FormatEventFrames(OccultationEventFitResult fit)
        {
            // Rounds D up and R down so only whole frames inside the event are named. For example,
            // D at 101.3 and R at 148.7 give "frames 102-148".
            return string.Format("frames {0:0}-{1:0}", Math.Ceiling(ToFrame(fit.DPosition)), Math.Floor(ToFrame(fit.RPosition)));
		}
	}
}
