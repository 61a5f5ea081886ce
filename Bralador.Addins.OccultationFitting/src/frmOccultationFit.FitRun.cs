/*
 * Turns fitted occultation events into report entries (one per event, or one per star when a
 * double star was fitted), formats the double-star drop and magnitude details, and works out a
 * predicted drop from OccultWatcher Cloud or prediction magnitudes. It also handles event
 * identification, saving the chosen prediction beside the light curve, and saving and restoring
 * the window position. RunFit snapshots the settings into FitArgs and hands them to a
 * BackgroundWorker. On that worker, Analyse fits the whole light curve, then the user's windows
 * and any suggested inner or further dips, and events sitting at either end of the curve are
 * dropped, with one retry that requires baseline on both sides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		/// <summary>
		/// Gives a single entry when no double star is reported; otherwise two entries, star A
		/// (SecondStar false) then star B, with each star's times taken inside ForEvent for this
		/// event. Errors go from ms to seconds rounded to 3 places (12.3456 ms gives 0.012), and
		/// each star's SNR is the event SNR scaled by that star's light fraction (SNR 10 with
		/// FractionA 0.7 gives 7.00 for star A).
		/// </summary>
		private List<TotaReportEvent> ReportEventsOf(FitEvent ev)
		{
			var ds = ReportedDoubleStar(ev);
			if (ds == null)
				return new List<TotaReportEvent> { ReportEventOf(ev) };

			return ForEvent(ev, () => new[] { false, true }
				.Select(b =>
				{
					var t = StarTimesOf(ds, b);

					return new TotaReportEvent
					{
						SecondStar = b,
						DTimeUtc = OnTheEventsDay(t.DTime),
						DErrorSeconds = Math.Round(t.DErrorMs / 1000, 3),
						RTimeUtc = OnTheEventsDay(t.RTime),
						RErrorSeconds = Math.Round(t.RErrorMs / 1000, 3),
						Snr = Math.Round(ev.Result.EventSNR * (b ? ds.FractionB : ds.FractionA), 2),
						UserSelected = ev.UserAdded
					};
				})
				.ToList());
		}

		private string FormatDoubleStarDrops(DoubleStarFitResult ds)
		{
			// A baseline that isn't positive gives NaN, and then no drop lines are shown at all.
			double whole = MeasuredDropFraction(ds);
			if (double.IsNaN(whole))
				return string.Empty;

			double? predicted = PredictedDropFraction();
			// Each star's drop is its share of the measured whole drop: whole 0.8 with fractions
			// 0.6 and 0.4 shows Star 1 48%, Star 2 32%; the 16 spaces indent the wrapped second
			// line.
			return
				FormatDetailLine("Drops",
					string.Format(
						"Star 1 {0:0}%, Star 2 {1:0}% of the\r\n" + new string(' ', 16) + "full light",
						100 * ds.FractionA * whole,
						100 * ds.FractionB * whole)) +
				FormatDetailLine("  whole drop",
					string.Format("{0:0}%{1}", 100 * whole,
						predicted.HasValue ? string.Format(" (predicted {0:0}%)", 100 * predicted.Value) : string.Empty));
		}

		/// <summary>
		/// Prefers the OccultWatcher Cloud magnitude drop, converted to the fraction of light lost:
		/// a drop of 1.0 mag gives 1 - 10^-0.4, about 0.60. Failing that, the star's V, else R,
		/// else B magnitude is compared with the asteroid's: star 10, asteroid 12 gives fluxes 1e-4
		/// and 1.585e-5, so the star is about 0.863 of the combined light. Null when neither source
		/// has what it needs.
		/// </summary>
		private double? PredictedDropFraction()
		{
			if (m_OwcEvent != null && m_OwcEvent.MagDrop.HasValue && m_OwcEvent.MagDrop.Value > 0)
				return 1 - Math.Pow(10, -0.4 * m_OwcEvent.MagDrop.Value);

			double? mag = m_Prediction != null ? m_Prediction.StarMagV ?? m_Prediction.StarMagR ?? m_Prediction.StarMagB : null;
			if (mag.HasValue && m_Prediction.AsteroidMag.HasValue)
			{
				double starFlux = Math.Pow(10, -0.4 * mag.Value);
				double asteroidFlux = Math.Pow(10, -0.4 * m_Prediction.AsteroidMag.Value);
				return starFlux / (starFlux + asteroidFlux);
			}

			return null;
		}

		private static void StarDrops(DoubleStarFitResult ds, out double dropA, out double dropB)
		{
			// For AABB with a wide fit, the two fitted depths' sum is the whole drop; every other
			// case uses the baseline-to-bottom measurement, which may be NaN.
			double whole = (ds.Pattern == DoubleStarPattern.AABB && ds.Wide != null) ? ds.Wide.DepthSum : MeasuredDropFraction(ds);
			dropA = ds.FractionA * whole;
			dropB = ds.FractionB * whole;
		}

		/// <summary>
		/// aIsStar1 starts true and is overwritten by each TotaReportMagnitudeHint.From call, so
		/// the last band that has a magnitude decides it. An absent or not-found double star gives
		/// an empty list.
		/// </summary>
		private List<TotaReportMagnitudeHint> DoubleStarMagnitudeHints(DoubleStarFitResult ds, FitEvent ev, out bool aIsStar1)
		{
			aIsStar1 = true;
			var hints = new List<TotaReportMagnitudeHint>();
			if (ds == null || !ds.Found)
				return hints;

			double dropA, dropB;
			StarDrops(ds, out dropA, out dropB);

			// Each of the 2+2+2's two events gets its own error, 1/(SNR*sqrt(n)) with n
			// the valid points within that event.
			double? ingressError = null;
			double? egressError = null;
			if (ds.Pattern == DoubleStarPattern.AABB && ds.Wide != null && ds.Wide.Main != null && ds.Wide.Companion != null)
			{
				var points = (ev != null ? ev.Points : null) ?? m_Points;
				Func<OccultationEventFitResult, double?> error =
					fit =>
					{
						// Counts valid points whose frame lies inclusively between that fit's
						// ingress and egress; SNR 5 with 16 points gives 1/(5*4) = 0.05. No points
						// or a non-positive SNR leaves the error null.
						int n = points.Count(p => p.IsValid && p.FrameNo >= fit.IngressFrameNo && p.FrameNo <= fit.EgressFrameNo);
						return n > 0 && fit.EventSNR > 0 ? (double?)(1 / (fit.EventSNR * Math.Sqrt(n))) : null;
					};
				ingressError = error(WideStarFit(ds, false));
				egressError = error(WideStarFit(ds, true));
			}

			// starV holds the asteroid magnitude and starV2 the star's V magnitude.
			double? starV = m_Prediction != null ? m_Prediction.AsteroidMag : null;
			double? starV2 = m_Prediction != null ? m_Prediction.StarMagV : null;
			if (!starV2.HasValue && m_OwcEvent != null && m_OwcEvent.StarMag.HasValue)
			{
				starV2 = m_OwcEvent.StarMag;
				if (!starV.HasValue && m_OwcEvent.Mag.HasValue)
				{
					// The asteroid's flux is the combined brightness minus the star's: combined
					// 10.0 and star 10.5 give 1e-4 - 6.31e-5 = 3.69e-5, about magnitude 11.08. A
					// star as bright as the combined light or brighter leaves the asteroid
					// magnitude unknown.
					double asteroidFlux = Math.Pow(10, -0.4 * m_OwcEvent.Mag.Value) - Math.Pow(10, -0.4 * starV2.Value);
					if (asteroidFlux > 0)
						starV = -2.5 * Math.Log10(asteroidFlux);
				}
			}

			double? starR = m_Prediction != null ? m_Prediction.StarMagR : null;
			// V uses the prediction's or OccultWatcher Cloud's star magnitude and R only the
			// prediction's; a band without a magnitude adds no hint.
			foreach (Tuple<string, double?> b in new[] { Tuple.Create("V", starV2), Tuple.Create("R", starR) })
			{
				if (!b.Item2.HasValue)
					continue;

				var hint = TotaReportMagnitudeHint.From(b.Item1, b.Item2.Value, starV, dropA, dropB, ingressError, egressError, out aIsStar1);
				if (hint != null)
					hints.Add(hint);
			}

			return hints;
		}

		/// <summary>
		/// Uses the currently selected event's points for the AABB per-event errors.
		/// </summary>
		private string FormatDoubleStarMagnitudes(DoubleStarFitResult ds)
		{
			bool aIsStar1;
			var hints = DoubleStarMagnitudeHints(ds, m_Current, out aIsStar1);
			if (hints.Count == 0)
				return string.Empty;

			Func<double, double?, string> one =
				(m, e) => m.ToString("0.00") + (e.HasValue ? " ±" + e.Value.ToString("0.00") : string.Empty);

			string details = string.Empty;
			foreach (TotaReportMagnitudeHint hint in hints)
			{
				// When A isn't star 1, A and B swap here so the "Star 1" column always shows star
				// 1's magnitude and error.
				double starMag = aIsStar1 ? hint.MagA : hint.MagB;
				double otherMag = aIsStar1 ? hint.MagB : hint.MagA;
				double? starMagError = aIsStar1 ? hint.MagAError : hint.MagBError;
				double? otherMagError = aIsStar1 ? hint.MagBError : hint.MagAError;

				details +=
					FormatDetailLine("Magnitudes " + hint.Band,
						string.Format("Star 1 {0}, Star 2 {1}", one(starMag, starMagError), one(otherMag, otherMagError))) +
					FormatDetailLine("  together",
						string.Format("{0:0.00} (catalogue {1:0.00})", hint.MagTogether, hint.CatalogueMag));
			}

			return details + "  (each star's light its drop; the full light\r\n  the catalogue star's and the asteroid's)\r\n";
		}

		private static double MeasuredDropFraction(DoubleStarFitResult ds)
		{
			// The average of the two baselines: baseline 1000 with bottom 300 gives a drop of 0.7.
			// A zero, negative or NaN baseline gives NaN.
			double baseline = (ds.BaselineBefore + ds.BaselineAfter) / 2;
			if (!(baseline > 0))
				return double.NaN;

			return (baseline - ds.BottomFlux) / baseline;
		}

		private static TotaReportDoubleStar ReportedDoubleStarOf(DoubleStarFitResult ds, int eventA, int eventB, double? predictedDrop)
		{
			// The same choice of whole drop as StarDrops, so the report and the magnitude hints
			// use one drop.
			double whole = (ds.Pattern == DoubleStarPattern.AABB && ds.Wide != null) ? ds.Wide.DepthSum : MeasuredDropFraction(ds);

			// NaN or infinite values are reported as absent rather than as numbers.
			Func<double, double?> finite = v => double.IsNaN(v) || double.IsInfinity(v) ? (double?)null : v;
			return new TotaReportDoubleStar
			{
				EventA = eventA,
				EventB = eventB,
				Arrangement =
					ds.Pattern == DoubleStarPattern.AABB ? "AABB" :
					ds.Pattern == DoubleStarPattern.ABBA ? "ABBA" :
					ds.Pattern == DoubleStarPattern.AtR ? "AB-together-at-R" :
					ds.Pattern == DoubleStarPattern.AtD ? "AB-together-at-D" :
					"ABAB",
				LightA = ds.FractionA,
				LightB = ds.FractionB,
				LightBAtD = finite(ds.FractionBAtD),
				LightBAtR = finite(ds.FractionBAtR),
				DropA = finite(ds.FractionA * whole),
				DropB = finite(ds.FractionB * whole),
				MeasuredDrop = finite(whole),
				PredictedDrop = predictedDrop,
				DeltaMagnitude = !double.IsNaN(ds.MagnitudeDifference) ? ds.MagnitudeDifference : (double?)null,
				OrderingAmbiguous = ds.OrderingAmbiguous,
				FoundBy =
					ds.UserHinted ? "UserAssisted" :
					ds.Hint != DoubleStarHint.None ? "UserArrangement" :
					ds.UserPlaced ? "UserBottom" :
					"TOTA",
				Edges = ds.Physical ? "Physical" : "Instant"
			};
		}

		private TotaReportEvent ReportEventOf(FitEvent ev)
		{
			// The times are computed inside ForEvent for this event, so they belong to this event
			// and not to the one currently shown.
			var t = ForEvent(ev, () => ComputeEventTimes());

			return new TotaReportEvent
			{
				DTimeUtc = OnTheEventsDay(t.DTime),
				DErrorSeconds = Math.Round(t.DErrorMs / 1000, 3),
				RTimeUtc = OnTheEventsDay(t.RTime),
				RErrorSeconds = Math.Round(t.RErrorMs / 1000, 3),
				Snr = Math.Round(ev.Result.EventSNR, 2),
				UserSelected = ev.UserAdded
			};
		}
	    internal ISettingsStorageProvider SettingsProvider { get; set; }

		private void OnSettingsChanged()
		{
			// Only a change into Physical from another model counts. m_LastEdgeModel is updated
			// before any deferral, so a later settings change doesn't see the same switch again.
			bool startingPhysical = m_Settings.EdgeModel == EdgeModelChoice.Physical && m_LastEdgeModel != EdgeModelChoice.Physical;
			EdgeModelChoice modelBefore = m_LastEdgeModel;
			m_LastEdgeModel = m_Settings.EdgeModel;
			// Without a prediction, the event lookup is queued with BeginInvoke to run after this
			// handler returns. The fit then runs only if the form still exists and is visible.
			if (startingPhysical && m_Prediction == null)
			{
				// The Physical model reads the prediction's geometry - switching to it
				// looks for the event first.
				BeginInvoke(new Action(() =>
				{
					PreparePhysicalEvent(modelBefore);
					if (!IsDisposed && Visible)
						RunFit();
				}));
				return;
			}

			RunFit();
		}

		private bool IdentifyEventWithApiKey(IWin32Window owner = null)
		{
			// Both outcome flags are reset, so callers can tell a cancelled dialog from a lookup
			// that never started.
			m_IdentifyCancelled = false;
			m_IdentifyAccepted = false;
			owner = owner ?? this;

			// The Physical model needs the event's geometry, which comes from OccultWatcher Cloud.
			// Without a host the event details entered in the Fit Settings are used.
			if (OwcHost == null)
			{
				MessageBox.Show(owner,
					"This version of Bralador can't look up events in OccultWatcher Cloud. The " +
					"Physical model uses the event details as entered in the Fit Settings.",
					Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

				return false;
			}

			if (string.IsNullOrWhiteSpace(OwcHost.OwcApiKey))
			{
				MessageBox.Show(owner,
					"You need to enter your OWC API key to identify events in OccultWatcher Cloud.\r\n\r\n" +
					"Bralador's settings will open on the Analysis and Reporting page, where you can enter it.",
					Text, MessageBoxButtons.OK, MessageBoxIcon.Information);

				// The settings page may be closed without a key, so the key is checked again
				// before going on.
				OwcHost.ShowTotaSettings();
				if (string.IsNullOrWhiteSpace(OwcHost.OwcApiKey))
					return false;
			}

			return IdentifyEvent(owner);
		}

		/// <summary>
		/// The folder the light curve was loaded from, or null where it isn't a saved file.
		/// </summary>
		private string LightCurveFolder()
		{
			try
			{
				string fileName = m_DataProvider.FileName;
				// A file name that doesn't exist on disk gives null, and any exception is traced
				// and also gives null.
				return !string.IsNullOrEmpty(fileName) && File.Exists(fileName) ? Path.GetDirectoryName(fileName) : null;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
				return null;
			}
		}

		/// <summary>
		/// The middle of the light curve's frames, as UTC.
		/// </summary>
		private DateTime? LightCurveMiddleTimeUtc()
		{
			try
			{
				// Frames 100 to 301 give the time at frame 200.5; DateTime.MinValue is taken to
				// mean no time is known.
				DateTime time = m_DataProvider.GetTimeForFrame((m_MinFrame + m_MaxFrame) / 2.0);
				return time != DateTime.MinValue ? (DateTime?)time : null;
			}
			catch (Exception)
			{
				return null;
			}
		}

		private bool IdentifyEvent(IWin32Window owner)
		{
			// One dialog is reused across calls, so its state carries over until it is disposed.
			if (m_IdentifyEventForm == null || m_IdentifyEventForm.IsDisposed)
				m_IdentifyEventForm = new frmIdentifyEvent(m_EventIdentity, OwcHost, SettingsProvider);

			m_IdentifyEventForm.LightCurveTimeUtc = LightCurveMiddleTimeUtc();
			m_IdentifyEventForm.LightCurveFolder = LightCurveFolder();

			// The event the fit currently uses, when there is one
			IdentifiedFrom identifiedFrom = m_IdentifiedFrom;
			Bralador.Model.Helpers.OwcEvent shown = m_OwcEvent;
			string prediction = m_PredictionElements;

			// With no event or prediction in the fit, the event saved for the light curve goes back on offer
			if (shown == null && m_Prediction == null)
			{
				TotaEventRecord stored = TotaEventStore.Load(m_DataProvider.FileName);
				if (stored != null && !string.IsNullOrEmpty(stored.PredictionElements))
				{
					identifiedFrom = IdentifiedFromOf(stored);
					shown = stored.Event;
					prediction = stored.PredictionElements;
				}
			}

			m_IdentifyEventForm.ReturnTo(identifiedFrom, shown, prediction);

			// A dialog closed without OK sets m_IdentifyCancelled and leaves the fit's event
			// unchanged.
			if (m_IdentifyEventForm.ShowDialog(owner) != DialogResult.OK)
			{
				m_IdentifyCancelled = true;
				return false;
			}

			m_IdentifyAccepted = true;

			// Whether the fit must run again comes from UseEvent, and it is this method's result.
			bool rerun = UseEvent(m_IdentifyEventForm.SelectedEvent, m_IdentifyEventForm.PredictionElements, m_IdentifyEventForm.Prediction);
			m_IdentifiedFrom = m_IdentifyEventForm.IdentifiedFrom;

			// A prediction is remembered for the light curve
			if (m_Prediction != null)
			{
				TotaEventRecord previous = TotaEventStore.Load(m_DataProvider.FileName);
				// SavedUtc, the event, the prediction and its source are replaced, while the
				// camera model and reported observation carry over from the earlier record.
				TotaEventRecord toKeep = new TotaEventRecord
				{
					SavedUtc = DateTime.UtcNow,
					Event = m_OwcEvent,
					PredictionElements = m_PredictionElements,
					IdentifiedFrom = m_IdentifiedFrom,
					// Kept from the record saved before
					CameraModel = previous != null ? previous.CameraModel : null,
					ReportedObservation = previous != null ? previous.ReportedObservation : null
				};

				bool savedOk = TotaEventStore.Save(m_DataProvider.FileName, toKeep);
				if (!savedOk)
					lblProgressStatus.Text = "The event can't be remembered for next time - the light curve isn't saved, or its folder can't be written to.";
			}

			return rerun;
		}

		private void RestorePosition()
		{
			TotaAddinSettings stored = TotaAddinSettings.Load(SettingsProvider);
			if (!stored.FitWindowPositionSaved)
				return;

			// The title bar is rebuilt at the saved spot with today's width and caption height.
			// The position is restored only if at least 100 pixels of that bar fall inside some
			// screen's working area; otherwise the default start position stays.
			Rectangle titleBar = new Rectangle(stored.FitWindowLeft, stored.FitWindowTop, Width, SystemInformation.CaptionHeight);
			bool onAScreen = Screen.AllScreens.Any(screen =>
			{
				Rectangle overlap = Rectangle.Intersect(screen.WorkingArea, titleBar);
				return overlap.Width >= 100 && overlap.Height > 0;
			});
			if (!onAScreen)
				return;

			StartPosition = FormStartPosition.Manual;
			Location = new Point(stored.FitWindowLeft, stored.FitWindowTop);
		}

		private void SavePosition()
		{
			// The normal bounds while maximised or minimised
			Point position = WindowState == FormWindowState.Normal ? Location : RestoreBounds.Location;

			TotaAddinSettings settings = TotaAddinSettings.Load(SettingsProvider);
			settings.FitWindowPositionSaved = true;
			settings.FitWindowLeft = position.X;
			settings.FitWindowTop = position.Y;
			settings.Save(SettingsProvider);
		}

		private void frmOccultationFit_MoveOrResize(object sender, EventArgs e)
		{
			// The log window follows the form only in the normal state, and only while it is
			// shown.
			if (m_Logs != null && m_Logs.Visible && WindowState == FormWindowState.Normal)
				m_Logs.AttachTo(this);
		}

		private void RunFit()
		{
			// The stop flag is raised even when the worker is busy, so the running fit ends early
			// and the pending rerun starts sooner.
			if (m_MonteCarloStoppable)
				m_MonteCarloStopRequested = true;				// The running noise search stops at its next trial

			if (m_FitWorker.IsBusy)
			{
				m_RerunPending = true;				// ...and the fit runs again once the current one is done
				return;
			}

			m_Settings.SetSubmitReportButton(false);
			SetEventActionsEnabled(false);
			SetProgress(0);
			lblProgressStatus.Text = "Locating event...";

			// The settings are copied at this moment; UserRegions and KeptRegions become new
			// arrays, so edits made while the worker runs don't reach this fit. The short-event
			// test uses the user's ticked comparisons once a choice was made, otherwise the
			// rule's.
			FitArgs args = new FitArgs
			{
				Statistic = this.SelectedStatistic,
				EdgeModel = m_Settings.EdgeModel,
				Physical = m_Settings.EdgeModel == EdgeModelChoice.Physical ? GetPhysicalParameters() : null,
				FitDipsSeparately = this.m_FitDipsSeparately,
				UserRegions = this.m_UserRegions.ToArray(),
				KeptRegions = m_KeptRegions != null ? m_KeptRegions.ToArray() : null,
				ShortEventTestRunningAverage = m_Settings.ShortEventTestRunningAverage,
				ShortEventTestComparisonsUsed = m_ComparisonChoiceSet ? m_Settings.ShortEventTestComparisonsTicked : RuleComparisonTicks()
			};

			// BackgroundWorker takes the current SynchronizationContext when RunWorkerAsync is
			// called, so the Windows Forms context must be in place first for completion to come
			// back on the UI thread.
			EnsureUiSynchronizationContext();

			m_FitWorker.RunWorkerAsync(args);
			UpdateBusyCursor();
		}

		private PhysicalEdgeParameters GetPhysicalParameters()
		{
			PhysicalEdgeParameters parameters = m_Settings.GetPhysicalParameters();

			// When fitting in time each fit point is 1 s; otherwise a fit point spans
			// FramesPerFitPoint frames of the light curve's own timestamps.
			if (m_FitInTime)
				parameters.SecondsPerPoint = 1.0;
			else if (m_MaxFrame > m_MinFrame)
			{
				double span = (m_DataProvider.GetTimeForFrame(m_MaxFrame) - m_DataProvider.GetTimeForFrame(m_MinFrame)).TotalSeconds;
				// Frames 0 to 1000 spanning 40 s with 2 frames per fit point give 2*40/1000 = 0.08
				// s per point. A range of one frame or less keeps the settings' value.
				parameters.SecondsPerPoint = FramesPerFitPoint * Math.Abs(span) / (m_MaxFrame - m_MinFrame);
			}

			return parameters;
		}

		private static void EnsureUiSynchronizationContext()
		{
			if (!(SynchronizationContext.Current is WindowsFormsSynchronizationContext))
				SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
		}

		/// <summary>
		/// Runs on the worker thread; the analysis goes back through e.Result.
		/// </summary>
		private void FitWorker_DoWork(object sender, DoWorkEventArgs e)
		{
			FitArgs args = (FitArgs)e.Argument;
			FitAnalysis analysis = Analyse(args);

			// A feature at the very start or end of the light curve, with baseline on only one
			// side of it, isn't taken as an event. Where such features were all that was found,
			// everything is found again over windows with baseline on both sides.
			if (args.KeptRegions == null && DropEventsAtTheEnds(analysis))
			{
				// The second pass's drop result is ignored: whatever is left after it is the
				// answer.
				args.RequireBaselineEachSide = true;
				analysis = Analyse(args);
				DropEventsAtTheEnds(analysis);
			}

			e.Result = analysis;
		}

		/// <summary>
		/// Drops any found event which sits at the start or the end of the light curve.
		/// Returns whether no found event is left after something was dropped.
		/// </summary>
		private bool DropEventsAtTheEnds(FitAnalysis analysis)
		{
			// Only events the finder placed, fitted successfully and touching either end are
			// removed; user windows and failures stay.
			if (analysis.Events.RemoveAll(x => !x.UserAdded && x.Result.Success && OccultationEventFit.IsAtLightCurveEnd(m_Points, x.Result)) == 0)
				return false;

			// An empty list gets a failed placeholder, so the form still has a reason to show.
			if (analysis.Events.Count == 0)
			{
				analysis.Events.Add(new FitEvent
				{
					Result = new OccultationEventFitResult
					{
						Success = false,
						FailureReason = "No event located: the event found is at the start or end of the light curve (its D or R in the first or last 2 data points), with baseline on one side only.\r\n"
					},
					Points = m_Points
				});
			}

			// The placeholder counts as unsuccessful, so an empty list also reports true.
			return !analysis.Events.Any(x => !x.UserAdded && x.Result.Success);
		}

		private FitAnalysis Analyse(FitArgs args)
		{
			// With kept regions the earlier event windows are refitted, and no whole-curve search
			// or suggestions happen.
			if (args.KeptRegions != null)
				return AnalyseKept(args);

			var analysis = new FitAnalysis();
			var points = m_Points;												// The whole light curve is what the finder sees

			// The Autofinder's whole-light-curve guess. Where it is only noise, that is
			// what is kept of it.
			var wholeResult = FitOne(args, points, null, null, true);
			if (wholeResult.Success && wholeResult.Verdict == OccultationEventVerdict.Noise)
			{
				wholeResult = NoiseOnly(wholeResult);
				analysis.BestCandidateIsNoise = true;
			}

			// The overlap test is inclusive, so an auto event touching a user window's edge frame
			// also gives way to it.
			if (wholeResult.Success &&
				args.UserRegions.Any(r => wholeResult.IngressFrameNo <= r[1] && wholeResult.EgressFrameNo >= r[0]))
			{
				wholeResult = new OccultationEventFitResult { Success = false, FailureReason = "The Autofinder's event is where the user pointed - the user's event takes its place.\r\n" };
			}

			var results = new List<FitEvent>();
			if (wholeResult.Success)
			{
				// An event may be two dips fitted as one
				if (wholeResult.Verdict != OccultationEventVerdict.Noise)
					analysis.Split = OccultationEventFinder.FindSplit(points, wholeResult);

				// Ingress 500, egress 560 and a gap from 520 to 530 give gapMid 525, so the
				// windows are 497..525 and 526..563, each 3 frames past the outer edge.
				if (analysis.Split != null && args.FitDipsSeparately)
				{
					// Each dip gets a window of its own, split midway between the dips.
					int gapMid = (analysis.Split.GapFromFrame + analysis.Split.GapToFrame) / 2;

					results.Add(new FitEvent
					{
						SearchFrom = wholeResult.IngressFrameNo - 3,
						SearchTo = gapMid
					});
					results.Add(new FitEvent
					{
						SearchFrom = gapMid + 1,
						SearchTo = wholeResult.EgressFrameNo + 3
					});
				}
				else
					results.Add(new FitEvent { Result = wholeResult, Points = points });
			}

			// Each window the user dragged across the Graph gets its own fit, as they dragged it.
			foreach (var userRegion in args.UserRegions)
			{
				results.Add(new FitEvent
				{
					SearchFrom = userRegion[0],
					SearchTo = userRegion[1],
					UserAdded = true
				});
			}

			// FitTogether runs again after each batch of added windows, so later steps see fitted
			// results for every window so far.
			FitTogether(args, analysis, results, wholeResult, points, m_Points);

			// An event inside the ones found is offered as a suggestion, ahead of the user's windows.
			var innerEvent = FindInnerEvent(args, analysis, results);
			if (innerEvent != null)
			{
				// Placed before the first user window, or last when there is none, so suggestions
				// come ahead of the user's windows.
				int userIndex = results.FindIndex(x => x.UserAdded);
				results.Insert(userIndex < 0 ? results.Count : userIndex, new FitEvent
				{
					SearchFrom = innerEvent.IngressFrameNo,
					SearchTo = innerEvent.EgressFrameNo,
					Suggested = true,
					Inner = true
				});

				FitTogether(args, analysis, results, wholeResult, points, m_Points);
			}

			// Further dips the fits so far missed are offered as suggestions too.
			List<OccultationEventFitResult> undeepenedDips = FindFurtherEvents(args, results, points);
			if (undeepenedDips.Count > 0)
			{
				var fitted = results.Where(x => x.Result.Success).Select(x => x.Result).ToList();
				var taken = args.UserRegions.ToList();
				int userAt = results.FindIndex(x => x.UserAdded);

				foreach (OccultationEventFitResult dip in undeepenedDips)
				{
					// A dip within a user window is left to that window
					if (args.UserRegions.Any(r => dip.IngressFrameNo <= r[1] && dip.EgressFrameNo >= r[0]))
						continue;

					// The window around each dip avoids the other fitted events and every window
					// already taken, user windows included.
					int[] window = RangeAround(dip.IngressFrameNo, dip.EgressFrameNo,
						fitted.Where(x => x != dip), taken);
					FitEvent suggestion = new FitEvent { SearchFrom = window[0], SearchTo = window[1], Suggested = true };
					results.Insert(userAt < 0 ? results.Count : userAt, suggestion);
					// userAt moves along with each insert, so the suggestions keep their order and
					// all stay ahead of the user windows.
					if (userAt >= 0)
						userAt++;

					// The new dip and its window count for the next dips' windows, so suggestions
					// don't overlap one another.
					fitted.Add(dip);
					taken.Add(window);
				}

				FitTogether(args, analysis, results, wholeResult, points, m_Points);
			}

			LiftUserEventsByArv(args, results);

			// With nothing to show, the whole-curve result, failed or not, is kept so its reason
			// reaches the form.
			if (results.Count == 0)
				results.Add(new FitEvent { Result = wholeResult, Points = points });	// Failure(s) are reported inside the form

			analysis.Events = InButtonOrder(results);

			return analysis;
		}
	}
}
