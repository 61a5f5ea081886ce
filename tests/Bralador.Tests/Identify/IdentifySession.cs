namespace Bralador.Tests.Identify
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.Tests.Addin;
	using Bralador.Tests.Reporting;

	/// <summary>OccultWatcher Cloud's and JPL Horizons' stand-ins for a test class.</summary>
	public sealed class IdentifyStandIns : IDisposable
	{
		public readonly OwcFixture Owc = new OwcFixture();
		public readonly HorizonsFixture Horizons = new HorizonsFixture();

		/// <summary>Points the clients at these stand-ins again (another class's may have been pointed at since).</summary>
		public void PointAtThem()
		{
			Environment.SetEnvironmentVariable(Bralador.Model.Helpers.OccultWatcherCloud.URL_SETTING, Owc.Url);
			Environment.SetEnvironmentVariable(Bralador.Model.Helpers.JplHorizonsLookup.URL_SETTING, Horizons.Url + "api/horizons.api");
		}

		public void Dispose()
		{
			Owc.Dispose();
			Horizons.Dispose();
		}
	}

	/// <summary>
	/// The host stand-in with the sample light curve moved to a time and put in a folder whose name tells the event,
	/// the add-in run on it, and the means to walk the fit window's dialogs as a user does.
	/// </summary>
	internal sealed class IdentifySession : IDisposable
	{
		public readonly AddinSession Session;
		public readonly string LightCurvePath;

		/// <param name="target">the occulted star's name in the light curve file, in place of the sample's "Target"</param>
		public IdentifySession(string folderName, DateTime startUtc, string apiKey, bool occult = false, string target = "Target")
		{
			Session = new AddinSession();
			Session.Settings.OwcApiKey = apiKey;
			if (occult)
				Session.Settings.SetAddinSettings(BraladorHost.HostSettings.OCCULT_TOOLS_ADDIN,
					"<OccultToolsSettings><OccultPath>" + MakeOccultFolder(Path.Combine(Session.Folder, "occult")) + "</OccultPath></OccultToolsSettings>");
			string folder = Path.Combine(Session.Folder, folderName);
			Directory.CreateDirectory(folder);
			LightCurvePath = Path.Combine(folder, "event.lc");
			// The sample starts at 02:14:05 on 2026-11-03.
			string shifted = string.Join("\n", File.ReadAllLines(Session.LightCurvePath).Select(line => !char.IsDigit(line.FirstOrDefault()) ? line.Replace(": Target", ": " + target)
				: line.Replace(line.Split(' ')[1], (startUtc + (DateTime.Parse(line.Split(' ')[1], CultureInfo.InvariantCulture) - new DateTime(2026, 11, 3, 2, 14, 5)))
					.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture))));
			File.WriteAllText(LightCurvePath, shifted);
			Session.Main.OpenLightCurve(LightCurvePath);
			Session.Run();
		}

		/// <summary>A stand-in Occult folder, as stubs/OccultUtilities/make_occult_folder.py lays it out.</summary>
		private static string MakeOccultFolder(string folder)
		{
			string stub = Path.GetFullPath(Path.Combine(AddinSession.BinFolder, "..", "..", "..", "..", "..", "stubs", "OccultUtilities"));
			foreach (string file in Directory.GetFiles(Path.Combine(stub, "data"), "*", SearchOption.AllDirectories))
			{
				string to = Path.Combine(folder, file.Substring(Path.Combine(stub, "data").Length + 1));
				Directory.CreateDirectory(Path.GetDirectoryName(to));
				File.Copy(file, to);
			}
			File.Copy(Path.Combine(stub, "bin", "Release", "net48", "OccultUtilities.dll"), Path.Combine(folder, "OccultUtilities.dll"));
			foreach (var filler in new[] { Tuple.Create("Resource Files/2450000_XYZ.bin", 1200000), Tuple.Create("Resource Files/2460000_XYZ.bin", 1200000),
				Tuple.Create("ShapeModels/DamitModels.csv", 300000), Tuple.Create("Resource Files/HGsHG1G2_Magnitudes.csv", 7500000) })
				using (var stream = File.Create(Path.Combine(folder, filler.Item1)))
					stream.SetLength(filler.Item2);
			return folder;
		}

		public frmOccultationFit Fit
		{
			get { return Session.Fit; }
		}

		public T Get<T>(string field)
		{
			return Session.Get<T>(field);
		}

		/// <summary>The Identify the Event dialog while it is shown.</summary>
		public static frmIdentifyEvent Dialog
		{
			get { return Application.OpenForms.OfType<frmIdentifyEvent>().FirstOrDefault(f => f.Visible); }
		}

		public static T Field<T>(object form, string name)
		{
			return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
		}

		public static T Of<T>(string name)
		{
			return Field<T>(Dialog, name);
		}

		/// <summary>A press of the control, posted, so a modal window that it opens doesn't hold the walk up.</summary>
		public static bool Press(Control control)
		{
			control.BeginInvoke(new Action(() =>
			{
				if (control is Button)
					((Button)control).PerformClick();
				else
					typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
			}));
			return true;
		}

		public static bool PressTab(int page)
		{
			return Dialog != null && Press(Of<CheckBox[]>("m_TabButtons")[page]);
		}

		/// <summary>The model chosen in the fit window's settings, as a user picks it.</summary>
		public bool ChooseModel(string model)
		{
			var combo = Field<ComboBox>(Get<ucFitSettings>("m_Settings"), "m_CbxModel");
			combo.BeginInvoke(new Action(() => combo.SelectedItem = model));
			return true;
		}

		/// <summary>The message box shown, with its text; null while there is none.</summary>
		public static Form MessageBox(out string text)
		{
			Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name.Contains("MessageBox"));
			FieldInfo message = box == null ? null : box.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(f => f.Name.Contains("text"));
			text = message == null ? null : (string)message.GetValue(box);
			return box;
		}

		public static bool PressButton(Form form, string text)
		{
			return form != null && Press(AllControls(form).OfType<Button>().Single(b => b.Text == text));
		}

		private static System.Collections.Generic.IEnumerable<Control> AllControls(Control parent)
		{
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
		}

		/// <summary>
		/// Takes the steps in turn from a timer, each as soon as it answers true (it waits while it answers false), so
		/// the steps reach into the modal dialogs too; returns once all are done.
		/// </summary>
		public static void Walk(params Func<bool>[] steps)
		{
			int next = 0;
			bool inStep = false;
			Exception failure = null;
			DateTime end = DateTime.UtcNow.AddMinutes(1);
			using (var timer = new Timer { Interval = 50 })
			{
				timer.Tick += (s, e) =>
				{
					if (inStep || failure != null || next == steps.Length)
						return;
					inStep = true;
					try
					{
						if (steps[next]())
							next++;
						else if (DateTime.UtcNow > end)
							throw new TimeoutException("it didn't get there in time (" + string.Join(" | ", Application.OpenForms.Cast<Form>()
								.Where(f => f.Modal).SelectMany(AllControls).OfType<Label>().Where(l => l.Visible).Select(l => l.Text)) + ")");
					}
					catch (Exception ex)
					{
						failure = ex;
						foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
							form.Close();
					}
					inStep = false;
				};
				timer.Start();
				AddinSession.Pump(() => next == steps.Length || failure != null);
			}
			if (failure != null)
				throw new InvalidOperationException("Step " + next + " failed: " + failure.Message, failure);
		}

		public void Dispose()
		{
			Session.Dispose();
		}
	}
}
