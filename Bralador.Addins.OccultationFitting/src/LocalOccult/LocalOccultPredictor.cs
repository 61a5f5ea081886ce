using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;

using Bralador.Model.Helpers;
using Bralador.Model.Helpers.LocalOccult;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting.LocalOccult
{
	// Runs a prediction with the copy of Occult that is already on the machine.
	static internal class LocalOccultPredictor
	{
		/// <summary>How long a prediction may take before Bralador stops waiting for it.</summary>
		public static readonly TimeSpan TIME_LIMIT = TimeSpan.FromMinutes(5);

		// The catalogue searched, and the faintest stars that take part in the occultations found.
		public const string GAIA_CATALOGUE = "Gaia16_DR3";
		public const double LIMITING_STAR_MAG = 16.0;

		private static readonly object s_Lock = new object();
		private static bool s_Running;
		private static string s_Hung;

		/// <summary>
		/// Finds Occult, using the Occult Tools add-in's settings where they can be read.
		/// </summary>
		public static OccultInstallation FindOccult(ISettingsStorageProvider settingsProvider)
		{
			// This never throws; any failure becomes an installation marked as unavailable, with
			// the reason.
			try
			{
				string watcherSettings = null;
				var reader = settingsProvider as IAddinSettingsReader;
				if (reader != null)
				{
					// If the settings can't be read, this is only traced, and the search continues
					// without them.
					try { watcherSettings = reader.ReadAddinSettings("Bralador.OccultTools.OccultToolsAddin"); }
					catch (Exception ex)
					{
						Trace.WriteLine("TOTA: can't read the Occult Tools add-in's settings: " + ex.Message);
					}
				}
				return OccultInstallation.Find(watcherSettings, OccultInstallation.OccultWatcherLocation());
			}
			catch (Exception ex)
			{
				return new OccultInstallation { IsAvailable = false, Reason = "Can't find out where Occult is: " + ex.Message };
			}
		}

		/// <summary>Says whether a prediction can be run right now, without starting one.</summary>
		public static bool CanPredict(OccultInstallation occult, out string reason)
		{
			if (occult == null || !occult.IsAvailable)
			{
				reason = occult != null ? occult.Reason : "Occult isn't installed.";
				return false;
			}
			lock (s_Lock)
			{
				// A hung earlier run is reported before a merely running one.
				if (s_Hung != null) { reason = s_Hung; return false; }
				if (s_Running) { reason = "Occult is predicting other events already."; return false; }
			}
			reason = string.Empty;
			return true;
		}

		/// <summary>
		/// Runs the prediction - the search through Gaia for the occultations this asteroid casts.
		/// It runs on its own thread and is waited for at most <see cref="TIME_LIMIT"/>; <paramref name="progress"/>
		/// is told of each step as it happens, from the thread the prediction is running in.
		/// </summary>
		public static LocalPredictionResult Predict(OccultInstallation occult, int asteroidNumber, DateTime date,
			Action<string> progress, string cacheFolder = null)
		{
			var result = new LocalPredictionResult();
			var timer = Stopwatch.StartNew();
			try
			{
				string reason;
				if (!CanPredict(occult, out reason)) return Failed(result, reason);

				// Numbered asteroids only, and not Pluto.
				if (asteroidNumber < 1)
					return Failed(result, "Occult's predictions here are for numbered asteroids only.");
				if (asteroidNumber == 134340)
					return Failed(result, "(134340) Pluto can't be predicted here (nor in Occult's asteroid search).");

				// The check and the claim happen under one lock, so two callers can't both start.
				// CanPredict above only gives an early answer.
				lock (s_Lock)
				{
					if (s_Running) return Failed(result, "Occult is predicting other events already.");
					s_Running = true;
				}
				// Stays false when the worker is still running after the time limit, so the
				// finally below leaves s_Running set and no further run can start beside the stuck
				// thread.
				bool joined = false;
				try
				{
					var worker = new Thread(() =>
					{
						// date.Date drops the time of day, so the search window and file names
						// start at midnight.
						try { Run(occult.Location, asteroidNumber, date.Date, progress, result, cacheFolder); }
						catch (Exception ex) { Failed(result, Describe(ex)); }
					})
					{
						Name = "TOTA Occult prediction",
						IsBackground = true        // so a stuck one can't stop Bralador closing
					};
					// A single-threaded apartment is what Windows Forms needs, since Occult may
					// open windows on this thread (see Run).
					worker.SetApartmentState(ApartmentState.STA);
					// The thread runs in the invariant culture so that numbers formatted and
					// parsed on it don't follow the user's regional settings.
					worker.CurrentCulture = CultureInfo.InvariantCulture;
					worker.CurrentUICulture = CultureInfo.InvariantCulture;
					worker.Start();

					joined = worker.Join(TIME_LIMIT);
					if (!joined)
					{
						// It can't be cancelled in the middle: Occult is asked to stop, and no further
						// prediction is allowed until Bralador is restarted.
						TryAbort(occult.Location);
						// s_Hung is never cleared here, so it blocks every later run for the rest
						// of the process.
						lock (s_Lock) { s_Hung = string.Format(
							"An earlier Occult prediction didn't end within {0:0} minutes - restart " +
							"Bralador to predict again.", TIME_LIMIT.TotalMinutes); }
						// A fresh result is returned because the stuck worker may still be writing
						// to the first one. Its log is copied under the log's lock.
						return Failed(new LocalPredictionResult { Log = new List<string>(Snapshot(result.Log)) },
							string.Format("Occult's prediction didn't end within {0:0} minutes.", TIME_LIMIT.TotalMinutes));
					}
				}
				finally
				{
					// Only a prediction that has ended frees Occult for the next one.
					if (joined) lock (s_Lock) { s_Running = false; }
				}

				return result;
			}
			catch (Exception ex)
			{
				return Failed(result, Describe(ex));
			}
			finally
			{
				result.Duration = timer.Elapsed;
				foreach (string line in Snapshot(result.Log)) Trace.WriteLine("TOTA Occult: " + line);
			}
		}

		/// <summary>
		/// The log is locked while it is copied, because the worker thread may still be adding to
		/// it.
		/// </summary>
		private static List<string> Snapshot(List<string> log) { lock (log) return log.ToList(); }

		// The actual run, on the prediction's own thread.
		private static void Run(string occultPath, int asteroidNumber, DateTime date, Action<string> progress, LocalPredictionResult result, string cacheFolder)
		{
			// One log per run, written in detail, in case a prediction surprises someone later.
			Action<string> log = line => { lock (result.Log) { result.Log.Add(DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + line); } };
			// An exception thrown by the progress callback is swallowed, so a faulty caller can't
			// end the prediction.
			Action<string> say = text => { log(text); if (progress != null) { try { progress(text); } catch (Exception) { } } };

			string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Bralador", "Occult Predictions");
			System.IO.Directory.CreateDirectory(folder);
			// For example, asteroid 433 gives "433_yyyyMMdd.xml". A later run for the same
			// asteroid and date overwrites it.
			string outputFile = System.IO.Path.Combine(folder, string.Format(CultureInfo.InvariantCulture,
				"{0}_{1:yyyyMMdd}.xml", asteroidNumber, date));

			log(string.Format(CultureInfo.InvariantCulture,
				"({0}) around {1:yyyy-MM-dd}: {2}, stars to mag {3}; files in {4}",
				asteroidNumber, date, GAIA_CATALOGUE, LIMITING_STAR_MAG, folder));
			say("Loading Occult...");
			var occult = new OccultSession(OccultLib.Load(occultPath));
			occult.Initialise(log);

			// The search covers three days, from midnight of the day before the given date to
			// midnight two days after it.
			double startJd = occult.JdFromDate(date.AddDays(-1));
			double endJd = occult.JdFromDate(date.AddDays(2));

			// Occult's data files are checked first; fetching them is left to Occult itself.
			var missing = OccultPreflight.Check(occultPath, GAIA_CATALOGUE, endJd, log);
			if (missing.Count > 0)
			{
				foreach (string gap in missing) log("Missing: " + gap);
				Failed(result, string.Format(
					"Occult's data files needed for the search are missing ({0}), e.g. {1}. " +
					"Update them in Occult first.", missing.Count, missing[0]));
				return;
			}

			// Counted before Occult runs, to notice any window it opens.
			int windowsBefore = OpenFormsCount();

			// Occult's internet access is off while it runs, and put back afterwards.
			bool internetWasOn = occult.SetInternetAccessDisabled(true);
			try
			{
				occult.LoadBinaryAsteroids();
				// The orbit from JPL Horizons - from the light curve's folder where it was kept, otherwise fetched.
				var elements = HorizonsElementsFetcher.ReadCache(cacheFolder, asteroidNumber, date, log);
				if (elements != null)
					say(string.Format(CultureInfo.InvariantCulture, "The orbit of ({0}) on {1:yyyy-MM-dd} from JPL Horizons, kept in the light curve's folder",
						asteroidNumber, date));
				else
				{
					say(string.Format(CultureInfo.InvariantCulture, "Getting the orbit of ({0}) from JPL Horizons...", asteroidNumber));
					// Only unreachable-service and invalid-operation errors become messages here.
					// Anything else reaches the thread's handler and is put into words by
					// Describe.
					try { elements = HorizonsElementsFetcher.Fetch(asteroidNumber, date, folder, log, cacheFolder); }
					catch (System.Net.WebException wex) { Failed(result, "JPL Horizons can't be reached: " + wex.Message); return; }
					catch (InvalidOperationException iex) { Failed(result, iex.Message); return; }
				}
				// A different body coming back would give the wrong occultations.
				if (elements.Number != asteroidNumber)
				{
					Failed(result, string.Format(
						"JPL Horizons gave asteroid ({0}) for ({1}).", elements.Number, asteroidNumber));
					return;
				}

				log(string.Format(CultureInfo.InvariantCulture,
					"Horizons: ({0}) {1}, epoch {2}-{3:00}-{4:00.#####} TDB, a={5:0.######} e={6:0.######} " +
					"i={7:0.####}, H={8} G={9}, orbit {10} ({11}), errors {12:0.#####}\" x {13:0.#####}\" PA {14:0.#}, " +
					"PEU {15:0.#####}\"",
					elements.Number, elements.Name, elements.EpochYear, elements.EpochMonth, elements.EpochDay,
					elements.A, elements.Eccentricity, elements.Inclination, elements.H0, elements.G,
					elements.OrbitSource, elements.OrbitDate, elements.ErrorMajor, elements.ErrorMinor,
					elements.ErrorPA, elements.PeakEphemUncert));

				string occultLine = OccultElementsLine.Build(elements, occult, log);

				// The elements line kept beside the output file.
				TryWrite(System.IO.Path.Combine(folder, string.Format(CultureInfo.InvariantCulture,
					"{0}_{1:yyyyMMdd}_elements.csv", asteroidNumber, date)),
					"Num,Name,year,month,day,MA,perih,node,i,e,a,H0,G,Dia,DiaSrc,PEU/POS_1sigma,#Rings,#Moons,OrbSrc,OrbDate,Class,DiaUncert,ErrorMajor,ErrorMinor,ErrorMajorPA,LogR_Coeff" +
					Environment.NewLine + occultLine + Environment.NewLine);

				say(string.Format(CultureInfo.InvariantCulture,
					"Searching for events of ({0}) {1} with Occult...", asteroidNumber, elements.Name));
				occult.RunGaiaSearch(occultLine, new OccultSession.SearchOptions
				{
					GaiaCatalogue = GAIA_CATALOGUE,
					StartJd = startJd,
					EndJd = endJd,
					LimitingStarMag = LIMITING_STAR_MAG,
					MinimumDurationSec = 0,
					OutputFile = outputFile,
					SearchDoubleStars = OccultPreflight.CanSearchDoubleStarCatalogues(occultPath)
				}, log);
			}
			finally
			{
				try { occult.SetInternetAccessDisabled(internetWasOn); }
				catch (Exception ex) { log("Occult's internet setting couldn't be put back: " + ex.Message); }
				int windowsAfter = OpenFormsCount();
				if (windowsAfter > windowsBefore)
					log(string.Format("Occult opened {0} window(s) during the prediction.", windowsAfter - windowsBefore));
			}

			// Events found from both days' elements are kept once.
			var events = OccelmntEvents.WithoutDuplicates(OccelmntEvents.Split(System.IO.File.ReadAllText(outputFile)), out int duplicates);
			if (duplicates > 0)
				log(string.Format("{0} duplicate event(s) removed (found from two days' elements)", duplicates));
			// The output file is rewritten without the duplicates. A failed write is ignored,
			// because the events are already in memory.
			TryWrite(outputFile, OccelmntEvents.ToDocument(events));

			foreach (string ev in events)
			{
				OccelmntPrediction p;
				string why;
				// An unreadable event is logged and skipped; it doesn't fail the whole run.
				if (!OccelmntPrediction.TryParse(ev, out p, out why))
				{
					log("An event Occult wrote can't be read: " + why);
					continue;
				}
				result.Events.Add(new LocalPredictedEvent
				{
					Event = OccelmntEvents.ToListedEvent(p),
					Elements = ev,
					Prediction = p
				});
			}
			result.Events.Sort((a, b) => a.Prediction.EventTimeUtc.CompareTo(b.Prediction.EventTimeUtc));
			result.OccelmntFile = outputFile;
			// Success is set only here, after every step has passed. Each early return goes
			// through Failed.
			result.Success = true;
			log(string.Format("{0} event(s) predicted", result.Events.Count));
		}

		// Windows Forms windows open by the application, visible or not - used only to notice when
		// Occult has opened one.
		private static int OpenFormsCount() { try { return System.Windows.Forms.Application.OpenForms.Count; } catch (Exception) { return 0; } }

		/// <summary>
		/// Only I/O and access errors are ignored; any other exception still propagates.
		/// </summary>
		private static void TryWrite(string path, string text) { try { System.IO.File.WriteAllText(path, text); } catch (System.IO.IOException) { } catch (UnauthorizedAccessException) { } }

		// Asks Occult's search to stop by setting its abort flag.
		private static void TryAbort(string occultPath)
		{
			try
			{
				// Load returns the instance already loaded, so the abort flag is set in the same
				// assembly the stuck search is using.
				var occult = OccultLib.Load(occultPath);
				occult.SetStatic(occult.Type("Occult.MinorPlanetOccultationElements"), "AbortFlag", true);
			}
			catch (Exception) { }
		}

		/// <summary>
		/// The same result object is marked failed and returned. The log is locked because the
		/// worker thread may be writing to it.
		/// </summary>
		private static LocalPredictionResult Failed(LocalPredictionResult result, string reason)
		{
			result.Success = false;
			result.Error = reason;
			lock (result.Log) { result.Log.Add("Failed: " + reason); }
			return result;
		}

		// What a failure is reported as, in plain terms.
		private static string Describe(Exception ex)
		{
			// These exceptions mean the installed Occult lacks a type or member used by
			// reflection, or that it can't be loaded as this process expects.
			if (ex is MissingMemberException || ex is TypeLoadException || ex is BadImageFormatException ||
				ex is System.Reflection.ReflectionTypeLoadException)
				return "This version of Occult isn't supported for predictions here: " + ex.Message;
			if (ex is System.IO.FileNotFoundException || ex is System.IO.FileLoadException)
				return "Occult couldn't be loaded: " + ex.Message;
			return string.Format("Occult's prediction failed: {0} ({1})", ex.Message, ex.GetType().Name);
		}
	}
}
