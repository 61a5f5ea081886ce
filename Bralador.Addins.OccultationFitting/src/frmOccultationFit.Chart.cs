using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Numerical;
using Bralador.SDK;
using ZedGraph;

namespace Bralador.Addins.OccultationFitting
{
    public partial class frmOccultationFit : Form
    {
        /// <summary>
        /// Wheel zoom works on one axis at a time: vertical turns off horizontal zoom and the
        /// reverse. The chart's own flag is compared as well as the field, so a flag changed on the
        /// chart directly is set back even when the field already matches.
        /// </summary>
        private void SetWheelZoomDirection(bool vertical)
        {
            if (vertical == m_VerticalWheelZoom && zgcChart.IsEnableVZoom == vertical)
                return;

            m_VerticalWheelZoom = vertical;
            zgcChart.IsEnableHZoom = !vertical;
            zgcChart.IsEnableVZoom = vertical;
        }

        private void CreateRecenterButton()
        {
            m_BtnRecenter = new Button
            {
                Size = new Size(RECENTER_BUTTON_SIZE, RECENTER_BUTTON_SIZE),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Cursor = Cursors.Default,
                ImageAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 0, 2, 2),
                Text = string.Empty
            };
            m_BtnRecenter.FlatAppearance.BorderSize = 1;
            // A click does nothing unless the current fit succeeded, even if the button was left
            // enabled since the last placement.
            m_BtnRecenter.Click += (sender, e) =>
            {
                if (CurrentFit != null && CurrentFit.Success)
                    ZoomToEvent();
            };

            m_ChkZeroLevel = new CheckBox
            {
                Appearance = Appearance.Button,
                Size = new Size(RECENTER_BUTTON_SIZE, RECENTER_BUTTON_SIZE),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Cursor = Cursors.Default,
                ImageAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 0, 4, 4),
                Text = string.Empty,
                Checked = m_ShowZeroLevel
            };
            m_ChkZeroLevel.FlatAppearance.BorderSize = 1;
            m_ChkZeroLevel.CheckedChanged += (sender, e) =>
            {
                // The values match whenever code sets Checked to follow m_ShowZeroLevel, as in
                // ReloadData. Then SetShowZeroLevel is not called again; only a toggle that
                // differs from the field gets through.
                if (m_ChkZeroLevel.Checked != m_ShowZeroLevel)
                    SetShowZeroLevel(m_ChkZeroLevel.Checked, true);
            };

            m_ChkDroppedFrames = new CheckBox
            {
                Appearance = Appearance.Button,
                Size = new Size(RECENTER_BUTTON_SIZE, RECENTER_BUTTON_SIZE),
                FlatStyle = FlatStyle.Flat,
                TabStop = false,
                Cursor = Cursors.Default,
                ImageAlign = ContentAlignment.MiddleCenter,
                Padding = new Padding(0, 0, 4, 4),
                Text = string.Empty,
                Checked = m_ShowDroppedFrames,
                Enabled = false,
                Visible = false
            };
            m_ChkDroppedFrames.FlatAppearance.BorderSize = 1;
            m_ChkDroppedFrames.CheckedChanged += (sender, e) =>
                SetShowDroppedFrames(m_ChkDroppedFrames.Checked);

            // One tooltip holds the texts of both buttons. It has to exist before
            // UpdateZeroLevelToolTip, which does nothing while it is null.
            m_RecenterToolTip = new ToolTip();
            m_RecenterToolTip.SetToolTip(m_BtnRecenter, "Recenter on the current event");
            UpdateZeroLevelToolTip();
            UpdateDroppedFramesButton();

            // The buttons are children of the chart, so PlaceRecenterButton positions them in the
            // chart's client coordinates.
            zgcChart.Controls.Add(m_BtnRecenter);
            zgcChart.Controls.Add(m_ChkZeroLevel);
            zgcChart.Controls.Add(m_ChkDroppedFrames);
            m_BtnRecenter.BringToFront();
            m_ChkZeroLevel.BringToFront();
            m_ChkDroppedFrames.BringToFront();
        }

        /// <summary>Styles the chart's buttons for the theme - border, rest / hover / pressed fills, and
        /// a glyph in the axis-label colour; see <see cref="RecenterGlyph"/>.</summary>
        private void StyleRecenterButton()
        {
            // All three buttons are created together, so checking one covers the others before
            // CreateRecenterButton has run.
            if (m_BtnRecenter == null)
                return;

            foreach (ButtonBase button in new ButtonBase[] { m_BtnRecenter, m_ChkZeroLevel, m_ChkDroppedFrames })
            {
                button.BackColor = m_BackgroundColor;
                button.ForeColor = m_LabelColor;
                button.FlatAppearance.BorderColor = m_LabelColor;
                // Hover, pressed and checked use different blends of the label and background
                // colours so the three states can be told apart.
                button.FlatAppearance.MouseOverBackColor = Blend(m_LabelColor, m_BackgroundColor, 0.25);
                button.FlatAppearance.MouseDownBackColor = Blend(m_LabelColor, m_BackgroundColor, 0.4);
                button.FlatAppearance.CheckedBackColor = Blend(m_LabelColor, m_BackgroundColor, 0.35);

                // A fresh glyph is drawn in the current label colour each time. The old bitmap is
                // disposed only after the new one is assigned, so the button never holds a
                // disposed image.
                Image previous = button.Image;
                button.Image = button == m_BtnRecenter
                    ? (Image)RecenterGlyph(m_LabelColor)
                    : button == m_ChkZeroLevel ? (Image)ZeroLevelGlyph(m_LabelColor) : (Image)DroppedFramesGlyph(m_LabelColor);
                if (previous != null)
                    previous.Dispose();
            }
        }

        private void UpdateZeroLevelToolTip()
        {
            // The text says what a click will do: with the zero level shown, a click goes back to
            // scaling the flux 'to fit'.
            if (m_RecenterToolTip != null && m_ChkZeroLevel != null)
                m_RecenterToolTip.SetToolTip(m_ChkZeroLevel, m_ShowZeroLevel
                    ? "Scale flux level 'to fit'"
                    : "Show the zero flux level");
        }

        /// <summary>An ellipse lying on a horizontal line - an ellipse sitting on a horizon - for the
        /// "show the zero flux level" toggle.</summary>
        private static Bitmap ZeroLevelGlyph(Color colour)
        {
            // The caller owns the bitmap; StyleRecenterButton disposes it when it replaces the
            // button's image.
            Bitmap glyph = new Bitmap(14, 14);
            using (Graphics graphics = Graphics.FromImage(glyph))
            using (Pen pen = new Pen(colour, 1.4f))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                graphics.DrawEllipse(pen, 4.5f, 1.5f, 5f, 8f);                   // the star, behind the horizon
                graphics.DrawLine(pen, 1f, AXIS_FONT_SIZE, 13f, AXIS_FONT_SIZE); // the zero flux level
            }
            return glyph;
        }

        /// <summary>The recentre button's glyph - a ring, a solid dot at its centre, and four dashes
        /// stopping short of the ring, reading as a crosshair.</summary>
        private static Bitmap RecenterGlyph(Color colour)
        {
            Bitmap glyph = new Bitmap(14, 14);
            using (Graphics graphics = Graphics.FromImage(glyph))
            using (Pen pen = new Pen(colour, 1.4f))
            using (SolidBrush brush = new SolidBrush(colour))
            {
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // On the 14 px glyph the ring spans 3 to 11 and the dot 5.6 to 8.4, both centred
                // on 7. The 1.4 px pen takes the ring's edge out to about 2.3, so the dashes
                // ending at 2.5 and starting at 11.5 stop just short of it.
                graphics.DrawEllipse(pen, 3f, 3f, 8f, 8f);
                graphics.FillEllipse(brush, 5.6f, 5.6f, 2.8f, 2.8f);
                graphics.DrawLine(pen, 7f, 0.5f, 7f, 2.5f);
                graphics.DrawLine(pen, 7f, 11.5f, 7f, 13.5f);
                graphics.DrawLine(pen, 0.5f, 7f, 2.5f, 7f);
                graphics.DrawLine(pen, 11.5f, 7f, 13.5f, 7f);
            }
            return glyph;
        }

        /// <summary>Places the chart's buttons along its bottom edge - the zero-level toggle in the
        /// bottom-right corner, the recentre button beside it, and the dropped-frames toggle on the left.
        /// The recentre button is greyed out when there is no successful fit to recentre on.</summary>
        private void PlaceRecenterButton()
        {
            if (m_BtnRecenter == null)
                return;

            Size client = zgcChart.ClientSize;
            // A 4 px margin from the bottom edge. The zero-level toggle sits 4 px in from the
            // right and the recentre button a further 4 px to its left.
            int y = client.Height - RECENTER_BUTTON_SIZE - 4;
            m_ChkZeroLevel.Location = new Point(client.Width - RECENTER_BUTTON_SIZE - 4, y);
            m_BtnRecenter.Location = new Point(m_ChkZeroLevel.Left - RECENTER_BUTTON_SIZE - 4, y);
            m_ChkDroppedFrames.Location = new Point(4, y);
            // Enabled is only recomputed here, so it follows the fit as of the last placement.
            m_BtnRecenter.Enabled = CurrentFit != null && CurrentFit.Success;
        }

        #region Reloading the data

        /// <summary>
        /// Loads (or reloads) the data to fit. Also called while the dialog is open, when the light
        /// curve is reprocessed; while the Monte Carlo is in the way, the refit is held back until it
        /// finishes.
        /// </summary>
        internal void ReloadData(ILightCurveDataProvider dataProvider)
        {
            FluxPoint[] points = dataProvider.GetOccultedStarFluxPoints(out int occultedStarObjectIndex);
            // With no points the previous data, fit and chart are left as they were.
            if (points == null || points.Length == 0)
                return;

            LightCurveProcessing processing = dataProvider.GetLightCurveProcessing();
            m_DataProvider = dataProvider;
            m_Points = points;
            m_Processing = processing;
            // The binned series exists only for binned processing; otherwise it is null and the
            // frame range comes from the raw points.
            m_Series = processing != null && processing.IsBinned ? IntegratedFluxSeries.FromProcessing(points, processing) : null;
            m_OccultedStarObjectIndex = occultedStarObjectIndex;
            // A comparison object with no points gets an empty array, so this array keeps one
            // entry per index in m_ComparisonObjectIndexes.
            m_ComparisonPoints = m_ComparisonObjectIndexes.Select(
                i => dataProvider.GetObjectFluxPoints(i) ?? new FluxPoint[0]).ToArray();
            LoadBackgrounds(dataProvider);
            ApplyTiming();
            UpdateFitInTimeMenu();

            // The points are known to be non-empty here, so Min and Max cannot throw on an empty
            // sequence.
            m_MinFrame = m_Series != null ? m_Series.MinFrameNo : points.Min(p => p.FrameNo);
            m_MaxFrame = m_Series != null ? m_Series.MaxFrameNo : points.Max(p => p.FrameNo);
            m_ShowZeroLevel = ReadShowZeroLevel(dataProvider);
            if (miShowZeroLevel != null) miShowZeroLevel.Checked = m_ShowZeroLevel;
            // This assignment raises CheckedChanged, but the handler sees the new value already in
            // m_ShowZeroLevel and does nothing.
            if (m_ChkZeroLevel != null) m_ChkZeroLevel.Checked = m_ShowZeroLevel;
            UpdateZeroLevelToolTip();

            // The new data is already in place. Only the refit waits, flagged by m_ReloadPending.
            if (MonteCarloInTheWay())
            {
                m_ReloadPending = true;
                lblProgressStatus.Text = "The light curve was reprocessed - fitting its new data points when the Monte Carlo finishes...";
                return;
            }

            StartFreshFit();
        }

        /// <summary>
        /// Fits from scratch - new inputs are in. The user's regions and the kept ones are forgotten,
        /// the chart is redrawn and the fit is run again.
        /// </summary>
        private void StartFreshFit()
        {
            // Regions chosen on the old data are dropped. The pending-change flag is cleared
            // because the fit is rerun right here.
            m_UserRegions.Clear();
            m_KeptRegions = null;
            m_SelectRegionAfterFit = null;
            m_DataChangedPending = false;

            lblProgressStatus.Text = "The light curve was reprocessed - fitting its new data points...";
            DrawChart();
            RunFit();
        }

        #endregion

        #region Magnitude axis (numbers for a light curve measured in mags)

        /// <summary>
        /// A magnitude scale along the right edge of the chart, anchored to the fitted baseline flux:
        /// Δm = -2.5 log10(flux / baseline). It is drawn as graph objects over the flux axis.
        ///
        /// Ticks are drawn only where the lines of their step land far enough apart, labels only where
        /// they are farther still and clear of the "Δm" unit, and the whole-magnitude lines across the
        /// chart only where whole magnitudes are far enough apart.
        /// </summary>
        private void UpdateMagnitudeAxis()
        {
            GraphPane pane = zgcChart.GraphPane;
            // The frame axis is refreshed on every call, even when the magnitude scale then
            // returns early.
            UpdateFrameAxis();

            // Every magnitude object goes through Add and is tracked in m_MagnitudeObjs. Anything
            // added to GraphObjList another way would not be removed here.
            foreach (GraphObj obj in m_MagnitudeObjs)
                pane.GraphObjList.Remove(obj);
            m_MagnitudeObjs.Clear();

            // The log needs a positive baseline. Without a successful fit the old scale is removed
            // and nothing replaces it.
            if (CurrentFit == null || !CurrentFit.Success || CurrentFit.BaselineFlux <= 0 || m_Points.Length == 0)
                return;

            double baseline = CurrentFit.BaselineFlux;
            double min = pane.YAxis.Scale.Min;
            double max = pane.YAxis.Scale.Max;
            RectangleF rect = pane.Chart.Rect;
            if (max <= min || rect.Height <= 0 || rect.Width <= 0)
                return;

            // These record the flux range the scale was last drawn for.
            m_MagnitudeYMin = min;
            m_MagnitudeYMax = max;

            double pixelsPerFlux = rect.Height / (max - min);
            // The pixel gap between the lines of a step.
            var gapPixels = new Func<double, double, double>(
                (flux, step) => 0.4 * Math.Log(10) * flux * step * pixelsPerFlux);
            // The flux a magnitude of the ladder lands on.
            var fluxAt = new Func<double, double>(m => baseline * Math.Pow(10, -0.4 * m));
            // The magnitude a flux is from the baseline.
            Func<double, double> mag = flux => -2.5 * Math.Log10(flux / baseline);

            // For example, on a 500 px wide chart the tick is 0.01 of the width and the label gap
            // 0.006.
            float tickLength = 5f / rect.Width;      // 5px, as a fraction of the chart's width
            float labelGap = 3f / rect.Width;
            var minorColour = Color.FromArgb(150, m_MagnitudeColor);

            // The depth: a quiet line at the minimum flux reached, the bottom of the occultation.
            if (m_Hints == null && CurrentFit.BottomFlux > min && CurrentFit.BottomFlux < max)
            {
                // Only when there are no hints and the bottom flux lies strictly inside the axis
                // range. It spans the full width.
                var depth = new LineObj(Color.FromArgb(INVALID_DATA_ALPHA, m_MagnitudeColor),
                    0, CurrentFit.BottomFlux, 1, CurrentFit.BottomFlux);
                depth.Location.CoordinateFrame = CoordType.XChartFractionYScale;
                depth.Line.Style = DashStyle.DashDot;
                depth.Line.Width = 1;
                depth.IsClippedToChartRect = true;
                depth.ZOrder = ZOrder.D_BehindAxis;
                Add(depth);
            }

            // Taking the first entry as the finest assumes MAGNITUDE_STEPS runs from finest to
            // coarsest.
            double minorStep = MAGNITUDE_STEPS[0];   // finest

            // Despite the name, this is the lowest flux considered. Flooring it at a millionth of
            // the baseline caps the scale at 15 mag and keeps the log argument positive when the
            // axis reaches zero or below.
            double fluxMax = Math.Max(min, baseline * 1e-6);

            // The top of the axis gives the smallest magnitude, which may be negative. The 1e-9
            // nudges keep a rung that lands exactly on the axis end but computes as, say,
            // -4.9999999999 steps, which would otherwise round to -4 and drop -5.
            int firstMag = (int)Math.Ceiling(mag(max) / minorStep - 1e-9);
            int lastMag = (int)Math.Floor(mag(fluxMax) / minorStep + 1e-9);
            for (int i = firstMag; i <= lastMag; i++)
            {
                double m = i * minorStep;
                double value = fluxAt(m);
                // Rungs whose flux falls off the axis are skipped.
                if (value < min || value > max)
                    continue;

                // This finds the coarsest step m is a multiple of. Every m is a multiple of the
                // finest step, so Last always finds a match. A whole magnitude is therefore judged
                // by the spacing of whole magnitudes, and can show while the tenths around it are
                // hidden.
                double majorStep = MAGNITUDE_STEPS.Last(st => Math.Abs(m / st - Math.Round(m / st)) < 1e-6);
                double majorGapPixels = gapPixels(value, majorStep);
                if (majorGapPixels < MAGNITUDE_MIN_MARK_PIXELS)
                    continue;

                // The tick runs from 5 px inside the right edge to the edge itself.
                var tick = new LineObj(m_MagnitudeColor, 1 - tickLength, value, 1, value);
                tick.Location.CoordinateFrame = CoordType.XChartFractionYScale;
                tick.Line.Width = m_Theme.AxisPenWidth;
                tick.IsClippedToChartRect = false;
                tick.ZOrder = ZOrder.H_BehindAll;
                Add(tick);

                // A label only where this rung's lines sit far enough apart for the labels to read, and
                // not within the unit's clearance at the top of the chart. The number is the magnitude
                // below the baseline.
                bool nearTheUnit = (max - value) * pixelsPerFlux < MAGNITUDE_UNIT_CLEARANCE;
                if (majorGapPixels >= MAGNITUDE_MIN_LABEL_PIXELS && !nearTheUnit)
                {
                    // The sign is dropped, so rungs above the baseline read like those below: -0.5
                    // and 0.5 both show as "0.5".
                    var tickLabel = new TextObj(Math.Abs(m).ToString("0.0"),
                        1 + labelGap, value, CoordType.XChartFractionYScale, AlignH.Left, AlignV.Center);
                    tickLabel.FontSpec.FontColor = m_MagnitudeColor;
                    tickLabel.FontSpec.Family = AXIS_FONT_FAMILY;
                    tickLabel.FontSpec.Size = AXIS_FONT_SIZE;
                    tickLabel.FontSpec.Border.IsVisible = false;
                    tickLabel.FontSpec.Fill.IsVisible = false;
                    tickLabel.IsClippedToChartRect = false;
                    tickLabel.ZOrder = ZOrder.H_BehindAll;
                    Add(tickLabel);
                }

                // The whole-magnitude lines, drawn quietly across the chart, only where whole
                // magnitudes are far enough apart.
                if (m_Hints == null && i != 0
                    && Math.Abs(m / 1 - Math.Round(m / 1)) < 1e-6
                    && gapPixels(value, 1) >= MAGNITUDE_MIN_MARK_PIXELS)
                {
                    var zeroLine = new LineObj(minorColour, 0, value, 1, value);
                    zeroLine.Location.CoordinateFrame = CoordType.XChartFractionYScale;
                    zeroLine.Line.Style = DashStyle.Dash;
                    zeroLine.Line.Width = 1;
                    zeroLine.IsClippedToChartRect = true;
                    zeroLine.ZOrder = ZOrder.D_BehindAxis;
                    Add(zeroLine);
                }
            }

            // A "0.0" label's centre lies one digit plus half a point from its left edge. Adding
            // that, plus 3 px, to the label gap centres the unit over the labels' column at the
            // top of the chart.
            var unit = new TextObj("Δm", 1 + labelGap + (DecimalPointOffset() + 3f) / rect.Width, 0,
                CoordType.ChartFraction, AlignH.Center, AlignV.Top);
            unit.FontSpec.FontColor = m_MagnitudeColor;
            unit.FontSpec.Family = AXIS_FONT_FAMILY;
            unit.FontSpec.Size = AXIS_FONT_SIZE;
            unit.FontSpec.Border.IsVisible = false;
            unit.FontSpec.Fill.IsVisible = false;
            unit.ZOrder = ZOrder.H_BehindAll;
            Add(unit);
        }

        private void Add(GraphObj obj)
        {
            zgcChart.GraphPane.GraphObjList.Add(obj);
            m_MagnitudeObjs.Add(obj);
        }

        /// <summary>The width of a digit plus half a decimal point, in the magnitude ticks' font - how
        /// far the "Δm" unit is pushed out to sit over the tick labels.</summary>
        private float DecimalPointOffset()
        {
            // Pixel units match AXIS_FONT_SIZE as a pixel size. GenericTypographic leaves out the
            // padding MeasureString otherwise adds.
            using (Graphics graphics = zgcChart.CreateGraphics())
            using (Font font = new Font(AXIS_FONT_FAMILY, (float)AXIS_FONT_SIZE, FontStyle.Regular, GraphicsUnit.Pixel))
            {
                float digit = graphics.MeasureString("0", font, PointF.Empty, StringFormat.GenericTypographic).Width;
                float dot = graphics.MeasureString(".", font, PointF.Empty, StringFormat.GenericTypographic).Width;
                return digit + dot / 2f;
            }
        }

        #endregion

        #region The events' times, and the confirmation that they are on the predicted one

        /// <summary>The integration the observation reports should carry - the binned series' interval
        /// for an analogue video, otherwise zero.</summary>
        private int ReportedIntegration => m_Series != null && m_IsAnalogueVideo ? m_Series.Interval : 0;

        /// <summary>Runs <paramref name="function"/> as if the current event were
        /// <paramref name="ev"/>, and puts the current event back afterwards.</summary>
        private T ForEvent<T>(FitEvent ev, Func<T> function)
        {
            // m_Current is restored in finally, so code reading it sees ev only during the call,
            // even if the call throws.
            FitEvent previous = m_Current;
            m_Current = ev;
            try { return function(); }
            finally { m_Current = previous; }
        }

        /// <summary>
        /// Submits a report of the fitted events, once the fit, the Monte Carlo and the short-event
        /// tests are done, and the event is identified and checked against the prediction.
        /// </summary>
        private void SubmitReportNow()
        {
            // These return without a message, while the fit is still running or there is nothing
            // fitted.
            if (m_Current == null || CurrentFit == null || m_FitWorker.IsBusy)
                return;

            if (m_MonteCarloWorker.IsBusy)
            {
                lblProgressStatus.Text = "The Monte Carlo is still working out the events' errors - press again when it has finished.";
                return;
            }

            if (m_ShortEventTestRefreshes > 0)
            {
                lblProgressStatus.Text = "The STE / ARV tests of the events are still running - press again when they have finished.";
                return;
            }

            var sender = new Bralador.Addins.OccultationFitting.Reporting.ReportSubmission(this, OwcHost, Text) { Timing = m_Processing };
            if (!sender.EnsureSetup())
                return;

            string delaysProblem = ReportWithoutDelaysMessage();
            if (delaysProblem != null)
            {
                // The submission is told that the user has already seen this warning.
                MessageBox.Show(this, delaysProblem, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                sender.AcknowledgedBefore.Add(delaysProblem);
            }

            Bralador.Model.Helpers.OccRepClient client;
            Bralador.Addins.OccultationFitting.Reporting.ReportOutcome outcome;
            // Identification is asked for only when there is no prediction and no remembered
            // event. Cancelling it, or getting no prediction from it, ends the submission.
            if (m_Prediction == null && !UseRememberedEvent())
            {
                bool identified = IdentifyEventWithApiKey(null);
                if (!m_IdentifyAccepted || m_Prediction == null)
                    return;

                // With the Wood edge model a fresh identification refits first, and no report is
                // sent in this call.
                if (identified && m_Settings.EdgeModel == EdgeModelChoice.Wood)
                {
                    RefitBeforeReport();
                    return;
                }
            }

            // The results are shown before the window check, so its warnings match what is on
            // screen.
            DisplayResults();

            if (!CheckTheEventIsThePredicted())
                return;

            // The client starts on the "Australasia" region. A region in the outcome takes
            // precedence when the report is recorded as sent.
            client = new Bralador.Model.Helpers.OccRepClient("Australasia", OwcHost.OwcApiKey, null);

            outcome = sender.Submit(ReportedOccultationOf(), ReportedEvents(),
                ChangeReportedEvent, TotaEventStore.LoadReport(m_DataProvider.FileName), ObservationFor, PrepareReport, client,
                LookUpMyStations, ReportToOwc);

            // A requested refit ends the call with nothing shown or recorded.
            if (outcome.RefitRequested)
            {
                RefitBeforeReport();
                return;
            }

            if (CurrentFit != null)
                DisplayResults();

            if (outcome.Submitted)
                ReportSent(outcome.Observation, outcome.Station, outcome.Result, outcome.Region ?? client.Region, client);

            // This runs whether or not a report was sent.
            UpdateReportJsonButton();
        }

        /// <summary>What must be attended to before a report goes ahead - with the light curve's times
        /// uncorrected by the camera's known delays - or null when the delays are applied or there is
        /// nothing to correct by.</summary>
        private string ReportWithoutDelaysMessage()
        {
            string status = InstrumentalDelayStatusText;
            if (IsDelayStatusApplied(status))
                return null;

            if (Bralador.Addins.OccultationFitting.Reporting.frmSubmitReport.AcquisitionDelayMissing(m_Processing))
                return null;

            string camera = m_Settings.CameraModel;

            // An unmatched camera is checked before the not-applied cases, so its message wins
            // even when the status is DELAYS_NOT_APPLIED.
            if (UnmatchedCameraNote != null)
                return string.Format("The camera '{0}' named in the light curve file doesn't exactly match any camera with known delays, " +
                    "so the instrumental delays could not be applied.", camera) +
                    "\r\n\r\nThe event times in the report will have no instrumental delays.";

            if (m_InstrumentalDelayStatus == DELAYS_NOT_APPLIED && string.IsNullOrEmpty(camera))
                return "No camera is chosen for TOTA to apply the instrumental delays, " +
                    "and the light curve's times have none applied." +
                    "\r\n\r\nThe event times in the report will have no instrumental delays.";

            // The integration is at least 1 in the message, so an unbinned or digital recording
            // reads "x1".
            if (m_InstrumentalDelayStatus == DELAYS_NOT_APPLIED)
                return string.Format("There are no known instrumental delays for the camera '{0}' at x{1}, " +
                    "so the instrumental delays could not be applied.", camera, Math.Max(1, ReportedIntegration)) +
                    "\r\n\r\nThe event times in the report will have no instrumental delays.";

            return string.Format("The instrumental delays have not been applied to the light curve's times ({0}).", status) +
                "\r\n\r\nThe event times in the report will have no instrumental delays.";
        }

        /// <returns>False, after saying what is wrong, when an event on the chart is outside the
        /// predicted event's window; otherwise true.</returns>
        private bool CheckTheEventIsThePredicted()
        {
            // The first event outside the window stops the check; events without a prediction
            // check are passed over.
            foreach (FitEvent ev in m_Events)
            {
                PredictionCheck check = PredictionCheckOf(ev);
                if (check == null || !check.OutsideWindow)
                    continue;

                bool several = m_Events.Count(x => x.Result != null && x.Result.Success) > 1;
                // The window is shown as ± three times the time error; for example, 1.2 s gives "±
                // 3.6 s". Events are numbered from 1 only when more than one fit succeeded.
                MessageBox.Show(this,
                    string.Format("{0} the wrong event: the shadow of {1} was on the Earth {2:HH:mm:ss} - {3:HH:mm:ss} UT (± {4:0.0} s), and the event is at {5:HH:mm:ss} UT - {6} outside.\r\n\r\n" +
                        "No report can be submitted. Use 'Identify Event...' to choose the right event.",
                        several ? "Event " + (m_Events.IndexOf(ev) + 1) + " is" : "This is",
                        Bralador.Model.Helpers.OccultationObjectNames.FormatEvent(m_Prediction.AsteroidNumber, m_Prediction.AsteroidName, string.Empty),
                        check.ShadowOnEarthFrom, check.ShadowOnEarthTo, 3 * check.TimeErrorSec, check.EventMidUtc,
                        FormatSecondsOutside(check.OutsideBySec)),
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>The chart's successfully fitted events with the given numbers (1-based), in the
        /// order of their times.</summary>
        private System.Collections.Generic.List<FitEvent> ReportedFitEvents(int[] eventNumbers)
        {
            // A null array gives an empty list, and numbers outside 1..Count are ignored. A number
            // given twice is listed twice. Only successful fits remain, so Result is non-null
            // below.
            var reported = (eventNumbers ?? new int[0]).Where(x => x >= 1 && x <= m_Events.Count).Select(x => m_Events[x - 1])
                .Where(x => x.Result != null && x.Result.Success)
                .OrderBy(x => ForEvent(x, () => ComputeEventTimes().DTime)).ToList();

            // The companion of a wide double star is reported with its event, so any other event
            // overlapping the companion is dropped.
            foreach (FitEvent ev in reported.ToList())
            {
                DoubleStarFitResult doubleStar = ReportedDoubleStar(ev);
                OccultationEventFitResult companion = doubleStar != null && doubleStar.Pattern == DoubleStarPattern.LightBlocks && doubleStar.Wide != null
                    ? doubleStar.Wide.Companion : null;
                if (companion != null)
                    reported.RemoveAll(x => !ReferenceEquals(x, ev)
                        && x.Result.IngressFrameNo <= companion.EgressFrameNo && x.Result.EgressFrameNo >= companion.IngressFrameNo);
            }

            return reported;
        }

        /// <summary>The DATE of a report: the date of the predicted time at the site, else the day of
        /// the first reported event, else the recording's date; MinValue marks "nothing to give any of
        /// it from".</summary>
        private DateTime ReportDate(System.Collections.Generic.IList<FitEvent> reported, Bralador.Model.Helpers.OwEquipmentConfiguration configuration, out DateTime? siteTime)
        {
            siteTime = PredictedTimeAtSite(configuration);
            if (siteTime.HasValue)
                return siteTime.Value.Date;

            if (reported.Count > 0)
                return OnTheEventsDay(ForEvent(reported[0], () => ComputeEventTimes().DTime)).Date;

            DateTime? utc = RecordingTimeUtc(m_MinFrame);
            // A year of 1 or less is taken as no recording time, the same as null.
            return utc == null || utc.Value.Year <= 1 ? DateTime.MinValue : utc.Value.Date;
        }

        /// <summary>The observation report for a potential choice - object, station, date, observers - or
        /// null where the data does not yet say enough (no object known, no recording time).</summary>
        private Bralador.Model.Helpers.OccRepObservation ObservationFor(Bralador.Addins.OccultationFitting.Reporting.ReportChoice choice)
        {
            Bralador.Model.Helpers.OccultationObjectNames names = ReportedObjectNames();
            if (names.IsEmpty)
                return null;

            DateTime? siteTime;
            DateTime reportDate = ReportDate(ReportedFitEvents(choice.EventNumbers), choice.Configuration, out siteTime);
            // MinValue is the marker ReportDate returns when it finds no date.
            if (reportDate == DateTime.MinValue)
                return null;   // where the data says none

            return ObservationToReport(names, choice.Email, choice.Station, reportDate, choice.Details.ObserverNames());
        }

        /// <summary>Bundles a choice's ticked events and prepares it to send.</summary>
        private Bralador.Addins.OccultationFitting.Reporting.PreparedReport PrepareReport(Bralador.Addins.OccultationFitting.Reporting.ReportChoice choice)
        {
            DateTime reportDate;
            string zipPath = BundleReport(choice.EventNumbers, choice.Negative, choice.Details, choice.Configuration, choice.Conditions, choice.AttachedFiles, choice.StationInfo, choice.Log, out reportDate);
            if (zipPath == null)
                return null;

            Bralador.Model.Helpers.OccultationObjectNames names = ReportedObjectNames();
            return new Bralador.Addins.OccultationFitting.Reporting.PreparedReport
            {
                ZipPath = zipPath,
                LcPath = m_DataProvider.FileName,
                Observation = ObservationToReport(names, choice.Email, choice.Station, reportDate, choice.Details.ObserverNames()),
                UploadName = Bralador.Model.Helpers.OccRepClient.UploadFileName(reportDate, names.AsteroidNumber, names.AsteroidName)
            };
        }

        /// <summary>The observation report for the data - object and star as the files say, with the
        /// chosen station, date and observers.</summary>
        private Bralador.Model.Helpers.OccRepObservation ObservationToReport(Bralador.Model.Helpers.OccultationObjectNames names, string email, string station, DateTime reportDate, string observerNames)
        {
            Bralador.Model.Helpers.OccRepObservation observation = Bralador.Model.Helpers.OccRepObservation.Create(
                    names.AsteroidNumber, names.AsteroidName, names.StarName, email, station, reportDate, observerNames);

            // A report already sent for the same object, star, observer and site keeps its event date.
            TotaEventRecord record = TotaEventStore.Load(m_DataProvider.FileName);
            Bralador.Model.Helpers.OccRepObservation earlier = record != null ? record.ReportedObservation : null;
            // An earlier date is carried over only if it is not empty and the object number
            // matches exactly. The names, email and site are compared ignoring case.
            if (earlier != null && !string.IsNullOrEmpty(earlier.EventDate)
                && earlier.AstNo == observation.AstNo
                && string.Equals(earlier.AstName, observation.AstName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(earlier.StarName, observation.StarName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(earlier.ObserverEmail, observation.ObserverEmail, StringComparison.OrdinalIgnoreCase)
                && string.Equals(earlier.SiteName, observation.SiteName, StringComparison.OrdinalIgnoreCase))
                observation.EventDate = earlier.EventDate;
            return observation;
        }

        #endregion
    }
}
