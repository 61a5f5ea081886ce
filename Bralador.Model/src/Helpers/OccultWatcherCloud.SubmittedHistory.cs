/*
 * Keeps a list of submitted occultation reports in a JSON file under the local application data
 * folder (or a given path), and lets several processes read and change it in turn. Load reads and
 * sorts the list. RecordSubmitted adds or updates one report Bralador just sent. MergeFromOccRep
 * folds in the reports OccRep lists. Both writers go through Update, which reads the file, applies
 * the change, sorts by event date and then submission time (newest first) and writes it back, all
 * inside Locked, which holds a named mutex.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Bralador.Model.Helpers
{
	/// <summary>
	/// The list lives in one JSON file shared by every Bralador process. Each read-modify-write
	/// runs under a named system mutex, and so does each read unless the wait for it times out.
	/// </summary>
	public class SubmittedReports
	{
		/// <summary>
		/// Every Mutex opened with this name shares one lock, so processes using the same name take
		/// turns on the file.
		/// </summary>
		private const string MUTEX_NAME = "Bralador3.SubmittedReports";

		private readonly string m_Path;

		public SubmittedReports(string path = null)
		{
			// A null path falls back to the per-user default location.
			m_Path = path ?? DefaultPath;
		}

		public static string DefaultPath
		{
			get
			{
				string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
				return Path.Combine(appData, "Bralador3", "SubmittedReports.json");
			}
		}

		public string FilePath
		{
			get { return m_Path; }
		}

		/// <summary>Every known report, newest event first.</summary>
		public List<SubmittedReport> Load()
		{
			// Locked returns null only when the 10 second wait times out, so the fallback reads
			// the file without the lock instead of failing.
			return Locked(delegate { return Order((ReadFile() ?? new SubmittedReportsFile()).Reports); })
				?? Order((ReadFile() ?? new SubmittedReportsFile()).Reports);
		}

		public bool RecordSubmitted(string region, OccRepObservation observation, OccRepReport submitted, string result, string lcPath)
		{
			// A missing SubmissionNo counts as 1, so SubmissionNo 2 gives Status "Amended" and
			// null or 1 gives "Submitted".
			SubmittedReport entry = new SubmittedReport
			{
				System = SubmittedReport.SystemOf(region),
				Region = region,
				ReportId = submitted.Id,
				SubmissionNo = submitted.SubmissionNo ?? 1,
				AstNo = observation.AstNo,
				AstName = observation.AstName,
				StarName = observation.StarName,
				ObserverEmail = observation.ObserverEmail,
				SiteName = observation.SiteName,
				EventDate = observation.EventDate,
				Status = (submitted.SubmissionNo ?? 1) > 1 ? "Amended" : "Submitted",
				Result = result,
				SubmittedUtc = submitted.SubmittedUtc ?? System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
				ViewUrl = submitted.ViewUrl,
				LcPath = lcPath,
				CheckedUtc = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)
			};

			return Update(delegate(List<SubmittedReport> reports)
			{
				// Matching is by Key, so a second submission of the same report updates the
				// existing entry instead of adding a duplicate.
				SubmittedReport existing = reports.FirstOrDefault(x => x.Key == entry.Key);
				if (existing == null)
				{
					reports.Add(entry);
					return;
				}

				// Result, ViewUrl and LcPath keep their old values when the new ones are null.
				// ProcessedUtc is cleared, so the resubmission shows as not processed until a
				// later merge brings a value.
				existing.ReportId = entry.ReportId;
				existing.SubmissionNo = entry.SubmissionNo;
				existing.Status = entry.Status;
				existing.Result = entry.Result ?? existing.Result;
				existing.SubmittedUtc = entry.SubmittedUtc;
				existing.ProcessedUtc = null;
				existing.ViewUrl = entry.ViewUrl ?? existing.ViewUrl;
				existing.LcPath = entry.LcPath ?? existing.LcPath;
				existing.CheckedUtc = entry.CheckedUtc;
			});
		}

		/// <summary>Reports listed by OccRep, whether or not they were submitted by Bralador.</summary>
		public bool MergeFromOccRep(IEnumerable<OccRepMyReport> mine)
		{
			string now = System.DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
			// The entries are built before taking the lock, so enumerating the caller's sequence
			// doesn't hold the mutex.
			List<SubmittedReport> listed = mine.Select(delegate(OccRepMyReport x)
			{
				return new SubmittedReport
				{
					System = "OccRep",
					Region = x.Region,
					ReportId = x.Id,
					SubmissionNo = x.SubmissionNo,
					AstNo = x.AstNo,
					AstName = x.AstName,
					StarName = x.StarName,
					ObserverEmail = x.ObserverEmail,
					SiteName = x.SiteName,
					EventDate = x.EventDate,
					Status = x.Status,
					Result = x.Result,
					SubmittedUtc = x.SubmittedUtc,
					ProcessedUtc = x.ProcessedUtc,
					ViewUrl = x.ViewUrl,
					CheckedUtc = now
				};
			}).ToList();

			return Update(delegate(List<SubmittedReport> reports)
			{
				foreach (SubmittedReport entry in listed)
				{
					SubmittedReport existing = reports.FirstOrDefault(x => x.Key == entry.Key);
					if (existing == null)
					{
						reports.Add(entry);
						continue;
					}

					// Unlike RecordSubmitted, SubmittedUtc keeps its old value when OccRep gives
					// none, ProcessedUtc is overwritten even with null, and LcPath is left alone.
					// Duplicate keys within the listing update the entry added for the first one.
					existing.ReportId = entry.ReportId;
					existing.SubmissionNo = entry.SubmissionNo;
					existing.Status = entry.Status;
					existing.Result = entry.Result ?? existing.Result;
					existing.SubmittedUtc = entry.SubmittedUtc ?? existing.SubmittedUtc;
					existing.ProcessedUtc = entry.ProcessedUtc;
					existing.ViewUrl = entry.ViewUrl ?? existing.ViewUrl;
					existing.CheckedUtc = now;
				}
			});
		}

		/// <summary>
		/// Read, change and write run under one lock so an update from another process can't land
		/// between the read and the write. Returns false when the list couldn't be locked, read or
		/// written.
		/// </summary>
		private bool Update(System.Action<List<SubmittedReport>> change)
		{
			return Locked(delegate
			{
				SubmittedReportsFile file = ReadFile();
				// An unreadable file makes the update fail without writing, so its contents aren't
				// replaced by a list holding only this change.
				if (file == null)
					return false;
				change(file.Reports);
				file.Reports = Order(file.Reports);
				return WriteFile(file);
			});
		}

		private static List<SubmittedReport> Order(IEnumerable<SubmittedReport> reports)
		{
			// Nulls sort as empty strings, and with ordinal descending order they come last.
			return reports.OrderByDescending(x => x.EventDate ?? string.Empty, System.StringComparer.Ordinal)
				.ThenByDescending(x => x.SubmittedUtc ?? string.Empty, System.StringComparer.Ordinal).ToList();
		}

		private SubmittedReportsFile ReadFile()
		{
			try
			{
				// A missing file gives an empty list, and one that can't be read or parsed gives
				// null. Other exceptions propagate.
				if (!File.Exists(m_Path))
					return new SubmittedReportsFile();

				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SubmittedReportsFile));
				using (FileStream stream = File.OpenRead(m_Path))
				{
					SubmittedReportsFile file = serializer.ReadObject(stream) as SubmittedReportsFile;
					// A file without a Reports member still yields a list the change delegates can
					// add to.
					if (file != null && file.Reports == null)
						file.Reports = new List<SubmittedReport>();
					return file ?? new SubmittedReportsFile();
				}
			}
			catch (System.Exception ex)
			{
				// Only I/O, access and parse errors are treated as an unreadable list.
				if (!(ex is System.IO.IOException || ex is System.UnauthorizedAccessException || ex is SerializationException))
					throw;

				System.Diagnostics.Trace.WriteLine("Bralador: the list of submitted reports couldn't be read: " + ex.Message);
				return null;
			}
		}

		private bool WriteFile(SubmittedReportsFile file)
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(m_Path));

				// Writing to a temporary file first means a failure during serialization leaves
				// the existing list untouched.
				string temp = m_Path + ".tmp";
				DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(SubmittedReportsFile));
				using (FileStream stream = File.Create(temp))
				{
					serializer.WriteObject(stream, file);
				}

				if (File.Exists(m_Path))
					File.Replace(temp, m_Path, null);
				else
					File.Move(temp, m_Path);

				return true;
			}
			catch (System.Exception ex)
			{
				if (!(ex is System.IO.IOException || ex is System.UnauthorizedAccessException))
					throw;

				System.Diagnostics.Trace.WriteLine("Bralador: the list of submitted reports couldn't be saved: " + ex.Message);
				return false;
			}
		}

		private static T Locked<T>(System.Func<T> action)
		{
			using (Mutex mutex = new Mutex(false, MUTEX_NAME))
			{
				bool owned = false;
				try
				{
					try
					{
						// On timeout Locked returns default(T), which is false for Update and null
						// for Load.
						owned = mutex.WaitOne(System.TimeSpan.FromSeconds(10));
					}
					catch (AbandonedMutexException)
					{
						// A mutex left by a process that ended while holding it is still acquired
						// by this thread, so the action runs and the release below is still
						// needed.
						owned = true;
					}

					if (!owned)
						return default(T);

					return action();
				}
				finally
				{
					if (owned)
						mutex.ReleaseMutex();
				}
			}
		}
	}
}
