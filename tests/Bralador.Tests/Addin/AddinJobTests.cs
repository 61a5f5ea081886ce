/*
 * Drives the occultation fitting window from start to finish through AddinSession. Each test opens
 * a light curve, either the default sample or one built with AddinSession.LightCurve, and lets the
 * add-in fit it. It then works the window's menus, chart controls and panels, and checks the
 * fitted times, the fit log, the saved settings and private fields read by name. After any action
 * that starts a refit, the tests call WaitForFit before reading results, and Press pumps messages
 * after each synthetic click so its handlers have run. The Collection attribute puts these tests
 * in AddinSession's collection, and xUnit runs the tests of one collection one at a time.
 */
namespace Bralador.Tests.Addin
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Model.Numerical;
	using BraladorHost;
	using ZedGraph;

	using Xunit;

	/// <summary>The jobs of the fit window, each from the host stand-in's start on a light curve.</summary>
	[Collection(AddinSession.COLLECTION)]
	public class AddinJobTests
	{
		// Two events: frames 150-174 down to 15% and frames 400-419 down to 40%.
		private static readonly string TWO_EVENTS = AddinSession.LightCurve(600,
			f => f >= 150 && f < 175 ? 150 : f >= 400 && f < 420 ? 400 : 1000);

		/// <summary>
		/// CheckBox has no PerformClick, so the protected Control.OnClick is called by reflection.
		/// It runs the same handlers as a user's click on a Button or a CheckBox, and for an
		/// auto-checking CheckBox it also toggles Checked.
		/// </summary>
		private static void Press(Control control)
		{
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
			// The pump lets the handlers that OnClick started, and any refit they queue, get going
			// before the caller's next step.
			AddinSession.Pump(null, 50);
		}

		private static string BaselineFlux(string log)
		{
			// First throws when no line starts with "Baseline Flux:", which fails the test. Trim
			// also drops the '\r' a CRLF log would leave, so two logs compare equal when only
			// their line ends differ.
			return log.Split('\n').First(l => l.StartsWith("Baseline Flux:")).Trim();
		}

		[Fact]
		public void OpeningFitsTheEventAndShowsItsTimesVerdictAndLog()
		{
			using (var session = new AddinSession().Run())
			{
				// The sample's dip covers frames 200-224 at 25 frames a second from 02:14:05.
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				// Frame 225 is 9 s after 02:14:05 at 25 frames a second, so R reads 0.02 s before
				// it, just as D reads 0.02 s before frame 200 at 8 s.
				Assert.StartsWith("R  02 14 13.98", session.Text("txtRTime"));
				Assert.Equal("HIGH CONFIDENCE", session.Text("lblVerdict"));
				Assert.Contains("Baseline Flux:", session.FitLog);
				Assert.True(session.Fit.OwnedForms.Single().Visible);
			}
		}

		[Fact]
		public void TheLevelStatisticRefitsAndFitAtClickAndDragFitTheEventsThere()
		{
			using (var session = new AddinSession().Run())
			{
				// The first fit uses the median. Switching to the mean must change the baseline,
				// and switching back must give exactly the first value, so a refit depends only on
				// the chosen statistic.
				string median = BaselineFlux(session.FitLog);
				session.MenuItem("M&ean").PerformClick();
				session.WaitForFit();
				Assert.True(session.MenuItem("M&ean").Checked);
				Assert.NotEqual(median, BaselineFlux(session.FitLog));
				session.MenuItem("Me&dian").PerformClick();
				session.WaitForFit();
				Assert.Equal(median, BaselineFlux(session.FitLog));
			}

			using (var session = new AddinSession(TWO_EVENTS).Run())
			{
				// The count is read from the opening fit rather than fixed, so the later asserts
				// only check that one event is removed and then found again.
				int found = session.EventCount;
				var fitAtClick = session.ChartControl<CheckBox>(c => c.Text == "Fit at Click");
				// The deletion leaves the second event to be found again by a click, then by a drag.
				Press(session.ChartControl<CheckBox>(c => c.Text == "Event 2"));
				// Only the × of the selected event is visible, so the Visible filter picks the
				// delete button of Event 2.
				Press(session.ChartControl<Button>(b => b.Text == "×" && b.Visible));
				session.WaitForFit();
				Assert.Equal(found - 1, session.EventCount);

				// The whole curve must be on screen so that chart position 410 falls inside event
				// 2's dip of frames 400-419.
				session.ShowWholeLightCurve();
				// Fit at Click is set again before each gesture.
				fitAtClick.Checked = true;
				session.Click(410);
				session.WaitForFit();
				Assert.Equal(found, session.EventCount);
				// Frame 400 is 16 s after 02:14:05, so the refound event's D reads 02:14:20.98,
				// the same 0.02 s before its frame as in the opening test.
				Assert.StartsWith("D  02 14 20.98", session.Text("txtDTime"));

				Press(session.ChartControl<Button>(b => b.Text == "×" && b.Visible));
				session.WaitForFit();
				session.ShowWholeLightCurve();
				fitAtClick.Checked = true;
				// A drag from 390 to 430 brackets event 2, and the log must report that range as
				// the one searched.
				session.Drag(390, 430);
				session.WaitForFit();
				Assert.Equal(found, session.EventCount);
				Assert.Contains("searched in frames 390-430", session.FitLog);
			}
		}

		[Fact]
		public void TheEventsPanelSelectsDeletesAndShowsAllEvents()
		{
			using (var session = new AddinSession(TWO_EVENTS).Run())
			{
				Assert.Equal(2, session.EventCount);
				// The first event, frames 150-174, is selected at first: frame 150 is 6 s in, so D
				// reads 02:14:10.98.
				Assert.StartsWith("D  02 14 10.98", session.Text("txtDTime"));
				Press(session.ChartControl<CheckBox>(c => c.Text == "Event 2"));
				Assert.StartsWith("D  02 14 20.98", session.Text("txtDTime"));

				var showAll = session.ChartControl<CheckBox>(c => c.Text == "Show all events");
				// Ticking Show all events is written straight into the host's add-in settings.
				// Unticking it must zoom back in to a narrower span than the one that fitted both
				// events.
				showAll.Checked = true;
				Assert.Contains("<ShowAllEvents>true</ShowAllEvents>", session.Settings.AddinSettingsOf(HostSettings.OCCULTATION_FITTING_ADDIN));
				var axis = session.Control<ZedGraphControl>("zgcChart").GraphPane.XAxis.Scale;
				double allWidth = axis.Max - axis.Min;
				showAll.Checked = false;
				Assert.True(axis.Max - axis.Min < allWidth);

				// After deleting Event 2, the remaining event becomes current again and its D time
				// returns.
				Press(session.ChartControl<Button>(b => b.Text == "×" && b.Visible));
				session.WaitForFit();
				Assert.Equal(1, session.EventCount);
				Assert.StartsWith("D  02 14 10.98", session.Text("txtDTime"));
			}
		}

		[Fact]
		public void TheChartSelectsFramesWithTheHostZoomsShowsZeroSavesAndExits()
		{
			using (var session = new AddinSession().Run())
			{
				// A chart click selects that same frame in the host's frame list. Selecting frame
				// 50 in the host goes back into m_SelectedFrame, so the link works both ways.
				session.Click(195);
				Assert.Equal(new[] { 195 }, session.Main.Frames.SelectedIndices.Cast<int>());
				session.Main.Frames.Items[50].Selected = true;
				Assert.Equal(50, session.Get<int?>("m_SelectedFrame"));
				var escape = new Message();
				// ProcessCmdKey is protected, so Escape is sent by reflection. It must clear the
				// selection on both sides.
				typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(session.Fit, new object[] { escape, Keys.Escape });
				Assert.Null(session.Get<int?>("m_SelectedFrame"));
				Assert.Empty(session.Main.Frames.SelectedIndices);

				var pane = session.Control<ZedGraphControl>("zgcChart").GraphPane;
				// The zero-level box is the visible, enabled CheckBox placed on the chart control
				// itself. Ticking it pulls the Y axis down to 0 and is kept in the host settings.
				var zeroLevel = session.ChartControl<CheckBox>(c => c.Parent is ZedGraphControl && c.Visible && c.Enabled);
				zeroLevel.Checked = true;
				Assert.Equal(0, pane.YAxis.Scale.Min);
				Assert.True(session.Settings.ShowZeroLevel);

				// The X range is widened by 1000 by hand. Pressing the chart's own Button must
				// bring the span back below 1000.
				pane.XAxis.Scale.Min -= 1000;
				Press(session.ChartControl<Button>(b => b.Parent is ZedGraphControl));
				Assert.True(pane.XAxis.Scale.Max - pane.XAxis.Scale.Min < 1000);

				session.MenuItem("Save as &Image File").PerformClick();
				// Path.ChangeExtension replaces only the last extension, so a light curve "x.csv"
				// gives the image "x.tota.png" beside it. The pump waits up to 20000 for the file
				// to appear.
				string image = Path.ChangeExtension(session.LightCurvePath, ".tota.png");
				AddinSession.Pump(() => File.Exists(image), 20000);

				session.MenuItem("E&xit").PerformClick();
				Assert.Null(session.Fit);
			}
		}

		[Fact]
		public void TheSettingsPanelRefitsAppliesTheCameraAndTheSettingsAndPositionAreKept()
		{
			using (var session = new AddinSession().Run())
			{
				// The settings panel is found by its type name, and its combo boxes are then told
				// apart by the items they hold.
				ComboBox[] combos = session.ChartControl<UserControl>(c => c.GetType().Name == "ucFitSettings").Controls.OfType<ComboBox>().ToArray();
				ComboBox model = combos.Single(c => c.Items.Contains("Instant"));
				// The automatic model choice is logged. Choosing Instant fixes the model, so the
				// line must go.
				Assert.Contains("Model choice:   Single-Auto", session.FitLog);
				model.SelectedItem = "Instant";
				session.WaitForFit();
				Assert.DoesNotContain("Model choice:", session.FitLog);

				ComboBox camera = combos.Single(c => c.Items.Contains("Stand-in camera PAL"));
				camera.SelectedItem = "Stand-in camera PAL";
				// Applying the camera labels the status strip's first item.
				Assert.Equal("ID: Applied by TOTA", session.Fit.Controls.OfType<StatusStrip>().Single().Items[0].Text);
				// The camera's 0.020 s delay at x1 moves the times.
				Assert.StartsWith("D  02 14 13.00", session.Text("txtDTime"));

				// The window is moved and then closed. The test reads the settings file back from
				// disk, so the position must have been saved on close and not only held in memory.
				session.Fit.Location = new System.Drawing.Point(40, 30);
				session.Fit.Close();
				AddinSession.Pump(null, 100);
				Assert.Contains("<FitWindowLeft>40</FitWindowLeft>", HostSettings.Load(session.Settings.FileName).AddinSettingsOf(HostSettings.OCCULTATION_FITTING_ADDIN));

				// Running the add-in again must restore both the saved position and the chosen
				// camera.
				session.Main.RunAddin();
				session.WaitForFit();
				Assert.Equal(new System.Drawing.Point(40, 30), session.Fit.Location);
				Assert.Equal("Stand-in camera PAL", session.ChartControl<UserControl>(c => c.GetType().Name == "ucFitSettings")
					.Controls.OfType<ComboBox>().Single(c => c.Items.Contains("Stand-in camera PAL")).SelectedItem);
			}
		}

		// A camera integrating 8 frames: each exposure's reading repeated on 8 frames, the dip 3 exposures long.
		private static readonly string INTEGRATED = AddinSession.LightCurve(400,
			f => f >= 200 && f < 224 ? 150 : 1000 + 50 * Math.Sin(f / 8), blockFrames: 8);

		[Fact]
		public void TheDataPreparationQuestionAppliesIgnoresOrCancels()
		{
			// The session is not Run here: the test calls RunAddin itself three times, setting the
			// answer to the data preparation question before each run, since the question comes up
			// during it.
			using (var session = new AddinSession(INTEGRATED))
			{
				AddinSession.Answer<frmDataPreparation>("Cancel");
				session.Main.RunAddin();
				// Cancel stops the add-in before a fit window opens.
				Assert.Null(session.Fit);

				AddinSession.Answer<frmDataPreparation>("Ignore");
				session.Main.RunAddin();
				session.WaitForFit();
				// Ignore fits the curve as it is, without binning.
				Assert.False(session.Main.LightCurve.GetLightCurveProcessing().IsBinned);
				session.Fit.Close();
				AddinSession.Pump(null, 100);

				AddinSession.Answer<frmDataPreparation>("Apply");
				session.Main.RunAddin();
				session.WaitForFit();
				Assert.Equal(8, session.Main.LightCurve.GetLightCurveProcessing().Binning);
				// Apply bins by the 8 frames of an exposure, so the 400 frames give 400 / 8 = 50
				// points to fit.
				Assert.Equal(50, session.Get<FluxPoint[]>("m_Points").Length);
			}
		}

		[Fact]
		public void DroppedFramesAreReportedFirstThenShownOnTheChart()
		{
			// The time runs on by two frames between frames 99 and 100: a frame was dropped.
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 225 ? 150 : 1000,
				seconds: f => 0.04 * (f < 100 ? f : f + 1))))
			{
				// The report is answered before Run, as it comes before the fit.
				AddinSession.Answer<frmDataPreparation>("OK");
				session.Run();
				var droppedFrames = session.Get<CheckBox>("m_ChkDroppedFrames");
				Assert.True(droppedFrames.Visible && droppedFrames.Checked);
				Assert.Contains("Dropped frames:", session.FitLog);
				// The band at frame 100 is drawn when the chart shows it.
				session.ShowWholeLightCurve();
				// The band objects exist only while the box is ticked: unticking empties the list
				// and ticking fills it again.
				droppedFrames.Checked = false;
				Assert.Empty(session.Get<System.Collections.Generic.List<GraphObj>>("m_DroppedFrameObjs"));
				droppedFrames.Checked = true;
				Assert.NotEmpty(session.Get<System.Collections.Generic.List<GraphObj>>("m_DroppedFrameObjs"));
			}
		}
	}
}
