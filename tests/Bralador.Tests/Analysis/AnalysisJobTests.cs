namespace Bralador.Tests.Analysis
{
	using System;
	using System.ComponentModel;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Tests.Addin;
	using Bralador.Tests.Reporting;
	using Xunit;

	/// <summary>The fit window's analysis jobs, each from the host stand-in's start on a light curve.</summary>
	[Collection(AddinSession.COLLECTION)]
	public class AnalysisJobTests
	{
		// A double star, 1-2-1-2: Star 1 (60% of the light) goes at 200, Star 2 (40%) at 210, Star 1 is back at 230, Star 2 at 240.
		private static readonly string DOUBLE_STAR = AddinSession.LightCurve(400, f => f < 200 ? 1000 : f < 210 ? 400 : f < 230 ? 0 : f < 240 ? 600 : 1000);

		[Fact]
		public void FitAsDoubleStarShowsEachStarsTimesAndStar2sConfidence()
		{
			using (var session = new AddinSession(DOUBLE_STAR).Run())
			{
				ToolStripMenuItem doubleStar = session.MenuItem("Fit as &Double Star...");
				Choose("Auto", "Fit");
				doubleStar.PerformClick();
				WaitForStar2Test(session);

				Assert.True(doubleStar.Checked);
				Assert.Contains("Arrangement:    1-2-1-2", session.FitLog);
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				Assert.StartsWith("R  02 14 14.18", session.Text("txtRTime"));
				Press(session.Get<CheckBox>("m_ChkStarB"));
				Assert.StartsWith("D  02 14 13.38", session.Text("txtDTime"));
				Assert.StartsWith("R  02 14 14.58", session.Text("txtRTime"));
				Press(session.Get<CheckBox>("m_ChkStarA"));
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				// Star 2's test, with the comparison stars' and the integration checks
				Assert.Equal("Star 2: Probable", session.Get<ToolStripStatusLabel>("m_TsslStarB").Text);
				Assert.Equal("Star 2:", session.Text("lblShortEventTest"));
				Assert.StartsWith("p<", session.Text("lblShortEventTestValue"));
				Assert.Contains("Clouds:       Comp", session.FitLog);
				Assert.Contains("Integration:", session.FitLog);

				// Another arrangement, asked for: Star 2's event inside Star 1's
				doubleStar.PerformClick();
				Assert.False(doubleStar.Checked);
				Choose("1-2-2-1", "Fit");
				doubleStar.PerformClick();
				WaitForStar2Test(session);
				Assert.Contains("Arrangement:    1-2-2-1", session.FitLog);
				Assert.StartsWith("R  02 14 14.57", session.Text("txtRTime"));
			}
		}

		[Fact]
		public void ADragMarksTheBottomAndTheHintLinesFitTheArrangementShown()
		{
			using (var session = new AddinSession(DOUBLE_STAR).Run())
			{
				ToolStripMenuItem doubleStar = session.MenuItem("Fit as &Double Star...");
				Choose("Mark the bottom with a drag", "Fit");
				doubleStar.PerformClick();
				Assert.True(session.Get<bool>("m_DoubleStarArmed"));
				session.Drag(211, 228);
				WaitForStar2Test(session);
				Assert.Contains("the bottom (both stars covered) placed by", session.FitLog);
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));

				doubleStar.PerformClick();
				Choose("1-2-1-2", "User Assisted Fit");
				doubleStar.PerformClick();
				Assert.Contains("4 more to place", session.Get<Label>("m_LblHintsInstruction").Text);
				// Zoomed in so far that a pixel is less than a twentieth of a frame
				ShowFrames(session, 190, 250);
				foreach (int step in new[] { 200, 210, 230, 240 })
					session.Click(step);
				session.Get<Button>("m_BtnHintsNext").PerformClick();
				// The levels: Star 2 only, the bottom, Star 1 only (full light is placed)
				foreach (int level in new[] { 205, 220, 235 })
					session.Click(level);
				session.Get<Button>("m_BtnHintsNext").PerformClick();
				WaitForStar2Test(session);

				Assert.True(doubleStar.Checked);
				Assert.Contains("Lines shown:    200.0 210.0 230.0 240.0", session.FitLog);
				Assert.Contains("Levels shown:   40% / 0% / 61%", session.FitLog);
				Assert.StartsWith("R  02 14 14.18", session.Text("txtRTime"));
			}
		}

		[Fact]
		public void TheOtherStarsDipOfAWidePairIsMarkedWithADrag()
		{
			// A dip 60% deep; the other star's dip is looked for elsewhere (1-1 2-2)
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 150 && f < 170 ? 400 : 1000)).Run())
			{
				ToolStripMenuItem doubleStar = session.MenuItem("Fit as &Double Star...");
				Choose("1-1 2-2", "Fit");
				doubleStar.PerformClick();
				WaitForStar2Test(session);
				Assert.Equal("Fitted as a double star, 1-1 2-2 as asked - see the Fit Log.", Status(session));

				// Fit at Click, then a drag over the dip chosen instead, with the view zoomed out to it
				session.Get<CheckBox>("m_BtnFitAtClick").Checked = true;
				ShowFrames(session, 100, 350);
				session.Drag(300, 309);
				WaitForStar2Test(session);
				Assert.Matches(@"^The other star's dip: your choice, frames 3(0\d|10)-3(0\d|10) - see the Fit Log\.$", Status(session));
				Assert.Contains("Star 1: D:      149.51", session.FitLog);
				Assert.Contains("Star 2: D:      30", session.FitLog);
				Assert.StartsWith("D  02 14 17.", session.Text("txtDTime"));
			}
		}

		[Fact]
		public void MonteCarloRunsInTheBackgroundShowsTheTimeErrorsAndStopsWhenTheWindowCloses()
		{
			// A shallow event (4% for 20 frames): its Monte Carlo spread is wider than half a frame
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 220 ? 960 : 1000)).Run())
			{
				var worker = session.Get<BackgroundWorker>("m_MonteCarloWorker");
				session.MenuItem("Re-run &Monte Carlo").PerformClick();
				Assert.True(worker.IsBusy);
				AddinSession.Pump(() => Status(session) != "Running Monte Carlo (0/5000)...");
				Assert.Matches(@"^Running Monte Carlo \(\d+/5000\)\.\.\.$", Status(session));
				// No error is shown while its run is on
				Assert.Equal("D  02 14 13.00", session.Text("txtDTime"));
				session.WaitForFit();
				Assert.Contains("--- Monte Carlo (5000/5000 trials) ---", session.FitLog);
				Assert.Contains("Ingress (D):    200.3 ± 0.8\r\n  68%: [199.3, 200.8]", session.FitLog);
				Assert.Equal("D  02 14 13.00 ± 0.03", session.Text("txtDTime"));

				// Stopped at its next trial when the window closes
				Bralador.Model.Numerical.OccultationMonteCarloResult stopped = null;
				worker.RunWorkerCompleted += (s, e) => stopped = (Bralador.Model.Numerical.OccultationMonteCarloResult)e.Result.GetType().GetProperty("Value").GetValue(e.Result);
				session.MenuItem("Re-run &Monte Carlo").PerformClick();
				AddinSession.Pump(() => Status(session) != "Running Monte Carlo (0/5000)...");
				session.Fit.Close();
				AddinSession.Pump(() => stopped != null);
				Assert.True(stopped.Cancelled);
			}
		}

		[Fact]
		public void RunArvGivesTheAutoregressiveVerdictOfTheSelectedEvent()
		{
			// A shallow event: 4% for 20 frames
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 220 ? 960 : 1000)).Run())
			{
				Assert.Equal("MARGINAL / SHALLOW", session.Text("lblVerdict"));
				ToolStripMenuItem arv = session.Get<ToolStripMenuItem>("m_MiRunArv");
				Assert.Equal("Re-run &ARV", arv.Text);
				arv.PerformClick();
				Assert.Null(session.Get<object>("m_ShortEventTest"));
				session.WaitForFit();

				Assert.Equal("ARV: p<0.0005", session.Text("lblShortEventTest") + " " + session.Text("lblShortEventTestValue"));
				Assert.Contains("--- ARV Test (Autoregressive Evaluation) ---\r\nResult:         p<0.0005 ✔ (Probable)", session.FitLog);
				Assert.Contains("Tested:         the target divided by 2 comparison stars", session.FitLog);
			}
		}

		[Theory]
		[InlineData(false, "HIGH CONFIDENCE", "STE: Probable", "p<0.0001 ✔ (Probable)")]
		[InlineData(true, "POSSIBLE NOISE", "STE: Doubtful", "Marked Doubtful because Comp 1 dims with")]
		public void AShortDipIsTestedAgainstTheComparisonStars(bool comparisonsDimToo, string verdict, string status, string logged)
		{
			Func<int, bool> dip = f => f >= 200 && f < 203;
			string lightCurve = AddinSession.LightCurve(400, f => dip(f) ? 250 : 1000, f => comparisonsDimToo && dip(f) ? 0.25 : 1);
			using (var session = new AddinSession(lightCurve))
			{
				// A cloud: the data preparation asks first
				if (comparisonsDimToo)
					AddinSession.Answer<frmDataPreparation>("Ignore");
				session.Run();
				if (comparisonsDimToo)
				{
					Assert.StartsWith("No event selected: the event the Autofinder found fails its STE test (Event 1 Doubtful)", Status(session));
					Press((Control)session.Get<System.Collections.IList>("m_EventButtons")[0]);
				}

				Assert.Equal(verdict, session.Text("lblVerdict"));
				Assert.Equal(status, session.Get<ToolStripStatusLabel>("tsslShortEventTest").Text);
				Assert.Contains("--- STE Test (Student-t Evaluation Test) ---", session.FitLog);
				Assert.Contains(logged, session.FitLog);
			}
		}

		[Theory]
		[InlineData(2.237, "HIGH CONFIDENCE", "02:14:13 UT, within the shadow's time on")]
		[InlineData(5.0, "WRONG EVENT", "Fail: 45 min 17 s outside it - it cannot be the")]
		public void ThePredictionRememberedForTheLightCurveChecksTheFit(double predictedHour, string verdict, string logged)
		{
			using (var session = new AddinSession())
			{
				// An event identified on an earlier visit, kept beside the light curve
				string elements = OccelmntPredictionTests.Event(new DateTime(2026, 11, 3, 0, 0, 0, DateTimeKind.Utc).AddHours(predictedHour), "0,0,0.5,0");
				Assert.True(TotaEventStore.Save(session.LightCurvePath, new TotaEventRecord { PredictionElements = elements, IdentifiedFrom = IdentifiedFrom.Manual }));
				session.Run();
				Assert.DoesNotContain("--- Prediction Checks ---", session.FitLog);

				// The Physical model takes the remembered event; back on Single-Auto the fit is checked against its prediction.
				ComboBox model = SettingsControl<ComboBox>(session, "m_CbxModel");
				model.SelectedIndex = Array.IndexOf(model.Items.Cast<string>().ToArray(), "Physical");
				AddinSession.Pump(null, 300);
				session.WaitForFit();
				Assert.Contains("Prediction:     (1038) Tuckia occults TYC 0624-00519-1", session.FitLog);
				// Its edges, too slow for a 1 s chord of a 38 km body to fit, leave the event's own
				Assert.Contains("Physical:       event too short", session.FitLog);
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				model.SelectedIndex = 0;
				session.WaitForFit();

				Assert.Equal(verdict, session.Text("lblVerdict"));
				Assert.Contains("--- Prediction Checks ---\r\nDuration:       1.00 s, 0.02x the predicted maximum of 43.12 s", session.FitLog);
				Assert.Contains(logged, session.FitLog);
			}
		}

		[Fact]
		public void TheCameraChosenIsKeptBesideTheLightCurveAndTakenAtTheNextOpening()
		{
			using (var session = new AddinSession().Run())
			{
				ComboBox camera = SettingsControl<ComboBox>(session, "m_CbxCamera");
				camera.SelectedItem = "Stand-in camera PAL";
				session.WaitForFit();
				string record = Path.Combine(session.Folder, "event.tota.xml");
				Assert.Contains("<CameraModel>Stand-in camera PAL</CameraModel>", File.ReadAllText(record));

				session.Fit.Close();
				AddinSession.Pump(null, 200);
				session.Main.RunAddin();
				session.WaitForFit();

				Assert.Equal("Stand-in camera PAL", session.Get<ucFitSettings>("m_Settings").CameraModel);
				Assert.Equal("Stand-in camera PAL", SettingsControl<ComboBox>(session, "m_CbxCamera").SelectedItem);
				Assert.Equal("ID: Applied by TOTA", session.Get<ToolStripStatusLabel>("tsslDelayStatus").Text);
			}
		}

		private static void ShowFrames(AddinSession session, int from, int to)
		{
			var chart = session.Control<ZedGraph.ZedGraphControl>("zgcChart");
			ZedGraph.IPointList points = chart.GraphPane.CurveList["Flux"].Points;
			chart.GraphPane.XAxis.Scale.Min = points[from].X;
			chart.GraphPane.XAxis.Scale.Max = points[to].X;
			chart.AxisChange();
		}

		private static string Status(AddinSession session)
		{
			return session.Get<ToolStripStatusLabel>("lblProgressStatus").Text;
		}

		private static T SettingsControl<T>(AddinSession session, string field)
		{
			return (T)typeof(ucFitSettings).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session.Get<ucFitSettings>("m_Settings"));
		}

		/// <summary>Waits for the second star's test, run in the background once the double star is shown.</summary>
		private static void WaitForStar2Test(AddinSession session)
		{
			session.WaitForFit();
			AddinSession.Pump(() => !session.Get<ToolStripStatusLabel>("m_TsslStarB").Text.Contains("testing"));
		}

		/// <summary>A click on a control without PerformClick (the Star 1 / Star 2 toggles, the event buttons).</summary>
		private static void Press(Control control)
		{
			typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
		}

		/// <summary>Answers the next Fit as Double Star dialog: the option, then the button.</summary>
		private static void Choose(string option, string button)
		{
			AddinSession.WhenShown<frmDoubleStarFit>(dialog =>
			{
				dialog.Controls.OfType<RadioButton>().Single(b => b.Text == option).Checked = true;
				dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
			});
		}
	}
}
