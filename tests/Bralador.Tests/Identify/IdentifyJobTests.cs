namespace Bralador.Tests.Identify
{
	using System;
	using System.Linq;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Model.Helpers;
	using Xunit;

	/// <summary>
	/// Identify the Event, from the fit window's settings on the host stand-in, against the OccultWatcher Cloud and JPL
	/// Horizons stand-ins: My Events, OWC Search, typed elements and Occult's predictions, and the API key's refusals.
	/// </summary>
	public class IdentifyJobTests : IClassFixture<IdentifyStandIns>
	{
		private const int MY_EVENTS = 0, OWC_SEARCH = 1, OCCELMNTS = 2;

		public IdentifyJobTests(IdentifyStandIns standIns)
		{
			standIns.PointAtThem();
		}

		[Fact]
		public void MyEventsListsTheObserversEventAndUseFitsWithItsPredictionAndKeepsIt()
		{
			DateTime eventDay = DateTime.UtcNow.Date.AddDays(-3);
			using (var session = new IdentifySession("72_Feronia", eventDay.AddHours(14).AddMinutes(22), "OWC-TEST-KEY"))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					() => IdentifySession.PressTab(MY_EVENTS),
					() => IdentifySession.Of<ListView>("m_LvMyEvents").Items.Count > 0,
					() =>
					{
						// the light curve's own event, picked out by its asteroid and time
						ListView list = IdentifySession.Of<ListView>("m_LvMyEvents");
						Assert.Equal("(72) Feronia", list.Items[0].SubItems[1].Text);
						Assert.Equal(0, list.SelectedIndices.Cast<int>().Single());
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				Assert.Equal("OWC-72-1", session.Get<OwcEvent>("m_OwcEvent").Id);
				Assert.Equal(IdentifiedFrom.MyEvents, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				Assert.Equal(1.662, session.Get<OccelmntPrediction>("m_Prediction").DistanceAU, 3);
				Assert.Contains("OWC-72-1", session.Session.FitLog);
				var link = IdentifySession.Field<LinkLabel>(session.Get<ucFitSettings>("m_Settings"), "m_LnkOwcEvent");
				Assert.True(link.Visible);
				Assert.EndsWith("/event/OWC-72-1", (string)link.Tag);
				Assert.Equal("OWC-72-1", TotaEventStore.Load(session.LightCurvePath).Event.Id);
			}
		}
	}
}
