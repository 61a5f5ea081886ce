namespace Bralador.Tests.Identify
{
	using System;
	using System.Linq;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Model.Helpers;
	using Bralador.Model.Numerical;
	using Xunit;

	/// <summary>
	/// Identify the Event, from the fit window's settings on the host stand-in, against the OccultWatcher Cloud and JPL
	/// Horizons stand-ins: My Events, OWC Search, typed elements and Occult's predictions, and the API key's refusals.
	/// </summary>
	public class IdentifyJobTests : IClassFixture<IdentifyStandIns>
	{
		/// <summary>
		/// Tab indices passed to PressTab, in the dialog's tab order.
		/// </summary>
		private const int MY_EVENTS = 0, OWC_SEARCH = 1, OCCELMNTS = 2;

		private readonly IdentifyStandIns m_StandIns;

		/// <summary>
		/// xUnit builds one fixture for the whole class but a new instance of the class for every
		/// test, so PointAtThem runs before each test.
		/// </summary>
		public IdentifyJobTests(IdentifyStandIns standIns)
		{
			m_StandIns = standIns;
			standIns.PointAtThem();
		}

		[Fact]
		public void MyEventsListsTheObserversEventAndUseFitsWithItsPredictionAndKeepsIt()
		{
			// The day is taken from UtcNow, matching the "today-N" times that StandInData.Time
			// reads, so My Events holds this event whatever day the tests run.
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
						// The event is selected by the dialog itself, from the light curve's
						// asteroid and time, before Use is pressed.
						Assert.Equal(0, list.SelectedIndices.Cast<int>().Single());
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				Assert.Equal("OWC-72-1", session.Get<OwcEvent>("m_OwcEvent").Id);
				Assert.Equal(IdentifiedFrom.MyEvents, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				// With precision 3, xUnit rounds both values to three decimals before comparing
				// them.
				Assert.Equal(1.662, session.Get<OccelmntPrediction>("m_Prediction").DistanceAU, 3);
				Assert.Contains("OWC-72-1", session.Session.FitLog);
				var link = IdentifySession.Field<LinkLabel>(session.Get<ucFitSettings>("m_Settings"), "m_LnkOwcEvent");
				Assert.True(link.Visible);
				Assert.Equal(m_StandIns.Owc.Url + "event/OWC-72-1", link.Tag);
				// the key's roles (an observation reviewer) show the Save JSON button
				Assert.True(IdentifySession.Field<Button>(session.Get<ucFitSettings>("m_Settings"), "m_BtnSaveJson").Visible);
				// The chosen event is saved with the light curve, which lets a later fit window
				// take it without asking.
				Assert.Equal("OWC-72-1", TotaEventStore.Load(session.LightCurvePath).Event.Id);
			}
		}

		[Fact]
		public void OwcSearchTurnsTheNameIntoItsNumberAndUseFetchesTheEventsPrediction()
		{
			using (var session = new IdentifySession("2024-03-14", new DateTime(2024, 3, 14, 11, 45, 0), "OWC-TEST-KEY"))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					() => IdentifySession.PressTab(OWC_SEARCH),
					() =>
					{
						// the date is the folder's; the asteroid is typed
						Assert.True(IdentifySession.Of<DateTimePicker>("m_DtpDate").Checked);
						// Only the name is typed. After the search the box must hold the numbered
						// form, "(1038) Tuckia".
						IdentifySession.Of<TextBox>("m_TbxAsteroid").Text = "Tuckia";
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnSearch"));
					},
					() => IdentifySession.Of<ListView>("m_LvEvents").Items.Count > 0,
					() =>
					{
						Assert.Equal("(1038) Tuckia", IdentifySession.Of<TextBox>("m_TbxAsteroid").Text);
						// tagged events only: the untagged one of the next day isn't listed
						Assert.Equal(1, IdentifySession.Of<ListView>("m_LvEvents").Items.Count);
						Assert.Equal(0, IdentifySession.Of<ListView>("m_LvEvents").SelectedIndices.Cast<int>().Single());
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				Assert.Equal("OWC-1038-1", session.Get<OwcEvent>("m_OwcEvent").Id);
				Assert.Equal(IdentifiedFrom.OwcSearch, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				Assert.Equal(2.118, session.Get<OccelmntPrediction>("m_Prediction").DistanceAU, 3);
			}
		}

		[Fact]
		public void TypedElementsAreReadUsedAndKeptForTheLightCurveAndUnreadableOnesAreRefusedWithTheReason()
		{
			// The CRLF line ends are deliberate: the later assert checks that they come back as LF
			// once saved.
			const string ELEMENTS = "<Occultations>\r\n<Event>\r\n<Elements>OWC,2024,3,14,11.755556,0.051,0.612,-0.3990,0.2210,0,0,0,0</Elements>\r\n" +
				"<Star>TYC 0624-00519-1,9.1215,8.5523,,11.2,,0.12</Star>\r\n<Object>1038,Tuckia,15.1,38.2,2.1180</Object>\r\n<Errors>2.5,0</Errors>\r\n</Event>\r\n</Occultations>";
			using (var session = new IdentifySession("2024-03-14", new DateTime(2024, 3, 14, 11, 45, 0), "OWC-TEST-KEY"))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					() => IdentifySession.PressTab(OCCELMNTS),
					() =>
					{
						// no Occult on this computer: no button for it
						Assert.False(IdentifySession.Of<Button>("m_BtnOccult").Visible);
						// A prediction with an empty event must be refused. The Walk step after it
						// waits for the reason in the status label, and the dialog stays open for
						// a second try.
						IdentifySession.Of<TextBox>("m_TbxPrediction").Text = "<Occultations><Event></Event></Occultations>";
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Of<Label>("m_LblManualStatus").Text.StartsWith("Can't read the prediction: "),
					() =>
					{
						IdentifySession.Of<TextBox>("m_TbxPrediction").Text = ELEMENTS;
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				// Typed elements come with no OWC event, and the OWC link is hidden.
				Assert.Null(session.Get<OwcEvent>("m_OwcEvent"));
				Assert.Equal(IdentifiedFrom.Manual, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				// The assert allows one second either way around the expected time.
				Assert.Equal(new DateTime(2024, 3, 14, 11, 45, 20), session.Get<OccelmntPrediction>("m_Prediction").EventTimeUtc, TimeSpan.FromSeconds(1));
				Assert.False(IdentifySession.Field<LinkLabel>(session.Get<ucFitSettings>("m_Settings"), "m_LnkOwcEvent").Visible);
				// kept in XML, whose line ends read back as LF
				Assert.Equal(ELEMENTS.Replace("\r\n", "\n"), TotaEventStore.Load(session.LightCurvePath).PredictionElements);

				// a new fit window on the light curve takes the event kept for it, without asking
				session.Fit.Close();
				session.Session.Run();
				// Walk ends when m_Prediction is set, with no dialog step: the kept event is taken
				// while the dialog stays closed, as the next asserts check.
				IdentifySession.Walk(() => session.ChooseModel("Physical"), () => session.Get<OccelmntPrediction>("m_Prediction") != null);
				Assert.Equal(IdentifiedFrom.Manual, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				Assert.Null(IdentifySession.Dialog);
			}
		}

		[Fact]
		public void OccultPredictsTheEventsFromHorizonsElementsKeptBesideTheLightCurve()
		{
			// With occult set to true, the m_BtnOccult button is shown, unlike the test before.
			using (var session = new IdentifySession("2024-03-14_1038_Tuckia", new DateTime(2024, 3, 14, 12, 0, 0), "OWC-TEST-KEY", occult: true))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					() => IdentifySession.PressTab(OCCELMNTS),
					() => IdentifySession.Press(IdentifySession.Of<Button>("m_BtnOccult")),
					() => IdentifySession.Of<TextBox>("m_TbxPrediction").Text.Length > 0,
					() =>
					{
						Assert.Equal(1, IdentifySession.Of<ListView>("m_LvOccultEvents").Items.Count);
						return IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent"));
					},
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				// The event comes from that prediction, so it is marked IsFromOccult and shows no
				// OWC link.
				Assert.True(session.Get<OwcEvent>("m_OwcEvent").IsFromOccult);
				Assert.Equal(IdentifiedFrom.Occult, session.Get<IdentifiedFrom>("m_IdentifiedFrom"));
				Assert.Equal(new DateTime(2024, 3, 14), session.Get<OccelmntPrediction>("m_Prediction").EventTimeUtc.Date);
				Assert.False(IdentifySession.Field<LinkLabel>(session.Get<ucFitSettings>("m_Settings"), "m_LnkOwcEvent").Visible);
				// The Horizons elements fetched for the prediction are kept in the light curve's
				// folder, in a file named after the asteroid number and date.
				Assert.True(System.IO.File.Exists(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(session.LightCurvePath), "(1038) 2024-03-14 JPL Horizons.txt")));
			}
		}

		[Fact]
		public void AMissingKeyAndThenARefusedOneOpenTheHostsSettingsAndTheSearchRunsWithTheKeyEnteredThere()
		{
			// The text of the last message box is written here by MessageBox(out said), so the
			// steps that follow answerMessage assert on it.
			string said = null;
			// It returns false while no host settings form is visible, so the step reports not
			// ready yet. Otherwise it types the key and presses OK.
			Func<string, bool> enterKey = key =>
			{
				var settings = Application.OpenForms.OfType<BraladorHost.frmHostSettings>().FirstOrDefault(f => f.Visible);
				if (settings == null)
					return false;
				IdentifySession.Field<TextBox>(settings, "m_TbxOwcApiKey").Text = key;
				return IdentifySession.PressButton(settings, "OK");
			};
			Func<bool> answerMessage = () => IdentifySession.PressButton(IdentifySession.MessageBox(out said), "OK");
			// An empty key makes choosing Physical raise the missing-key message first. The bad
			// key then makes the OWC search raise the rejected-key message, and the good key must
			// set off the search again.
			using (var session = new IdentifySession("2024-03-14_1038_Tuckia", new DateTime(2024, 3, 14, 11, 45, 0), string.Empty))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					answerMessage,
					() => { Assert.Contains("You need to enter your OWC API key", said); return true; },
					() => enterKey("OWC-NOT-A-KEY"),
					() => IdentifySession.PressTab(OWC_SEARCH),
					answerMessage,
					() => { Assert.Contains("Your OWC API key was rejected", said); return true; },
					() => enterKey("OWC-TEST-KEY"),
					// searched again with the new key
					() => IdentifySession.Of<ListView>("m_LvEvents").Items.Count == 1,
					() => IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent")),
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				Assert.Equal("OWC-1038-1", session.Get<OwcEvent>("m_OwcEvent").Id);
				// The key typed in the host settings form is kept in the host settings.
				Assert.Equal("OWC-TEST-KEY", session.Session.Settings.OwcApiKey);
			}
		}

		[Fact]
		public void AnEventWithoutAPredictionIsNotTakenAndCancelGoesBackToTheModelBefore()
		{
			// The target names the asteroid, which lets the OWC Search tab search as soon as it
			// opens.
			using (var session = new IdentifySession("2024-02-10", new DateTime(2024, 2, 10, 9, 12, 30), "OWC-TEST-KEY", target: "(2002) Euler"))
			{
				IdentifySession.Walk(
					() => session.ChooseModel("Physical"),
					// searched at once: the asteroid is the one the light curve file names, the date its folder's
					() => IdentifySession.PressTab(OWC_SEARCH),
					() => IdentifySession.Of<ListView>("m_LvEvents").Items.Count == 1,
					() => IdentifySession.Press(IdentifySession.Of<Button>("m_BtnUseEvent")),
					// OccultWatcher Cloud answers 404 for its prediction
					() => IdentifySession.Of<Label>("m_LblStatus").Text.StartsWith("OccultWatcher Cloud has no prediction for this event"),
					() => IdentifySession.Press(IdentifySession.Of<Button>("m_BtnCancel")),
					// no event chosen: the Physical model, which needs one, gives way to the model before
					() => IdentifySession.Dialog == null);
				session.Session.WaitForFit();

				Assert.Null(session.Get<OccelmntPrediction>("m_Prediction"));
				// Cancel leaves no prediction, so the Physical model is not kept.
				Assert.NotEqual(EdgeModelChoice.Physical, session.Get<ucFitSettings>("m_Settings").EdgeModel);
			}
		}
	}
}
