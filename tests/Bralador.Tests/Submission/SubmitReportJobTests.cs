namespace Bralador.Tests.Submission
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Net;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Addins.OccultationFitting.Reporting;
	using Bralador.Model.Helpers;
	using Xunit;

	/// <summary>The report's jobs, from Submit Report in the fit window's settings panel.</summary>
	public class SubmitReportJobTests
	{
		/// <summary>
		/// Reads a field of the open wizard. With no wizard open, Field throws, since it calls
		/// GetType on null.
		/// </summary>
		private static T W<T>(string field)
		{
			return ReportSession.Field<T>(ReportSession.Wizard, field);
		}

		/// <summary>The delays warning answered, the region chosen and the station named on the events page.</summary>
		private static void Region(DialogScript script, int item, string station)
		{
			// The delays warning is answered every time it shows.
			script.Always("instrumental delays", "OK");
			script.When(() => ReportSession.Wizard != null, () => W<ComboBox>("cbxRegion").SelectedIndex = item);
			// The station is typed only after Next is enabled and the station list has loaded, or
			// the loading list could replace the text.
			if (station != null)
				script.When(() => W<Button>("m_BtnNext").Enabled && W<ComboBox>("m_CbxStation").Items.Count > 0, () => W<ComboBox>("m_CbxStation").Text = station);
		}

		/// <summary>The user's browser on the sign-in page, where Bralador's couldn't open it.</summary>
		private static void Browser(DialogScript script)
		{
			// The URL is everything up to the first whitespace before "could not be opened".
			// Downloading it performs the sign-in the browser would have made.
			script.When(() => Regex.IsMatch(W<TextBox>("m_TbxLog").Text, @"(http\S+) could not be opened"), () =>
			{
				using (var browser = new WebClient())
					browser.DownloadString(Regex.Match(W<TextBox>("m_TbxLog").Text, @"(http\S+) could not be opened").Groups[1].Value);
			});
		}

		/// <summary>Mono's file dialog: what is typed in its file name box, then its button, for each text.</summary>
		private static void FileDialog(DialogScript script, string button, params string[] texts)
		{
			// One handler is registered per text, in the order given, so a folder can be entered
			// before the file name.
			foreach (string typed in texts)
				script.On("DialogForm", d =>
				{
					// The file name box is the one drop-down ComboBox of exactly that type, so
					// subclassed combo boxes in the dialog are skipped.
					DialogScript.All(d).OfType<ComboBox>().Single(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = typed;
					DialogScript.Press(d, button);
				});
		}

		private static OwcMyStation Station(string name)
		{
			// Single throws unless the event has exactly one of the user's stations with this
			// name.
			return OccultWatcherCloud.FindMyStations(ReportSession.EVENT_ID, "OWC-TEST-KEY").Single(s => s.Name == name);
		}

		[Fact]
		public void APositiveIsSubmittedToOccRepAndReportedToOccultWatcherCloud()
		{
			using (var session = new ReportSession())
			using (var script = new DialogScript())
			{
				// Keeping submitted files is switched on, so the folder checked at the end exists.
				session.Addin.Settings.TotaSaveSubmittedFiles = true;
				Region(script, 0, "Dunedin fixed");
				// Next waits for the OWC submit box to be ticked as well, so OWC is reported along
				// with OccRep.
				script.When(() => W<Button>("m_BtnNext").Enabled && W<CheckBox>("m_ChkOwcSubmit").Checked, ReportSession.Next);
				ReportSession.FillDetails(script, "Home scope");
				ReportSession.FillConditionsAndSubmit(script);
				script.Answer("submitted to OccRep", "OK");
				session.SubmitReport(script);

				string lc = session.Addin.LightCurvePath;
				OccRepObservation sent = TotaEventStore.Load(lc).ReportedObservation;
				Assert.Equal("Dunedin fixed", sent.SiteName);
				// OccRep is asked directly whether it now holds the observation as Submitted.
				Assert.True(new OccRepClient("Australasia", "OWC-TEST-KEY", null).Check(sent).HasStatus("Submitted"));
				Assert.Contains(new SubmittedReports(null).Load(), r => r.LcPath == lc && r.System == SubmittedReport.OCCREP && r.Result == "Positive");
				// The report beside the light curve, read back, holds the fit's times.
				TotaReport report = TotaEventStore.LoadReport(lc);
				var fitted = (List<TotaReportEvent>)typeof(frmOccultationFit).GetMethod("FittedReportEvents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(session.Fit, null);
				Assert.True(report.Positive);
				// A tolerance of 0.5 s finds no event differing from the fit.
				Assert.DoesNotContain(TotaReportJson.CheckAgainstFit(report, fitted, 0.5), c => c.Changed);
				// OccultWatcher Cloud has the station's positive with the event's duration (1 s).
				Assert.Equal(OccultWatcherCloud.REPORT_POSITIVE, OccultWatcherCloud.ReportCodeOf(Station("Dunedin fixed").Report));
				// After the semicolon, the report string holds a duration between 0.9 and
				// 1.0-something seconds.
				Assert.Matches(@"^4;(0\.9\d*|1(\.0\d*)?)$", Station("Dunedin fixed").Report);
				// The files sent, kept beside the light curve: the report, the light curve, its image and TOTA's screenshot.
				string kept = Directory.GetDirectories(session.Addin.Folder, "event submitted *").Single();
				// Each extension runs from the first dot of the file name, so ".tota.png" stays
				// whole. The list is sorted before comparing.
				Assert.Equal(new[] { ".json", ".lc", ".lc.png", ".tota.png", ".tota.txt", ".tota.xml" },
					Directory.GetFiles(kept).Select(f => Path.GetFileName(f).Substring(Path.GetFileName(f).IndexOf('.'))).OrderBy(x => x));
				// TOTA's screenshot shows the window's chart and controls, not the bare window.
				using (var shot = new System.Drawing.Bitmap(Directory.GetFiles(kept, "*.tota.png").Single()))
					Assert.True(Enumerable.Range(0, shot.Width * shot.Height / 97).Select(i => shot.GetPixel(i * 97 % shot.Width, i * 97 / shot.Width)).Distinct().Count() > 5);
			}
		}

		[Fact]
		public void ANegativeIsSubmittedToTheIotaHubAfterTheBrowserSignIn()
		{
			using (var session = new ReportSession())
			using (var script = new DialogScript())
			{
				// Region index 2 sends the report to the IOTA Hub instead of OccRep.
				Region(script, 2, "Dunedin mobile");
				script.When(() => W<Button>("m_BtnNext").Enabled, () =>
				{
					// The second result tab reports no event, which the wizard then confirms as a
					// Miss.
					W<TabControl>("m_TabsResult").SelectedIndex = 1;
					ReportSession.Next();
				});
				script.Answer("as a Miss?", "Yes");
				ReportSession.FillDetails(script, "Mobile scope");
				ReportSession.FillConditionsAndSubmit(script);
				Browser(script);
				script.Answer("IOTA Hub", "OK");
				session.SubmitReport(script);

				// The sign-in leaves a hub key and the observer's email in the settings.
				Assert.StartsWith("HUB-", session.Addin.Settings.IotaHubApiKey);
				Assert.Equal("observer@example.org", session.Addin.Settings.IotaHubEmail);
				OccRepObservation sent = TotaEventStore.Load(session.Addin.LightCurvePath).ReportedObservation;
				// The hub is looked up by the same identity the wizard builds from the stored
				// observation.
				var identity = (IotaHubReport)typeof(frmSubmitReport).GetMethod("HubIdentityOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { sent });
				IotaHubCheck held = new IotaHubClient(session.HubUrl, session.Addin.Settings.IotaHubApiKey).CheckObservation(identity);
				Assert.True(held.IsYours && held.Observation.Status == "submitted");
				Assert.Equal(OccultWatcherCloud.REPORT_MISS, OccultWatcherCloud.ReportCodeOf(Station("Dunedin mobile").Report));
				Assert.Contains(new SubmittedReports(null).Load(), r => r.LcPath == session.Addin.LightCurvePath && r.System == SubmittedReport.IOTA_HUB && r.Result == "Negative");
				// The files sent are kept only when the host's setting asks for them.
				Assert.Empty(Directory.GetDirectories(session.Addin.Folder, "event submitted *"));
			}
		}

		[Fact]
		public void TheTimesAreCorrectedByTheDelayEnteredAndAStationsReportIsAmended()
		{
			// Times from the PC's clock with no acquisition delay: the corrections dialog asks for it.
			using (var session = new ReportSession("WindowsClockTimes: yes"))
			{
				using (var script = new DialogScript())
				{
					Region(script, 0, "Dunedin fixed");
					script.When(() => W<Button>("m_BtnNext").Enabled, ReportSession.Next);
					script.On<frmTimingCorrections>(d =>
					{
						// The delay entered is 20 ms.
						ReportSession.Field<TextBox>(d, "m_TbxAcquisitionDelay").Text = "20";
						DialogScript.Press(d, "OK");
					});
					ReportSession.FillDetails(script, "Home scope");
					ReportSession.FillConditionsAndSubmit(script);
					script.Answer("submitted to OccRep", "OK");
					session.SubmitReport(script);
				}
				TotaReport first = TotaEventStore.LoadReport(session.Addin.LightCurvePath);
				var fitted = (List<TotaReportEvent>)typeof(frmOccultationFit).GetMethod("FittedReportEvents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(session.Fit, null);
				Assert.Equal(20, first.TimingCorrections.AcquisitionDelayMs);
				// The reported D is the fit's D minus 20 ms, so the delay is subtracted.
				Assert.Equal(-0.020, (first.Events[0].DTimeUtc - fitted[0].DTimeUtc).TotalSeconds, 3);

				// Again from another station's name: the wizard offers the station reported, whose report is amended.
				using (var script = new DialogScript())
				{
					// This second pass queues its own answers, since the first script and its
					// handlers are disposed.
					script.Always("instrumental delays", "OK").Always("from the predicted time", "Yes");
					script.When(() => ReportSession.Wizard != null && W<Button>("m_BtnNext").Enabled, () => W<ComboBox>("m_CbxStation").Text = "Dunedin mobile");
					// With the other station typed, the status reads Not submitted until the
					// station choice dialog points back to the station already reported.
					script.When(() => W<Button>("m_BtnNext").Enabled && W<Label>("m_LblStatus").Text == "Not submitted", ReportSession.Next);
					script.On("frmStationChoice", d =>
					{
						DialogScript.All(d).OfType<ListBox>().Single().SelectedIndex = 0;
						// The first listed station is the one reported before, and its report is
						// updated rather than a new one sent.
						DialogScript.Press(d, "Update Its Report");
					});
					script.When(() => W<Panel>("pnlControls").Visible, ReportSession.Next);
					script.When(() => W<Panel>("m_PnlConditions").Visible && W<Button>("btnOK").Text == "Amend Report" && W<Button>("btnOK").Enabled, () => W<Button>("btnOK").PerformClick());
					script.Answer("amending the earlier one (submission 2)", "OK");
					session.SubmitReport(script);
				}
				// The stored site is still the first station, so the amendment kept the station
				// reported.
				Assert.Equal("Dunedin fixed", TotaEventStore.Load(session.Addin.LightCurvePath).ReportedObservation.SiteName);
			}
		}

		[Fact]
		public void ConfigurationsAreSavedRenamedAndDeletedAndAFileIsAttached()
		{
			using (var session = new ReportSession())
			using (var script = new DialogScript())
			{
				session.Addin.Settings.TotaSaveSubmittedFiles = true;
				// A text file to attach later, whose content marks it among the kept files.
				string notes = Path.Combine(session.Addin.Folder, "notes.txt");
				File.WriteAllText(notes, "Seeing poor.");
				Func<string, Action<frmSaveConfigAs>> named = name => d => { d.tbxName.Text = name; DialogScript.Press(d, "OK"); };
				Region(script, 0, "Dunedin mobile");
				script.When(() => W<Button>("m_BtnNext").Enabled, ReportSession.Next);
				// The first save, with aperture 20, is named Scope A.
				script.When(() => W<Panel>("pnlControls").Visible, () => { ReportSession.FillEquipment(ReportSession.Wizard, 20); W<Button>("btnSave").PerformClick(); });
				script.On(named("Scope A"));
				// Two items (Scope A and the new entry) show that the first save landed. The
				// second save has aperture 35.
				script.When(() => W<ComboBox>("cbxConfiguration").Items.Count == 2, () => { ReportSession.FillEquipment(ReportSession.Wizard, 35); W<Button>("btnSave").PerformClick(); });
				// A name taken already is refused.
				script.On<frmSaveConfigAs>(d => { d.tbxName.Text = "scope a "; DialogScript.Press(d, "OK"); });
				// The refusal message contains "already", after which a free name is given.
				script.When(() => DialogScript.All(DialogScript.Top<frmSaveConfigAs>()).OfType<Label>().Any(l => l.Text.Contains("already")), () => named("Scope B")(DialogScript.Top<frmSaveConfigAs>()));
				script.When(() => DialogScript.Top<frmSaveConfigAs>() == null && W<ComboBox>("cbxConfiguration").Items.Count == 3, () =>
				{
					// Under Mono the new set takes the index "< New Configuration >" had, so it is chosen again for Rename.
					W<ComboBox>("cbxConfiguration").SelectedIndex = 0;
					// Moving away to index 0 and back makes index 1 a fresh selection, so Rename
					// acts on the second set.
					W<ComboBox>("cbxConfiguration").SelectedIndex = 1;
					W<Button>("btnRename").PerformClick();
				});
				script.On(named("Scope C"));
				script.When(() => DialogScript.Top<frmSaveConfigAs>() == null, () =>
				{
					// Index 0 is Scope A, which is deleted after confirming.
					W<ComboBox>("cbxConfiguration").SelectedIndex = 0;
					W<Button>("btnDel").PerformClick();
				});
				script.Answer("Delete 'Scope A'?", "Yes");
				script.When(() => W<ComboBox>("cbxConfiguration").Items.Count == 2, () =>
				{
					// Only Scope C and the new entry remain, and Scope C is chosen to go on.
					W<ComboBox>("cbxConfiguration").SelectedIndex = 0;
					ReportSession.Next();
				});
				// On the conditions page a file is attached, removed and attached again.
				script.When(() => W<Panel>("m_PnlConditions").Visible, () => W<Button>("m_BtnAttachFile").PerformClick());
				// To the folder first: the folder Mono's dialog remembers may be gone.
				FileDialog(script, "Open", session.Addin.Folder, "notes.txt");
				// Pressing the button while a file is attached removes it. The button text then
				// changes back, and pressing again attaches it anew.
				script.When(() => W<Label>("m_LblAttachedFile").Text == "notes.txt", () => W<Button>("m_BtnAttachFile").PerformClick());
				script.When(() => W<Button>("m_BtnAttachFile").Text == "Attach File...", () => W<Button>("m_BtnAttachFile").PerformClick());
				FileDialog(script, "Open", session.Addin.Folder, "notes.txt");
				ReportSession.FillConditionsAndSubmit(script);
				script.Answer("submitted to OccRep", "OK");
				session.SubmitReport(script);

				OwReportingDetails details = OwReportingConfig.Read();
				// Only the renamed set remains, with the aperture of 35 it was saved with, and it
				// is the current configuration.
				Assert.Equal(new[] { "Scope C" }, details.Configurations.Select(c => c.Name));
				Assert.Equal(35, details.Configurations[0].Aperture);
				Assert.Equal("Scope C", details.CurrentConfigurationName, ignoreCase: true);
				Assert.Equal("Pat Example", details.Observers);
				string kept = Directory.GetDirectories(session.Addin.Folder, "event submitted *").Single();
				// Among the kept files exactly one holds the attached text.
				Assert.Single(Directory.GetFiles(kept), f => File.ReadAllText(f) == "Seeing poor.");
			}
		}

		[Fact]
		public void AnAdminUpdatesTheReportFromTheFitAndSavesTheFitForReview()
		{
			// The observer's D is placed at 14:22:13.5, half a second off the fit, so the update
			// has something to correct.
			DateTime start = DateTime.UtcNow.Date.AddDays(-3).Add(new TimeSpan(14, 22, 5));
			var observers = new TotaReport
			{
				AsteroidNumber = 72, AsteroidName = "Feronia", StarCatalogue = "TYC", StarNumber = "1868-01187-1", EventDate = start.Date,
				ObserverNames = { "Pat Example" }, Events = { new TotaReportEvent { DTimeUtc = start.AddSeconds(8.5), RTimeUtc = start.AddSeconds(9.5), DErrorSeconds = 0.1, RErrorSeconds = 0.1 } }
			};
			// The admin key unlocks the Save JSON and Update JSON buttons used below. The
			// observer's report is written beside the light curve before the add-in runs.
			using (var session = new ReportSession(null, "OWC-ADMIN-KEY", lc => TotaEventStore.SaveReport(lc, TotaReportJson.Write(observers))))
			{
				var fitted = (List<TotaReportEvent>)typeof(frmOccultationFit).GetMethod("FittedReportEvents", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(session.Fit, null);
				string review = Path.Combine(session.Addin.Folder, "review.json");
				using (var script = new DialogScript())
				{
					script.On<frmSaveReviewJson>(d => DialogScript.Press(d, "Save..."));
						FileDialog(script, "Save", review);
					// Save JSON writes the fit's D time into the review file.
					session.SubmitReport(script, "Save JSON");
				}
				TotaReport saved = TotaReportJson.Read(File.ReadAllText(review));
				Assert.Equal("Feronia", saved.AsteroidName);
				Assert.Equal(fitted[0].DTimeUtc, saved.Events.Single().DTimeUtc);

				// The report's D, half a second off the fit, is flagged; the fit's values are taken and saved.
				using (var script = new DialogScript())
				{
					script.On<frmUpdateReportJson>(d =>
					{
						DialogScript.Press(d, "Use the Fit's Values");
						DialogScript.Press(d, "Save");
					});
					session.SubmitReport(script, "Update JSON");
				}
				TotaReport updated = TotaEventStore.LoadReport(session.Addin.LightCurvePath);
				// A 10 s window finds no remaining difference from the fit, and the observer's
				// names are kept.
				Assert.DoesNotContain(TotaReportJson.CheckAgainstFit(updated, fitted, 10), c => c.Changed);
				Assert.Equal(new[] { "Pat Example" }, updated.ObserverNames);
			}
		}

		[Fact]
		public void TheEventIsChangedFromTheWizardAndTheReportLeftForLater()
		{
			using (var session = new ReportSession())
			using (var script = new DialogScript())
			{
				// A second event of the same asteroid, found in a search from 40 days back.
				OwcEvent other = OccultWatcherCloud.FindEvents(72, DateTime.UtcNow.Date.AddDays(-40), 2, false, "OWC-TEST-KEY").Single(e => e.Id == "OWC-72-2");
				string title = null;
				Region(script, 0, "Dunedin fixed");
				script.When(() => W<Label>("m_LblOwcStatus").Text == "Not reported", () =>
				{
					// The title is kept so the wait below can tell when the wizard shows the new
					// event.
					title = W<LinkLabel>("m_LblEventTitle").Text;
					W<Button>("m_BtnChangeEvent").PerformClick();
				});
				// The event chosen in Identify the Event, as its list would hand it over.
				script.On<frmIdentifyEvent>(d => typeof(frmIdentifyEvent).GetMethod("Use", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
					.Invoke(d, new object[] { other, OccultWatcherCloud.GetEventPrediction(other, "OWC-TEST-KEY"), new Label() }));
				// The new event has no station announced, so the wizard is cancelled and the
				// report left for later.
				script.When(() => W<Label>("m_LblOwcStatus").Text == "no station announced on the event" && W<LinkLabel>("m_LblEventTitle").Text != title,
					() => W<Button>("btnCancel").PerformClick());
				script.Answer("submit the report later", "OK");
				session.SubmitReport(script);

				// The changed event is stored even though nothing was sent.
				Assert.Equal("OWC-72-2", TotaEventStore.Load(session.Addin.LightCurvePath).Event.Id);
				Assert.Null(TotaEventStore.Load(session.Addin.LightCurvePath).ReportedObservation);
			}
		}

		[Fact]
		public void TheIotaHubKeyIsRenewedAndAnAmendmentDeclinedThenSent()
		{
			using (var session = new ReportSession())
			{
				// An expired hub key makes the status read Not checked and renews the key through
				// the browser sign-in.
				session.Addin.Settings.IotaHubApiKey = "HUB-EXPIRED-KEY";
				using (var script = new DialogScript())
				{
					Region(script, 2, "Dunedin fixed");
					script.When(() => W<Label>("m_LblStatus").Text.StartsWith("Not checked (the IOTA Hub key is renewed"), ReportSession.Next);
					ReportSession.FillDetails(script, "Home scope");
					ReportSession.FillConditionsAndSubmit(script);
					Browser(script);
					script.Answer("submitted to IOTA Hub", "OK");
					session.SubmitReport(script);
				}
				string renewed = session.Addin.Settings.IotaHubApiKey;
				Assert.StartsWith("HUB-", renewed);
				// The renewed key replaces the expired one.
				Assert.NotEqual("HUB-EXPIRED-KEY", renewed);

				// The key runs out again: the status can't tell that the hub holds the report, so sending asks before amending.
				session.Addin.Settings.IotaHubApiKey = "HUB-EXPIRED-KEY";
				using (var script = new DialogScript())
				{
					script.Always("instrumental delays", "OK").Always("from the predicted time", "Yes");
					script.When(() => ReportSession.Wizard != null && W<Label>("m_LblStatus").Text.StartsWith("Not checked"), ReportSession.Next);
					script.When(() => W<Panel>("pnlControls").Visible, ReportSession.Next);
					script.When(() => W<Panel>("m_PnlConditions").Visible && W<Button>("btnOK").Enabled, () => W<Button>("btnOK").PerformClick());
					Browser(script);
					// The new key finds the earlier report, and declining the amendment returns to
					// the status page.
					script.Answer("Send this report as an amendment of it?", "No");
					// Declined: the status, checked again with the new key, now expects the amendment.
					script.When(() => W<Label>("m_LblStatus").Text.StartsWith("Submitted on") && W<Button>("m_BtnPrevious").Enabled, () => W<Button>("m_BtnPrevious").PerformClick());
					script.When(() => W<Button>("btnOK").Text == "Amend Report" && W<Button>("btnOK").Enabled, () => W<Button>("btnOK").PerformClick());
					script.Answer("as an amendment of your earlier one", "OK");
					session.SubmitReport(script);
				}
				var identity = (IotaHubReport)typeof(frmSubmitReport).GetMethod("HubIdentityOf", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
					.Invoke(null, new object[] { TotaEventStore.Load(session.Addin.LightCurvePath).ReportedObservation });
				IotaHubObservation held = new IotaHubClient(session.HubUrl, session.Addin.Settings.IotaHubApiKey).CheckObservation(identity).Observation;
				// One amendment is recorded on the hub's observation.
				Assert.Equal("amended", held.Status);
				Assert.Equal(1, held.AmendmentCount);
			}
		}

		[Fact]
		public void AKeyOccRepRefusesIsToldAndNothingIsSent()
		{
			// OccRep refuses this key, so checking and sending both fail.
			using (var session = new ReportSession(null, "OWC-UNKNOWN-KEY"))
			using (var script = new DialogScript())
			{
				Region(script, 0, null);
				script.When(() => W<Label>("m_LblStatus").Text == "Could not be checked - OccRep didn't accept your OWC API key.", ReportSession.Next);
				ReportSession.FillDetails(script, "Home scope");
				ReportSession.FillConditionsAndSubmit(script);
				script.Answer("The report could not be sent to OccRep:\r\n\r\nOccRep didn't accept your OWC API key.", "OK");
				// After the error, OK stays disabled, so the wizard is cancelled.
				script.When(() => W<Button>("btnCancel").Enabled && !W<Button>("btnOK").Enabled, () => W<Button>("btnCancel").PerformClick());
				script.Answer("submit the report later", "OK");
				session.SubmitReport(script);

				// Nothing is stored as reported and nothing is added to the submitted reports.
				Assert.Null(TotaEventStore.Load(session.Addin.LightCurvePath).ReportedObservation);
				Assert.DoesNotContain(new SubmittedReports(null).Load(), r => r.LcPath == session.Addin.LightCurvePath);
			}
		}
	}
}
