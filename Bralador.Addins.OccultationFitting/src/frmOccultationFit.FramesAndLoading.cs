using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using ZedGraph;
using Point = System.Drawing.Point;
using Pens = System.Drawing.Pens;
using SymbolType = ZedGraph.SymbolType;
using Bralador.Addins.OccultationFitting.Reporting;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Bralador.Model.Video;
using Bralador.SDK;
using Timer = System.Windows.Forms.Timer;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		#region Dropped frames

		private void UpdateDroppedFrameBands()
		{
			// Old bands are removed before any early return, so hiding them, or having no dropped
			// frames, leaves none behind.
			GraphPane pane = zgcChart.GraphPane;
			foreach (GraphObj obj in m_DroppedFrameObjs)
				pane.GraphObjList.Remove(obj);
			m_DroppedFrameObjs.Clear();

			if (!m_ShowDroppedFrames || m_DroppedFrames == null)
				return;

			double range = pane.XAxis.Scale.Max - pane.XAxis.Scale.Min;
			double width = pane.Chart.Rect.Width;
			if (range <= 0 || width <= 0)
				return;
			// The x span of one pixel. For example, a 200-frame range over an 800-pixel chart
			// gives 0.25 frames per pixel.
			double minimumWidth = 1.0 * range / width;

			Color shade = Color.FromArgb(DROPPED_FRAME_SHADE_ALPHA, m_DroppedFramesColor);
			// Whichever series is drawn and whichever scale the chart is on, the frame -> x
			// mapping is strictly increasing, so the blank span in pixels maps to an x span
			foreach (MissingExposure missing in m_DroppedFrames.MissingExposures())
			{
				double start;
				double end;
				if (m_FitInTime)
				{
					start = missing.Start + m_XOrigin;
					end = missing.End + m_XOrigin;
				}
				else
				{
					// A narrow band centred on the end of the point before the gap
					int bin = m_Series != null ? m_Series.ExposureIndexOf(missing.BeforeFrame) : missing.BeforeFrame;
					// The band is half a point wide, centred on the trailing edge. With 4 frames
					// per point it runs from 1 frame before that edge to 1 frame after it.
					start = XOfPointEnd(bin) - 0.25 * PointWidthX;
					end = XOfPointEnd(bin) + 0.25 * PointWidthX;
				}
				// Empty or reversed spans are skipped before widening, so they never become
				// one-pixel bands.
				if (end <= start)
					continue;
				// Never narrower than a pixel, however far out the chart is zoomed
				if (end - start < minimumWidth)
				{
					// Widening keeps the band's centre where it was.
					double mid = (start + end) / 2;
					start = mid - minimumWidth / 2;
					end = mid + minimumWidth / 2;
				}
				// Off-screen bands are tested after widening, so a band that is widened into view
				// is still drawn.
				if (end < pane.XAxis.Scale.Min || start > pane.XAxis.Scale.Max)
					continue;

				BoxObj band = new BoxObj(start, 0, end - start, 1, Color.Empty, shade);
				// In chart-fraction units, y runs from 0 to 1, so the band fills the chart height
				// whatever the y scale is.
				band.Location.CoordinateFrame = CoordType.XScaleYChartFraction;
				band.Border.IsVisible = false;
				band.IsClippedToChartRect = true;
				// Drawn behind the axis and the curve, so the points stay visible over the shade.
				band.ZOrder = ZOrder.D_BehindAxis;
				pane.GraphObjList.Add(band);
				m_DroppedFrameObjs.Add(band);
			}
		}

		private void SetShowDroppedFrames(bool show)
		{
			// Setting the same value again causes no redraw.
			if (show == m_ShowDroppedFrames)
				return;
			m_ShowDroppedFrames = show;
			UpdateDroppedFramesButton();
			DrawChart();
		}

		private void UpdateDroppedFramesButton()
		{
			if (m_ChkDroppedFrames == null)
				return;
			// The button only appears when there are dropped frames to show
			m_ChkDroppedFrames.Visible = m_DroppedFrames != null;
			m_ChkDroppedFrames.Enabled = m_DroppedFrames != null;
			if (m_ChkDroppedFrames.Checked != m_ShowDroppedFrames)
				m_ChkDroppedFrames.Checked = m_ShowDroppedFrames;
			if (m_RecenterToolTip != null)
				m_RecenterToolTip.SetToolTip(m_ChkDroppedFrames, m_ShowDroppedFrames ? "Hide dropped frames" : "Show dropped frames");
		}

		/// <summary> The dropped-frames glyph: three frames, the last one empty. </summary>
		private static Bitmap DroppedFramesGlyph(Color colour)
		{
			const int size = 14;
			Bitmap bmp = new Bitmap(size, size);
			using (Graphics g = Graphics.FromImage(bmp))
			using (Pen pen = new Pen(colour, 1f))
			using (SolidBrush brush = new SolidBrush(colour))
			{
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				g.FillRectangle(brush, 0.5f, 3, 3, 7);
				g.FillRectangle(brush, 4.5f, 3, 3, 7);
				g.DrawRectangle(pen, 8.5f, 3, 2.5f, 6.5f);
				// A base line, so the frames read as a film strip rather than three blocks
				g.DrawLine(pen, 0.5f, size - 1f, size - 0.5f, size - 1f);
			}
			return bmp;
		}

		#endregion

		#region X axis

		/// <summary> A fit position, in frames. </summary>
		private double ToFrame(double fitPosition)
		{
			return m_FitInTime ? FluxPointTiming.FrameOfTime(m_Processing, fitPosition) : (m_Series != null ? m_Series.ToFramePosition(fitPosition) : fitPosition);
		}
		/// <summary>
		/// A frame position as text with two decimal places, followed by the bin it
		/// stands for when the light curve is stacked.
		/// </summary>
		private string FormatFramePosition(double frame)
		{
			string formatted = frame.ToString("0.00");
			return m_Series == null ? formatted : string.Format("{0} (bin {1:0.00})", formatted, m_Series.ToExposurePosition(frame));
		}

		/// <summary>
		/// Where a point's mid-time falls on the frame scale: its frame number for a video
		/// light curve, and through the series' own arithmetic for a stacked one.
		/// </summary>
		private double FrameOfPoint(int point)
		{
			return m_Series != null ? m_Series.MidFrameOf(point) : point;
		}
		/// <summary> The recorded point at a frame number, if there is one. </summary>
		private FluxPoint? PointOf(int frameNo)
		{
			foreach (FluxPoint p in m_Points)
				if (p.FrameNo == frameNo)
					return p;
			return null;
		}
		/// <summary> A fit duration, in frames. </summary>
		private double ToFrames(double duration)
		{
			// For example, 3 fit units at 2 frames per fit point with m_Unit 1 give 6 frames.
			return duration * FramesPerFitPoint / m_Unit;
		}
		/// <summary>
		/// A fit duration in milliseconds: seconds times 1000 in time mode, otherwise
		/// fit points times their frames times the frame duration.
		/// </summary>
		private double ToMilliseconds(double duration)
		{
			// For example, 3 fit points of 2 frames each at 40 ms per frame give 240 ms.
			return m_FitInTime ? duration * 1000 : duration * FramesPerFitPoint * FrameDurationMs();
		}
		/// <summary> The fitted disappearance, in frames. </summary>
		private double DFrame { get { return ToFrame(CurrentFit.DPosition); } }
		/// <summary> The fitted reappearance, in frames. </summary>
		private double RFrame { get { return ToFrame(CurrentFit.RPosition); } }

		/// <summary>
		/// A fit position as an x value: the position shifted by the origin in time mode,
		/// frames in frame mode.
		/// </summary>
		private double XOfPosition(double fitPosition)
		{
			return m_FitInTime ? fitPosition + m_XOrigin : ToFrame(fitPosition);
		}
		/// <summary>
		/// A frame number as an x value: the frame's time in time mode, shifted by the
		/// origin; frames in frame mode.
		/// </summary>
		private double XOfFrame(double frame)
		{
			return m_FitInTime ? FluxPointTiming.TimeOfFrame(m_Processing, frame) + m_XOrigin : frame;
		}
		/// <summary> The inverse of <see cref="XOfFrame"/>. </summary>
		private double FrameOfX(double x)
		{
			return m_FitInTime ? FluxPointTiming.FrameOfTime(m_Processing, x - m_XOrigin) : x;
		}
		/// <summary> A point's mid-time as an x value: its measured seconds, or its frame number. </summary>
		private double XOfPoint(FluxPoint p)
		{
			return m_FitInTime ? p.Time + m_XOrigin : FrameOfPoint(p.FrameNo);
		}
		/// <summary>
		/// The leading edge of a point's exposure [frame - 0.5, frame + 0.5] as an x
		/// value, so the drawn outline lines up with the timestamps underneath it.
		/// </summary>
		private double XOfPointStart(int frameNo)
		{
			if (!m_FitInTime)
				return ToFrame(frameNo - 0.5);
			// The start of the nearest recorded point, when there is one
			FluxPoint? point = PointOf(Math.Max(m_Points.Min(p => p.FrameNo), Math.Min(m_Points.Max(p => p.FrameNo), frameNo)));
			return point.HasValue ? point.Value.Start + m_XOrigin : XOfFrame(m_MinFrame);
		}
		/// <summary>The trailing edge of a point's exposure - see <see cref="XOfPointStart"/>.</summary>
		private double XOfPointEnd(int frameNo)
		{
			if (!m_FitInTime)
				return ToFrame(frameNo + 0.5);
			FluxPoint? point = PointOf(Math.Max(m_Points.Min(p => p.FrameNo), Math.Min(m_Points.Max(p => p.FrameNo), frameNo)));
			// Same clamping as in XOfPointStart; a frame inside a gap falls back to the time of
			// the last frame.
			return point.HasValue ? point.Value.End + m_XOrigin : XOfFrame(m_MaxFrame);
		}
		/// <summary>
		/// A chart x value back to the time it stands for: the date of the first frame
		/// plus x seconds, in the first frame's own DateTimeKind.
		/// </summary>
		private DateTime TimeOfX(double x)
		{
			// MinValue stands for "no time" here and in AddSeconds.
			if (double.IsNaN(x))
				return DateTime.MinValue;
			DateTime start = m_Processing.FirstFrameTime;
			// x is counted in seconds from midnight of the first frame's date. For example, x =
			// 3600.5 gives 01:00:00.5 on that date. Out-of-range ticks are checked before
			// constructing the DateTime, which would throw on them.
			double ticks = start.Date.Ticks + x * TimeSpan.TicksPerSecond;
			if (ticks < 0 || ticks > DateTime.MaxValue.Ticks)
				return DateTime.MinValue;
			return new DateTime((long)Math.Round(ticks), start.Kind);
		}
		/// <summary> Width of one fitted point in chart units. </summary>
		private double PointWidthX { get { return m_FitInTime ? m_Unit : FramesPerFitPoint; } }

		/// <summary>A fit position back to UTC, shifted by the total delay when there is one.</summary>
		private DateTime TimeOfPosition(double fitPosition)
		{
			if (!m_FitInTime)
				return TimeOfFrame(ToFrame(fitPosition));
			double totalDelay;
			DateTime frameTime = AddSeconds(m_Processing.FirstFrameTime, fitPosition);
			// The delay is rounded to whole ticks, and it is looked up by the frame that the
			// position falls on.
			return TryGetTotaDelay(ToFrame(fitPosition), out totalDelay) ? Shifted(frameTime, TimeSpan.FromTicks((long)Math.Round(totalDelay * TimeSpan.TicksPerSecond))) : frameTime;
		}
		private static DateTime AddSeconds(DateTime time, double seconds)
		{
			if (time == DateTime.MinValue || double.IsNaN(seconds))
				return DateTime.MinValue;
			return Shifted(time, TimeSpan.FromTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond)));
		}

		#endregion

		private void frmOccultationFit_Load(object sender, EventArgs e)
		{
			RestorePosition();
			Activated += frmOccultationFit_Activated;
			CheckOccRepRole();
			m_Logs.RestoreSize(SettingsProvider);
			TotaAddinSettings settings = TotaAddinSettings.Load(SettingsProvider);
			ApplyTheme(TotaChartTheme.Named(settings.ChartTheme), false);
			BraladorLook.TintControls(this);
			m_FitInFramesChosen = settings.FitInFrames;
			// Restored without running the events panel's change handling
			m_UpdatingEventsPanel = true;
			m_CbxShowAllEvents.Checked = settings.ShowAllEvents;
			m_UpdatingEventsPanel = false;
			ApplyTiming();
			UpdateFitInTimeMenu();
			m_Logs.Show(this);
			m_Logs.AttachTo(this);
			AutoSelectCamera();
			UpdateInstrumentalDelayStatus();
			DrawChart();

			// Which model the first fit uses; the Physical model needs an event chosen first
			m_ModelFixedToPhysical = OwcHost != null && OwcHost.TotaModelSelection == TotaModelSelection.Physical;
			m_Settings.SetEdgeModel(m_ModelFixedToPhysical ? EdgeModelChoice.Physical : EdgeModelChoice.UvBrightnessProfile);
			m_Settings.SetModelFixed(m_ModelFixedToPhysical);
			m_LastEdgeModel = m_Settings.EdgeModel;
			// BeginInvoke runs this only after Load has returned. The window may have been closed
			// by then, so the fit runs only while it is still open and visible.
			if (m_LastEdgeModel == EdgeModelChoice.Physical)
				BeginInvoke(new System.Action(() =>
					{
						PreparePhysicalEvent(EdgeModelChoice.UvBrightnessProfile);
						if (!IsDisposed && Visible)
							RunFit();
					}));
			else
				RunFit();
		}

		/// <summary>
		/// Choose the event the Physical model needs before its first fit.
		/// </summary>
		private void PreparePhysicalEvent(EdgeModelChoice modelBefore)
		{
			if (UseRememberedEvent())
				return;
			bool hadNoEvent = m_OwcEvent == null && m_Prediction == null;
			IdentifyEventWithApiKey(null);
			// The model is changed only when there was no event before, the user cancelled
			// identification and still no prediction was found.
			if (hadNoEvent && m_IdentifyCancelled && m_Prediction == null)
			{
				if (m_ModelFixedToPhysical)
					lblProgressStatus.Text = "No event chosen - the Physical model is fitting with the event details as entered; use Identify Event.";
				else
				{
					// When the model isn't fixed, the previous model is restored and remembered,
					// so the last model reflects the model actually used.
					m_Settings.SetEdgeModel(modelBefore);
					m_LastEdgeModel = m_Settings.EdgeModel;
					lblProgressStatus.Text = "No event chosen - the Physical model needs one; back to the model chosen before.";
				}
			}
		}

		/// <summary>
		/// Going back to an event identified on an earlier visit, from the record kept
		/// beside the light curve.
		/// </summary>
		private bool UseRememberedEvent()
		{
			TotaEventRecord record = TotaEventStore.Load(m_DataProvider.FileName);
			if (record == null)
				return false;
			OccelmntPrediction prediction;
			string readingError;
			// A record whose elements can't be read is treated as though there were no record.
			if (!OccelmntPrediction.TryParse(record.PredictionElements, out prediction, out readingError))
				return false;
			UseEvent(record.Event, record.PredictionElements, prediction);
			m_IdentifiedFrom = IdentifiedFromOf(record);
			lblProgressStatus.Text = "Using the event identified before for this light curve.";
			return true;
		}

		/// <summary>A record written before its origin was kept is identified by what it holds: an event from the occult report is read back from it.</summary>
		private static IdentifiedFrom IdentifiedFromOf(TotaEventRecord record)
		{
			if (record.IdentifiedFrom != IdentifiedFrom.Unknown)
				return record.IdentifiedFrom;
			if (record.Event == null)
				return IdentifiedFrom.Manual;
			return record.Event.IsFromOccult ? IdentifiedFrom.Occult : IdentifiedFrom.Unknown;
		}

		/// <summary>Hands a chosen event to the settings panel, so the distance reaches the Physical model; true when it carried one.</summary>
		private bool UseEvent(OwcEvent owcEvent, string predictionElements, OccelmntPrediction prediction)
		{
			m_OwcEvent = owcEvent;
			// Null elements are stored as an empty string.
			m_PredictionElements = predictionElements ?? string.Empty;
			m_Prediction = prediction;
			m_Settings.SetOwcEvent(m_OwcEvent);
			if (m_Prediction == null)
				return false;
			return m_Settings.SetPhysicalParameters(m_Prediction.DistanceAU, m_Prediction.ShadowSpeedKmPerSec,
				m_Prediction.AsteroidDiameterKm, m_Prediction.StarDiameterMas);
		}

		internal IBraladorHost3 OwcHost { get; set; }

		/// <summary> Whether the Bralador user is an admin on the occult observation store. </summary>
		internal bool IsOccRepAdmin { get; private set; }

		/// <summary> Whether the Bralador user is an observation reviewer. </summary>
		internal bool IsObsReviewer { get; private set; }

		/// <summary>Checks the occult observation store for the Bralador user's roles and shows them.</summary>
		private void CheckOccRepRole()
		{
			string apiKey = OwcHost != null ? (OwcHost.OwcApiKey ?? string.Empty).Trim() : string.Empty;
			// Activated calls this every time the window is activated, so the site is asked again
			// only when the key has changed. An empty key clears the roles without going out to
			// the network.
			if (apiKey == m_RoleCheckedForKey)
				return;
			m_RoleCheckedForKey = apiKey;
			if (apiKey.Length == 0)
			{
				ShowOccRepRole(false, false);
				return;
			}
			// The network call runs on the thread pool so the window isn't blocked. Any failure is
			// traced and treated as no roles, because user stays null.
			ThreadPool.QueueUserWorkItem(state =>
				{
					OwcWhoAmI user = null;
					try
					{
						user = WhoAmI(apiKey);
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex);
					}
					try
					{
						// BeginInvoke throws InvalidOperationException once the handle is gone;
						// the catch below handles a close that happens after this check.
						if (IsDisposed || !IsHandleCreated)
							return;
						BeginInvoke(new System.Action(() =>
							{
								// A newer key may have been checked whilst this one was out on the network
								if (apiKey == m_RoleCheckedForKey)
									ShowOccRepRole(user != null && user.IsOccRepAdmin, user != null && user.IsObsReviewer);
							}));
					}
					catch (InvalidOperationException)
					{
						// The window closed between the check and the callback
					}
				});
		}

		/// <summary>
		/// The user's roles for an API key: from the cache when it is still fresh,
		/// otherwise from the site, which is then remembered.
		/// </summary>
		private static OwcWhoAmI WhoAmI(string apiKey)
		{
			// The lock isn't held during the web call, so two threads can both fetch for one key;
			// the later answer replaces the earlier one in the cache.
			lock (s_WhoAmIByKey)
			{
				KeyValuePair<DateTime, OwcWhoAmI> cached;
				if (s_WhoAmIByKey.TryGetValue(apiKey, out cached) && DateTime.UtcNow - cached.Key < WHOAMI_CACHE_TIME)
					return cached.Value;
			}
			OwcWhoAmI user;
			try
			{
				user = OccultWatcherCloud.WhoAmI(apiKey);
			}
			catch (WebException ex)
			{
				// A key the site no longer accepts: answered with no roles rather than an error
				HttpWebResponse response = ex.Response as HttpWebResponse;
				// A 401 response is cached as null, meaning no roles, for the cache time. Any
				// other web error is rethrown to the caller and nothing is cached.
				if (response == null || response.StatusCode != HttpStatusCode.Unauthorized)
					throw;
				user = null;
			}
			lock (s_WhoAmIByKey)
				s_WhoAmIByKey[apiKey] = new KeyValuePair<DateTime, OwcWhoAmI>(DateTime.UtcNow, user);
			return user;
		}

		/// <summary>
		/// A plain glyph for the admin mark: a shield with a tick, in the status bar's own colour.
		/// </summary>
		private static Bitmap DrawOccRepAdminIcon(Color colour)
		{
			Bitmap bmp = new Bitmap(16, 16);
			using (Graphics g = Graphics.FromImage(bmp))
			using (System.Drawing.Drawing2D.GraphicsPath shield = new System.Drawing.Drawing2D.GraphicsPath())
			using (SolidBrush brush = new SolidBrush(colour))
			using (Pen tick = new Pen(Color.White, 1.8f))
			{
				g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				// The bitmap is cleared to transparent so only the shield and tick show.
				g.Clear(Color.Transparent);
				shield.AddLine(2.5f, 2.5f, 8f, 0.8f);
				shield.AddLine(8f, 0.8f, 13.5f, 2.5f);
				shield.AddBezier(13.5f, 2.5f, 13.5f, 9f, 11.5f, 12.5f, 8f, 15.2f);
				shield.AddBezier(8f, 15.2f, 4.5f, 12.5f, 2.5f, 9f, 2.5f, 2.5f);
				shield.CloseFigure();
				g.FillPath(brush, shield);
				tick.StartCap = tick.EndCap = System.Drawing.Drawing2D.LineCap.Round;
				g.DrawLines(tick, new[] { new PointF(5.2f, 7.8f), new PointF(7.3f, 10f), new PointF(11f, 5.4f) });
			}
			return bmp;
		}

		/// <summary>
		/// Shows the roles in the status bar, and what they change: the button that updates
		/// the report file of the light curve, and the button that saves the fitted events
		/// to a JSON file for review.
		/// </summary>
		private void ShowOccRepRole(bool isAdmin, bool isObsReviewer)
		{
			IsOccRepAdmin = isAdmin;
			IsObsReviewer = isObsReviewer;
			// The mark shows for either role; the tooltip lists each one on its own line.
			tsslOccRepAdmin.Visible = isAdmin || isObsReviewer;
			List<string> roles = new List<string>();
			if (isAdmin)
				roles.Add("You are an OccRep admin");
			if (isObsReviewer)
				roles.Add("You are an Observation Reviewer");
			tsslOccRepAdmin.ToolTipText = string.Join("\n", roles);
			UpdateReportJsonButton();
			UpdateDoubleStarControls();
		}

		private void frmOccultationFit_Activated(object sender, EventArgs e)
		{
			CheckOccRepRole();
		}

		/// <summary>
		/// The report file beside the light curve, or null when there is none or it
		/// can't be read. Loaded afresh each time.
		/// </summary>
		private TotaReport ReportFileOfTheLightCurve()
		{
			return m_DataProvider == null ? null : TotaEventStore.LoadReport(m_DataProvider.FileName);
		}

		/// <summary>
		/// The update button shows for admins while the light curve has a report file;
		/// the save button for observation reviewers and admins.
		/// </summary>
		private void UpdateReportJsonButton()
		{
			// Each call reads the report file from disk again.
			m_Settings.SetUpdateReportJsonButton(IsOccRepAdmin && ReportFileOfTheLightCurve() != null);
			// The save button shows for observation reviewers and admins, providing the
			// light curve has a sidecar path for the report to sit with
			bool saveJson = (IsObsReviewer || IsOccRepAdmin) && m_DataProvider != null && TotaEventStore.SidecarPath(m_DataProvider.FileName) != null;
			// The icon is drawn once, in the label's colour at that moment, and reused afterwards.
			if (saveJson && m_SaveJsonIcon == null)
				m_SaveJsonIcon = DrawOccRepAdminIcon(tsslOccRepAdmin.ForeColor);
			m_Settings.SetSaveJsonButton(saveJson, m_SaveJsonIcon);
		}

		/// <summary>
		/// Saves the successfully fitted events, with the report's timing corrections applied,
		/// as a review JSON file based on the report file beside the light curve.
		/// </summary>
		private void SaveReviewJsonNow()
		{
			// While a fit is running the press is ignored without a message.
			if (m_FitWorker.IsBusy)
				return;
			if (m_MonteCarloWorker.IsBusy)
			{
				lblProgressStatus.Text = "The Monte Carlo is still working out the events' errors - press again when it has finished.";
				return;
			}
			string lightCurve = m_DataProvider.FileName;
			string basePath = TotaEventStore.ReviewBasePath(lightCurve);
			TotaReport baseReport = TotaEventStore.LoadReportFile(basePath);
			if (baseReport == null)
			{
				MessageBox.Show(this, basePath == null
					? "There is no report file beside the light curve to base it on."
					: "The report file beside the light curve can't be read: " + Path.GetFileName(basePath),
					Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			// The report's timing corrections are applied to the fitted timings
			TotaReportTimingCorrections corrections = baseReport.TimingCorrections;
			List<ReviewJsonEvent> events = new List<ReviewJsonEvent>();
			List<FitEvent> fitted = new List<FitEvent>();
			for (int i = 0; i < m_Events.Count; i++)
			{
				FitEvent moment = m_Events[i];
				if (moment.Result == null || !moment.Result.Success)
					continue;
				// These report events are copies corrected here and later copied over the ones
				// AddReportedEvents builds. The events and fitted lists are filled together, so
				// the same index refers to the same event in both.
				List<TotaReportEvent> eventsOfTheReport = ReportEventsOf(moment);
				if (corrections != null && corrections.Any)
					foreach (TotaReportEvent reported in eventsOfTheReport)
					{
						reported.DTimeUtc = corrections.Apply(reported.DTimeUtc);
						reported.RTimeUtc = corrections.Apply(reported.RTimeUtc);
						// Errors are rounded to three decimals, i.e. to the millisecond.
						reported.DErrorSeconds = Math.Round(corrections.ApplyToError(reported.DErrorSeconds), 3);
						reported.RErrorSeconds = Math.Round(corrections.ApplyToError(reported.RErrorSeconds), 3);
					}
				Color verdictColour;
				string verdict;
				string verdictText = FormatVerdict(moment.Result, moment.ShortEventTest, PredictionCheckOf(moment), out verdictColour, out verdict);
				events.Add(new ReviewJsonEvent
				{
					Name = "Event " + (i + 1),
					Events = eventsOfTheReport,
					Verdict = verdictText,
					VerdictColour = verdictColour,
					Include = moment == m_Current || ShowAllEvents
				});
				fitted.Add(moment);
			}
			if (events.Count == 0)
			{
				MessageBox.Show(this, "There is no fitted event to save.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			using (frmSaveReviewJson saveForm = new frmSaveReviewJson(events, Path.GetFileName(basePath)))
			{
				if (saveForm.ShowDialog(this) != DialogResult.OK)
					return;
			}
			// Only the included fitted events are written
			baseReport.Events = new List<TotaReportEvent>();
			baseReport.DoubleStars = new List<TotaReportDoubleStar>();
			baseReport.Positive = true;
			for (int i = 0; i < events.Count; i++)
				if (events[i].Include)
				{
					int first = baseReport.Events.Count;
					AddReportedEvents(baseReport, new[] { fitted[i] });
					// The timings as corrected above
					for (int k = first; k < baseReport.Events.Count; k++)
					{
						// This relies on AddReportedEvents appending, for one fitted event, the
						// same number of report events in the same order as ReportEventsOf
						// returned them, so that k - first indexes the corrected copies.
						TotaReportEvent reported = events[i].Events[k - first];
						baseReport.Events[k].DTimeUtc = reported.DTimeUtc;
						baseReport.Events[k].RTimeUtc = reported.RTimeUtc;
						baseReport.Events[k].DErrorSeconds = reported.DErrorSeconds;
						baseReport.Events[k].RErrorSeconds = reported.RErrorSeconds;
						if (!events[i].IsDoubleStar)
							baseReport.Events[k].SecondStar = events[i].SecondStar;
					}
				}
			baseReport.GeneratorVersion = BraladorVersion();
			// Defaults to a .review.json name beside the light curve that isn't already taken.
			string defaultPath = TotaEventStore.UnusedPath(
				TotaEventStore.SidecarPath(lightCurve, ".review.json"), ".review.json");
			SaveFileDialog dialog = new SaveFileDialog();
			dialog.Title = "Save JSON";
			dialog.Filter = "Report file (*.json)|*.json";
			dialog.DefaultExt = "json";
			dialog.OverwritePrompt = true;
			dialog.InitialDirectory = Path.GetDirectoryName(defaultPath);
			dialog.FileName = Path.GetFileName(defaultPath);
			string path;
			using (dialog)
			{
				if (dialog.ShowDialog(this) != DialogResult.OK)
					return;
				path = dialog.FileName;
			}
			// The report files beside the light curve are never overwritten
			string[] canonical =
			{
				basePath,
				TotaEventStore.SidecarPath(lightCurve, ".json"),
				TotaEventStore.ReportPath(lightCurve)
			};
			foreach (string file in canonical)
				if (file != null && string.Equals(Path.GetFullPath(path), Path.GetFullPath(file), StringComparison.OrdinalIgnoreCase))
				{
					MessageBox.Show(this, "The observer's report file is not overwritten - choose another name.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
					return;
				}
			try
			{
				// Written as UTF-8 without a byte-order mark.
				File.WriteAllText(path, TotaReportJson.Write(baseReport), new System.Text.UTF8Encoding(false));
				lblProgressStatus.Text = "Saved: " + Path.GetFileName(path);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "The report file could not be saved: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void UpdateReportJsonNow()
		{
			string lightCurve = m_DataProvider.FileName;
			TotaReport report = ReportFileOfTheLightCurve();
			if (report == null)
			{
				// Shows "?" when the light curve has no report path.
				MessageBox.Show(this, "The light curve has no report file beside it (" + Path.GetFileName(TotaEventStore.ReportPath(lightCurve) ?? "?") + ") that can be read.",
					Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				UpdateReportJsonButton();
				return;
			}
			// The fitted events, when the fit has finished, are offered for adding to the report
			List<TotaReportEvent> fitted = m_FitWorker.IsBusy ? null : FittedReportEvents();
			using (frmUpdateReportJson update = new frmUpdateReportJson(report, Path.GetFileName(TotaEventStore.ReportPath(lightCurve)), fitted))
			{
				if (update.ShowDialog(this) != DialogResult.OK)
					return;
				if (TotaEventStore.SaveReport(lightCurve, TotaReportJson.Write(update.Report)))
					lblProgressStatus.Text = "The report file was saved: " + Path.GetFileName(TotaEventStore.ReportPath(lightCurve));
				else
					MessageBox.Show(this, "The report file could not be saved beside the light curve.",
						Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// The successfully fitted events as report events, ordered by disappearance time, for the update-report window to add.
		/// </summary>
		private List<TotaReportEvent> FittedReportEvents()
		{
			// Failed fits are left out.
			return m_Events.Where(ev => ev.Result != null && ev.Result.Success).SelectMany(ReportEventsOf).OrderBy(ev => ev.DTimeUtc).ToList();
		}
	}
}
