/*
 * Runs the dialog's network work: it checks the OccultWatcher Cloud API key, searches OWC for an
 * asteroid's events around a date, predicts events with a local Occult, and fetches an event's
 * prediction. Each request takes a new m_RequestNumber, runs on a thread-pool thread with inputs
 * copied from the controls first, and posts its result back through OnUiThread. The handler then
 * drops any result whose number is no longer current, so only the latest request touches the UI.
 * SetBusy and m_Busy block new requests while one runs. Use is the only place that parses occelmnt
 * elements, sets the public result properties and closes the dialog with OK.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Bralador.Addins.OccultationFitting.LocalOccult;
using Bralador.Model.Helpers;
using Bralador.Model.Helpers.LocalOccult;

namespace Bralador.Addins.OccultationFitting
{
	// The API key, the lookups, the identities, the predictions
	partial class frmIdentifyEvent
	{
		/// <summary>
		/// Empty when there is no host or the host's key is null. It is trimmed, so a key of only
		/// spaces counts as missing.
		/// </summary>
		private string ApiKey
		{
			get { return m_OwcHost == null ? string.Empty : (m_OwcHost.OwcApiKey ?? string.Empty).Trim(); }
		}

		/// <summary>
		/// Reads the key again after the settings call, so a key that is present by then lets the
		/// caller go on. Otherwise the status label explains what is needed and false stops the
		/// caller.
		/// </summary>
		private bool EnsureApiKey(Label status)
		{
			// The message and the settings only appear when there is a host to open them. Without
			// a host the check goes straight to the status text.
			if (ApiKey.Length == 0 && m_OwcHost != null)
			{
				MessageBox.Show(this,
				                "You need to enter your OWC API key to identify events in OccultWatcher Cloud.\r\n\r\n" +
				                "Bralador's settings will open on the Analysis and Reporting page, where you can enter it.",
				                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				m_OwcHost.ShowTotaSettings();
			}
			if (ApiKey.Length > 0) return true;
			status.Text = "An OccultWatcher Cloud API key is needed - set it in Bralador's Settings > Analysis and Reporting.";
			return false;
		}

		/// <summary>Tells about a rejected key and opens the settings - a new key entered there tries again.</summary>
		private void ApiKeyRejected(Label status, Action retry)
		{
			status.Text = "OccultWatcher Cloud rejected the API key.";
			MessageBox.Show(this,
			                "Your OWC API key was rejected by OccultWatcher Cloud.\r\n\r\n" +
			                "Bralador's settings will open on the Analysis and Reporting page, where you can enter a new one.",
			                Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			// The key from before the settings is kept so that retry runs only for a new,
			// non-empty key. Entering the same rejected key again does not repeat the request.
			string before = ApiKey;
			if (m_OwcHost != null) m_OwcHost.ShowTotaSettings();
			if (ApiKey.Length > 0 && ApiKey != before) retry();
		}

		/// <summary>
		/// Tries a plain number parse first and only then a JPL Horizons name lookup. It returns
		/// null when neither gives a number, with error holding what the lookup reported. It does
		/// its network work on the calling thread, and every caller here calls it from a
		/// thread-pool thread.
		/// </summary>
		private static int? AsteroidNumberOf(string asteroid, out string error)
		{
			error = null;
			int number;
			if (OccultWatcherCloud.TryParseAsteroidNumber(asteroid, out number)) return number;
			if (JplHorizonsLookup.TryFindAsteroidNumber(asteroid, out number, out error)) return number;
			return null;
		}

		/// <summary>
		/// Shared guard for Search and GenerateOccultPredictions. It needs non-blank asteroid text
		/// and a ticked date check box; otherwise it focuses the missing input and writes to the
		/// status label it is given.
		/// </summary>
		private bool AsteroidAndDateEntered(Label status)
		{
			if (m_TbxAsteroid.Text.Trim().Length == 0)
			{
				status.Text = "Enter the asteroid's number or name.";
				m_TbxAsteroid.Focus();
				return false;
			}
			if (!m_DtpDate.Checked)
			{
				status.Text = "Enter the date of the event.";
				m_DtpDate.Focus();
				return false;
			}
			return true;
		}

		// --------------------------------------------------------- OWC Search ---

		private void Search()
		{
			// m_Busy is checked first so nothing starts while a request is out. The inputs are
			// checked before the key, so the key dialog never appears for an incomplete form.
			if (m_Busy || !AsteroidAndDateEntered(m_LblStatus) || !EnsureApiKey(m_LblStatus)) return;
			// Every input is read here on the UI thread. The worker uses only these copies, never
			// the controls.
			string apiKey = ApiKey;
			string asteroid = m_TbxAsteroid.Text.Trim();
			int number;
			bool isNumber = OccultWatcherCloud.TryParseAsteroidNumber(asteroid, out number);
			DateTime date = m_DtpDate.Value.Date;
			bool taggedOnly = m_CbxTaggedOnly.Checked;
			// This number names the request. Any later search, Occult run or prediction fetch
			// increments it, and this request's results are then ignored.
			int requestNumber = ++m_RequestNumber;

			// Recorded at the start, so going back to the OWC Search tab while this search runs
			// does not start the same search again.
			m_LastSearch = SearchKey;
			m_LvEvents.Items.Clear();
			m_Events = new OwcEvent[0];
			SetBusy(true);
			m_LblStatus.Text = isNumber
			                   ? string.Format("Searching OccultWatcher Cloud for ({0}) around {1:yyyy-MM-dd}...", number, date)
			                   : string.Format("Looking up the number of {0} in JPL Horizons...", asteroid);

			ThreadPool.QueueUserWorkItem(delegate
			{
				OwcEvent[] events = null;
				string error = null;
				bool rejected = false;
				// foundNumber > 0 later means "a number was known", which decides whether a
				// failure is blamed on OWC or on JPL Horizons.
				int foundNumber = number;
				try
				{
					if (!isNumber)
					{
						// The name isn't looked up when a number is - that takes an unneeded network round trip
						int? looked = AsteroidNumberOf(asteroid, out error);
						if (looked.HasValue)
						{
							foundNumber = looked.Value;
							OnUiThread(delegate
							           {
							           	if (requestNumber == m_RequestNumber)
							           		m_LblStatus.Text = string.Format("{0} is ({1}). Searching OccultWatcher Cloud around {2:yyyy-MM-dd}...", asteroid, foundNumber, date);
							           });
						}
					}
					// When the Horizons lookup reported an error, OWC is not queried at all.
					if (error == null) events = OccultWatcherCloud.FindEvents(foundNumber, date, SEARCH_DAYS_EITHER_SIDE, taggedOnly, apiKey);
				}
				catch (WebException ex)
				{
					// Only a 401 from OWC counts as a rejected key. Any failure before a number
					// was known is described as coming from JPL Horizons.
					bool fromOwc = isNumber || foundNumber > 0;
					rejected = fromOwc && StatusOf(ex) == HttpStatusCode.Unauthorized;
					error = rejected ? "OccultWatcher Cloud rejected the API key." : DescribeWebError(ex, fromOwc ? "OccultWatcher Cloud" : "JPL Horizons");
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}
				OnUiThread(delegate
				           {
				           	// Busy is cleared before the dialog so that Search, passed as the
				           	// retry, gets past its m_Busy guard.
				           	if (rejected && requestNumber == m_RequestNumber)
				           	{
				           		SetBusy(false);
				           		m_LastSearch = null; // the next pick of the Tab searches again
				           		ApiKeyRejected(m_LblStatus, Search);
				           		return;
				           	}
				           	ShowResults(requestNumber, asteroid, isNumber, foundNumber, date, taggedOnly, events, error);
				           });
			});
		}

		private void ShowResults(int requestNumber, string asteroid, bool wasNumber, int number,
		                         DateTime date, bool taggedOnly, OwcEvent[] events, string error)
		{
			if (requestNumber != m_RequestNumber) return; // something else was asked for since
			SetBusy(false);
			if (error != null)
			{
				m_LastSearch = null; // the next pick of the Tab searches again
				m_LblStatus.Text = "Search failed: " + error;
				return;
			}

			// A number found for a name is written into the text box before the list is filled.
			ShowAsteroidNumber(asteroid, wasNumber, number);
			// A null array from the service is treated as no events.
			m_Events = events ?? new OwcEvent[0];
			if (m_Events.Length == 0)
			{
				// An observed event is normally tagged in OWC - a recent one retries everything, with a note
				if (taggedOnly && IsRecent(date))
				{
					m_CbxTaggedOnly.Checked = false; // searches again through the check box's handler
					// Unticking runs Search through the check box handler, which sets m_Busy. The
					// "searching all" note is written only if that new search really started.
					if (m_Busy)
						m_LblStatus.Text = string.Format("No tagged events of ({0}) found - searching all events...", number);
					return;
				}
				m_LblStatus.Text = taggedOnly
				                   ? string.Format("No tagged events of ({0}) found - untick 'Tagged events only', or 'Occelmnts'.", number)
				                   : string.Format("No events of ({0}) found - 'Occelmnts' to enter its prediction.", number);
				UpdateButtons();
				return;
			}

			ListEvents(m_LvEvents, m_Events);
			m_LblStatus.Text = m_Events.Length == 1 ? "1 event found." : string.Format("{0} events found.", m_Events.Length);
			UpdateButtons();
		}

		/// <summary>
		/// Recent means from UNTAGGED_RETRY_DAYS_BACK days before today (UTC) up to tomorrow. With
		/// 14, an event 10 days ago is recent and one 15 days ago is not; tomorrow is included so a
		/// date ahead of UTC still counts.
		/// </summary>
		private static bool IsRecent(DateTime date)
		{
			DateTime today = DateTime.UtcNow.Date;
			return date <= today.AddDays(1) && date >= today.AddDays(-UNTAGGED_RETRY_DAYS_BACK);
		}

		/// <summary>
		/// When the name searched is the light curve's own, the first number found is stored once
		/// for the My Events match and LightCurveAsteroidNumber. The text box is then rewritten as
		/// "(number) name" if it still holds that name.
		/// </summary>
		private void ShowAsteroidNumber(string asteroid, bool wasNumber, int number)
		{
			if (!wasNumber && asteroid == m_Identity.BestAsteroidName && m_AsteroidNumberFound == null)
			{
				m_AsteroidNumberFound = number;
				m_AsteroidNumberLookedUp = true;
			}
			if (!wasNumber && m_TbxAsteroid.Text.Trim() == asteroid)
			{
				// Rewriting the text changes SearchKey. If the last search was for the old text,
				// the key is moved to the new text. For example, "Feronia" becomes "(72) Feronia"
				// without a fresh search on the next tab visit.
				bool stillTheLastSearch = m_LastSearch == SearchKey;
				m_TbxAsteroid.Text = string.Format("({0}) {1}", number, asteroid);
				if (stillTheLastSearch) m_LastSearch = SearchKey; // the number added doesn't search again
			}
		}

		private void ListEvents(ListView list, OwcEvent[] events)
		{
			FillEventsList(list, events);
			// The light curve's own event is the one to settle on
			int theLightCurvesEvent = FindTheLightCurvesEvent(events);
			if (theLightCurvesEvent >= 0)
				SelectRow(list, theLightCurvesEvent);
		}

		/// <summary>
		/// The event the user came back from wins over a match further down the list. Without it,
		/// the light curve's match from TheLightCurve is used; a negative index means none.
		/// </summary>
		private int FindTheLightCurvesEvent(OwcEvent[] events)
		{
			// Back from a different event: the one just left beats a matching one further down the list
			int previous = Array.FindIndex(events, IsThePreviousEvent);
			if (previous < 0) return TheLightCurve.Find(events);
			return previous;
		}

		// -------------------------------------------------- Occelmnts (Occult) ---

		private void GenerateOccultPredictions()
		{
			// m_OccultAvailable was fixed in the constructor. m_Busy is shared with the OWC
			// requests, so only one of them runs at a time.
			if (m_Busy || !m_OccultAvailable || !AsteroidAndDateEntered(m_LblManualStatus)) return;
			OccultInstallation occult = LocalOccultPredictor.FindOccult(m_SettingsProvider);
			string assumption;
			// assumption carries the reason Occult cannot predict, shown to the user as is.
			if (!LocalOccultPredictor.CanPredict(occult, out assumption))
			{
				m_LblManualStatus.Text = "Occult can't predict the events: " + assumption;
				return;
			}
			string asteroid = m_TbxAsteroid.Text.Trim();
			int givenNumber;
			bool isNumber = OccultWatcherCloud.TryParseAsteroidNumber(asteroid, out givenNumber);
			DateTime date = m_DtpDate.Value.Date;
			// The light curve's folder is read on the UI thread and passed to Predict as its cache
			// folder.
			string cacheFolder = LightCurveFolder;
			int requestNumber = ++m_RequestNumber;
			m_LvOccultEvents.Items.Clear();
			m_OccultEvents = new OwcEvent[0];
			// The elements map is cleared together with the list, so elements from an earlier run
			// can never attach to a new event.
			m_OccultElements.Clear();
			SetBusy(true);
			m_LblManualStatus.Text = isNumber
									 ? string.Format("Predicting the events of ({0}) with Occult...", givenNumber)
				                     : string.Format("Looking up the number of {0} in JPL Horizons...", asteroid);

			ThreadPool.QueueUserWorkItem(delegate
			{
				LocalPredictionResult result;
				int number = givenNumber;
				try
				{
					string lookUpError = null;
					// A typed number skips the lookup. A failed lookup becomes a result carrying
					// the lookup's error.
					int? found = isNumber ? (int?) givenNumber : AsteroidNumberOf(asteroid, out lookUpError);
					if (found == null)
					{
						// The asteroid's number wasn't found
						result = new LocalPredictionResult { Error = lookUpError };
					}
					else
					{
						number = found.Value;
						result = LocalOccultPredictor.Predict(
							occult,
							number,
							date,
							delegate(string text)
							{
								// Predict's progress texts are posted to the UI and shown only
								// while this run is still the current request.
								OnUiThread(delegate
								           {
								           	if (requestNumber == m_RequestNumber) m_LblManualStatus.Text = text;
								           });
							},
							cacheFolder);
					}
				}
				catch (Exception ex)
				{
					// Any WebException in this run is described as coming from JPL Horizons.
					result = new LocalPredictionResult { Error = ex is WebException ? DescribeWebError((WebException) ex, "JPL Horizons") : ex.Message };
				}
				// The result is always posted; ShowOccultResults ignores it if the request is
				// stale.
				OnUiThread(delegate { ShowOccultResults(requestNumber, asteroid, isNumber, number, date, result); });
			});
		}

		private void ShowOccultResults(int requestNumber, string asteroid, bool wasNumber, int number, DateTime date, LocalPredictionResult result)
		{
			if (requestNumber != m_RequestNumber) return; // something else was asked for since
			SetBusy(false);
			if (!result.Success)
			{
				m_LblManualStatus.Text = "Occult's prediction failed: " + result.Error;
				MessageBox.Show(this, "The events couldn't be predicted with Occult:\r\n\r\n" + result.Error, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			ShowAsteroidNumber(asteroid, wasNumber, number);
			// Only events whose UTC date equals the date entered are kept, although Occult
			// predicts a day either side. For date D, an event at D-1 23:50 is dropped and one at
			// D 00:10 is kept.
			LocalPredictedEvent[] done = result.Events.Where(e => e.Event != null && e.Event.EventTimeUtc.HasValue && e.Event.EventTimeUtc.Value.Date == date).ToArray();
			// Keyed by the same event objects that fill m_OccultEvents, so the row selected later
			// finds its elements.
			foreach (LocalPredictedEvent e in done) m_OccultElements[e.Event] = e.Elements;
			m_OccultEvents = done.Select(e => e.Event).ToArray();
			if (m_OccultEvents.Length == 0)
			{
				m_LblManualStatus.Text = string.Format("Occult predicted no events of ({0}) on {1:yyyy-MM-dd} (stars to mag {2:0}).", number, date, STAR_MAG_LIMIT);
				UpdateButtons();
				return;
			}

			ListEvents(m_LvOccultEvents, m_OccultEvents); // the light curve's event picked out, with its prediction below
			// Selecting a row runs ShowOccultEventPrediction, which writes its own status. The
			// count is shown only when no row was picked.
			if (OccultEventSelected == null)
				m_LblManualStatus.Text = m_OccultEvents.Length == 1
				                         ? "1 event predicted with Occult."
				                         : string.Format("{0} events predicted with Occult.", m_OccultEvents.Length);
			UpdateButtons();
		}

		/// <summary>
		/// If the selected event has no stored elements, the prediction box keeps what it had.
		/// </summary>
		private void ShowOccultEventPrediction()
		{
			OwcEvent ev = OccultEventSelected;
			string elements;
			// The prediction of the event selected goes below the list
			if (ev != null && m_OccultElements.TryGetValue(ev, out elements))
			{
				// The two replacements turn both LF and CRLF into CRLF without doubling any CR, so
				// the multiline TextBox shows the line breaks.
				m_TbxPrediction.Text = OccelmntEvents.ToDocument(new[] { elements }).Replace("\r\n", "\n").Replace("\n", "\r\n");
				// Keeping the event and its exact text lets UsePrediction tell an untouched
				// prediction from an edited one.
				m_PredictionFromEvent = ev;
				m_PredictionFromEventText = m_TbxPrediction.Text;
				m_LblManualStatus.Text = string.Format("The prediction of {0} occults {1}, from Occult's run.", ev.Asteroid, ev.Star);
			}
			UpdateButtons();
		}

		// ------------------------------------------- the prediction, for Use ---

		private void GetPredictionAndUse(OwcEvent ev, Label status)
		{
			// status is the label of the page that asked, so messages and the retry stay on that
			// page.
			if (m_Busy || !EnsureApiKey(status)) return;
			string apiKey = ApiKey;
			int requestNumber = ++m_RequestNumber;
			SetBusy(true);
			status.Text = string.Format("Getting the prediction of {0} occults {1}...", ev.Asteroid, ev.Star);

			ThreadPool.QueueUserWorkItem(delegate
			{
				string prediction = null;
				string error = null;
				bool rejected = false;
				try
				{
					prediction = OccultWatcherCloud.GetEventPrediction(ev, apiKey);
				}
				catch (WebException ex)
				{
					HttpStatusCode? code = StatusOf(ex);
					// A 401 is handled on the UI thread by ApiKeyRejected, which can retry this
					// same call. A 404 means OWC has no prediction, and the user is pointed to the
					// Occelmnts page.
					if (code == HttpStatusCode.Unauthorized)
					{
						rejected = true;
						error = "OccultWatcher Cloud rejected the API key.";
					}
					else if (code == HttpStatusCode.NotFound)
						error = "OccultWatcher Cloud has no prediction for this event - 'Occelmnts' to enter it.";
					else
						error = DescribeWebError(ex, "OccultWatcher Cloud");
				}
				catch (Exception ex)
				{
					error = ex.Message;
				}

				OnUiThread(delegate
				           {
				           	if (requestNumber != m_RequestNumber) return;
				           	// Busy is cleared before any retry so that the retried call gets past
				           	// its m_Busy guard.
				           	SetBusy(false);
				           	if (rejected)
				           	{
				           		ApiKeyRejected(status, delegate { GetPredictionAndUse(ev, status); });
				           		return;
				           	}
				           	if (error != null) { status.Text = error; return; }
				           	Use(ev, prediction, status);
				           });
			});
		}

		private void UsePrediction()
		{
			if (m_TbxPrediction.Text.Trim().Length == 0) return;
			// Unchanged event prediction is taken as the event it came with
			OwcEvent ev = m_PredictionFromEvent != null && m_TbxPrediction.Text == m_PredictionFromEventText
			              ? m_PredictionFromEvent
			              : null;
			Use(ev, m_TbxPrediction.Text, m_LblManualStatus);
		}

		private void Use(OwcEvent ev, string elements, Label status)
		{
			// The elements are stored exactly as normalised here: CRLF line endings, trimmed.
			elements = (elements ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "\r\n").Trim();
			OccelmntPrediction prediction;
			string error;
			if (!OccelmntPrediction.TryParse(elements, out prediction, out error))
			{
				status.Text = "Can't read the prediction: " + error;
				// The prediction box is only on the Occelmnts page, so it is focused only there.
				if (m_Page == MANUAL_PAGE) m_TbxPrediction.Focus();
				return;
			}
			SelectedEvent = ev;
			PredictionElements = elements;
			Prediction = prediction;
			// The source follows the page the event was taken from. On Occelmnts, a prediction
			// with its event is Occult and one without is Manual. ReturnTo maps these back to
			// start pages.
			IdentifiedFrom = m_Page == FIRST_PAGE
			                 ? IdentifiedFrom.MyEvents
			                 : m_Page == SEARCH_PAGE
			                   ? IdentifiedFrom.OwcSearch
			                   : ev != null ? IdentifiedFrom.Occult : IdentifiedFrom.Manual;
			DialogResult = DialogResult.OK;
			Close();
		}

		/// <summary>
		/// UpdateButtons is called here so the Use button is disabled for as long as a request
		/// runs.
		/// </summary>
		private void SetBusy(bool busy)
		{
			m_Busy = busy;
			UpdateWaitCursor();
			m_BtnSearch.Enabled = !busy;
			m_CbxTaggedOnly.Enabled = !busy;
			m_BtnOccult.Enabled = !busy;
			UpdateButtons();
		}

		private void UpdateWaitCursor()
		{
			// The wait cursor shows while a request runs; setting the cursor's position shows the change at once
			bool wait = m_Busy || m_LoadingMyEvents;
			// Nothing is done unless the state changes. The pointer is only nudged when the form
			// has a handle and the pointer is over it.
			if (UseWaitCursor == wait) return;
			UseWaitCursor = wait;
			if (IsHandleCreated && Bounds.Contains(Cursor.Position)) Cursor.Position = Cursor.Position;
		}

		/// <summary>
		/// On NO_PAGE nothing counts as chosen, so Use stays disabled.
		/// </summary>
		private void UpdateButtons()
		{
			bool chosen;
			if (m_Page == FIRST_PAGE) chosen = MyEventSelected != null;
			else if (m_Page == SEARCH_PAGE) chosen = ListSelectedEvent != null;
			else chosen = m_Page == MANUAL_PAGE && m_TbxPrediction.Text.Trim().Length > 0;
			m_BtnUseEvent.Enabled = !m_Busy && chosen;
		}

		/// <summary>Only invokes while the form exists.</summary>
		private void OnUiThread(Action action)
		{
			try
			{
				// BeginInvoke posts the action without waiting. The catch covers the form going
				// away between the check and the call.
				if (!IsDisposed && IsHandleCreated) BeginInvoke(action);
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>
		/// Null when the failure has no HTTP response, such as when the connection could not be
		/// made.
		/// </summary>
		private static HttpStatusCode? StatusOf(WebException ex)
		{
			var response = ex.Response as HttpWebResponse;
			return response == null ? (HttpStatusCode?) null : response.StatusCode;
		}

		/// <summary>
		/// With a response, the text reads like "OccultWatcher Cloud replied 503 (Service
		/// Unavailable).", using the server's status text. Without one, the exception's message
		/// follows the service name.
		/// </summary>
		private static string DescribeWebError(WebException ex, string service)
		{
			var response = ex.Response as HttpWebResponse;
			return response == null
			       ? string.Format("{0}: {1}", service, ex.Message)
			       : string.Format("{0} replied {1} ({2}).", service, (int)response.StatusCode, response.StatusDescription);
		}

		/// <summary>
		/// The invariant culture keeps the decimal point a dot in every locale. A missing value
		/// gives an empty cell.
		/// </summary>
		private static string FormatNumber(double? value, string format)
		{
			return value.HasValue ? value.Value.ToString(format, CultureInfo.InvariantCulture) : string.Empty;
		}
	}
}
