// Part of the stand-in for the main Bralador program: its main window, showing the loaded light curve's
// frames, with the menu items that run the add-ins on it.
namespace BraladorHost
{
	using System;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using Bralador.SDK;

	public class frmMain : Form
	{
		private readonly Host m_Host;
		private readonly CameraDelays m_Delays;
		private readonly ListView m_LvFrames = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
		private readonly ToolStripStatusLabel m_LblStatus = new ToolStripStatusLabel { Spring = true, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
		private readonly ToolStripMenuItem m_MiRunAddin;
		private LightCurveFile m_LightCurve;
		private IBraladorAddin m_Addin;
		private bool m_FollowingAddin;

		public frmMain(Host host, CameraDelays delays)
		{
			m_Host = host;
			m_Delays = delays;
			Text = "Bralador (host stand-in)";
			Width = 1000;
			Height = 700;
			StartPosition = FormStartPosition.CenterScreen;

			var menu = new MenuStrip();
			var miFile = new ToolStripMenuItem("&File");
			miFile.DropDownItems.Add("&Open Light Curve...", null, (s, e) => AskForLightCurve());
			miFile.DropDownItems.Add(new ToolStripSeparator());
			miFile.DropDownItems.Add("E&xit", null, (s, e) => Close());
			var miAddins = new ToolStripMenuItem("&Add-ins");
			m_MiRunAddin = new ToolStripMenuItem("&Occultation Fitting (Analysis and Reporting)...", null, (s, e) => RunAddin()) { Enabled = false };
			miAddins.DropDownItems.Add(m_MiRunAddin);
			var miTools = new ToolStripMenuItem("&Tools");
			miTools.DropDownItems.Add("&Integration Detection Test...", null, (s, e) => AskForFrameFolder());
			var miSettings = new ToolStripMenuItem("&Settings");
			miSettings.DropDownItems.Add("&Analysis and Reporting...", null, (s, e) => m_Host.ShowTotaSettings());
			menu.Items.AddRange(new ToolStripItem[] { miFile, miAddins, miTools, miSettings });

			var status = new StatusStrip();
			status.Items.Add(m_LblStatus);
			m_LvFrames.SelectedIndexChanged += (s, e) => FrameSelectedHere();

			Controls.Add(m_LvFrames);
			Controls.Add(status);
			Controls.Add(menu);
			MainMenuStrip = menu;
			m_LblStatus.Text = "Open a light curve (File > Open Light Curve...).";
		}

		public LightCurveFile LightCurve { get { return m_LightCurve; } }

		public IBraladorAddin Addin { get { return m_Addin; } }

		public ListView Frames { get { return m_LvFrames; } }

		private void AskForLightCurve()
		{
			using (var dialog = new OpenFileDialog { Title = "Open Light Curve", Filter = "Light curves (*.lc)|*.lc|All files (*.*)|*.*" })
				if (dialog.ShowDialog(this) == DialogResult.OK)
					OpenLightCurve(dialog.FileName);
		}

		public void OpenLightCurve(string fileName)
		{
			try
			{
				m_LightCurve = new LightCurveFile(fileName, m_Host.Settings, m_Delays);
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "The light curve can't be read: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}

			m_Host.Settings.LastLightCurve = m_LightCurve.FileName;
			string[] names = m_LightCurve.GetObjectNames();
			m_LvFrames.BeginUpdate();
			m_LvFrames.Items.Clear();
			m_LvFrames.Columns.Clear();
			m_LvFrames.Columns.Add("Frame", 60);
			m_LvFrames.Columns.Add("Time (UT)", 110);
			foreach (string name in names)
				m_LvFrames.Columns.Add(name, 90);
			for (int row = 0; row < m_LightCurve.FrameCount; row++)
			{
				DateTime time = m_LightCurve.TimeAt(row);
				var item = new ListViewItem(m_LightCurve.FrameAt(row).ToString(CultureInfo.InvariantCulture));
				item.SubItems.Add(time == DateTime.MinValue ? "-" : time.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture));
				for (int o = 0; o < names.Length; o++)
				{
					double flux = m_LightCurve.FluxAt(o, row);
					item.SubItems.Add(double.IsNaN(flux) ? "-" : flux.ToString("0.0", CultureInfo.InvariantCulture));
				}
				m_LvFrames.Items.Add(item);
			}
			m_LvFrames.EndUpdate();
			m_MiRunAddin.Enabled = true;
			m_LblStatus.Text = string.Format("{0}: {1} frames, {2} objects.", Path.GetFileName(m_LightCurve.FileName), m_LightCurve.FrameCount, names.Length);
		}

		/// <summary>Creates the add-in, as the main program does, and runs it on the loaded light curve.</summary>
		public void RunAddin()
		{
			if (m_LightCurve == null)
				return;
			if (m_Addin == null)
			{
				m_Addin = new OccultationFittingAddin();
				m_Addin.FrameClicked += ShowFrame;
			}
			m_Addin.Run(this, m_Host, m_Host, m_LightCurve);
		}

		/// <summary>The add-in's frame clicked: shown here too; -1 clears the selection.</summary>
		public void ShowFrame(int frameNo)
		{
			m_FollowingAddin = true;
			try
			{
				m_LvFrames.SelectedItems.Clear();
				int row = frameNo >= 0 && m_LightCurve != null ? m_LightCurve.RowOfFrame(frameNo) : -1;
				if (row >= 0)
				{
					m_LvFrames.Items[row].Selected = true;
					m_LvFrames.EnsureVisible(row);
					m_LblStatus.Text = "Frame " + frameNo.ToString(CultureInfo.InvariantCulture) + " (chosen in the fit window)";
				}
				else
					m_LblStatus.Text = "No frame selected.";
			}
			finally
			{
				m_FollowingAddin = false;
			}
		}

		private void FrameSelectedHere()
		{
			if (m_FollowingAddin || m_Addin == null || m_LightCurve == null)
				return;
			int? frameNo = m_LvFrames.SelectedIndices.Count > 0 ? m_LightCurve.FrameAt(m_LvFrames.SelectedIndices[0]) : (int?)null;
			m_Addin.SetSelectedFrame(frameNo);
		}

		private void AskForFrameFolder()
		{
			// The sample frames of the repository are offered first.
			string sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../IntegratingCameraFrames"));
			using (var dialog = new FolderBrowserDialog { Description = "The folder of a video's frames (image files, in file-name order)", SelectedPath = Directory.Exists(sample) ? sample : "" })
				if (dialog.ShowDialog(this) == DialogResult.OK)
					FolderFrameHost.ShowIntegrationDetection(this, dialog.SelectedPath);
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			try { m_Host.Settings.Save(); }
			catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex.Message); }
			base.OnFormClosed(e);
		}
	}
}
