/*
 * Part of the occultation fit form: it builds the chart's crosshair cursor, turns the current
 * fit's D and R positions and their error windows into reported times, formats names and times,
 * lays out the controls, and runs the user-assisted double star mode. In that mode
 * StartDoubleStarHints sets m_Hints, which is the flag InDoubleStarHints reads, and shows the
 * hints panel. EndDoubleStarHints clears m_Hints and restores the normal panels. When keeping, it
 * stores a copy in m_KeptHints for the event and calls FitToHints, which reads step positions off
 * the placed lines through HintSteps and PositionOfX and runs the double star fit.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		// A 32x32 crosshair cursor whose intersection is the hotspot
		private static Cursor CreateCrossCursor(Color color)
		{
			// Outline in the opposite of the line colour so the cursor reads on both light and dark
			// backgrounds
			Color backColor = color.ToArgb() == Color.White.ToArgb() ? Color.Black : Color.White;

			using (Bitmap bitmap = new Bitmap(32, 32, PixelFormat.Format32bppArgb))
			{
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.Clear(Color.Transparent);

					using (SolidBrush backBrush = new SolidBrush(backColor))
					{
						// The back bars are one pixel larger on every side than the front bars.
						// For example, the horizontal back bar spans x 4 to 26 and y 14 to 16,
						// while the front line spans x 5 to 25 on row 15, which leaves a one-pixel
						// outline.
						g.FillRectangle(backBrush, 4, 14, 23, 3);
						g.FillRectangle(backBrush, 14, 4, 3, 23);
					}

					using (SolidBrush brush = new SolidBrush(color))
					{
						g.FillRectangle(brush, 5, 15, 21, 1);
						g.FillRectangle(brush, 15, 5, 1, 21);
					}
				}

				// The outer finally destroys this icon handle, while the cursor is built from the
				// separate handle that CreateIconIndirect returns.
				IntPtr iconHandle = bitmap.GetHicon();
				try
				{
					IconInfo iconInfo;
					// GetIconInfo hands back colour and mask bitmaps that the caller owns, so the
					// inner finally deletes them whether or not the cursor is created.
					if (!GetIconInfo(iconHandle, out iconInfo))
						throw new InvalidOperationException("GetIconInfo failed");

					try
					{
						// The crosshair intersection is its centre, so the icon is a "cursor" with a hotspot.
						iconInfo.IsIcon = false;
						// Row 15 and column 15 are where the one-pixel front lines drawn above
						// cross.
						iconInfo.HotspotX = 15;
						iconInfo.HotspotY = 15;

						IntPtr cursorHandle = CreateIconIndirect(ref iconInfo);
						if (cursorHandle == IntPtr.Zero)
							throw new InvalidOperationException("CreateIconIndirect failed");

						return new Cursor(cursorHandle);
					}
					finally
					{
						DeleteObject(iconInfo.ColorBitmap);
						DeleteObject(iconInfo.MaskBitmap);
					}
				}
				finally
				{
					DestroyIcon(iconHandle);
				}
			}
		}

		/// <summary>
		/// Starts from plus or minus half a timing unit around D and R, and replaces that with the
		/// Monte Carlo 68% bounds when they exist. The reported D and R are the midpoints of each
		/// error window, not the best fit positions. For example, offsets of -0.3 s and +0.5 s
		/// around a best fit t give a reported time of t+0.1 s and a half-width of 400 ms before
		/// the readout error is added.
		/// </summary>
		private EventTimeInfo ComputeEventTimes()
		{
			double timingUnit = m_Unit;
			double preDown = -0.5 * timingUnit;
			double postDown = 0.5 * timingUnit;
			double preUp = -0.5 * timingUnit;
			double postUp = 0.5 * timingUnit;

			// The Monte Carlo bounds are absolute fit positions, so subtracting the best fit
			// position turns them into offsets.
			if (CurrentMonteCarlo != null && CurrentMonteCarlo.Success)
			{
				// Monte Carlo errors around the best fit level-crossing positions (in fit units)
				preDown = CurrentMonteCarlo.IngressFrameLow68 - CurrentFit.DPosition;
				postDown = CurrentMonteCarlo.IngressFrameHigh68 - CurrentFit.DPosition;
				preUp = CurrentMonteCarlo.EgressFrameLow68 - CurrentFit.RPosition;
				postUp = CurrentMonteCarlo.EgressFrameHigh68 - CurrentFit.RPosition;

				// The Monte Carlo error is never taken narrower than half an exposure on either side
				double halfFrame = 0.5 * (m_FitInTime ? ExposureAt(CurrentFit.DPosition) : timingUnit);
				double halfFrameR = 0.5 * (m_FitInTime ? ExposureAt(CurrentFit.RPosition) : timingUnit);
				// The floor applies on each side separately. For example, a Monte Carlo low of
				// -0.2 with a 1.0 s exposure becomes -0.5.
				if (preDown > -halfFrame) preDown = -halfFrame;
				if (postDown < halfFrame) postDown = halfFrame;
				if (preUp > -halfFrameR) preUp = -halfFrameR;
				if (postUp < halfFrameR) postUp = halfFrameR;
			}

			if (m_FitInTime)
			{
				// Widen the error window to cover a gap in the measurements around the D or R position
				if (!double.IsNaN(CurrentFit.DGapStart))
				{
					// Min and Max can only widen the window. For example, a gap starting 2 s
					// before D makes preDown at least -2.
					preDown = Math.Min(preDown, CurrentFit.DGapStart - CurrentFit.DPosition);
					postDown = Math.Max(postDown, CurrentFit.DGapEnd - CurrentFit.DPosition);
				}
				if (!double.IsNaN(CurrentFit.RGapStart))
				{
					preUp = Math.Min(preUp, CurrentFit.RGapStart - CurrentFit.RPosition);
					postUp = Math.Max(postUp, CurrentFit.RGapEnd - CurrentFit.RPosition);
				}
			}

			double absTotalDelay;
			// One tick is 100 ns, so the delay in seconds is multiplied by 1e7; 0.0335 s becomes
			// 335000 ticks. When no delay is available, the times are left unshifted.
			TimeSpan totalDelay = TryGetTotaDelay(DFrame, out absTotalDelay)
				? TimeSpan.FromTicks((long)Math.Round(absTotalDelay * 1e7))
				: TimeSpan.Zero;

			double dFrameNumber = DFrame;
			double rFrameNumber = RFrame;

			DateTime dTimeBestFit;
			DateTime rTimeBestFit;
			DateTime dLeftTime;
			DateTime dRightTime;
			DateTime rLeftTime;
			DateTime rRightTime;

			if (m_FitInTime)
			{
				DateTime firstFrameTime = m_Processing.FirstFrameTime;

				// In time mode, fit positions are seconds after the first frame time.
				dTimeBestFit = Shifted(AddSeconds(firstFrameTime, CurrentFit.DPosition), totalDelay);
				dLeftTime = Shifted(AddSeconds(firstFrameTime, CurrentFit.DPosition + preDown), totalDelay);
				dRightTime = Shifted(AddSeconds(firstFrameTime, CurrentFit.DPosition + postDown), totalDelay);
				rTimeBestFit = Shifted(AddSeconds(firstFrameTime, CurrentFit.RPosition), totalDelay);
				rLeftTime = Shifted(AddSeconds(firstFrameTime, CurrentFit.RPosition + preUp), totalDelay);
				rRightTime = Shifted(AddSeconds(firstFrameTime, CurrentFit.RPosition + postUp), totalDelay);

				// Converts the offsets into frames relative to DFrame and RFrame, so the returned
				// error fields are in frames in both branches.
				preDown = ToFrame(CurrentFit.DPosition + preDown) - dFrameNumber;
				postDown = ToFrame(CurrentFit.DPosition + postDown) - dFrameNumber;
				preUp = ToFrame(CurrentFit.RPosition + preUp) - rFrameNumber;
				postUp = ToFrame(CurrentFit.RPosition + postUp) - rFrameNumber;
			}
			else
			{
				// Each fit point spans FramesPerFitPoint frames. For example, -0.5 with 4 frames
				// per point becomes -2 frames, and the data provider is then asked for times at
				// fractional frame numbers.
				int framesPerFitPoint = FramesPerFitPoint;
				preDown = preDown * framesPerFitPoint;
				postDown = postDown * framesPerFitPoint;
				preUp = preUp * framesPerFitPoint;
				postUp = postUp * framesPerFitPoint;

				dTimeBestFit = Shifted(m_DataProvider.GetTimeForFrame(dFrameNumber), totalDelay);
				dLeftTime = Shifted(m_DataProvider.GetTimeForFrame(dFrameNumber + preDown), totalDelay);
				dRightTime = Shifted(m_DataProvider.GetTimeForFrame(dFrameNumber + postDown), totalDelay);
				rTimeBestFit = Shifted(m_DataProvider.GetTimeForFrame(rFrameNumber), totalDelay);
				rLeftTime = Shifted(m_DataProvider.GetTimeForFrame(rFrameNumber + preUp), totalDelay);
				rRightTime = Shifted(m_DataProvider.GetTimeForFrame(rFrameNumber + postUp), totalDelay);
			}

			// Averages the ticks and keeps the best fit time's Kind.
			DateTime dTime = new DateTime((dLeftTime.Ticks + dRightTime.Ticks) / 2, dTimeBestFit.Kind);
			DateTime rTime = new DateTime((rLeftTime.Ticks + rRightTime.Ticks) / 2, rTimeBestFit.Kind);

			// The millisecond error is half the window width, passed through WithReadoutError.
			return new EventTimeInfo { DTime = dTime, RTime = rTime, DTimeBestFit = dTimeBestFit, RTimeBestFit = rTimeBestFit, IngressErrLow = preDown, IngressErrHigh = postDown, EgressErrLow = preUp, EgressErrHigh = postUp, DErrorMs = m_Processing.WithReadoutError(((dRightTime - dLeftTime).TotalMilliseconds / 2)), RErrorMs = m_Processing.WithReadoutError(((rRightTime - rLeftTime).TotalMilliseconds / 2)) };
		}

		// The exposure of the valid point nearest to the given fit position, or the timing unit when no
		// point carries an exposure
		private double ExposureAt(double fitPosition)
		{
			// Starting from m_Unit means it is returned when no valid point has a positive
			// exposure. The strict comparison keeps the first of equally near points.
			double best = m_Unit;
			double bestDistance = double.PositiveInfinity;

			foreach (FluxPoint point in m_Points)
			{
				if (!point.IsValid || point.Exposure <= 0) continue;

				double distance = Math.Abs(point.Time - fitPosition);
				if (distance < bestDistance)
				{
					bestDistance = distance;
					best = point.Exposure;
				}
			}

			return best;
		}

		// The edge model's name for the report comments
		private static string FormatEdgeModel(OccultationEdgeModel model)
		{
			// Any value not listed, Instant included, falls to "instant".
			switch (model)
			{
				case OccultationEdgeModel.Diffraction: return "diffraction";
				case OccultationEdgeModel.StellarDiameter: return "stellar diameter";
				case OccultationEdgeModel.Physical: return "physical";
				default: return "instant";
			}
		}

		// The edge model's name for the event header line (title case, unlike the report comments)
		private static string FormatEdgeModelName(OccultationEdgeModel model)
		{
			switch (model)
			{
				case OccultationEdgeModel.Diffraction: return "Diffraction";
				case OccultationEdgeModel.StellarDiameter: return "Stellar Diameter";
				case OccultationEdgeModel.Physical: return "Physical";
				default: return "Instant";
			}
		}

		static string FormatTime(DateTime time)
		{
			// Hour and minute are two digits, and seconds are right-aligned in five characters
			// with two decimals; 7.5 s prints as " 7.50".
			return string.Format("{0:00} {1:00} {2,5:0.00}", time.Hour, time.Minute, time.Second + time.Millisecond / 1000.0);
		}

		// The report time with its error
		private static string FormatTimeWithError(DateTime time, double errorSeconds)
		{
			return Bralador.Addins.OccultationFitting.Reporting.ReportedTimes.Format(time, errorSeconds);
		}

		protected override void Dispose(bool disposing)
		{
			// Designer components are released only on an explicit dispose, not from the finalizer
			// path.
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer-style layout. The chart fills what is left beside the right-docked 190-pixel
		/// results panel, the status strip and the menu. The STE labels and the admin marker start
		/// hidden, and menu and form event handlers are wired here.
		/// </summary>
		private void InitializeComponent()
		{
			this.zgcChart = new ZedGraph.ZedGraphControl();
			this.pnlChartContainer = new Panel();
			this.ssStatus = new StatusStrip();
			this.pbFitProgress = new ToolStripProgressBar();
			this.tsslDelayStatus = new ToolStripStatusLabel();
			this.tsslShortEventTest = new ToolStripStatusLabel();
			this.lblProgressStatus = new ToolStripStatusLabel();
			this.tsslOccRepAdmin = new ToolStripStatusLabel();
			this.pnlResults = new Panel();
			this.pnlEventSummary = new Panel();
			this.lblSnr = new Label();
			this.lblShortEventTest = new Label();
			this.lblShortEventTestValue = new Label();
			this.msMain = new MenuStrip();
			this.miFile = new ToolStripMenuItem();
			this.miSaveAsImage = new ToolStripMenuItem();
			this.miFileSeparator = new ToolStripSeparator();
			this.miExit = new ToolStripMenuItem();
			this.miFit = new ToolStripMenuItem();
			this.miLevel = new ToolStripMenuItem();
			this.miLevelMean = new ToolStripMenuItem();
			this.miLevelMedian = new ToolStripMenuItem();
			this.txtDTime = new TextBox();
			this.txtRTime = new TextBox();
			this.lblVerdict = new Label();
			this.lblResultsHeader = new Label();
			this.pnlChartContainer.SuspendLayout();
			this.ssStatus.SuspendLayout();
			this.pnlResults.SuspendLayout();
			this.pnlEventSummary.SuspendLayout();
			this.msMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// zgcChart
			// 
			this.zgcChart.Dock = DockStyle.Fill;
			this.zgcChart.Location = new Point(0, 0);
			this.zgcChart.Name = "zgcChart";
			this.zgcChart.ScrollGrace = 0D;
			this.zgcChart.ScrollMaxX = 0D;
			this.zgcChart.ScrollMaxY = 0D;
			this.zgcChart.ScrollMaxY2 = 0D;
			this.zgcChart.ScrollMinX = 0D;
			this.zgcChart.ScrollMinY = 0D;
			this.zgcChart.ScrollMinY2 = 0D;
			this.zgcChart.Size = new Size(700, 548);
			this.zgcChart.TabIndex = 0;
			// 
			// pnlChartContainer
			// 
			this.pnlChartContainer.Controls.Add(this.zgcChart);
			this.pnlChartContainer.Dock = DockStyle.Fill;
			this.pnlChartContainer.Location = new Point(0, 0);
			this.pnlChartContainer.Name = "pnlChartContainer";
			this.pnlChartContainer.Size = new Size(700, 548);
			this.pnlChartContainer.TabIndex = 2;
			// 
			// ssStatus
			// 
			this.ssStatus.Items.AddRange(new ToolStripItem[] { this.tsslDelayStatus, this.tsslShortEventTest, this.pbFitProgress, this.lblProgressStatus, this.tsslOccRepAdmin });
			this.ssStatus.Location = new Point(0, 548);
			this.ssStatus.Name = "ssStatus";
			this.ssStatus.Size = new Size(890, RECENTER_BUTTON_SIZE);
			this.ssStatus.SizingGrip = false;
			this.ssStatus.TabIndex = 3;
			// 
			// pbFitProgress
			// 
			this.pbFitProgress.Name = "pbFitProgress";
			this.pbFitProgress.Size = new Size(STAR_B_ESTIMATE_TRIALS, 16);
			this.pbFitProgress.Style = ProgressBarStyle.Continuous;
			// 
			// tsslDelayStatus
			// 
			this.tsslDelayStatus.BorderSides = ToolStripStatusLabelBorderSides.Left | ToolStripStatusLabelBorderSides.Right;
			this.tsslDelayStatus.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
			this.tsslDelayStatus.Name = "tsslDelayStatus";
			this.tsslDelayStatus.Size = new Size(40, 17);
			this.tsslDelayStatus.Text = "ID: -";
			// 
			// tsslShortEventTest (STE pass/fail)
			// 
			this.tsslShortEventTest.BorderSides = ToolStripStatusLabelBorderSides.Right;
			this.tsslShortEventTest.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
			this.tsslShortEventTest.Name = "tsslShortEventTest";
			this.tsslShortEventTest.Size = new Size(60, 17);
			this.tsslShortEventTest.Text = "STE: -";
			this.tsslShortEventTest.Visible = false;
			// 
			// lblProgressStatus
			// 
			this.lblProgressStatus.Name = "lblProgressStatus";
			this.lblProgressStatus.Size = new Size(593, 17);
			this.lblProgressStatus.Spring = true;
			this.lblProgressStatus.Text = "Locating event...";
			this.lblProgressStatus.TextAlign = ContentAlignment.MiddleLeft;
			// 
			// tsslOccRepAdmin
			// 
			this.tsslOccRepAdmin.BorderSides = ToolStripStatusLabelBorderSides.Left;
			this.tsslOccRepAdmin.DisplayStyle = ToolStripItemDisplayStyle.Image;
			this.tsslOccRepAdmin.ForeColor = Color.FromArgb(122, 31, 36);
			this.tsslOccRepAdmin.ImageScaling = ToolStripItemImageScaling.None;
			this.tsslOccRepAdmin.Name = "tsslOccRepAdmin";
			this.tsslOccRepAdmin.Size = new Size(24, 17);
			this.tsslOccRepAdmin.Text = "OccRep admin";
			this.tsslOccRepAdmin.ToolTipText = "You are an OccRep admin";
			this.tsslOccRepAdmin.Visible = false;
			// 
			// pnlResults
			// 
			this.pnlResults.Controls.Add(this.pnlEventSummary);
			this.pnlResults.Dock = DockStyle.Right;
			this.pnlResults.Location = new Point(700, 0);
			this.pnlResults.Name = "pnlResults";
			this.pnlResults.Size = new Size(190, 548);
			this.pnlResults.TabIndex = 1;
			// 
			// pnlEventSummary
			// 
			this.pnlEventSummary.BorderStyle = BorderStyle.FixedSingle;
			this.pnlEventSummary.Controls.Add(this.lblResultsHeader);
			this.pnlEventSummary.Controls.Add(this.lblVerdict);
			this.pnlEventSummary.Controls.Add(this.txtDTime);
			this.pnlEventSummary.Controls.Add(this.txtRTime);
			this.pnlEventSummary.Controls.Add(this.lblSnr);
			this.pnlEventSummary.Controls.Add(this.lblShortEventTest);
			this.pnlEventSummary.Controls.Add(this.lblShortEventTestValue);
			this.pnlEventSummary.Location = new Point(3, 4);
			this.pnlEventSummary.Name = "pnlEventSummary";
			this.pnlEventSummary.Size = new Size(182, 122);
			this.pnlEventSummary.TabIndex = 0;
			// 
			// lblResultsHeader
			// 
			this.lblResultsHeader.AutoSize = true;
			this.lblResultsHeader.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.lblResultsHeader.Location = new Point(8, 8);
			this.lblResultsHeader.Name = "lblResultsHeader";
			this.lblResultsHeader.Size = new Size(120, 16);
			this.lblResultsHeader.TabIndex = 1;
			this.lblResultsHeader.Text = "No Event Found";
			// 
			// txtDTime
			// 
			this.txtDTime.BackColor = SystemColors.Control;
			this.txtDTime.BorderStyle = BorderStyle.None;
			this.txtDTime.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.txtDTime.Location = new Point(8, 34);
			this.txtDTime.Name = "txtDTime";
			this.txtDTime.ReadOnly = true;
			this.txtDTime.Size = new Size(172, 13);
			this.txtDTime.TabIndex = 2;
			this.txtDTime.TabStop = false;
			this.txtDTime.Text = "D: -";
			// 
			// txtRTime
			// 
			this.txtRTime.BackColor = SystemColors.Control;
			this.txtRTime.BorderStyle = BorderStyle.None;
			this.txtRTime.Font = new Font("Consolas", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.txtRTime.Location = new Point(8, 50);
			this.txtRTime.Name = "txtRTime";
			this.txtRTime.ReadOnly = true;
			this.txtRTime.Size = new Size(172, 13);
			this.txtRTime.TabIndex = 3;
			this.txtRTime.TabStop = false;
			this.txtRTime.Text = "R: -";
			// 
			// lblVerdict
			// 
			this.lblVerdict.AutoSize = true;
			this.lblVerdict.Font = new Font("Microsoft Sans Serif", 10.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.lblVerdict.Location = new Point(8, 72);
			this.lblVerdict.Name = "lblVerdict";
			this.lblVerdict.Size = new Size(16, 18);
			this.lblVerdict.TabIndex = 4;
			this.lblVerdict.Text = "-";
			// 
			// lblSnr
			// 
			this.lblSnr.AutoSize = true;
			this.lblSnr.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
			this.lblSnr.Location = new Point(8, 98);
			this.lblSnr.Name = "lblSnr";
			this.lblSnr.Size = new Size(46, 15);
			this.lblSnr.TabIndex = 5;
			this.lblSnr.Text = "SNR: -";
			// 
			// lblShortEventTest
			// 
			this.lblShortEventTest.AutoSize = true;
			this.lblShortEventTest.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.lblShortEventTest.Location = new Point(STAR_B_ESTIMATE_TRIALS, 98);
			this.lblShortEventTest.Name = "lblShortEventTest";
			this.lblShortEventTest.Size = new Size(70, 15);
			this.lblShortEventTest.TabIndex = 6;
			this.lblShortEventTest.Text = "STE -";
			this.lblShortEventTest.Visible = false;
			// 
			// lblShortEventTestValue
			// 
			this.lblShortEventTestValue.AutoSize = true;
			this.lblShortEventTestValue.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
			this.lblShortEventTestValue.Location = new Point(140, 98);
			this.lblShortEventTestValue.Name = "lblShortEventTestValue";
			this.lblShortEventTestValue.Size = new Size(30, 15);
			this.lblShortEventTestValue.TabIndex = 7;
			this.lblShortEventTestValue.Text = "-";
			this.lblShortEventTestValue.Visible = false;
			// 
			// msMain
			// 
			this.msMain.Items.AddRange(new ToolStripItem[] { this.miFile, this.miFit });
			this.msMain.Location = new Point(0, 0);
			this.msMain.Name = "msMain";
			this.msMain.Size = new Size(890, 24);
			this.msMain.TabIndex = 4;
			// 
			// miFile
			// 
			this.miFile.DropDownItems.AddRange(new ToolStripItem[] { this.miSaveAsImage, this.miFileSeparator, this.miExit });
			this.miFile.Name = "miFile";
			this.miFile.Size = new Size(37, 20);
			this.miFile.Text = "&File";
			// 
			// miSaveAsImage
			// 
			this.miSaveAsImage.Name = "miSaveAsImage";
			this.miSaveAsImage.Size = new Size(180, RECENTER_BUTTON_SIZE);
			this.miSaveAsImage.Text = "Save as &Image File";
			this.miSaveAsImage.ToolTipText = "Saves a screenshot of this window as a PNG file next to the .lc file, named after it (.tota.png); asks for a name when that file is there already.";
			this.miSaveAsImage.Click += new EventHandler(this.miSaveAsImage_Click);
			// 
			// miFileSeparator
			// 
			this.miFileSeparator.Name = "miFileSeparator";
			this.miFileSeparator.Size = new Size(177, 6);
			// 
			// miExit
			// 
			this.miExit.Name = "miExit";
			this.miExit.Size = new Size(180, RECENTER_BUTTON_SIZE);
			this.miExit.Text = "E&xit";
			this.miExit.Click += new EventHandler(this.miExit_Click);
			// 
			// miFit
			// 
			this.miFit.DropDownItems.AddRange(new ToolStripItem[] { this.miLevel });
			this.miFit.Name = "miFit";
			this.miFit.Size = new Size(34, 20);
			this.miFit.Text = "F&it";
			this.miFit.DropDownOpening += new EventHandler(this.miFit_DropDownOpening);
			// 
			// miLevel
			// 
			this.miLevel.DropDownItems.AddRange(new ToolStripItem[] { this.miLevelMean, this.miLevelMedian });
			this.miLevel.Name = "miLevel";
			this.miLevel.Size = new Size(200, RECENTER_BUTTON_SIZE);
			this.miLevel.Text = "&Baseline/Bottom Level";
			// 
			// miLevelMean
			// 
			this.miLevelMean.Name = "miLevelMean";
			this.miLevelMean.Size = new Size(180, RECENTER_BUTTON_SIZE);
			this.miLevelMean.Text = "M&ean";
			this.miLevelMean.ToolTipText = "Baseline and bottom levels are the mean of their points. Best when the noise is well behaved.";
			this.miLevelMean.Click += new EventHandler(this.miLevelMean_Click);
			// 
			// miLevelMedian
			// 
			this.miLevelMedian.Name = "miLevelMedian";
			this.miLevelMedian.Size = new Size(180, RECENTER_BUTTON_SIZE);
			this.miLevelMedian.Text = "Me&dian";
			this.miLevelMedian.ToolTipText = "Baseline and bottom levels are the median of their points. Less affected by outliers, especially in short events.";
			this.miLevelMedian.Click += new EventHandler(this.miLevelMedian_Click);
			// 
			// frmOccultationFit
			// 
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.ClientSize = new Size(904, 594);
			this.Controls.Add(this.pnlChartContainer);
			this.Controls.Add(this.pnlResults);
			this.Controls.Add(this.ssStatus);
			this.Controls.Add(this.msMain);
			this.MainMenuStrip = this.msMain;
			this.MinimizeBox = false;
			this.MaximizeBox = false;
			this.MinimumSize = new Size(714, 624);
			this.Name = "frmOccultationFit";
			this.StartPosition = FormStartPosition.CenterParent;
			this.Text = "Fit Occultation Event";
			this.Load += new EventHandler(this.frmOccultationFit_Load);
			this.FormClosed += new FormClosedEventHandler(this.frmOccultationFit_FormClosed);
			this.Move += new EventHandler(this.frmOccultationFit_MoveOrResize);
			this.Resize += new EventHandler(this.frmOccultationFit_MoveOrResize);
			this.pnlChartContainer.ResumeLayout(false);
			this.ssStatus.ResumeLayout(false);
			this.ssStatus.PerformLayout();
			this.pnlResults.ResumeLayout(false);
			this.pnlEventSummary.ResumeLayout(false);
			this.pnlEventSummary.PerformLayout();
			this.pnlResults.PerformLayout();
			this.msMain.ResumeLayout(false);
			this.msMain.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		/// <summary>
		/// m_Hints is non-null only between StartDoubleStarHints and EndDoubleStarHints.
		/// </summary>
		private bool InDoubleStarHints { get { return m_Hints != null; } }

		// The chart labels of the fitted steps, in time order, for each arrangement
		private static string[] HintStepLetters(DoubleStarChoice choice)
		{
			// The label count sets how many lines are placed: four for Overlapping and Nested,
			// three for the arrangements where both stars step together. The default branch covers
			// TogetherAtR.
			string a = "Star 1", b = "Star 2", both = HINT_BOTH_STARS;
			switch (choice)
			{
				case DoubleStarChoice.Overlapping: return new[] { a + " ↓", b + " ↓", a + " ↑", b + " ↑" };
				case DoubleStarChoice.Nested: return new[] { a + " ↓", b + " ↓", b + " ↑", a + " ↑" };
				case DoubleStarChoice.TogetherAtD: return new[] { both + " ↓", b + " ↑", a + " ↑" };
				default: return new[] { a + " ↓", b + " ↓", both + " ↑" };
			}
		}

		// The names of the levels placed on the chart for each arrangement
		private static string[] HintLevelNames(DoubleStarChoice choice)
		{
			// Nested falls to the default and so has three levels.
			switch (choice)
			{
				case DoubleStarChoice.Overlapping: return new[] { "Full light", HINT_STAR_2_ONLY, "Bottom", HINT_STAR_1_ONLY };
				case DoubleStarChoice.TogetherAtD: return new[] { "Full light", "Bottom", HINT_STAR_2_ONLY };
				default: return new[] { "Full light", HINT_STAR_2_ONLY, "Bottom" };
			}
		}

		// The time arrangement one choice assumes, annotated on the chart
		private static string HintArrangement(DoubleStarChoice choice)
		{
			switch (choice)
			{
				case DoubleStarChoice.Overlapping: return "1-2-1-2";
				case DoubleStarChoice.Nested: return "1-2-2-1";
				case DoubleStarChoice.TogetherAtD: return "(1+2)-2-1";
				default: return "1-2-(1+2)";
			}
		}

		// A level's name to its chart colour: a single star's level takes that star's colour, anything
		// else the normal label colour
		private Color HintLevelColour(string name)
		{
			// This is a plain string comparison, so only names taken from these constants get star
			// colours.
			if (name == HINT_STAR_1_ONLY) return m_Theme.StarA;
			if (name == HINT_STAR_2_ONLY) return m_Theme.StarB;
			return m_LabelColor;
		}

		private Color HintStepColour(string name)
		{
			// Matches on the prefix, so labels such as "Star 1 ↓" take star 1's colour.
			if (name.StartsWith("Star 1")) return m_Theme.StarA;
			if (name.StartsWith("Star 2")) return m_Theme.StarB;
			return m_LabelColor;
		}

		private static bool IsStar2Step(string name) { return name.StartsWith("Star 2"); }

		// Start placing the double star lines for the chosen arrangement, recalling the event's kept lines
		// for the same arrangement
		private void StartDoubleStarHints(DoubleStarChoice choice)
		{
			// Does nothing without a successful fit for the selected event.
			if (m_Current == null || CurrentFit == null || !CurrentFit.Success) return;

			DoubleStarHints kept;
			// Kept lines are reused only for the same arrangement. Otherwise the first level is
			// seeded with the baseline flux, and InitialFullLight records it so FitToHints can
			// tell whether it was moved.
			if (m_KeptHints.TryGetValue(m_Current, out kept) && kept.Choice == choice)
				m_Hints = kept.Copy();
			else
			{
				m_Hints = new DoubleStarHints { Event = m_Current, Choice = choice };
				m_Hints.Levels = new double?[HintLevelNames(choice).Length];
				m_Hints.Levels[0] = CurrentFit.BaselineFlux;
				m_Hints.InitialFullLight = CurrentFit.BaselineFlux;
			}

			// Fit-at-click and double star arming are turned off before the hint lines take over
			// the chart.
			m_BtnFitAtClick.Checked = false;
			if (m_DoubleStarArmed) SetDoubleStarArmed(false);

			CreateHintsPanel();
			pnlEventSummary.Visible = false;
			m_Settings.Visible = false;
			m_PnlHints.Visible = true;
			m_HintRowsLayout = null;

			// The Fit menu stays disabled until hint mode ends.
			miFit.Enabled = false;
			SetEventActionsEnabled(m_EventActionsEnabled);
			UpdateEventsPanel();

			zgcChart.IsEnableHPan = true;
			zgcChart.IsEnableVPan = true;
			m_HintCursor = null;
			zgcChart.Cursor = ChartCursor;
			ApplyColorScheme();
			DrawChart();
			UpdateHintsPage();
			lblProgressStatus.Text = "User Assisted Fit: show the double star's events on the chart.";
		}

		// Leave hint mode: when keeping, store the lines for a re-run and fit with the lines as they stand
		private void EndDoubleStarHints(bool keep)
		{
			// Returns at once when hint mode is not active.
			if (m_Hints == null) return;
			// A local reference is kept because m_Hints is cleared before FitToHints runs.
			DoubleStarHints hints = m_Hints;
			if (keep) m_KeptHints[hints.Event] = hints.Copy();

			m_Hints = null;
			m_HintDragPage = -1;
			m_HintDragIndex = -1;
			m_HintCursor = null;
			m_HintObjs.Clear();
			m_PnlHints.Visible = false;
			pnlEventSummary.Visible = true;
			m_Settings.Visible = true;
			miFit.Enabled = m_EventActionsEnabled;
			SetEventActionsEnabled(m_EventActionsEnabled);
			UpdateEventsPanel();
			zgcChart.Cursor = ChartCursor;
			ApplyColorScheme();
			DrawChart();
			lblProgressStatus.Text = "";

			// The fit runs only after the normal panels and chart are restored.
			if (keep) FitToHints(hints);
		}

		// Fit the double star to the lines as they stand, selecting their event first if another one is
		// selected
		private void FitToHints(DoubleStarHints hints)
		{
			FitEvent ev = hints.Event;
			// The event may have been removed, or refitted so that it has no successful result,
			// since the lines were placed.
			if (!m_Events.Contains(ev) || ev.Result == null || !ev.Result.Success)
			{
				lblProgressStatus.Text = "The event the lines were placed for was fitted again since - show them again with Fit as Double Star.";
				return;
			}
			if (!ReferenceEquals(ev, m_Current)) SelectEvent(ev);

			double[] steps = HintSteps(hints);
			// A full light level is passed only if it moved more than 1e-9 from its seeded value;
			// otherwise NaN is passed.
			double fullLight = Math.Abs(hints.Levels[0].Value - hints.InitialFullLight) > 1e-9 ? hints.Levels[0].Value : double.NaN;
			DoubleStarHint hint = frmDoubleStarFit.HintOf(hints.Choice);
			// Uses the event's own points when it has them, else m_Points.
			DoubleStarFitResult result = WithWaitCursor(() =>
				DoubleStarFit.RunWithUserHints(m_Current.Points ?? m_Points, CurrentFit, hint, steps, fullLight, true));

			if (!result.Found)
			{
				lblProgressStatus.Text = "Not fitted as a double star: " + result.Reason + ".";
				UpdateDoubleStarControls();
				return;
			}
			// Levels never placed are stored as NaN.
			result.UserLevels = hints.Levels.Select(x => x.GetValueOrDefault(double.NaN)).ToArray();
			m_Current.DoubleStar = result;
			m_Current.DoubleStarFor = CurrentFit;
			m_Current.DoubleStarActive = true;
			lblProgressStatus.Text = "Fitted as a double star, " + HintArrangement(hints.Choice) + " at the lines shown - see the Fit Log.";
			ShowDoubleStar();
		}

		// The step positions read off the placed lines in time order; for the arrangements where both
		// stars step together, that line is used for both steps
		private double[] HintSteps(DoubleStarHints hints)
		{
			// The lines are sorted before mapping, so the order of placement does not matter. For
			// example, TogetherAtD with positions 10, 12 and 15 gives steps 10, 10, 12, 15.
			double[] s = hints.Times.OrderBy(x => x).Select(PositionOfX).ToArray();
			switch (hints.Choice)
			{
				case DoubleStarChoice.TogetherAtD: return new[] { s[0], s[0], s[1], s[2] };
				case DoubleStarChoice.TogetherAtR: return new[] { s[0], s[1], s[2], s[2] };
				default: return new[] { s[0], s[1], s[2], s[3] };
			}
		}

		// Chart x to the fit's position scale
		private double PositionOfX(double x)
		{
			// In time mode the chart x is offset by m_XOrigin. Otherwise the series maps x to an
			// exposure position, or x is used as is when there is no series.
			if (m_FitInTime) return x - m_XOrigin;
			return m_Series == null ? x : m_Series.ToExposurePosition(x);
		}
	}
}
