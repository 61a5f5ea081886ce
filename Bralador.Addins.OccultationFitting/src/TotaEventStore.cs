using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
	/// <summary>
	/// The event and the observation reported for it, kept next to the light curve.
	/// </summary>
	[Serializable]
	public class TotaEventRecord
	{
		/// <summary>
		/// XmlSerializer writes these public fields by name. Renaming one means a value already
		/// saved under the old name is no longer read back.
		/// </summary>
		public DateTime SavedUtc;
		public OwcEvent Event;

		public IdentifiedFrom IdentifiedFrom;
		public string CameraModel;
		public OccRepObservation ReportedObservation;
		public OwcMyStation ReportedStation;
		public string PredictionElements = String.Empty;
	}

	internal static class TotaEventStore
	{
		public const string SIDECAR_EXTENSION = ".tota.xml";

		public const string SCREENSHOT_EXTENSION = ".tota.png";

		/// <summary>
		/// For "a.lc" the saved report is "a.report.json" and the submitted report is "a.json".
		/// </summary>
		public const string REPORT_EXTENSION = ".report.json";
		public const string SUBMITTED_REPORT_EXTENSION = ".json";
		public const string REVIEW_REPORT_EXTENSION = ".review.json";

		public static string ReportPath(string lcFilePath)
		{
			return SidecarPath(lcFilePath, REPORT_EXTENSION);
		}

		/// <summary>
		/// The report saved beside a light curve, or null when there is none to read.
		/// </summary>
		public static TotaReport LoadReport(string lcFilePath)
		{
			return LoadReportFile(ReportPath(lcFilePath));
		}

		/// <summary>
		/// The submitted report beside the light curve, else its saved report, or null when
		/// neither exists.
		/// </summary>
		public static string ReviewBasePath(string lcFilePath)
		{
			// The submitted report is tried first and wins over the saved one.
			foreach (var candidate in new[]
			{
				SidecarPath(lcFilePath, SUBMITTED_REPORT_EXTENSION),
				ReportPath(lcFilePath)
			})
			{
				// A candidate is null when the light curve path does not end in ".lc".
				if (candidate != null && File.Exists(candidate))
					return candidate;
			}
			return null;
		}

		/// <summary>
		/// Reads a report's file directly - the load above's default name, or whichever file
		/// was loaded by hand - for the caller that already knows where the report is.
		/// </summary>
		public static TotaReport LoadReportFile(string path)
		{
			if (path == null)
				return null;

			try
			{
				// A missing file or any read or parse failure gives null. The failure is traced.
				return File.Exists(path) ? TotaReportJson.Read(File.ReadAllText(path, Encoding.UTF8)) : null;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				return null;
			}
		}

		/// <summary>
		/// Writes the report beside the light curve as UTF-8 without a byte order mark.
		/// Returns false when it cannot be written.
		/// </summary>
		public static bool SaveReport(string lcFilePath, string reportJson)
		{
			string path = ReportPath(lcFilePath);
			// A report is written only while its light curve file exists.
			if (path == null || reportJson == null || !File.Exists(lcFilePath))
				return false;

			try
			{
				File.WriteAllText(path, reportJson, new UTF8Encoding(false));
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				return false;
			}
		}

		public static string SidecarPath(string lcFilePath)
		{
			return SidecarPath(lcFilePath, SIDECAR_EXTENSION);
		}

		/// <summary>
		/// The named companion of the light curve - null for anything that is not one, so the
		/// caller can simply ignore a path it was never given.
		/// </summary>
		public static string SidecarPath(string lcFilePath, string extension)
		{
			// ".lc" is matched without regard to case, so "Star.LC" gives "Star.tota.xml".
			if (string.IsNullOrEmpty(lcFilePath) ||
				!lcFilePath.EndsWith(".lc", StringComparison.OrdinalIgnoreCase))
				return null;

			return lcFilePath.Substring(0, lcFilePath.Length - ".lc".Length) + extension;
		}

		// An existing file is not overwritten: the name is numbered instead, from 2 on.
		public static string UnusedPath(string path, string extension, Func<string, bool> exists = null)
		{
			exists = exists ?? new Func<string, bool>(File.Exists);

			if (!exists(path))
				return path;

			// When extension is not the suffix of path, the last extension is used instead.
			// "a.report.json" with ".report.json" becomes "a (2).report.json", but with null it
			// becomes "a.report (2).json".
			if (string.IsNullOrEmpty(extension) || !path.EndsWith(extension, StringComparison.OrdinalIgnoreCase))
				extension = Path.GetExtension(path);

			string stem = path.Substring(0, path.Length - extension.Length);
			// The loop returns only once the exists check reports a free name.
			for (int n = 2; ; n++)
			{
				var candidate = string.Format("{0} ({1}){2}", stem, n, extension);
				if (!exists(candidate))
					return candidate;
			}
		}


		public static TotaEventRecord Load(string lcFilePath)
		{
			string path = SidecarPath(lcFilePath);
			if (path == null)
				return null;

			try
			{
				if (!File.Exists(path))
					return null;

				using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
					return (TotaEventRecord)s_Serializer.Deserialize(stream);
			}
			catch (Exception ex)
			{
				// A record that cannot be read is treated as no record.
				Trace.WriteLine(ex);
				return null;
			}
		}

		/// <summary>
		/// Writes the record to a temporary file first and then moves it into place.
		/// </summary>
		public static bool Save(string lcFilePath, TotaEventRecord record)
		{
			string path = SidecarPath(lcFilePath);
			if (path == null || record == null || !File.Exists(lcFilePath))
				return false;

			try
			{
				// The temporary file sits beside the record, for example "a.tota.xml.tmp".
				// FileMode.Create overwrites one left behind earlier.
				string tempPath = path + ".tmp";
				using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
					s_Serializer.Serialize(stream, record);

				// File.Move throws when the destination exists, so the old record is deleted
				// first.
				if (File.Exists(path))
					File.Delete(path);
				File.Move(tempPath, path);
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				return false;
			}
		}

		// One serializer for the life of the process.
		private static readonly XmlSerializer s_Serializer = new XmlSerializer(typeof(TotaEventRecord));
	}
}
