using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;

using Bralador.Addins.OccultationFitting.Reporting;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		// What OWC says about the stations already made for the event on the light curve; null when there are none (or they can't be looked up).
		private OwcMyStation[] LookUpMyStations(string eventId)
		{
			OwcMyStation[] stations;
			// Without a key or an event id, OWC is never asked.
			string apiKey = OwcHost == null ? string.Empty : (OwcHost.OwcApiKey ?? string.Empty).Trim();
			if (apiKey.Length == 0 || string.IsNullOrEmpty(eventId))
				return null;
			try
			{
				// Only a WebException is caught here. Any other failure of the lookup reaches the
				// caller.
				stations = OccultWatcherCloud.FindMyStations(eventId, apiKey);
			}
			catch (System.Net.WebException ex)
			{
				Trace.WriteLine("TOTA: the stations on " + eventId + " couldn't be looked up: " + ex.Message);
				return null;
			}
			if (stations != null)
			{
				// The stored copy is updated through the form's message queue, after this method
				// has already returned the stations.
				try { BeginInvoke(new Action(() => KeepMyStations(eventId, stations))); }
				catch (InvalidOperationException) { } // the form has been closed
			}
			return stations;
		}

		private string ReportToOwc(OwcObservationReport report)
		{
			string apiKey = OwcHost == null ? string.Empty : (OwcHost.OwcApiKey ?? string.Empty).Trim();
			if (apiKey.Length == 0)
				return "There is no OWC API key in Bralador's settings.";
			// A null result means OWC took the report, which is logged as "taken".
			string problem = OccultWatcherCloud.ReportObservation(report, apiKey);
			Trace.WriteLine(string.Format("TOTA: OWC report of {0} station {1} ({2}): {3}", report.EventId, report.StationNo,
				report.Positive ? "Positive" : "Miss", problem ?? "taken"));
			return problem;
		}

		private void KeepMyStations(string eventId, OwcMyStation[] stations)
		{
			// The event on the form may have changed since the lookup began. Stations for any
			// other event are dropped.
			if (m_OwcEvent == null || m_OwcEvent.Id != eventId)
				return;
			m_OwcEvent.MyStations = stations;
			// and on disk - kept with the event, so a light curve opened later still knows which stations are taken
			TotaEventRecord record = TotaEventStore.Load(m_DataProvider.FileName);
			// The stored record is only changed when it belongs to the same event, so another
			// event's record is never overwritten.
			if (record != null && record.Event != null && record.Event.Id == eventId)
			{
				record.Event.MyStations = stations;
				if (!TotaEventStore.Save(m_DataProvider.FileName, record))
					Trace.WriteLine("TOTA: the stations looked up couldn't be remembered for the light curve.");
			}
		}

		// region is OccRep's "Region" token (see OccRepClient.RegionOf).
		private void ReportSent(OccRepObservation observation, OwcMyStation station, OccRepSubmitResult result, string region, OccRepClient client)
		{
			bool iotaHub = region == "NorthAmerica";
			lblProgressStatus.Text = result.Message;
			// What was sent is kept with the event.
			string lightCurvePath = m_DataProvider.FileName;
			// Loading first keeps whatever else the record already holds. Only the two report
			// fields are replaced.
			TotaEventRecord saved = TotaEventStore.Load(lightCurvePath) ?? new TotaEventRecord();
			saved.ReportedObservation = observation;
			saved.ReportedStation = station;
			if (!TotaEventStore.Save(lightCurvePath, saved))
				Trace.WriteLine("TOTA: the report submitted couldn't be remembered for the light curve.");
			// And it goes on the user's list of submitted reports (see SubmittedReports).
			TotaReport written = TotaEventStore.LoadReport(lightCurvePath);
			// This is null when no report file is kept beside the light curve.
			string reportKind = written == null ? null : (written.Positive ? "Positive" : "Negative");
			if (!new SubmittedReports(null).RecordSubmitted(region, observation, result.Report, reportKind, lightCurvePath))
				Trace.WriteLine("TOTA: the report submitted couldn't be added to the list of submitted reports.");

			string message = result.Message;
			string viewUrl = result.Report == null ? null : result.Report.ViewUrl;
			string reportId = result.Report == null ? null : result.Report.Id;
			// For IOTA Hub a page is only opened when the submit result carried its URL. For
			// OccRep one is always attempted.
			if (!string.IsNullOrEmpty(viewUrl) || !iotaHub)
			{
				message += "\r\n\r\nIts page on " + (iotaHub ? "IOTA Hub" : "OccRep") + " is opening in your browser. Your submitted reports are listed in Bralador's Tools > Submitted Reports.";
				// This runs on a worker thread so the GetReport request and Process.Start don't
				// hold up the message box below.
				System.Threading.ThreadPool.QueueUserWorkItem(state =>
				{
					try
					{
						string path = viewUrl;
						if (!iotaHub && string.IsNullOrEmpty(path) && !string.IsNullOrEmpty(reportId))
						{
							// If the page can't be asked for, path stays empty and BrowserUrl is
							// given null.
							try { path = client.GetReport(reportId).ViewUrl; }
							catch (Exception ex) { Trace.WriteLine("TOTA: the report's page couldn't be asked of OccRep: " + ex.Message); }
						}
						string openAt = iotaHub ? path : client.BrowserUrl(string.IsNullOrEmpty(path) ? null : path);
						if (!string.IsNullOrEmpty(openAt))
							Process.Start(openAt);
					}
					catch (Exception ex) { Trace.WriteLine("TOTA: the report's page couldn't be opened: " + ex.Message); }
				});
			}
			// The message appears whether or not the browser managed to open.
			MessageBox.Show(this, message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		// Gathers what goes into a report's bundle: the report file, the light curve (whole or cut around the reported events), a Fit Log and a screenshot of TOTA per reported event (or one for a miss) and the user's files.
		// eventNumbers are the events to report - empty for a miss.
		// Returns the bundle's folder, or null when it couldn't be made.
		private string BundleReport(int[] eventNumbers, bool negative, OwReportingDetails details, OwEquipmentConfiguration configuration, Bralador.Addins.OccultationFitting.Reporting.ReportConditions conditions, string[] attachedFiles, OwcMyStation station, Action<string> log, out DateTime reportDate)
		{
			if (log == null)
				log = line => { };
			// reportDate stays at MinValue on every early return before the date is worked out.
			reportDate = DateTime.MinValue;
			// A miss reports no events at all. Otherwise eventNumbers picks the fitted events.
			List<FitEvent> reported = negative ? new List<FitEvent>() : ReportedFitEvents(eventNumbers);
			// A positive report with nothing to report makes no bundle.
			if (reported.Count == 0 && !negative)
				return null;
			if (negative)
			{
				DateTime? recordingStart = RecordingTimeUtc(m_MinFrame), recordingEnd = RecordingTimeUtc(m_MaxFrame);
				log(string.Format("A miss: no event reported; the recording {0} (frames {1}-{2})",
					recordingStart.HasValue && recordingEnd.HasValue ? string.Format("from {0:HH:mm:ss} to {1:HH:mm:ss} UT", recordingStart.Value, recordingEnd.Value) : "without times",
					m_MinFrame, m_MaxFrame));
			}
			else
			{
				log(string.Format("Reported events: {0}", string.Join(", ", reported.Select(ev => ReportedDoubleStar(ev) == null
					? string.Format("event {0} (D frame {1:0.00}, R frame {2:0.00})", m_Events.IndexOf(ev) + 1, ForEvent(ev, () => DFrame), ForEvent(ev, () => RFrame))
					: string.Format("event {0} as a double star - Star 1 (D frame {1:0.00}, R frame {2:0.00}) and Star 2 (D frame {3:0.00}, R frame {4:0.00})", m_Events.IndexOf(ev) + 1,
						ForEvent(ev, () => ToFrame(ev.DoubleStar.DA)), ForEvent(ev, () => ToFrame(ev.DoubleStar.RA)),
						ForEvent(ev, () => ToFrame(ev.DoubleStar.DB)), ForEvent(ev, () => ToFrame(ev.DoubleStar.RB)))))));
			}
			string lightCurvePath = m_DataProvider.FileName;
			// The bundle copies the light curve and its sidecar from disk, so an unsaved curve
			// can't be reported.
			if (string.IsNullOrEmpty(lightCurvePath) || !File.Exists(lightCurvePath))
			{
				MessageBox.Show(this, "The light curve is to be saved as an .lc file before it can be reported.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return null;
			}
			var names = ReportedObjectNames();
			reportDate = ReportDate(reported, configuration, out DateTime? siteTime);
			string prefix = ReportFileNames.FormatPrefix(reportDate, names.AsteroidNumber, names.AsteroidName, names.StarName, !negative, details.Observers);

			// One decision about what is cut from the light curve, used for the FITS, the log and the report's LightCurvePoints / LightCurveFramesFrom / LightCurveFramesTo fields.
			int cutFrom = 0;
			int cutTo = 0;
			// A miss never cuts the light curve, so cutFrom and cutTo stay 0 and are not used.
			bool cutLightCurve = !negative && ReportedFrameRange(reported, out cutFrom, out cutTo);
			int allPoints = m_Points == null ? 0 : m_Points.Length;
			if (negative)
				log(string.Format("Light curve: {0} points, frames {1}-{2}; not sent with a negative report", allPoints, m_MinFrame, m_MaxFrame));
			else if (cutLightCurve)
				log(string.Format("Light curve: {0} points, frames {1}-{2}; cut to frames {3}-{4} - {5} data points before the first D and after the last R ({6} points)", allPoints, m_MinFrame, m_MaxFrame, cutFrom, cutTo, REPORT_LC_POINTS_AROUND_EVENTS,
					m_Points == null ? 0 : m_Points.Count(p => p.FrameNo >= cutFrom && p.FrameNo <= cutTo)));
			else
				log(string.Format("Light curve: {0} points, frames {1}-{2}; sent whole - within {3} data points of the reported events", allPoints, m_MinFrame, m_MaxFrame, REPORT_LC_POINTS_AROUND_EVENTS));
			if (conditions != null && conditions.TimingCorrections != null && conditions.TimingCorrections.Any)
				log("Timing corrections applied to the reported times: " + conditions.TimingCorrections.Describe());
			log(string.Format("Report date: {0:yyyy-MM-dd} UTC ({1}); file prefix: {2}", reportDate, siteTime.HasValue ? "the predicted time at the site" : (negative ? "the recording's day" : "the first reported D"), prefix));
			string reportFile;
			// Building the report runs before the screenshots are taken. An exception from it ends
			// the bundle with nothing created.
			try { reportFile = Bralador.Model.Helpers.TotaReportJson.Write(BuildReport(reported, negative, details, configuration, conditions, reportDate, siteTime, prefix, station, cutLightCurve ? (int?)cutFrom : null, cutLightCurve ? (int?)cutTo : null)); }
			catch (Exception ex)
			{
				MessageBox.Show(this, "The report file could not be prepared: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			// Kept beside the light curve.
			if (TotaEventStore.SaveReport(lightCurvePath, reportFile))
				log("Report kept beside the light curve: " + Path.GetFileName(TotaEventStore.ReportPath(lightCurvePath)));
			else
			{
				// Not fatal: the bundle below is what gets sent.
				log("Report could NOT be kept beside the light curve as " + Path.GetFileName(TotaEventStore.ReportPath(lightCurvePath)) + " - sent anyway");
				MessageBox.Show(this, "The report file could not be saved beside the light curve as " + Path.GetFileName(TotaEventStore.ReportPath(lightCurvePath)) + ".\r\n\r\nThe report is still sent.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}

			var shots = new List<ReportBundleEvent>();
			// The event on view is put back in the finally block, even if a screenshot fails.
			FitEvent viewed = m_Current;
			try
			{
				m_ZoomToOneEvent = true; // the screenshots are of one event each, not the whole light curve
				foreach (var fitEvent in reported)
				{
					SelectEvent(fitEvent);
					Refresh(); // the screenshot wants the new event drawn
					shots.Add(new ReportBundleEvent { FitLog = m_Logs.LogText, Screenshot = CaptureWindow() });
					log(string.Format("Event {0}: Fit Log and TOTA screenshot taken", m_Events.IndexOf(fitEvent) + 1));
				}
				if (negative)
				{
					// A miss has no event to select, so the screenshot is of whatever is currently
					// shown.
					Refresh();
					shots.Add(new ReportBundleEvent { FitLog = m_Logs.LogText, Screenshot = CaptureWindow() });
					log("The miss: Fit Log and TOTA screenshot taken");
				}
			}
			finally
			{
				// Zoom has to be reset before the event is reselected, so the view returns to its
				// normal scale.
				m_ZoomToOneEvent = false;
				if (m_Current != viewed)
					SelectEvent(viewed);
				else if (ShowAllEvents && reported.Count > 0 && CurrentFit != null && CurrentFit.Success)
					ZoomToEvent();
			}

			try
			{
				// The numeric light curve as CSV goes only with a report for the North American region.
				bool iotaHub = details != null && OccRepClient.RegionOf(details.Region) == "NorthAmerica";
				// A null subset saver means the whole light curve goes into the bundle.
				return ReportBundle.Create(prefix, reportFile, lightCurvePath, TotaEventStore.SidecarPath(lightCurvePath), shots, attachedFiles,
					path => m_DataProvider.SaveLightCurveImage(path),
					cutLightCurve ? new Func<string, bool>(path => m_DataProvider.SaveLightCurveSubset(path, cutFrom, cutTo)) : null, log,
					!negative, iotaHub
						? new Func<string, bool>(path => m_DataProvider.SaveLightCurveCsv(path)) : null);
			}
			catch (IOException ex)
			{
				MessageBox.Show(this, "The report's files could not be prepared: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			catch (UnauthorizedAccessException ex)
			{
				MessageBox.Show(this, "The report's files could not be prepared: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return null;
			}
			finally
			{
				// The screenshots are disposed of even on success, so ReportBundle.Create must be
				// done with them by the time it returns.
				foreach (var shot in shots)
					if (shot.Screenshot != null)
						shot.Screenshot.Dispose();
			}
		}

		// The object being reported, from Occult 4's prediction when there is one, else from the OWC event.
		private OccultationObjectNames ReportedObjectNames()
		{
			if (m_Prediction != null)
				return new OccultationObjectNames{ AsteroidNumber = m_Prediction.AsteroidNumber ?? string.Empty,
					AsteroidName = m_Prediction.AsteroidName ?? string.Empty, StarName = m_Prediction.StarName ?? string.Empty };
			if (m_OwcEvent != null)
				return OccultationObjectNames.Parse(string.Format("{0} occults {1}", m_OwcEvent.Asteroid, m_OwcEvent.Star));
			return new OccultationObjectNames();
		}

		// The recording's frame span for a report: REPORT_LC_POINTS_AROUND_EVENTS data points before the first reported D or R and after the last, clipped to the light curve.
		// Returns false when the whole light curve is sent (no events, or the span covers it all).
		private bool ReportedFrameRange(IList<FitEvent> reported, out int fromFrame, out int toFrame)
		{
			// These sentinels only make sense once an event has been folded in. With no events,
			// the values computed from them are thrown away below.
			double from = double.MaxValue, to = double.MinValue;
			foreach (var reportedEvent in reported)
			{
				double d = ForEvent(reportedEvent, () => DFrame), r = ForEvent(reportedEvent, () => RFrame);
				from = Math.Min(from, Math.Min(d, r));
				to = Math.Max(to, Math.Max(d, r));
			}
			// Each data point spans FramesPerFitPoint frames, so the margin in points becomes a
			// margin in frames. For example, with 50 points and 2 frames per point, D at frame
			// 1234.4 and R at 1260.7 give frames 1134 to 1361 before clipping.
			int around = REPORT_LC_POINTS_AROUND_EVENTS * FramesPerFitPoint;
			fromFrame = (int)Math.Floor(from) - around;
			toFrame = (int)Math.Ceiling(to) + around;
			// A span that reaches both ends of the recording is no cut at all, so the whole range
			// is returned with false.
			if (reported.Count == 0 || (fromFrame <= m_MinFrame && toFrame >= m_MaxFrame))
			{
				fromFrame = m_MinFrame;
				toFrame = m_MaxFrame;
				return false;
			}
			// Only one end may overrun the recording, so each end is clipped on its own.
			fromFrame = Math.Max(fromFrame, m_MinFrame);
			toFrame = Math.Min(toFrame, m_MaxFrame);
			return true;
		}

		// The reported events' rows (see ReportEventsOf) onto a report, and for a double star its D/R pair and star-B confidence.
		private void AddReportedEvents(TotaReport report, IEnumerable<FitEvent> reported)
		{
			foreach (FitEvent fit in reported)
			{
				// Rows already on the report shift the numbering. With 2 rows there, this event's
				// rows start at 3.
				int firstIndex = report.Events.Count + 1; // Event is 1-based
				report.Events.AddRange(ReportEventsOf(fit));
				DoubleStarFitResult doubleStar = ReportedDoubleStar(fit);
				if (doubleStar != null)
				{
					// The double star's pair is taken to be the two rows just added, firstIndex
					// and firstIndex + 1.
					TotaReportDoubleStar forReport = ReportedDoubleStarOf(doubleStar, firstIndex, firstIndex + 1, PredictedDropFraction());
					bool starAIsBrighter;
					forReport.MagnitudeHints = DoubleStarMagnitudeHints(doubleStar, fit, out starAIsBrighter);
					// Brighter and fainter are only set when there is a magnitude hint to base
					// them on.
					if (forReport.MagnitudeHints.Count > 0)
					{
						forReport.BrighterEvent = starAIsBrighter ? firstIndex : firstIndex + 1;
						forReport.FainterEvent = starAIsBrighter ? firstIndex + 1 : firstIndex;
					}
					DoubleStarConfidenceResult confidence = FinalStarBConfidence(fit, doubleStar);
					if (confidence != null && confidence.Completed)
					{
						// Spreads are divided by m_Unit to give data points. A unit of zero or
						// less leaves them undivided.
						double f = m_Unit > 0 ? m_Unit : 1;
						forReport.StarBVerdict = confidence.Verdict.ToString();
						if (confidence.Separate)
							forReport.StarBZ = double.IsNaN(confidence.SeparateZ) ? (double?)null : confidence.SeparateZ;
						else
						{
							forReport.StarBPValue = confidence.PValue;
							// bound, not estimate - the calculation's range ran out
							forReport.StarBPValueIsBound = confidence.BeyondEveryTrial;
							forReport.StarBTrials = confidence.Trials;
							forReport.StarBSlowEdgeFitsAsWell = confidence.SlowEdgeFitsAsWell;
							forReport.StarBStepElsewhere = confidence.StepElsewhere;
							forReport.StarBDSpreadPoints = confidence.DBSpread / f;
							forReport.StarBRSpreadPoints = confidence.RBSpread / f;
							forReport.StarBDElsewhere = confidence.DBElsewhere;
							forReport.StarBRElsewhere = confidence.RBElsewhere;
							forReport.StarBDoubtful = confidence.Checks != null && confidence.Checks.Doubtful ? confidence.Checks.Reason : null;
							// a full disappearance goes beside the flat-floor one, and what was decided about it
							if (confidence.FullDisappearance != null && confidence.FullDisappearance.Checked)
							{
								forReport.StarBFullDisappearancePValue = confidence.FullDisappearance.PValue;
								forReport.StarBFullDisappearanceLifted = confidence.FullDisappearance.Lifted;
							}
						}
					}
					report.DoubleStars.Add(forReport);
				}
			}
		}

		// What goes in the add-in's own .tota.json. prefix is the bundle's prefix, which names the light curve file; cutFrom/cutTo are the frames the light curve is cut to, null for the whole recording.
		private TotaReport BuildReport(IList<FitEvent> reported, bool negative, OwReportingDetails details, OwEquipmentConfiguration configuration, Bralador.Addins.OccultationFitting.Reporting.ReportConditions conditions, DateTime reportDate, DateTime? siteTime, string prefix, OwcMyStation station, int? cutFrom, int? cutTo)
		{
			OccultationObjectNames names = ReportedObjectNames();
			var report = new TotaReport { EventDate = reportDate, PredictedTimeAtSiteUtc = siteTime, Positive = !negative };
			// NumberStyles.None accepts digits only, with no sign or spaces. A name that isn't a
			// positive number leaves AsteroidNumber unset.
			if (int.TryParse(names.AsteroidNumber, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int number) && number > 0)
				report.AsteroidNumber = number;
			report.AsteroidName = names.AsteroidName;
			string catalogue, starNumber;
			Bralador.Model.Helpers.TotaReportJson.SplitStar(names.StarName, out catalogue, out starNumber);
			report.StarCatalogue = catalogue;
			report.StarNumber = starNumber;
			foreach (string name in new[] { details.Observers, details.Observer2 })
				if (!string.IsNullOrWhiteSpace(name))
					report.ObserverNames.Add(name.Trim());
			report.MoreObserversThanListed = details.EtAl;
			report.SiteLocation = (configuration.NearestTown ?? string.Empty).Trim();
			// Site coordinates are only reported for a permanent site. The station fields below
			// carry an OWC station's own position.
			if (configuration.IsPermanentSite)
			{
				report.Longitude = configuration.Longitude;
				report.Latitude = configuration.Latitude;
				report.AltitudeMetres = Math.Round(configuration.AltitudeMetres, 1);
				report.Datum = Bralador.Model.Helpers.TotaReportJson.DatumToken(configuration.Datum);
			}
			report.ApertureCm = Math.Round(configuration.ApertureCm, 1);
			report.TelescopeType = Bralador.Model.Helpers.TotaReportJson.TelescopeTypeToken(configuration.TelescopeType);
			report.TimingSource = Bralador.Model.Helpers.TotaReportJson.TimingSourceToken(configuration.Timing);
			report.TimingDevice = configuration.TimingDeviceName;
			report.Stability = Bralador.Model.Helpers.TotaReportJson.StabilityToken(conditions.Stability);
			report.Transparency = Bralador.Model.Helpers.TotaReportJson.TransparencyToken(conditions.Clouds);
			report.Comments = conditions.ArchivedComments ?? string.Empty;
			// The events have to be on the report before the timing corrections below are applied
			// to their times.
			AddReportedEvents(report, reported); // D/R, the events with their brightness contrast, and for a double star D/R with it
			report.GeneratorVersion = BraladorVersion();
			report.Region = OccRepClient.RegionOf(details.Region);
			report.Station = details.Station;
			if (station != null)
			{
				report.StationNo = station.StationNo;
				report.StationLongitude = station.Longitude;
				report.StationLatitude = station.Latitude;
				report.StationAltitudeM = station.AltitudeMsl;
			}
			report.Email = details.Email;
			report.ReviewerComments = conditions.ReviewerComments ?? string.Empty;
			report.AcknowledgedMessages = new List<string>(conditions.AcknowledgedMessages ?? new string[0]);
			report.Camera = configuration.CameraName;
			// the camera model is the one chosen in the settings if there is one, else what the video file reported
			string cameraModel = !string.IsNullOrEmpty(m_Settings.CameraModel) ? m_Settings.CameraModel : m_DataProvider.VideoCameraName;
			// An empty camera model is written as null, not as an empty string.
			report.CameraModelForDelays = string.IsNullOrEmpty(cameraModel) ? null : cameraModel;
			report.InstrumentalDelays = InstrumentalDelaysToken();
			// Signal integration: when one is used, how many frames the signal is integrated over.
			report.IntegratedFrames = ReportedIntegration <= 0 ? (int?)null : ReportedIntegration;
			report.ExposureSeconds = TypicalExposureSeconds();
			report.VideoSystem = string.IsNullOrEmpty(m_DataProvider.VideoSystem) ? null : m_DataProvider.VideoSystem;
			report.VideoFileFormat = VideoFileFormat();
			report.EmbeddedTimestamps = m_DataProvider.HasEmbeddedTimeStamps;
			report.ReliableTimeBase = m_DataProvider.HasReliableTimeBase;
			report.FittedInTime = m_FitInTime;
			report.LightCurveFile = negative ? null : Bralador.Addins.OccultationFitting.Reporting.ReportBundle.LightCurveFileName(prefix);
			// LightCurvePoints counts the valid points within frames [cutFrom, cutTo], or within the whole recording when there is no cut.
			report.LightCurvePoints = negative || m_Points == null ? (int?)null : m_Points.Count(p => p.IsValid && (!cutFrom.HasValue || (p.FrameNo >= cutFrom && p.FrameNo <= cutTo)));
			report.LightCurveFramesFrom = negative ? (int?)null : cutFrom;
			report.LightCurveFramesTo = negative ? (int?)null : cutTo;
			report.ComparisonStars = m_DataProvider.NumberOfMeasuredComparisonObjects;
			DateTime? recordingStart = RecordingTimeUtc(m_MinFrame), recordingEnd = RecordingTimeUtc(m_MaxFrame);
			// A time whose year is 1 or earlier is taken as no time at all.
			report.RecordingStartUtc = recordingStart == null || recordingStart.Value.Year <= 1 ? default(DateTime?) : ToTheSecond(recordingStart.Value);
			report.RecordingEndUtc = recordingEnd == null || recordingEnd.Value.Year <= 1 ? default(DateTime?) : ToTheSecond(recordingEnd.Value);
			if (m_Processing != null && m_Processing.WindowsClockTimes)
			{
				report.WindowsClockTimestamps = true;
				report.AcquisitionDelayMs = m_Processing.AcquisitionDelayMs;
				report.ReferenceTimeToUtcOffsetMs = m_Processing.ReferenceTimeToUtcOffsetMs;
				report.TimestampJitter3SigmaMs = Bralador.Addins.OccultationFitting.Reporting.frmSubmitReport.JitterMs(m_Processing);
				// The jitter frame count is only kept when there is a jitter in milliseconds to go
				// with it.
				report.TimestampJitterFrames = report.TimestampJitter3SigmaMs == null ? (int?)null : m_Processing.TimestampJitterFrames;
			}
			FillShutterTiming(report);
			// Timing corrections entered at report time are applied to the event and recording times, and kept with the report.
			Bralador.Model.Helpers.TotaReportTimingCorrections timingCorrections = conditions.TimingCorrections;
			if (timingCorrections != null && timingCorrections.Any)
			{
				foreach (TotaReportEvent admitted in report.Events)
				{
					admitted.DTimeUtc = timingCorrections.Apply(admitted.DTimeUtc);
					admitted.RTimeUtc = timingCorrections.Apply(admitted.RTimeUtc);
					// The corrected errors are rounded to the millisecond.
					admitted.DErrorSeconds = Math.Round(timingCorrections.ApplyToError(admitted.DErrorSeconds), 3);
					admitted.RErrorSeconds = Math.Round(timingCorrections.ApplyToError(admitted.RErrorSeconds), 3);
				}
				if (report.RecordingStartUtc != null)
					report.RecordingStartUtc = ToTheSecond(timingCorrections.Apply(report.RecordingStartUtc.Value));
				if (report.RecordingEndUtc != null)
					report.RecordingEndUtc = ToTheSecond(timingCorrections.Apply(report.RecordingEndUtc.Value));
				report.TimingCorrections = timingCorrections;
				// Delays entered at report time only fill in for Windows clock timestamps when
				// processing gave none. They never replace processing values.
				if (report.WindowsClockTimestamps == true && report.AcquisitionDelayMs == null && timingCorrections.AcquisitionDelayMs != null)
				{
					report.AcquisitionDelayMs = timingCorrections.AcquisitionDelayMs;
					report.ReferenceTimeToUtcOffsetMs = timingCorrections.ReferenceTimeToUtcOffsetMs;
					report.DelaysEnteredAtReport = true;
					report.InstrumentalDelays = "AcquisitionDelayApplied";
				}
			}
			report.PredictionSource = PredictionSourceToken();
			// Only an OWC event's own id is sent. An event that came from Occult has none to send.
			report.OwcEventId = m_OwcEvent != null && !m_OwcEvent.IsFromOccult && !string.IsNullOrEmpty(m_OwcEvent.Id) ? m_OwcEvent.Id : null;
			return report;
		}

		// The predicted time of the event at the observer's site, from Occult 4's prediction; null without a prediction or a permanent site.
		private DateTime? PredictedTimeAtSite(OwEquipmentConfiguration configuration)
		{
			// A predicted time needs both a prediction and fixed site coordinates.
			if (m_Prediction == null || configuration == null || !configuration.IsPermanentSite)
				return null;
			return m_Prediction.TimeAtSiteUtc(configuration.Longitude, configuration.Latitude, configuration.AltitudeMetres);
		}
	}
}
