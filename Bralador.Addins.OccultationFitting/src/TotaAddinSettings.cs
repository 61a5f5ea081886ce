/*
 * Holds the add-in's saved preferences (fit log size, chart theme, fit window position, camera
 * choice and event list options) as public fields that XmlSerializer turns into a string for an
 * ISettingsStorageProvider. Load and Save never throw: a failure is traced, and Load then returns
 * a new instance with default field values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml.Serialization;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	[Serializable]
	public class TotaAddinSettings
	{
		private static readonly XmlSerializer s_Serializer = new XmlSerializer(typeof(TotaAddinSettings));

		public int FitLogWidth;
		public int FitLogHeight;
		public bool FitLogSizedByUser;

		public string ChartTheme;
		public bool FitInFrames;

		public bool FitWindowPositionSaved;
		public int FitWindowLeft;
		public int FitWindowTop;

		public string LastChosenCamera;
		public int LastChosenCameraCount;
		public bool AutoSelectCameraOffered;

		public bool IdentifyEventStartsWithMyEvents;
		public bool ShowAllEvents;

		/// <summary>
		/// A null provider, an empty or whitespace string, or any deserialisation error all give a
		/// fresh instance with default values.
		/// </summary>
		public static TotaAddinSettings Load(ISettingsStorageProvider provider)
		{
			try
			{
				string serialised = provider?.ReadSettings();
				if (!string.IsNullOrWhiteSpace(serialised))
				{
					using (StringReader reader = new StringReader(serialised))
						return (TotaAddinSettings)s_Serializer.Deserialize(reader);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}

			return new TotaAddinSettings();
		}

		public void Save(ISettingsStorageProvider provider)
		{
			// With no provider there is nowhere to write, so nothing is saved.
			if (provider == null)
				return;

			try
			{
				var sb = new System.Text.StringBuilder();
				using (StringWriter writer = new StringWriter(sb))
					s_Serializer.Serialize(writer, this);

				provider.WriteSettings(sb.ToString());
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}
	}
}
