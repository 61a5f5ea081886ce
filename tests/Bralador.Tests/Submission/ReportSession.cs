namespace Bralador.Tests.Submission
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text.RegularExpressions;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Addins.OccultationFitting.Reporting;
	using Bralador.Model.Helpers;
	using Bralador.Tests.Addin;
	using Bralador.Tests.Reporting;

	/// <summary>
	/// The stand-ins of OccultWatcher Cloud, OccRep and the IOTA Hub, and the host stand-in's window on the
	/// sample light curve moved to the day of (72) Feronia's event OWC-72-1, identified on an earlier visit.
	/// </summary>
	internal sealed class ReportSession : IDisposable
	{
		public const string EVENT_ID = "OWC-72-1";
		/// <summary>
		/// Field initializers run before the constructor body, so the servers are up and their URL
		/// settings are set before FindEvents and GetEventPrediction call them.
		/// </summary>
		private readonly OwcFixture m_Owc = new OwcFixture();
		private readonly OccRepFixture m_OccRep = new OccRepFixture();
		private readonly IotaHubFixture m_Hub = new IotaHubFixture();
		private readonly OwReportingDetails m_SavedDetails;

		public readonly AddinSession Addin;

		public ReportSession(string header = null, string apiKey = "OWC-TEST-KEY", Action<string> beforeRun = null)
		{
			// Saved details are kept for Dispose, and empty details are written so no earlier
			// configuration or observer shows up in the wizard.
			m_SavedDetails = OwReportingConfig.Read();
			OwReportingConfig.Write(new OwReportingDetails());

			// Single throws unless the search from three days back returns exactly one event with
			// this id.
			OwcEvent owcEvent = OccultWatcherCloud.FindEvents(72, DateTime.UtcNow.Date.AddDays(-3), 2, false, "OWC-TEST-KEY").Single(e => e.Id == EVENT_ID);
			DateTime start = DateTime.UtcNow.Date.AddDays(-3).Add(new TimeSpan(14, 22, 0));
			string sample = File.ReadAllText(Path.Combine(AddinSession.BinFolder, "Samples", "occultation.lc"));
			// The sample's timestamp prefix is swapped for the date three days back at 14:22.
			// Seconds and fractions are kept, so the light curve falls on the event's day.
			sample = sample.Replace("2026-11-03T02:14:", start.ToString("yyyy-MM-dd'T'HH:mm:", CultureInfo.InvariantCulture));
			// An optional header line goes just before the Exposure line. This is how a test turns
			// on WindowsClockTimes.
			Addin = new AddinSession(header == null ? sample : sample.Replace("Exposure:", header + "\nExposure:"));
			Addin.Settings.OwcApiKey = apiKey;
			Addin.Settings.IotaHubUrl = m_Hub.Url;
			// The event is stored as already identified before Run, so the fit window opens with
			// the event known.
			TotaEventStore.Save(Addin.LightCurvePath, new TotaEventRecord
			{
				Event = owcEvent,
				IdentifiedFrom = IdentifiedFrom.MyEvents,
				PredictionElements = OccultWatcherCloud.GetEventPrediction(owcEvent, "OWC-TEST-KEY")
			});
			// The hook sees the light curve path before Run, for example to place a report beside
			// it.
			if (beforeRun != null)
				beforeRun(Addin.LightCurvePath);
			Addin.Run();
		}

		public string HubUrl
		{
			get { return m_Hub.Url; }
		}

		public frmOccultationFit Fit
		{
			get { return Addin.Fit; }
		}

		/// <summary>Presses Submit Report (or another button of the settings panel); returns once the job is over.</summary>
		public void SubmitReport(DialogScript script, string button = "Submit Report")
		{
			// Waits until the button is visible, so the click is not lost on a panel still being
			// built.
			AddinSession.Pump(() => DialogScript.All(Fit).OfType<Button>().Any(b => b.Text == button && b.Visible));
			DialogScript.All(Fit).OfType<Button>().Single(b => b.Text == button).PerformClick();
			// Pumps until the script has finished or failed. A failure is rethrown so the test
			// fails with the script's message.
			AddinSession.Pump(() => script.Done || script.Failure != null);
			if (script.Failure != null)
				throw new Xunit.Sdk.XunitException(script.Failure);
		}

		public static T Field<T>(object owner, string name)
		{
			// Searches public and non-public instance fields of the runtime type. A private field
			// declared on a base class is not found, and a missing name throws
			// NullReferenceException.
			return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public).GetValue(owner);
		}

		public static frmSubmitReport Wizard
		{
			// Gives null while no submit wizard is open. That is why the conditions test for it
			// first.
			get { return DialogScript.Top<frmSubmitReport>(); }
		}

		public static void Next()
		{
			Field<Button>(Wizard, "m_BtnNext").PerformClick();
		}

		/// <summary>The details page: the observer, and a new configuration of that name with a permanent site.</summary>
		public static void FillDetails(DialogScript script, string configuration)
		{
			script.When(() => Wizard != null && Field<Panel>(Wizard, "pnlControls").Visible, () =>
			{
				FillEquipment(Wizard, 20);
				Next();
			}).On<frmSaveConfigAs>(d => { d.tbxName.Text = configuration; DialogScript.Press(d, "OK"); });
		}

		/// <summary>The observer, and "New Configuration" filled in: a telescope of that aperture at a permanent site.</summary>
		public static void FillEquipment(frmSubmitReport w, int aperture)
		{
			Field<TextBox>(w, "tbxObserver").Text = "Pat Example";
			Field<TextBox>(w, "tbxEmail").Text = "observer@example.org";
			ComboBox configurations = Field<ComboBox>(w, "cbxConfiguration");
			// The last item of the configuration list is taken as the new configuration.
			configurations.SelectedIndex = configurations.Items.Count - 1;
			Field<ComboBox>(w, "cbxTelescopeType").SelectedIndex = 1;
			Field<TextBox>(w, "tbxAperture").Text = aperture.ToString(CultureInfo.InvariantCulture);
			// Every other choice is set to its first item, so only the telescope type and the
			// hemisphere differ from index 0.
			foreach (string box in new[] { "cbxCmIn", "cbxTiming", "cbxCamera", "cbxTimingDevice", "cbxEW", "cbxMFt", "cbxAltType" })
				Field<ComboBox>(w, box).SelectedIndex = 0;
			Field<CheckBox>(w, "cbxPermanent").Checked = true;
			Field<TextBox>(w, "tbxLong").Text = "170 30 16";
			Field<TextBox>(w, "tbxLat").Text = "45 52 43";
			Field<ComboBox>(w, "cbNS").SelectedIndex = 1;
			Field<TextBox>(w, "tbxAltitude").Text = "120";
			Field<TextBox>(w, "tbxNearestCity").Text = "Dunedin, Otago, New Zealand";
		}

		/// <summary>The conditions page, then Submit.</summary>
		public static void FillConditionsAndSubmit(DialogScript script)
		{
			// The handler waits for OK to be enabled as well as the panel to be visible, since
			// clicking a disabled button does nothing.
			script.When(() => Wizard != null && Field<Panel>(Wizard, "m_PnlConditions").Visible && Field<Button>(Wizard, "btnOK").Enabled, () =>
			{
				Field<ComboBox>(Wizard, "m_CbxClouds").SelectedIndex = 0;
				Field<ComboBox>(Wizard, "m_CbxStability").SelectedIndex = 0;
				Field<Button>(Wizard, "btnOK").PerformClick();
			});
		}

		public void Dispose()
		{
			// The add-in is disposed first, so nothing it does on closing can overwrite the
			// restored details. A null saved value is replaced by empty details.
			Addin.Dispose();
			OwReportingConfig.Write(m_SavedDetails ?? new OwReportingDetails());
			m_Owc.Dispose();
			m_OccRep.Dispose();
			m_Hub.Dispose();
		}
	}
}
