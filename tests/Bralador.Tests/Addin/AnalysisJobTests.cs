namespace Bralador.Tests.Addin
{
	using System.Linq;
	using System.Windows.Forms;

	using Xunit;

	/// <summary>The fit window's analysis jobs, each from the host stand-in's start on a light curve.</summary>
	[Collection(AddinSession.COLLECTION)]
	public class AnalysisJobTests
	{
		private static string StatusText(AddinSession session, string item)
		{
			return session.Fit.Controls.OfType<StatusStrip>().Single().Items[item].Text;
		}

		[Fact]
		public void ANestedDoubleStarIsFittedWithBothStarsTimes()
		{
			// Star 1 (60% of the light) is covered over frames 200-249, star 2 over frames 215-234.
			using (var session = new AddinSession(AddinSession.LightCurve(450,
				f => 1000 - (f >= 200 && f < 250 ? 600 : 0) - (f >= 215 && f < 235 ? 400 : 0))).Run())
			{
				AddinSession.Answer<Bralador.Addins.OccultationFitting.frmDoubleStarFit>("Fit");
				session.MenuItem("Fit as &Double Star...").PerformClick();
				Assert.StartsWith("Fitted as a double star", StatusText(session, "lblProgressStatus"));
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				var star2 = session.ChartControl<CheckBox>(c => c.Visible && (c.Text == "Star 2" || c.Text == "2"));
				typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(star2, new object[] { System.EventArgs.Empty });
				Assert.StartsWith("D  02 14 13.58", session.Text("txtDTime"));
				Assert.StartsWith("R  02 14 14.38", session.Text("txtRTime"));
			}
		}

		[Fact]
		public void TheSavedEventAndCameraComeBackAndAFitIsCheckedAgainstThePrediction()
		{
			using (var session = new AddinSession())
			{
				// What an earlier visit kept beside the light curve: the event's prediction (at 02:14:13.5) and the camera.
				var record = new Bralador.Addins.OccultationFitting.TotaEventRecord
				{
					IdentifiedFrom = Bralador.Addins.OccultationFitting.IdentifiedFrom.Manual,
					CameraModel = "Stand-in camera PAL",
					PredictionElements = "<Event>\r\n<Elements>Occult,2026,11,3,2.2370833,0.051,0.612,-0.3990,0.2210</Elements>\r\n" +
						"<Star>TYC 0624-00519-1,9.1215,8.5523,,11.2,,0.12</Star>\r\n<Object>1038,Tuckia,15.1,38.2,2.118</Object>\r\n<Errors>2.5,0</Errors>\r\n<ID>E-1</ID>\r\n</Event>"
				};
				using (var file = System.IO.File.CreateText(System.IO.Path.ChangeExtension(session.LightCurvePath, ".tota.xml")))
					new System.Xml.Serialization.XmlSerializer(record.GetType()).Serialize(file, record);
				session.Run();
				ComboBox[] combos = session.ChartControl<UserControl>(c => c.GetType().Name == "ucFitSettings").Controls.OfType<ComboBox>().ToArray();
				ComboBox model = combos.Single(c => c.Items.Contains("Physical"));
				Assert.Equal("Stand-in camera PAL", combos.Single(c => c.Items.Contains("Stand-in camera PAL")).SelectedItem);

				// The Physical model takes the event kept for the light curve.
				model.SelectedItem = "Physical";
				AddinSession.Pump(() => session.Get<object>("m_Prediction") != null, 20000);
				session.WaitForFit();
				Assert.Contains("Prediction", session.FitLog);
				Assert.Null(session.Get<object>("m_PredictionCheck"));

				// The check against the prediction comes with the Single-Auto model.
				model.SelectedItem = "Single-Auto";
				session.WaitForFit();
				Assert.NotNull(session.Get<object>("m_PredictionCheck"));
			}
		}

		[Fact]
		public void MonteCarloRunsInTheBackgroundWithProgressAndGivesTheTimeErrors()
		{
			using (var session = new AddinSession().Run())
			{
				Assert.Contains("--- Monte Carlo (1000/1000 trials) ---", session.FitLog);
				session.MenuItem("Re-run &Monte Carlo").PerformClick();
				AddinSession.Pump(() => StatusText(session, "lblProgressStatus").StartsWith("Running Monte Carlo ("), 20000);
				Assert.False(session.MenuItem("Re-run &Monte Carlo").Enabled);
				session.WaitForFit();
				Assert.Contains("--- Monte Carlo (5000/5000 trials) ---", session.FitLog);
				Assert.StartsWith("D  02 14 12.98 ± 0.02", session.Text("txtDTime"));
			}
		}

		[Fact]
		public void AShallowEventGetsItsArvVerdictAndCanRunItAgain()
		{
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 240 ? 955 : 1000)).Run())
			{
				Assert.Equal("MARGINAL / SHALLOW", session.Text("lblVerdict"));
				Assert.Equal("ARV:", session.Text("lblShortEventTest"));
				Assert.StartsWith("p<", session.Text("lblShortEventTestValue"));
				session.MenuItem("Re-run &ARV").PerformClick();
				Assert.Equal("ARV test...", StatusText(session, "lblProgressStatus"));
				session.WaitForFit();
				Assert.StartsWith("p<", session.Text("lblShortEventTestValue"));
			}
		}

		[Fact]
		public void AShortDipIsTestedAgainstTheComparisonStars()
		{
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 203 ? 350 : 1000)).Run())
			{
				Assert.StartsWith("p<", session.Text("lblShortEventTestValue"));
				Assert.Equal("STE: Probable", StatusText(session, "tsslShortEventTest"));
			}

			// The same dip in the comparison stars too (a cloud, asked about first) is not the target's own.
			using (var session = new AddinSession(AddinSession.LightCurve(400, f => f >= 200 && f < 203 ? 350 : 1000,
				f => f >= 200 && f < 203 ? 0.35 : 1)))
			{
				AddinSession.Answer<Bralador.Addins.OccultationFitting.frmDataPreparation>("Ignore");
				session.Run();
				Assert.NotEqual("STE: Probable", StatusText(session, "tsslShortEventTest"));
			}
		}
	}
}
