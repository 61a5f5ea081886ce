/*
 * A borderless dialog that collects the report's Additional Timing Corrections: an optional
 * uniform offset in seconds with a reason and, when the light curve was measured without its
 * acquisition-delay corrections, the acquisition delay and clock correction in ms. When those
 * corrections were already applied, they are listed read-only instead. The constructor lays out
 * every control at fixed positions and then sizes the group and the window to fit the help
 * caption. Styling is applied on Load, a FormClosing handler validates the entries and asks for
 * confirmation when no delay is left, and the caller reads Corrections and AcknowledgedMessage
 * after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Bralador.Model.Config;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting.Reporting
{
    /// <summary>
    /// Optional corrections for the report (Additional Timing Corrections): a uniform offset added to every reported time (TOTA: AdditionalTimeOffset,
    /// a missed leap second etc.). The acquisition-delay corrections entered when the light curve was measured are listed; when they are missing they are entered here.
    /// </summary>
    internal class frmTimingCorrections : Form
    {
        #region Win32 form dragging
        // A top-level form has no title bar: dragging its branded header does the job.
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        /// <summary>
        /// DragWindow calls ReleaseCapture and then sends WM_NCLBUTTONDOWN with HTCAPTION through
        /// this import, so Windows moves the borderless form with its own move loop.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        #endregion

        /// <summary>
        /// The check box drives UpdateEnabled: while it is unchecked, the offset controls are
        /// disabled and Corrections ignores the offset and the reason.
        /// </summary>
        private readonly CheckBox m_ChkOffset;
        private readonly NumericUpDown m_NudOffset;
        private readonly TextBox m_TbxOffsetReason;
        private readonly GroupBox m_GrpOffset;
        // Borderless in the house style: a red frame with its own red header, OK/Cancel at the bottom.
        private const int FRAME = 3;
        /// <summary>
        /// Used both for the header panel and in the ClientSize reflow, so the body keeps its full
        /// height below the header.
        /// </summary>
        private const int HEADER_HEIGHT = 40;
        private Button m_BtnOK;
        /// <summary>
        /// m_Captions and m_Helps are filled near the end of the constructor and read only by
        /// StyleAsReport, which runs on Load, after they are set.
        /// </summary>
        private Label[] m_Captions;
        private Label[] m_Helps;
        // Controls that stay enabled whatever the offset check box says.
        private readonly HashSet<Control> m_AlwaysEnabled = new HashSet<Control>();
        /// <summary>
        /// Fixed at construction. When it is false, the two delay text boxes and m_LblRequired are
        /// never created and stay null, so Corrections checks this flag and StyleAsReport checks
        /// for null before using them.
        /// </summary>
        private readonly bool m_DelaysMissing;
        private TextBox m_TbxAcquisitionDelay;
        private TextBox m_TbxReferenceTimeOffset;
        private Label m_LblRequired;

        /// <summary>
        /// corrections pre-fills the form and may be null. timing describes how the light curve was
        /// measured; when it is null, AccountedForLines yields no lines.
        /// </summary>
        public frmTimingCorrections(TotaReportTimingCorrections corrections, LightCurveProcessing timing = null)
        {
            bool windowsClockTiming = timing != null && timing.WindowsClockTimes;
            BraladorLook.TintFormOnLoad(this);
            Text = "Additional Timing Corrections";
            FormBorderStyle = FormBorderStyle.None;   // the report form's house style: a branded red header
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = frmSubmitReport.REPORT_RED;
            Padding = new Padding(FRAME);
            ClientSize = new Size(476, 508);   // reflowed below
            // Deferred to Load so that it runs after the constructor has added every control and
            // filled m_Captions and m_Helps.
            Load += (s, e) => StyleAsReport();

            // 20000 ms keeps the long tooltips on screen for 20 seconds.
            var tt = new ToolTip { AutoPopDelay = 20000 };

            // --- Offset (TOTA's AdditionalTimeOffset): added to every reported time.
            m_GrpOffset = new GroupBox { Text = string.Empty, Location = new Point(10, 8), Size = new Size(450, 242) };   // StyleAsReport recolours it
            m_ChkOffset = new CheckBox { Text = "Add an offset to every reported time", AutoSize = true, Location = new Point(12, 22) };
            var captionOffset = new Label { Text = "Offset (+/−):", AutoSize = true, Location = new Point(28, 53) };
            // Three decimals with a 0.001 step give millisecond resolution in seconds. The ±100000
            // range is also what ClampTo uses for pre-filled values.
            m_NudOffset = new NumericUpDown
            {
                Location = new Point(110, 50), Size = new Size(96, 20), DecimalPlaces = 3,
                Minimum = -100000, Maximum = 100000, Increment = 0.001m, TextAlign = HorizontalAlignment.Right
            };
            var labelSec = new Label { Text = "sec", AutoSize = true, Location = new Point(212, 53) };
            var captionReason = new Label { Text = "Reason:", AutoSize = true, Location = new Point(28, 82) };
            m_TbxOffsetReason = new TextBox { Location = new Point(110, 79), Size = new Size(326, 20) };

            // --- The acquisition-delay corrections:
            // REQUIRED here when the light curve was measured without them, otherwise shown for reference (read-only).
            m_DelaysMissing = frmSubmitReport.AcquisitionDelayMissing(timing);
            // Already applied - show them so the record is complete for the observer.
            var accountedFor = m_DelaysMissing ? new List<string>() : AccountedForLines(timing);
            // True when there is a timing block to show, either the entry boxes or at least one
            // accounted-for line. It decides the header's visibility, the help text and its
            // height, and the reason tooltip.
            bool reqTiming = m_DelaysMissing || accountedFor.Count > 0;
            var hdrTiming = new Label
            {
                AutoSize = true, Location = new Point(28, 108),
                Text = m_DelaysMissing
                    ? "Not entered when the light curve was measured - please enter them here"
                    : "Already accounted for (entered when the light curve was measured)",
                Visible = reqTiming
            };
            // Kept in m_AlwaysEnabled so UpdateEnabled leaves the timing block usable even when
            // the offset box is unchecked.
            m_AlwaysEnabled.Add(hdrTiming);
            var accountedControls = new List<Control>();
            // Each line sits 16 px below the previous one, starting at y=126; for example, three
            // lines go at 126, 142 and 158.
            for (int i = 0; i < accountedFor.Count; i++)
                accountedControls.Add(new Label { AutoSize = true, UseMnemonic = false, Location = new Point(44, 126 + 16 * i), Text = accountedFor[i] });
            var tmControls = new List<Control>();
            // Entry mode. accountedFor is empty here, so capA and capB are the only labels in
            // accountedControls.
            if (m_DelaysMissing)
            {
                var capA = new Label { AutoSize = true, Location = new Point(44, 130), Text = "Acquisition Delay:" };
                var capB = new Label { AutoSize = true, Location = new Point(44, 156), Text = timing.ClockCorrectionName + ":" };
                accountedControls.Add(capA);
                accountedControls.Add(capB);
                m_TbxAcquisitionDelay = new TextBox { Location = new Point(230, 127), Size = new Size(70, 20), TextAlign = HorizontalAlignment.Right };
                var unitA = new Label { Text = "ms (subtracted)", AutoSize = true, Location = new Point(306, 130) };
                m_TbxReferenceTimeOffset = new TextBox { Location = new Point(230, 153), Size = new Size(70, 20), TextAlign = HorizontalAlignment.Right };
                var unitB = new Label { Text = "ms (added; optional)", AutoSize = true, Location = new Point(306, 156) };
                // The asterisk is placed at capA's measured text width, so it follows the
                // caption's text directly.
                m_LblRequired = new Label { Text = "*", AutoSize = true, Location = new Point(44 + TextRenderer.MeasureText(capA.Text, Font).Width, 130) };
                tmControls.AddRange(new Control[] { m_TbxAcquisitionDelay, unitA, m_TbxReferenceTimeOffset, unitB, m_LblRequired });
                foreach (var c in tmControls) m_AlwaysEnabled.Add(c);
                tt.SetToolTip(m_LblRequired, "Required");
                tt.SetToolTip(m_TbxAcquisitionDelay,
                    "Required. As entered in Bralador when measuring: the camera's acquisition delay in ms (0 or more), subtracted from every time.");
                tt.SetToolTip(m_TbxReferenceTimeOffset,
                    "As entered in Bralador when measuring: the " + timing.ClockCorrectionName +
                    " in ms, added to every time (positive when the " + (timing.OtherTimestamping ? "reference clock" : "Windows clock") + " is behind UTC); leave empty for none.");
                // Pre-filled in the current culture's format; ParseMs later accepts either '.' or
                // ',' as the decimal separator.
                if (corrections != null)
                {
                    if (corrections.AcquisitionDelayMs.HasValue)
                        m_TbxAcquisitionDelay.Text = corrections.AcquisitionDelayMs.Value.ToString(CultureInfo.CurrentCulture);
                    if (corrections.ReferenceTimeToUtcOffsetMs.HasValue)
                        m_TbxReferenceTimeOffset.Text = corrections.ReferenceTimeToUtcOffsetMs.Value.ToString(CultureInfo.CurrentCulture);
                }
                // OK validates the boxes before the form closes.
                double? delayBefore = corrections?.AcquisitionDelayMs;   // closing without OK keeps this value
                // Runs on every close: OK, Cancel, the header's ✕ (which clicks Cancel) or any
                // other. On OK it validates first; then, if no acquisition delay would remain, it
                // asks for confirmation.
                FormClosing += (s, e) =>
                {
                    bool fromOk = DialogResult == DialogResult.OK;
                    // Invalid input cancels the close and clears DialogResult so the form stays
                    // open. ValidateDelays has already shown the message and focused the box.
                    if (fromOk && !ValidateDelays())
                    {
                        e.Cancel = true;
                        DialogResult = DialogResult.None;
                        return;
                    }
                    // Warn when the form closes leaving no Acquisition Delay.
                    if (fromOk ? ParseMs(m_TbxAcquisitionDelay) != null : delayBefore != null) return;
                    const string MSG =
                        "The light curve's times were taken from the recording PC's Windows clock, and no Acquisition Delay was entered when it was measured or here - the reported times have no Acquisition Delay applied and will be late by the camera's acquisition delay.\r\n\r\n" +
                        "Are you sure you want to report the times without an Acquisition Delay?";
                    // No is the default button. Yes stores the exact text in AcknowledgedMessage
                    // and lets the close go ahead.
                    if (MessageBox.Show(this, MSG, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                        AcknowledgedMessage = MSG;
                    else
                    {
                        // No cancels the close and returns the observer to the delay box.
                        e.Cancel = true;
                        DialogResult = DialogResult.None;
                        if (m_TbxAcquisitionDelay.CanFocus) m_TbxAcquisitionDelay.Focus();
                    }
                };
            }

            foreach (var c in accountedControls) m_AlwaysEnabled.Add(c);

            // The offset group grows with the caption.
            int accountedBottom = m_DelaysMissing ? 182 : (accountedFor.Count > 0 ? 126 + 16 * accountedFor.Count + 8 : 106);
            // The text depends on reqTiming. With a timing block shown, it narrows the offset to
            // late-found corrections; without one, it covers everything the video's own times
            // don't account for.
            var captionHelp = new Label
            {
                AutoSize = false, Location = new Point(28, accountedBottom), Size = new Size(410, 72), ForeColor = SystemColors.GrayText,
                Text = (reqTiming
                    ? "Only for a correction found after the light curve was measured: a missed leap second, a rolling shutter correction " +
                      "measured for the wrong line, etc. Added to every time: + when the recorded times were early, − when late (as the " +
                      (timing != null ? timing.ClockCorrectionName : "Windows Clock Correction") + ")."
                    : "Added to every D and R and to the recording's start and end: positive when the recorded times were early, " +
                      "negative (type a minus) when they were late. For what the video's own times don't account for: leap seconds, " +
                      "the Windows clock's offset from UTC, USB or other delays you have measured. Don't repeat the camera's delays TOTA applies.")
            };
            // The shorter text gets a shorter caption, and the group then ends 6 px below it; for
            // example, 166 + 62 + 6 gives a group height of 234.
            if (reqTiming) captionHelp.Height = 62;
            m_GrpOffset.Height = captionHelp.Bottom + 6;
            // hdrTiming is added in every case but is visible only when reqTiming is true.
            m_GrpOffset.Controls.AddRange(new Control[] { m_ChkOffset, captionOffset, m_NudOffset, labelSec, captionReason, m_TbxOffsetReason, hdrTiming, captionHelp });
            m_GrpOffset.Controls.AddRange(accountedControls.ToArray());
            m_GrpOffset.Controls.AddRange(tmControls.ToArray());
            // Toggling the check box re-enables or disables the offset controls at once.
            m_ChkOffset.CheckedChanged += (s, e) => UpdateEnabled();

            string sign = "Positive or negative: + when the recorded times were early (e.g. the Windows clock 0.12 s behind UTC: +0.120 s),\n" +
                          "- when they were late (e.g. the Windows clock 0.12 s ahead of UTC: -0.120 s). Type a minus sign before the value.";
            tt.SetToolTip(m_NudOffset, sign);
            tt.SetToolTip(captionOffset, sign);
            tt.SetToolTip(m_TbxOffsetReason, reqTiming
                ? "e.g. missed leap second; rolling shutter: correction measured for line 207, the star was on line 412 during the event"
                : "e.g. leap seconds, Windows clock 0.12 s behind UTC (NTP log), USB delay 8 ms (measured)");

            // --- OK / Cancel at the bottom, below the group; the window is reflowed to fit the caption.
            int buttonsTop = m_GrpOffset.Bottom + 12;
            // Buttons row (36) plus header plus the frame at top and bottom. For example, a group
            // ending at 8 + 234 = 242 gives buttonsTop 254 and a client height of 254 + 36 + 40 +
            // 6 = 336.
            ClientSize = new Size(476, buttonsTop + 36 + HEADER_HEIGHT + 2 * FRAME);

            // DialogResult.OK makes the button close the form, and FormClosing then validates
            // before the close completes.
            m_BtnOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(304, buttonsTop), Size = new Size(75, 25) };
            var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(385, buttonsTop), Size = new Size(75, 25) };
            m_Captions = new[] { captionOffset, labelSec, captionReason };
            m_Helps = new[] { captionHelp };

            // Fills what the top-docked header leaves inside the red padding, so the red frame
            // shows only around the edges.
            var body = new Panel { Dock = DockStyle.Fill, BackColor = SystemColors.Control };
            body.Controls.AddRange(new Control[] { m_GrpOffset, m_BtnOK, btnCancel });
            Controls.Add(body);
            var header = CreateHeader(btnCancel);
            Controls.Add(header);
            // Docking is laid out from the back of the z-order, so sending the header back lets it
            // claim the top strip first and the filled body takes the rest.
            header.SendToBack();
            // Enter presses OK and Esc presses Cancel, and both go through the same FormClosing
            // checks.
            AcceptButton = m_BtnOK;
            CancelButton = btnCancel;

            if (corrections != null)
            {
                // Only a non-zero offset checks the box; a stored zero leaves it unchecked. The
                // reason is copied either way.
                if (corrections.OffsetSeconds.HasValue && corrections.OffsetSeconds.Value != 0.0)
                {
                    m_ChkOffset.Checked = true;
                    // Setting Checked here already fires CheckedChanged, but ClampTo is still
                    // needed so that Value accepts an out-of-range stored offset.
                    m_NudOffset.Value = ClampTo(m_NudOffset, corrections.OffsetSeconds.Value);
                }
                m_TbxOffsetReason.Text = corrections.OffsetReason ?? string.Empty;
            }
            // Needed for the unchecked case, where CheckedChanged never fired and the offset
            // controls would otherwise start enabled.
            UpdateEnabled();
        }

        /// <summary>
        /// Null gives "none". The signed format has three sections and writes the minus sign as
        /// U+2212: 12.5 gives "+12.500 ms", −3 gives "−3.000 ms" and 0 gives "0.000 ms".
        /// </summary>
        private static string MsText(double? ms, bool signed)
        {
            if (ms == null) return "none";
            return string.Format(CultureInfo.CurrentCulture, signed ? "{0:+0.000;−0.000;0.000} ms" : "{0:0.000} ms", ms.Value);
        }

        /// <summary>
        /// The timing corrections already applied (entered when the light curve was measured),
        /// shown on the form so the record is complete for the observer.
        /// </summary>
        internal static List<string> AccountedForLines(LightCurveProcessing timing)
        {
            // Lines depend on the rolling-shutter mode, and only values that are set are listed.
            // Every mode except the two line-delay and readout ones lists nothing unless the times
            // came from the Windows clock and an acquisition delay is set.
            var lines = new List<string>();
            if (timing == null) return lines;
            // StarLineText may give null, in which case no "(star line)" suffix is appended to the
            // lines.
            string star = LightCurveProcessing.StarLineText(timing.StarLine, timing.FrameHeight);
            string at = star != null ? " (" + star + ")" : string.Empty;
            // Built once but added only in the modes that also list an acquisition delay.
            string clk = timing.ClockCorrectionName + ": " + MsText(timing.ReferenceTimeToUtcOffsetMs, true) + " (added)";
            switch (timing.RollingCorrections)
            {
                case BraladorConfig.RollingShutterCorrections.LineDelayOnly:
                    if (timing.LineDelayMs != null) lines.Add("Line Delay: " + MsText(timing.LineDelayMs, false) + at + " (added)");
                    break;
                case BraladorConfig.RollingShutterCorrections.ReadoutCorrection:
                    // A line delay is listed signed as a readout correction. Otherwise the mode
                    // falls back to the frame readout time, with ReadoutErrorMs formatted in the
                    // invariant culture.
                    if (timing.LineDelayMs != null) lines.Add("Readout Correction: " + MsText(timing.LineDelayMs, true) + at + " (added)");
                    else if (timing.ReadoutTimeMs != null)
                        lines.Add("Frame Readout Time: " + MsText(timing.ReadoutTimeMs, false) +
                            string.Format(CultureInfo.InvariantCulture, " (±{0:0.0} ms in the errors)", timing.ReadoutErrorMs) + at);
                    break;
                case BraladorConfig.RollingShutterCorrections.TotalTimingCorrection:
                    if (timing.WindowsClockTimes && timing.AcquisitionDelayMs != null) lines.Add("Total Timing Correction: " + MsText(timing.AcquisitionDelayMs, true) + at + " (subtracted)");
                    break;
                case BraladorConfig.RollingShutterCorrections.FrameLineAcquisitionDelayWithLineTiming:
                    if (timing.WindowsClockTimes && timing.AcquisitionDelayMs != null && timing.LineDelayMs != null)
                    {
                        // The listed acquisition delay is the sum of the two values: 20 and 3.5
                        // show "Acquisition Delay: 23.500 ms (subtracted)", followed by "Line
                        // Delay: 3.500 ms (added)".
                        lines.Add("Acquisition Delay: " + MsText(timing.AcquisitionDelayMs.Value + timing.LineDelayMs.Value, false) + " (subtracted)");
                        lines.Add("Line Delay: " + MsText(timing.LineDelayMs, false) + at + " (added)");
                        lines.Add(clk);
                    }
                    break;
                case BraladorConfig.RollingShutterCorrections.FrameLineAcquisitionDelay:
                    if (timing.WindowsClockTimes && timing.AcquisitionDelayMs != null)
                    {
                        lines.Add("Acquisition Delay at the star's line: " + MsText(timing.AcquisitionDelayMs, false) + at + " (subtracted)");
                        lines.Add(clk);
                    }
                    break;
                case BraladorConfig.RollingShutterCorrections.FrameCenterAcquisitionDelayAndReadout:
                    if (timing.WindowsClockTimes && timing.AcquisitionDelayMs != null)
                    {
                        lines.Add("Acquisition Delay at the Frame Center: " + MsText(timing.AcquisitionDelayMs, false) + " (subtracted)");
                        lines.Add(clk);
                        if (timing.ReadoutTimeMs != null)
                            lines.Add("Frame Readout Time: " + MsText(timing.ReadoutTimeMs, false) +
                                string.Format(CultureInfo.InvariantCulture, " (star's line ±{0:0.0} ms, in the errors)", timing.ReadoutErrorMs) + at);
                    }
                    break;
                // Any other mode lists just the acquisition delay and the clock correction, under
                // the same Windows-clock condition.
                default:
                    if (timing.WindowsClockTimes && timing.AcquisitionDelayMs != null)
                    {
                        lines.Add("Acquisition Delay: " + MsText(timing.AcquisitionDelayMs, false) + " (subtracted)");
                        lines.Add(clk);
                    }
                    break;
            }
            return lines;
        }

        /// <summary>
        /// cancel is the form's Cancel button. The ✕ label clicks it, so closing from the header
        /// takes the same DialogResult.Cancel and FormClosing path.
        /// </summary>
        private Panel CreateHeader(Button cancel)
        {
            var header = new Panel { Dock = DockStyle.Top, Height = HEADER_HEIGHT, BackColor = frmSubmitReport.REPORT_RED };
            var lblTitle = new Label
            {
                Text = "ADDITIONAL TIMING CORRECTIONS",
                Font = new Font(Font.FontFamily, 11, FontStyle.Bold),
                ForeColor = Color.White, BackColor = frmSubmitReport.REPORT_RED, AutoSize = true, UseMnemonic = false
            };
            lblTitle.Location = new Point(12, (HEADER_HEIGHT - lblTitle.PreferredHeight) / 2);
            // ClientSize is already final when this runs: 476 − 6 − 30 = 440 puts the 30 px label
            // flush with the right edge of the 470 px header inside the padding.
            var lblClose = new Label
            {
                Text = "✕", Font = new Font(Font.FontFamily, 11, FontStyle.Bold),
                ForeColor = Color.White, BackColor = frmSubmitReport.REPORT_RED,
                AutoSize = false, Size = new Size(30, HEADER_HEIGHT), TextAlign = ContentAlignment.MiddleCenter,
                Cursor = Cursors.Hand, Location = new Point(ClientSize.Width - 2 * FRAME - 30, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            lblClose.MouseEnter += (s, e) => lblClose.BackColor = frmSubmitReport.REPORT_RED_LIGHT;
            lblClose.MouseLeave += (s, e) => lblClose.BackColor = frmSubmitReport.REPORT_RED;
            lblClose.Click += (s, e) => cancel.PerformClick();
            header.Controls.AddRange(new Control[] { lblTitle, lblClose });
            // Dragging works from the header background and from the title; the ✕ label only
            // closes.
            header.MouseDown += DragWindow;
            lblTitle.MouseDown += DragWindow;
            return header;
        }

        /// <summary>
        /// Styles the form in the report's look: the group red, captions red+bold, hints grey, OK in red.
        /// </summary>
        private void StyleAsReport()
        {
            // Every group child is first reset to the form's font and ControlText, and only then
            // are the check box, captions and help restyled. Reversing that order would wipe out
            // the red bold captions.
            m_GrpOffset.ForeColor = frmSubmitReport.REPORT_RED_DEEP;
            foreach (Control c in m_GrpOffset.Controls)
            {
                c.ForeColor = SystemColors.ControlText;
                c.Font = Font;
            }
            m_ChkOffset.Font = new Font(Font, FontStyle.Bold);

            foreach (var lbl in m_Captions)
            {
                lbl.ForeColor = frmSubmitReport.REPORT_RED_DEEP;
                lbl.Font = new Font(Font, FontStyle.Bold);
            }
            foreach (var lbl in m_Helps)
                lbl.ForeColor = SystemColors.GrayText;
            if (m_LblRequired != null)
            {
                m_LblRequired.ForeColor = Color.Red;
                m_LblRequired.Font = new Font(Font, FontStyle.Bold);
            }

            // The primary action in the report's red, flat.
            m_BtnOK.FlatStyle = FlatStyle.Flat;
            m_BtnOK.UseVisualStyleBackColor = false;
            m_BtnOK.BackColor = frmSubmitReport.REPORT_RED;
            m_BtnOK.ForeColor = Color.White;
            m_BtnOK.Font = new Font(Font, FontStyle.Bold);
            m_BtnOK.FlatAppearance.BorderColor = frmSubmitReport.REPORT_RED_DEEP;
            m_BtnOK.FlatAppearance.MouseOverBackColor = frmSubmitReport.REPORT_RED_LIGHT;
            m_BtnOK.FlatAppearance.MouseDownBackColor = frmSubmitReport.REPORT_RED_DEEP;
        }

        protected override CreateParams CreateParams
        {
            get
            {
                // Read when the window handle is created; the drop-shadow class style gives the
                // borderless window an outline against the desktop.
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW
                return cp;
            }
        }

        private void DragWindow(object sender, MouseEventArgs e)
        {
            // Only the left button drags. ReleaseCapture frees the capture the control took on
            // mouse-down, so the sent caption click can start the move.
            if (e.Button != MouseButtons.Left) return;
            try
            {
                ReleaseCapture();
                // HTCAPTION: Windows drags the form as if by its caption.
                SendMessage(Handle, /*WM_NCLBUTTONDOWN*/0xA1, (IntPtr)/*HTCAPTION*/2, IntPtr.Zero);
            }
            catch (Exception ex)
            {
                // As in the other reporting forms: where user32 isn't there (Mono), the window stays put.
                System.Diagnostics.Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// Rounds to the box's decimal places and then clamps into Minimum..Maximum, since
        /// NumericUpDown.Value throws outside that range. For example, 0.12345 gives 0.123 and
        /// 250000 gives 100000.
        /// </summary>
        private static decimal ClampTo(NumericUpDown box, double value)
        {
            decimal v = (decimal)Math.Round(value, box.DecimalPlaces);
            return Math.Max(box.Minimum, Math.Min(box.Maximum, v));
        }

        /// <summary>Non-null when (and what) the observer acknowledged reporting without an Acquisition Delay.</summary>
        public string AcknowledgedMessage { get; private set; }

        /// <summary>
        /// An optional +, - or U+2212 sign, digits, and optionally '.' or ',' followed by more
        /// digits. "12" and "-3,5" match; ".5", "1e3" and "1 000" do not.
        /// </summary>
        private static readonly Regex NUMBER = new Regex(@"^[\+\-−]?\d+((\.|,)\d+)?$");

        /// <summary>
        /// Returns null for an empty or non-matching box. Otherwise the Unicode minus becomes '-'
        /// and ',' becomes '.' before an invariant parse, so "−2,5" gives −2.5.
        /// </summary>
        private static double? ParseMs(TextBox box)
        {
            string t = box.Text.Trim().Replace('−', '-');
            if (t.Length == 0 || !NUMBER.IsMatch(t)) return null;
            return double.Parse(t.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Checks the acquisition-delay boxes before OK closes the form.</summary>
        private bool ValidateDelays()
        {
            // Empty boxes pass here, and an empty delay is left to FormClosing's warning. A
            // non-empty delay must parse and be 0 or more, while the clock correction only has to
            // parse and may be negative.
            if (m_TbxAcquisitionDelay.Text.Trim().Length > 0)
            {
                double? v = ParseMs(m_TbxAcquisitionDelay);
                if (v == null || v.Value < 0)
                {
                    MessageBox.Show(this, v == null ? "Please enter a valid acquisition delay value (ms)." : "By definition the acquisition delay cannot be negative. Please enter a correct value.", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_TbxAcquisitionDelay.Focus();
                    return false;
                }
            }
            if (m_TbxReferenceTimeOffset.Text.Trim().Length > 0)
            {
                if (ParseMs(m_TbxReferenceTimeOffset) == null)
                {
                    MessageBox.Show(this, "Please enter a valid Windows clock correction value (ms).", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    m_TbxReferenceTimeOffset.Focus();
                    return false;
                }
            }
            return true;
        }

        private void UpdateEnabled()
        {
            // Every group child follows the check box except the check box itself and the controls
            // in m_AlwaysEnabled.
            foreach (Control c in m_GrpOffset.Controls)
                if (c != m_ChkOffset && !m_AlwaysEnabled.Contains(c))
                    c.Enabled = m_ChkOffset.Checked;
        }

        /// <summary>
        /// The entered corrections for the report (Additional Timing Corrections). Null when nothing is to be
        /// applied. AcquisitionDelayMs and ReferenceTimeToUtcOffsetMs are only the values entered on this form.
        /// </summary>
        public TotaReportTimingCorrections Corrections
        {
            get
            {
                // A new object is built on each read. The offset and reason are set only when the
                // box is checked, and the two ms values only in entry mode, where an empty or
                // unparsable box gives null.
                var result = new TotaReportTimingCorrections();
                if (m_ChkOffset.Checked)
                {
                    result.OffsetSeconds = (double)m_NudOffset.Value;
                    result.OffsetReason = string.IsNullOrWhiteSpace(m_TbxOffsetReason.Text) ? null : m_TbxOffsetReason.Text.Trim();
                }
                if (m_DelaysMissing)
                {
                    result.AcquisitionDelayMs = ParseMs(m_TbxAcquisitionDelay);
                    result.ReferenceTimeToUtcOffsetMs = ParseMs(m_TbxReferenceTimeOffset);
                }

                // The caller gets null rather than an object when result.Any is false.
                return result.Any ? result : null;
            }
        }
    }
}
