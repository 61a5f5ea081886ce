namespace Bralador.Tests.Addin
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;

	using Xunit;

	/// <summary>The jobs of the fit window, each from the host stand-in's start on a light curve.</summary>
	public class AddinJobTests
	{
		[Fact]
		public void OpeningFitsTheEventAndShowsItsTimesVerdictAndLog()
		{
			using (var session = new AddinSession().Run())
			{
				// The sample's dip covers frames 200-224 at 25 frames a second from 02:14:05.
				Assert.StartsWith("D  02 14 12.98", session.Text("txtDTime"));
				Assert.StartsWith("R  02 14 13.98", session.Text("txtRTime"));
				Assert.Equal("HIGH CONFIDENCE", session.Text("lblVerdict"));
				Assert.Contains("Baseline Flux:", session.FitLog);
				Assert.True(session.Fit.OwnedForms.Single().Visible);
			}
		}
	}
}
