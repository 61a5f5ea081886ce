/*
 * Sets up how the occultation-fit chart responds to the mouse and keyboard, styles the chart, and
 * draws a frame-number scale along the top edge beneath the UT axis. Mouse down records the press
 * in m_MouseDownLocation, and mouse up consumes it: a drag picks a frame range for double-star
 * marking or a fit, and a click selects a frame or fits at it. m_SelectedFrame drives the selector
 * line and dot, and ESC clears it. Every pan, zoom and resize copies the X range onto X2Axis and
 * redraws the axis overlays. ApplyTiming decides whether the X axis is in seconds or frames, and
 * so sets the m_FitInTime flag that the label formatter reads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;

using Bralador.Model.Config;
using Bralador.Model.Numerical;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		/// <summary>
		/// The handlers share the local settingCursor flag and the m_MouseDownLocation field, so
		/// their behaviour depends on which handler ran last.
		/// </summary>
		private void ConfigureChartInteraction()
		{
			zgcChart.PanButtons = MouseButtons.Left;
			zgcChart.PanModifierKeys = Keys.None;
			zgcChart.IsEnableHPan = true;
			zgcChart.IsEnableVPan = true;
			// In ZedGraph, IsEnableZoom sets both directions, so it must come before IsEnableHZoom
			// turns horizontal zoom back on.
			zgcChart.IsEnableZoom = false;
			zgcChart.IsEnableHZoom = true;
			zgcChart.IsEnableVZoom = false;
			zgcChart.IsEnableWheelZoom = true;
			// The wheel zoom needs IsEnableHZoom, so no button may start a drag zoom.
			zgcChart.ZoomButtons = MouseButtons.None;

			zgcChart.Cursor = ChartCursor;
			// Assigning Cursor inside CursorChanged raises the event again, so this flag stops the
			// handler from calling itself; the wait cursor is left alone.
			bool settingCursor = false;
			zgcChart.CursorChanged += (sender, e) =>
			{
				if (settingCursor || zgcChart.UseWaitCursor || zgcChart.Cursor == ChartCursor)
					return;
				settingCursor = true;
				try { zgcChart.Cursor = ChartCursor; }
				finally { settingCursor = false; }
			};
			zgcChart.MouseDownEvent += (sender, e) =>
			{
				// Only a left press records a start point; any other button clears it, so its
				// release is treated as neither a click nor a drag.
				m_MouseDownLocation = e.Button == MouseButtons.Left ? (Point?)e.Location : null;
				return HintsMouseDown(e);
			};
			zgcChart.MouseUpEvent += zgcChart_MouseUpEvent;
			// With bounded ranges, auto-scaling considers only the data inside the visible X
			// range.
			zgcChart.GraphPane.IsBoundedRanges = true;
			zgcChart.ZoomEvent += (sender, oldState, newState) =>
			{
				SyncX2AxisRange();
				UpdateMagnitudeAxis();
				PlaceRecenterButton();
				zgcChart.Invalidate();
			};
			zgcChart.Resize += (sender, e) =>
			{
				zgcChart.AxisChange();
				UpdateMagnitudeAxis();
				PlaceRecenterButton();
			};
			KeyPreview = true;
			// Releasing Ctrl itself always yields false. Deactivate resets the direction so a Ctrl
			// released in another window does not stay in effect.
			KeyDown += (sender, e) => SetWheelZoomDirection(e.Control);
			KeyUp += (sender, e) => SetWheelZoomDirection(e.Control && e.KeyCode != Keys.ControlKey);
			Deactivate += (sender, e) => SetWheelZoomDirection(false);
			zgcChart.MouseEnter += (sender, e) => SetWheelZoomDirection((ModifierKeys & Keys.Control) != 0);
			zgcChart.MouseMoveEvent += (sender, e) =>
			{
				var pane = zgcChart.GraphPane;
				SetWheelZoomDirection((ModifierKeys & Keys.Control) != 0);
				// A true result from the hints handler marks the move as handled, so nothing below
				// runs.
				if (HintsMouseMove(e))
					return true;
				// While fit-at-click or double-star marking is armed, a left drag shows the
				// selection band, and the axes are not synced here.
				if (m_BtnFitAtClick.Checked || m_DoubleStarArmed)
				{
					if (e.Button == MouseButtons.Left && m_MouseDownLocation != null)
						ShowDragSelection(m_MouseDownLocation.Value, e.Location);
					return false;
				}
				if (e.Button == MouseButtons.Left)
				{
					// Panning moves only the primary X scale. The X scale is compared with X2Axis,
					// and the Y scale with the last magnitude range, so moves that change nothing
					// skip the resync and repaint.
					bool xChanged =
						pane.X2Axis.Scale.Min != pane.XAxis.Scale.Min ||
						pane.X2Axis.Scale.Max != pane.XAxis.Scale.Max;
					bool yChanged = pane.YAxis.Scale.Min != m_MagnitudeYMin || pane.YAxis.Scale.Max != m_MagnitudeYMax;
					if (xChanged)
						SyncX2AxisRange();
					if (xChanged || yChanged)
					{
						UpdateMagnitudeAxis();
						zgcChart.Invalidate();
					}
				}
				return false;
			};
		}

		private void ShowDragSelection(Point from, Point to)
		{
			var pane = zgcChart.GraphPane;
			// Only X is converted. The band always spans the full chart height, from Y chart
			// fraction 0 to 1.
			double x1, x2, ignore;
			pane.ReverseTransform(new PointF(from.X, from.Y), out x1, out ignore);
			pane.ReverseTransform(new PointF(to.X, to.Y), out x2, out ignore);

			// The previous band is removed first, so at most one band is on the chart.
			if (m_DragSelection != null)
				pane.GraphObjList.Remove(m_DragSelection);

			m_DragSelection = new BoxObj(Math.Min(x1, x2), 0, Math.Abs(x2 - x1), 1, m_SelectorColor, Color.FromArgb(60, m_SelectorColor))
			{
				Location = { CoordinateFrame = CoordType.XScaleYChartFraction },
				IsClippedToChartRect = true,
				ZOrder = ZOrder.D_BehindAxis
			};
			pane.GraphObjList.Add(m_DragSelection);
			zgcChart.Invalidate();
		}

		private void ClearDragSelection()
		{
			if (m_DragSelection == null)
				return;
			zgcChart.GraphPane.GraphObjList.Remove(m_DragSelection);
			m_DragSelection = null;
			zgcChart.Invalidate();
		}

		private bool zgcChart_MouseUpEvent(ZedGraph.ZedGraphControl sender, MouseEventArgs e)
		{
			// The press is read and cleared before any branch, so no return path leaves a stale
			// press for the next release.
			var pressAt = m_MouseDownLocation;
			m_MouseDownLocation = null;
			// While hints are showing, mouse up goes only to the hints handler.
			if (m_Hints != null)
				return HintsMouseUp(e, pressAt);
			if (m_DoubleStarArmed && pressAt != null && e.Button == MouseButtons.Left)
			{
				// More than 3 pixels of horizontal movement counts as a drag. A press at x=100
				// released at x=102 is a click, and a click disarms double-star mode with a
				// message.
				if (Math.Abs(e.X - pressAt.Value.X) > 3)
				{
					var pane = zgcChart.GraphPane;
					double x1, x2, ignore;
					pane.ReverseTransform(new PointF(pressAt.Value.X, pressAt.Value.Y), out x1, out ignore);
					pane.ReverseTransform(new PointF(e.X, e.Y), out x2, out ignore);
					double f1 = FrameOfX(x1), f2 = FrameOfX(x2);
					// The range is ordered whatever the drag direction and clamped to the loaded
					// frames: a drag from frame 80 back to 20, with m_MinFrame 30, gives 30..80.
					DoubleStarFromDrag(Math.Max(m_MinFrame, Math.Min(f1, f2)), Math.Min(m_MaxFrame, Math.Max(f1, f2)));
				}
				else
				{
					SetDoubleStarArmed(false);
					lblProgressStatus.Text = "A drag is needed: over the frames where both stars are covered.";
				}
				return false;
			}
			if (m_BtnFitAtClick.Checked && pressAt != null && e.Button == MouseButtons.Left && Math.Abs(e.X - pressAt.Value.X) > 3)
			{
				var pane = zgcChart.GraphPane;
				double x1, x2, ignore;
				pane.ReverseTransform(new PointF(pressAt.Value.X, pressAt.Value.Y), out x1, out ignore);
				pane.ReverseTransform(new PointF(e.X, e.Y), out x2, out ignore);
				// Fit mode is unchecked before the fit starts. BeginInvoke defers the fit until
				// this mouse event has returned.
				m_BtnFitAtClick.Checked = false;
				double f1 = FrameOfX(x1), f2 = FrameOfX(x2);
				double fromFrame = Math.Max(m_MinFrame, Math.Min(f1, f2));
				double toFrame = Math.Min(m_MaxFrame, Math.Max(f1, f2));
				BeginInvoke(new Action(() => FitWithinFrames(fromFrame, toFrame)));
				return false;
			}
			// Only a plain click gets past here: a left button that moved at most 3 pixels in each
			// direction. A vertical-only drag in fit mode ends here without fitting.
			if (pressAt == null || e.Button != MouseButtons.Left || Math.Abs(e.X - pressAt.Value.X) > 3 || Math.Abs(e.Y - pressAt.Value.Y) > 3)
				return false;
			var graphPane = zgcChart.GraphPane;
			// Clicks on the axes or margins are ignored.
			if (!graphPane.Chart.Rect.Contains(e.Location))
				return false;
			double x, y;
			graphPane.ReverseTransform(new PointF(e.X, e.Y), out x, out y);
			// The click snaps to the nearest whole frame, and frames outside
			// m_MinFrame..m_MaxFrame are ignored.
			int frameNo = (int)Math.Round(FrameOfX(x));
			if (m_Points.Length == 0 || frameNo < m_MinFrame || frameNo > m_MaxFrame)
				return false;
			// In fit mode, a click rather than a drag fits at that single frame.
			if (m_BtnFitAtClick.Checked)
			{
				m_BtnFitAtClick.Checked = false;
				FitAtFrame(frameNo);
				return false;
			}
			SetSelectedFrame(frameNo);
			if (FrameClicked != null)
			{
				// Exceptions from subscribers are traced, so they do not break the chart's mouse
				// handling.
				try { FrameClicked(frameNo); }
				catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.ToString()); }
			}
			return false;
		}

		internal void SetSelectedFrame(int? frameNo)
		{
			// Returning when nothing changed avoids rebuilding and repainting the selector on a
			// repeated click.
			if (m_SelectedFrame == frameNo)
				return;
			m_SelectedFrame = frameNo;
			UpdateSelector();
			zgcChart.Invalidate();
		}

		/// <summary>
		/// Returns true only when a frame was selected, so an ESC with nothing selected goes on to
		/// the form's usual handling. Subscribers get -1 to mean no frame.
		/// </summary>
		private bool ClearSelectedFrameOnEsc()
		{
			if (m_SelectedFrame == null)
				return false;
			SetSelectedFrame(null);
			if (FrameClicked != null)
			{
				try { FrameClicked(-1); }
				catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.ToString()); }
			}
			return true;
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Escape && ClearSelectedFrameOnEsc())
				return true;
			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void WndProc(ref Message m)
		{
			// ESC can arrive as WM_COMMAND / IDCANCEL.
			if (m.Msg == WM_COMMAND)
				if (m.WParam.ToInt64() == 2L && m.LParam == IntPtr.Zero && ClearSelectedFrameOnEsc())
					return;
			base.WndProc(ref m);
		}

		/// <summary>
		/// The old selector objects are always removed first, so what is drawn depends only on
		/// m_SelectedFrame.
		/// </summary>
		private void UpdateSelector()
		{
			var pane = zgcChart.GraphPane;
			if (m_SelectorLine != null)
				pane.GraphObjList.Remove(m_SelectorLine);
			if (m_SelectorDot != null)
				pane.CurveList.Remove(m_SelectorDot);
			m_SelectorLine = null;
			m_SelectorDot = null;

			if (m_SelectedFrame == null)
				return;

			int frameNo = m_SelectedFrame.Value;
			// The frame's own X position is used unless a valid data point matches the frame, and
			// then the point's X is used instead.
			double x = XOfFrame(frameNo);
			FluxPoint? selected = null;
			if (m_Series != null)
			{
				// With a series, m_Points is keyed by exposure index rather than frame number.
				// FirstOrDefault returns a default FluxPoint when nothing matches, so the FrameNo
				// check tells a real match from that default.
				int exposureIndex = m_Series.ExposureIndexOf(frameNo);
				FluxPoint point = m_Points.FirstOrDefault(p => p.FrameNo == exposureIndex);
				if (point.FrameNo == exposureIndex && point.IsValid)
				{
					x = XOfPoint(point);
					selected = point;
				}
			}
			else
			{
				FluxPoint point = m_Points.FirstOrDefault(p => p.FrameNo == frameNo);
				if (point.FrameNo == frameNo && point.IsValid)
				{
					x = XOfPoint(point);
					selected = point;
				}
			}

			var pixelPane = zgcChart.GraphPane;
			// The line moves left by one pixel's width in X units. With 100 s spread over 500 px,
			// that is 0.2 s. The frame ticks use the same offset.
			double lineX = x;
			if (pixelPane.Chart.Rect.Width > 0 && pixelPane.XAxis.Scale.Max > pixelPane.XAxis.Scale.Min)
				lineX -= (pixelPane.XAxis.Scale.Max - pixelPane.XAxis.Scale.Min) / pixelPane.Chart.Rect.Width;
			m_SelectorLine = new LineObj(m_SelectorColor, lineX, 0, lineX, 1)
			{
				Location = { CoordinateFrame = CoordType.XScaleYChartFraction },
				IsClippedToChartRect = true,
				ZOrder = ZOrder.D_BehindAxis
			};
			m_SelectorLine.Line.Width = 1;
			pane.GraphObjList.Add(m_SelectorLine);

			if (selected != null)
			{
				var dotList = new PointPairList();
				dotList.Add(x, selected.Value.Flux);
				m_SelectorDot = new LineItem("Selected", dotList, m_SelectorColor, SymbolType.Circle);
				m_SelectorDot.Line.IsVisible = false;
				m_SelectorDot.Symbol.Size = m_DatapointSize;
				m_SelectorDot.Symbol.Fill = new Fill(m_SelectorColor);
				m_SelectorDot.Symbol.Border.IsVisible = false;
				// ZedGraph draws its curve list from last to first, so inserting at index 0 puts
				// the dot on top of the data.
				pane.CurveList.Insert(0, m_SelectorDot);
			}
		}

		private void ApplyColorScheme()
		{
			var pane = zgcChart.GraphPane;
			pane.Fill = new Fill(m_BackgroundColor);
			// While hints are showing, the plot area uses a variant of the background, and the Y
			// zero line below is hidden.
			pane.Chart.Fill = new Fill(m_Hints != null
				? HintsChartBackground(m_BackgroundColor) : m_BackgroundColor);
			pane.Border.Color = m_LabelColor;
			pane.Border.Width = m_Theme.AxisPenWidth;
			pane.Chart.Border.Color = m_LabelColor;
			pane.Chart.Border.Width = m_Theme.AxisPenWidth;
			pane.Legend.IsVisible = false;
			pane.Title.IsVisible = false;
			// Unscaled fonts and pens keep their sizes in pixels when the chart is resized.
			pane.IsFontsScaled = false;
			pane.IsPenWidthScaled = false;
			foreach (var axis in new Axis[] { pane.XAxis, pane.X2Axis, pane.YAxis })
			{
				axis.Color = m_LabelColor;
				axis.MajorTic.Color = m_LabelColor;
				axis.MajorTic.PenWidth = m_Theme.AxisPenWidth;
				axis.MinorTic.Color = m_LabelColor;
				axis.MinorTic.PenWidth = m_Theme.AxisPenWidth;
				axis.Scale.FontSpec.FontColor = m_LabelColor;
				axis.Scale.FontSpec.Family = AXIS_FONT_FAMILY;
				axis.Scale.FontSpec.Size = AXIS_FONT_SIZE;
				axis.Title.FontSpec.FontColor = m_LabelColor;
				axis.Title.FontSpec.Family = AXIS_FONT_FAMILY;
				axis.Title.FontSpec.Size = AXIS_FONT_SIZE;
			}
			pane.XAxis.MajorGrid.Color = m_GridColor;
			pane.XAxis.MajorGrid.IsVisible = true;
			pane.YAxis.MajorGrid.Color = m_GridColor;
			pane.YAxis.MajorGrid.IsVisible = true;
			pane.YAxis.MajorGrid.IsZeroLine = m_Hints == null;
			pane.YAxis.MajorTic.IsOpposite = false;
			pane.YAxis.MinorTic.IsOpposite = false;
			StyleRecenterButton();
		}

		private void ConfigureAxes()
		{
			var pane = zgcChart.GraphPane;
			pane.XAxis.Title.Text = "UT";
			pane.XAxis.Title.FontSpec.StringAlignment = StringAlignment.Far;
			pane.XAxis.ScaleFormatEvent += FormatTimeAxisLabel;
			pane.XAxis.Scale.MagAuto = false;
			// A fixed Mag of 0 stops ZedGraph from adding a ×10^n factor to the axis labels.
			pane.XAxis.Scale.Mag = 0;
			pane.X2Axis.Scale.MagAuto = false;
			pane.X2Axis.Scale.Mag = 0;
			pane.XAxis.MajorTic.IsOpposite = false;
			pane.XAxis.MinorTic.IsOpposite = false;
			pane.X2Axis.IsVisible = true;
			pane.X2Axis.Title.Text = "Frame #";
			pane.X2Axis.Title.FontSpec.StringAlignment = StringAlignment.Far;
			pane.X2Axis.MajorGrid.IsVisible = false;
			// The X2 labels are blanked because UpdateFrameAxis draws the frame numbers as graph
			// objects.
			pane.X2Axis.ScaleFormatEvent += (p, axis, val, index) => " ";
			pane.X2Axis.MajorTic.IsAllTics = false;
			pane.X2Axis.MinorTic.IsAllTics = false;
			pane.YAxis.Title.Text = "Flux";
			pane.Margin.Right = 46;
			SyncX2AxisRange();
		}

		private string FormatTimeAxisLabel(GraphPane pane, Axis axis, double val, int index)
		{
			// Returns an empty label when there is no time for the value. Precision follows the
			// major step in seconds. In frame mode, a 10-frame step at 0.04 s per frame is 0.4 s,
			// which gives HH:mm:ss.f. The thresholds sit just below powers of ten to absorb
			// floating-point error.
			DateTime at = m_FitInTime ? TimeOfX(val) : TimeOfFrame(val);
			if (at == DateTime.MinValue)
				return string.Empty;
			double stepSeconds = m_FitInTime
				? Math.Abs(axis.Scale.MajorStep)
				: Math.Abs((m_DataProvider.GetTimeForFrame(val + axis.Scale.MajorStep) - m_DataProvider.GetTimeForFrame(val)).TotalSeconds);
			if (stepSeconds >= 0.999999)
				return RoundTo(at, TimeSpan.TicksPerSecond).ToString("HH:mm:ss");
			if (stepSeconds >= 0.099999)
				return RoundTo(at, TimeSpan.TicksPerSecond / 10).ToString("HH:mm:ss.f");
			if (stepSeconds >= 0.009999)
				return RoundTo(at, TimeSpan.TicksPerSecond / 100).ToString("HH:mm:ss.ff");
			return RoundTo(at, TimeSpan.TicksPerSecond / 1000).ToString("HH:mm:ss.fff");
		}

		/// <summary>
		/// Rebuilds the tick and label objects from scratch for the current X range. The number of
		/// frames visible picks the label step.
		/// </summary>
		private void UpdateFrameAxis()
		{
			var pane = zgcChart.GraphPane;
			foreach (var obj in m_FrameAxisObjs)
				pane.GraphObjList.Remove(obj);
			m_FrameAxisObjs.Clear();
			if (m_Points.Length == 0)
				return;

			double xMin = pane.XAxis.Scale.Min, xMax = pane.XAxis.Scale.Max;
			var chartRect = pane.Chart.Rect;
			if (xMax <= xMin || chartRect.Height <= 0 || chartRect.Width <= 0)
				return;

			double firstNo = FrameOfX(xMin), lastNo = FrameOfX(xMax);
			if (double.IsNaN(firstNo) || double.IsNaN(lastNo) || lastNo <= firstNo)
				return;
			double pixelsPerFrame = chartRect.Width / (lastNo - firstNo);
			// Picks the first step in the table whose labels are at least
			// FRAME_AXIS_MIN_LABEL_PIXELS apart, falling back to the last entry.
			int majorStep = FRAME_AXIS_STEPS.FirstOrDefault(s => s * pixelsPerFrame >= FRAME_AXIS_MIN_LABEL_PIXELS);
			if (majorStep == 0)
				majorStep = FRAME_AXIS_STEPS[FRAME_AXIS_STEPS.Length - 1];
			// Minor ticks fall at a fifth of the step when it divides by 5, else at half when it
			// is even, else there are none: 50 gives 10, 2 gives 1, and 1 gives none.
			int halfStep = (majorStep % 5 == 0) ? majorStep / 5 : (majorStep % 2 == 0 ? majorStep / 2 : 0);

			// Lengths of 5, 3 and 7 pixels become fractions of the chart height. Negative Y chart
			// fractions lie above the chart's top edge, where X2Axis is.
			float majorLen = 5f / chartRect.Height, halfLen = 3f / chartRect.Height, labelDrop = 7f / chartRect.Height;
			// The 1e-9 tolerance keeps an end that falls exactly on a frame from being lost to
			// rounding.
			for (int no = (int)Math.Ceiling(firstNo - 1e-9); no <= (int)Math.Floor(lastNo + 1e-9); no++)
			{
				bool isMajor = no % majorStep == 0;
				if (!isMajor && (halfStep == 0 || no % halfStep != 0))
					continue;
				double x = XOfFrame(no);
				if (x < xMin || x > xMax)
					continue;
				// Ticks get the same one-pixel left shift as the selector line; the labels stay
				// centred on the unshifted X.
				double onChartX = x - (xMax - xMin) / chartRect.Width;

				var tick = new LineObj(m_LabelColor, onChartX, 0, onChartX, -(isMajor ? majorLen : halfLen))
				{
					Location = { CoordinateFrame = CoordType.XScaleYChartFraction },
					IsClippedToChartRect = false,
					ZOrder = ZOrder.H_BehindAll
				};
				tick.Line.Width = m_Theme.AxisPenWidth;
				AddFrameAxisObj(tick);

				if (isMajor)
				{
					var label = new TextObj(no.ToString(), x, -labelDrop, CoordType.XScaleYChartFraction, AlignH.Center, AlignV.Bottom)
					{
						FontSpec =
						{
							FontColor = m_LabelColor,
							Family = AXIS_FONT_FAMILY,
							Size = AXIS_FONT_SIZE,
							Border = { IsVisible = false },
							Fill = { IsVisible = false }
						},
						IsClippedToChartRect = false,
						ZOrder = ZOrder.H_BehindAll
					};
					AddFrameAxisObj(label);
				}
			}
			// The selector and dropped-frame bands are rebuilt for the same current X scale.
			UpdateSelector();
			UpdateDroppedFrameBands();
		}

		private void AddFrameAxisObj(GraphObj obj)
		{
			zgcChart.GraphPane.GraphObjList.Add(obj);
			m_FrameAxisObjs.Add(obj);
		}

		/// <summary>
		/// Rounds half up to a multiple of ticks. With a tenth of a second, 12.34 s becomes 12.3
		/// and 12.35 s becomes 12.4. Times too close to MaxValue are returned unrounded to avoid
		/// overflow.
		/// </summary>
		private static DateTime RoundTo(DateTime time, long ticks)
		{
			if (time.Ticks > DateTime.MaxValue.Ticks - ticks)
				return time;
			long ticksRounded = (time.Ticks + ticks / 2) / ticks * ticks;
			return new DateTime(ticksRounded, time.Kind);
		}

		private void SyncX2AxisRange()
		{
			var pane = zgcChart.GraphPane;
			// Auto-scaling on X2Axis is turned off so ZedGraph cannot rescale it apart from XAxis.
			// AxisChange then recomputes the steps.
			pane.X2Axis.Scale.MinAuto = false;
			pane.X2Axis.Scale.MaxAuto = false;
			pane.X2Axis.Scale.Min = pane.XAxis.Scale.Min;
			pane.X2Axis.Scale.Max = pane.XAxis.Scale.Max;
			zgcChart.AxisChange();
		}

		private int FramesPerFitPoint
		{
			// Each fit point covers the series interval in frames, or one frame when there is no
			// series.
			get { return m_Series != null ? m_Series.Interval : 1; }
		}

		private void UpdateXOrigin()
		{
			// The origin is zero in frame mode or without a first-frame time. Otherwise it is the
			// first frame's time of day in seconds plus the delay, and the delay falls back to 0
			// when TryGetTotaDelay fails.
			m_XOrigin = 0.0;
			if (m_FitInTime && m_Processing != null && m_Processing.FirstFrameTime != DateTime.MinValue)
			{
				double totaDelay;
				if (!TryGetTotaDelay(DelayFrame, out totaDelay))
					totaDelay = 0.0;
				m_XOrigin = m_Processing.FirstFrameTime.TimeOfDay.TotalSeconds + totaDelay;
			}
		}

		private void ApplyTiming()
		{
			// The target points are timed only when frames were not chosen and frame times exist.
			// The reason string explains why the fit falls back to frames.
			bool ok = false;
			m_FitInFramesReason = string.Empty;
			if (m_FitInFramesChosen)
				m_FitInFramesReason = "chosen in the Customize menu";
			else if (m_Processing == null || !m_Processing.HasFrameTimes)
				m_FitInFramesReason = m_Processing != null && !string.IsNullOrEmpty(m_Processing.NoFrameTimesReason)
					? m_Processing.NoFrameTimesReason : "the light curve has no frame times";
			else
			{
				ok = FluxPointTiming.Apply(m_Points, m_Processing, m_Series);
				if (!ok)
					m_FitInFramesReason = "the data points' frames are outside the light curve's frame times";
			}

			var timed = new List<FluxPoint[]>();
			if (m_ComparisonPoints != null) timed.AddRange(m_ComparisonPoints);
			if (m_ComparisonBackgrounds != null) timed.AddRange(m_ComparisonBackgrounds);
			timed.Add(m_TargetBackground);
			// Once the target points are timed, each other series is timed too, and any series
			// that cannot be timed falls back to uniform spacing. Otherwise every series is spaced
			// uniformly, so all series share one kind of X unit.
			if (ok)
			{
				foreach (var points in timed)
					if (points != null && !FluxPointTiming.Apply(points, m_Processing, m_Series))
						FluxPointTiming.Uniform(points);
			}
			else
			{
				FluxPointTiming.Uniform(m_Points);
				foreach (var points in timed)
					FluxPointTiming.Uniform(points);
			}

			m_FitInTime = ok;
			// m_Unit is recomputed from the newly timed points, so it follows the chosen mode.
			m_Unit = FluxPoint.TypicalExposure(m_Points);
			UpdateXOrigin();
			m_DroppedFrames = DroppedFrameDetector.Find(m_Processing, m_IsAnalogueVideo);
			// Dropped frames are switched on automatically only the first time any are found;
			// later calls keep the user's choice.
			if (m_DroppedFrames != null && !m_DroppedFramesShownOnce)
			{
				m_DroppedFramesShownOnce = true;
				m_ShowDroppedFrames = true;
			}
			UpdateDroppedFramesButton();
		}
	}
}
