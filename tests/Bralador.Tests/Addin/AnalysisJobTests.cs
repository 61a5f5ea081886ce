namespace Bralador.Tests.Addin
{
	using System.Linq;
	using System.Windows.Forms;

	using Xunit;

	/// <summary>The fit window's analysis jobs, each from the host stand-in's start on a light curve.</summary>
	public class AnalysisJobTests
	{
		private static string StatusText(AddinSession session, string item)
		{
			return session.Fit.Controls.OfType<StatusStrip>().Single().Items[item].Text;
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
