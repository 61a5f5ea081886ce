// Part of the stand-in for the main Bralador program: its settings page for the add-in ("Analysis and
// Reporting"), shown as a modal dialog; OK writes the settings file.
namespace BraladorHost
{
	using System;
	using System.Drawing;
	using System.Windows.Forms;

	using Bralador.SDK;

	public class frmHostSettings : Form
	{
		private readonly HostSettings m_Settings;
		private readonly TextBox m_TbxOwcApiKey = new TextBox { Width = 320 };
		private readonly TextBox m_TbxIotaHubUrl = new TextBox { Width = 320 };
		private readonly TextBox m_TbxIotaHubApiKey = new TextBox { Width = 320 };
		private readonly ComboBox m_CbxCamera = new ComboBox { Width = 320 };
		private readonly ComboBox m_CbxModel = new ComboBox { Width = 320, DropDownStyle = ComboBoxStyle.DropDownList };
		private readonly CheckBox m_ChkSaveSubmitted = new CheckBox { Text = "Keep the files of submitted reports", AutoSize = true };
		private readonly TextBox m_TbxAddinSettings = new TextBox { Width = 320, Height = 120, Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = false };

		public frmHostSettings(HostSettings settings, string[] cameras)
		{
			m_Settings = settings;
			Text = "Settings - Analysis and Reporting";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterScreen;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;

			m_CbxCamera.Items.Add(string.Empty);
			if (cameras != null)
				m_CbxCamera.Items.AddRange(cameras);
			m_CbxModel.Items.AddRange(Enum.GetNames(typeof(TotaModelSelection)));

			m_TbxOwcApiKey.Text = settings.OwcApiKey;
			m_TbxIotaHubUrl.Text = settings.IotaHubUrl;
			m_TbxIotaHubApiKey.Text = settings.IotaHubApiKey;
			m_CbxCamera.Text = settings.TotaAutoSelectCamera;
			m_CbxModel.SelectedItem = settings.TotaModelSelection.ToString();
			m_ChkSaveSubmitted.Checked = settings.TotaSaveSubmittedFiles;
			m_TbxAddinSettings.Text = settings.AddinSettingsOf(HostSettings.OCCULTATION_FITTING_ADDIN) ?? string.Empty;

			var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8), Dock = DockStyle.Fill };
			Action<string, Control> add = (label, control) =>
			{
				table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 6, 3, 3) });
				table.Controls.Add(control);
			};
			add("OWC API key", m_TbxOwcApiKey);
			add("IOTA Hub URL", m_TbxIotaHubUrl);
			add("IOTA Hub API key", m_TbxIotaHubApiKey);
			add("Auto-select ID camera", m_CbxCamera);
			add("Model selection", m_CbxModel);
			add(string.Empty, m_ChkSaveSubmitted);
			add("Add-in settings (XML)", m_TbxAddinSettings);

			var btnOk = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var btnCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
			buttons.Controls.Add(btnCancel);
			buttons.Controls.Add(btnOk);
			table.Controls.Add(new Label());
			table.Controls.Add(buttons);
			Controls.Add(table);
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			btnOk.Click += (s, e) => SaveSettings();
		}

		private void SaveSettings()
		{
			m_Settings.OwcApiKey = m_TbxOwcApiKey.Text.Trim();
			m_Settings.IotaHubUrl = m_TbxIotaHubUrl.Text.Trim();
			m_Settings.IotaHubApiKey = m_TbxIotaHubApiKey.Text.Trim();
			m_Settings.TotaAutoSelectCamera = m_CbxCamera.Text.Trim();
			m_Settings.TotaModelSelection = (TotaModelSelection)Enum.Parse(typeof(TotaModelSelection), (string)m_CbxModel.SelectedItem ?? TotaModelSelection.Automatic.ToString());
			m_Settings.TotaSaveSubmittedFiles = m_ChkSaveSubmitted.Checked;
			m_Settings.SetAddinSettings(HostSettings.OCCULTATION_FITTING_ADDIN, m_TbxAddinSettings.Text.Trim().Length > 0 ? m_TbxAddinSettings.Text : null);
			m_Settings.Save();
		}
	}
}
