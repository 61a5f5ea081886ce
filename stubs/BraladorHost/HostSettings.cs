// Part of the stand-in for the main Bralador program: its settings, kept in an XML file on this machine
// (BRALADOR_HOST_SETTINGS names the file; by default BraladorHost/settings.xml in the user's application data).
namespace BraladorHost
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Xml.Serialization;

	using Bralador.SDK;

	public class AddinSettingsEntry
	{
		public string AddinName;
		public string Settings;
	}

	public class HostSettings
	{
		public const string OCCULTATION_FITTING_ADDIN = "Bralador.Addins.OccultationFitting";
		// the Occult Tools add-in, whose settings tell where Occult is (read by the fitting add-in)
		public const string OCCULT_TOOLS_ADDIN = "Bralador.OccultTools.OccultToolsAddin";

		private static readonly XmlSerializer s_Serializer = new XmlSerializer(typeof(HostSettings));

		public string OwcApiKey = string.Empty;
		public string IotaHubUrl = string.Empty;
		public string IotaHubApiKey = string.Empty;
		public string IotaHubKeyId;
		public string IotaHubKeyExpiresAt;
		public string IotaHubEmail;
		public string IotaHubDisplayName;
		public string TotaAutoSelectCamera = string.Empty;
		public TotaModelSelection TotaModelSelection;
		public bool TotaSaveSubmittedFiles;
		public bool ShowZeroLevel;
		public string LastLightCurve;
		public List<AddinSettingsEntry> AddinSettings = new List<AddinSettingsEntry>();

		[XmlIgnore]
		public string FileName;

		public static string DefaultFileName()
		{
			string named = Environment.GetEnvironmentVariable("BRALADOR_HOST_SETTINGS");
			if (!string.IsNullOrEmpty(named))
				return named;
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BraladorHost", "settings.xml");
		}

		/// <summary>The settings in the file, or new ones when there is no file or it can't be read.</summary>
		public static HostSettings Load(string fileName)
		{
			HostSettings settings = null;
			try
			{
				if (File.Exists(fileName))
					using (var reader = File.OpenText(fileName))
						settings = (HostSettings)s_Serializer.Deserialize(reader);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("BraladorHost: the settings can't be read - " + ex.Message);
			}
			settings = settings ?? new HostSettings();
			settings.FileName = fileName;
			return settings;
		}

		public void Save()
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FileName)));
			using (var writer = File.CreateText(FileName))
				s_Serializer.Serialize(writer, this);
		}

		public string AddinSettingsOf(string addinName)
		{
			AddinSettingsEntry entry = AddinSettings.Find(e => e.AddinName == addinName);
			return entry != null ? entry.Settings : null;
		}

		public void SetAddinSettings(string addinName, string value)
		{
			AddinSettingsEntry entry = AddinSettings.Find(e => e.AddinName == addinName);
			if (entry == null)
				AddinSettings.Add(entry = new AddinSettingsEntry { AddinName = addinName });
			entry.Settings = value;
		}
	}

	/// <summary>What the host hands the add-in: its settings and services, the add-in's own settings store.</summary>
	public class Host : IBraladorHost3, ISettingsStorageProvider, IAddinSettingsReader
	{
		private readonly HostSettings m_Settings;
		private readonly Func<string[]> m_Cameras;

		public Host(HostSettings settings, Func<string[]> cameras)
		{
			m_Settings = settings;
			m_Cameras = cameras;
		}

		public HostSettings Settings { get { return m_Settings; } }

		public string OwcApiKey { get { return m_Settings.OwcApiKey; } }

		public void ShowTotaSettings()
		{
			using (var dialog = new frmHostSettings(m_Settings, m_Cameras()))
				dialog.ShowDialog();
		}

		public string TotaAutoSelectCamera { get { return m_Settings.TotaAutoSelectCamera; } }

		public void SetTotaAutoSelectCamera(string camera)
		{
			m_Settings.TotaAutoSelectCamera = camera ?? string.Empty;
			m_Settings.Save();
		}

		public TotaModelSelection TotaModelSelection { get { return m_Settings.TotaModelSelection; } }

		public bool TotaSaveSubmittedFiles { get { return m_Settings.TotaSaveSubmittedFiles; } }

		public string IotaHubUrl { get { return m_Settings.IotaHubUrl; } }

		public string IotaHubApiKey { get { return m_Settings.IotaHubApiKey; } }

		public void SetIotaHubApiKey(string apiKey, string keyId, string expiresAt, string email, string displayName, string endpoint)
		{
			m_Settings.IotaHubApiKey = apiKey ?? string.Empty;
			m_Settings.IotaHubKeyId = keyId;
			m_Settings.IotaHubKeyExpiresAt = expiresAt;
			m_Settings.IotaHubEmail = email;
			m_Settings.IotaHubDisplayName = displayName;
			m_Settings.IotaHubUrl = endpoint ?? m_Settings.IotaHubUrl;
			m_Settings.Save();
		}

		public string ReadSettings()
		{
			return m_Settings.AddinSettingsOf(HostSettings.OCCULTATION_FITTING_ADDIN);
		}

		public void WriteSettings(string settings)
		{
			m_Settings.SetAddinSettings(HostSettings.OCCULTATION_FITTING_ADDIN, settings);
			m_Settings.Save();
		}

		public string ReadAddinSettings(string addinName)
		{
			return m_Settings.AddinSettingsOf(addinName);
		}
	}
}
