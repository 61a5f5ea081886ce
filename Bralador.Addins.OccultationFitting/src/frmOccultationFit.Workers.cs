/*
 * Handles the background work of the occultation fit form: the fit worker's progress and
 * completion, the Monte Carlo worker that estimates the uncertainty of event times, and helpers
 * that test further dips, show results and fit wide double stars. When a fit completes, it sets
 * m_Events and the current event, then either starts a rerun that was asked for while it was busy
 * or starts automatic Monte Carlo runs. The runs go through a single worker one at a time. An
 * automatic (stoppable) run is stopped through m_MonteCarloStopRequested, and a requested run
 * waits in m_MonteCarloQueued until the completion handler starts it. Each UI handler first checks
 * IsClosed, because a worker can finish after the form is disposed. Double-star fits are cached on
 * each FitEvent and refitted once the result they were computed for is no longer, by reference,
 * the event's result.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.IO.Compression;
using ZedGraph;
using Bralador.Model.Astro;
using Bralador.Model.Config;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;
using Bralador.Model.Image;
using FluxPoint = Bralador.Model.Numerical.FluxPoint;

namespace Bralador.Addins.OccultationFitting
{
    public partial class frmOccultationFit : Form
    {
        /// <summary>
        /// Decides whether a dip found after the first one counts as a further event. A Good
        /// verdict passes at once. Otherwise the dip is tested on a baseline with every located dip
        /// taken out: the short-event test for dips of at most 5 frames, the autoregressive verdict
        /// for longer ones.
        /// </summary>
        private bool PassesFurtherEventTest(FitArgs args, List<OccultationEventFitResult> located, OccultationEventFitResult dip, FluxPoint[] basePoints)
        {
            if (dip.Verdict == OccultationEventVerdict.Good)
                return true;

            // The short-event test on the baseline the fit was run on, with the dips already found taken out
            var points = basePoints;
            // Each located dip is cut out in turn. With none located, the base points are tested
            // unchanged.
            foreach (var other in located)
                points = OccultationEventFinder.ExcludeEvent(points, other);

            // A dip that covers no frames of what is left cannot be tested, so it is rejected.
            var dipFrames = ShortEventTest.EventFrames(points, dip);
            if (dipFrames.Length == 0)
                return false;

            ShortEventTestResult shortEvent;
            // For example, a 4-frame dip goes to the STE test and a 6-frame dip to the ARV test.
            if (dipFrames.Length <= 5)
                shortEvent = ShortEventTestOfDip(args, points, dipFrames);
            else
            {
                var compIndex = ShortEventTestComparisonSlots();
                var comparisons = compIndex.Select(i => m_ComparisonPoints[i]).ToArray();
                // The user's choice of comparisons is passed on only when its length matches the
                // comparison slots; otherwise null goes in its place.
                var used = args.ShortEventTestComparisonsUsed != null && args.ShortEventTestComparisonsUsed.Length == compIndex.Length
                    ? args.ShortEventTestComparisonsUsed : null;

                shortEvent = AutoregressiveVerdict.Run(points, comparisons, dipFrames, used, BackgroundsOf(
                    points, m_TargetBackground), dip, located,
                    percent => m_FitWorker.ReportProgress(percent, "ARV test: checking a further dip..."), ApertureInputsFor(dipFrames));
            }

            // A test that did not complete lets the dip through. A completed test rejects it only
            // on a Noise or Fail verdict.
            return !shortEvent.Completed || (shortEvent.Verdict != ShortEventTestVerdict.Noise && shortEvent.Verdict != ShortEventTestVerdict.Fail);
        }

        /// <summary>
        /// Runs the STE test on one dip, with backgrounds for the target and for each chosen
        /// comparison.
        /// </summary>
        private ShortEventTestResult ShortEventTestOfDip(FitArgs args, FluxPoint[] points, int[] eventFrames)
        {
            var compIndex = ShortEventTestComparisonSlots();
            var comparisons = compIndex.Select(i => m_ComparisonPoints[i]).ToArray();
            var used = args.ShortEventTestComparisonsUsed != null && args.ShortEventTestComparisonsUsed.Length == compIndex.Length
                ? args.ShortEventTestComparisonsUsed : null;
            var targetBackground = BackgroundsOf(points, m_TargetBackground);
            // A comparison slot beyond the end of m_ComparisonBackgrounds gets a null background
            // instead of an index error.
            var comparisonBackgrounds = compIndex.Select(i => BackgroundsOf(m_ComparisonPoints[i],
                i < m_ComparisonBackgrounds.Length ? m_ComparisonBackgrounds[i] : null)).ToArray();

            return ShortEventTest.Run(points, comparisons, args.ShortEventTestRunningAverage, eventFrames, used,
                ShortEventTestBackground.Excess, targetBackground, comparisonBackgrounds,
                percent => m_FitWorker.ReportProgress(percent, "STE test: checking a short dip..."), ApertureInputsFor(eventFrames));
        }

        /// <summary>
        /// Turns a rejected candidate into a failed result whose reason gives the candidate's
        /// frames and SNR, e.g. "SNR 2.31", so the log still says where the best dip was.
        /// </summary>
        private OccultationEventFitResult NoiseOnly(OccultationEventFitResult candidate)
        {
            return new OccultationEventFitResult
            {
                Success = false,
                FailureReason = string.Format(
                    "No event located: the best candidate (frames {0}-{1}, SNR {2:0.00}) can't be told from noise.\r\n" +
                    "Click or drag over the frames of an event to fit it there.\r\n",
                    FormatTestFrame(candidate.IngressFrameNo), FormatTestFrame(candidate.EgressFrameNo), candidate.EventSNR)
            };
        }

        // The same locate the original fit does, unless it was told where the event is
        private OccultationEventFitResult FitOne(FitArgs args, FluxPoint[] points, int? searchFrom, int? searchTo, bool reportProgress)
        {
            // With reportProgress false, no callback is passed, so the locate reports nothing to
            // the worker.
            var progress = reportProgress ? (Action<int>)(p => m_FitWorker.ReportProgress(p, "Locating event...")) : null;

            // The search window is used only when both bounds are given. If either is null, the
            // whole curve is searched.
            var result = searchFrom != null && searchTo != null
                ? OccultationEventFit.LocateWithin(points, searchFrom.Value, searchTo.Value, args.Statistic, progress, requireBaselineEachSide: args.RequireBaselineEachSide)
                : OccultationEventFit.Locate(points, args.Statistic, progress, requireBaselineEachSide: args.RequireBaselineEachSide);

            // The edge model is applied to the located result before it is returned, whether or
            // not a window was given.
            OccultationGradualFit.ApplyEdgeModel(points, result, args.EdgeModel, args.Statistic, physicalParameters: args.Physical);
            return result;
        }

        /// <summary>
        /// Returns a new array in which the points with FrameNo from `from` to `to`, both included,
        /// are rebuilt through WithFlux with their own flux and false; other points are kept as
        /// they are. For example, from=10 and to=12 changes frames 10, 11 and 12.
        /// </summary>
        private static FluxPoint[] LeaveOut(FluxPoint[] points, int from, int to)
        {
            return points.Select(p => p.FrameNo >= from && p.FrameNo <= to
                ? p.WithFlux(p.Flux, false)
                : p).ToArray();
        }

        private void FitWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (IsClosed)
                return;

            SetProgress(e.ProgressPercentage);

            // Status text changes only when the report carries a string, so reports with no
            // message leave the label as it is.
            var status = e.UserState as string;
            if (status != null)
                lblProgressStatus.Text = status;
        }

        private void SetProgress(int percent)
        {
            if (IsClosed)
                return;

            // Clamps into 0..STAR_B_ESTIMATE_TRIALS, with the upper bound counting as finished: at
            // that value the bar is hidden and the status is cleared. For example, -5 becomes 0.
            percent = Math.Max(0, Math.Min(STAR_B_ESTIMATE_TRIALS, percent));
            pbFitProgress.Value = percent;
            pbFitProgress.Visible = percent < STAR_B_ESTIMATE_TRIALS;
            if (percent >= STAR_B_ESTIMATE_TRIALS)
                lblProgressStatus.Text = string.Empty;
        }

        // Both workers can still finish once the form has gone - a Bralador restarted while they were still
        // running - and touching the controls then throws "Cannot access a disposed object"
        private bool IsClosed
        {
            // Checks the inner progress bar control as well as the form, since either one can
            // already be disposed.
            get { return IsDisposed || Disposing || pbFitProgress.ProgressBar == null || pbFitProgress.ProgressBar.IsDisposed; }
        }

        private void FitWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsClosed)
                return;

            SetProgress(STAR_B_ESTIMATE_TRIALS);

            var analysis = (FitAnalysis)e.Result;
            // The new analysis replaces the event list, and any earlier placeholder selection is
            // cleared.
            m_Events = analysis.Events;
            m_Split = analysis.Split;
            m_NoneSelected = null;
            m_FailedEventsDeselected = false;

            // Keeps only the user regions whose start frame matches the SearchFrom of a user-added
            // event. A region whose fit produced no event is dropped.
            m_UserRegions.RemoveAll(r => !m_Events.Any(x => x.UserAdded && x.SearchFrom == r[0]));

            // After a fit at a clicked region, the event from that region is selected. Otherwise
            // the first event is selected.
            var justFound = m_SelectRegionAfterFit == null ? null : m_Events.FirstOrDefault(x => x.UserAdded && x.SearchFrom == m_SelectRegionAfterFit[0]);
            m_Current = justFound ?? m_Events[0];
            // Selection is deferred when no region was just fitted, no rerun is pending, and some
            // event's verdict rests on the tests. In that case the current event becomes the
            // placeholder from WaitingForTests.
            m_SelectionDeferred = justFound == null && !m_RerunPending && m_Events.Any(TestDecides);
            if (m_SelectionDeferred)
                m_Current = m_NoneSelected = WaitingForTests();

            var goodCount = m_Events.Count(x => x.Result.Success);
            // The first matching message wins: a region that gave no event, then all events
            // deleted, then no good event at all.
            if (m_SelectRegionAfterFit != null && (m_Current == null || !m_Current.UserAdded))
                lblProgressStatus.Text = "No event found there.";
            else if (goodCount == 0 && analysis.AllDeleted)
                lblProgressStatus.Text = "All events deleted - click or drag over the frames of an event to fit it there (Fit at Click).";
            else if (goodCount == 0)
                lblProgressStatus.Text = analysis.BestCandidateIsNoise
                    ? "No event located (only noise) - click or drag over the frames of an event to fit it there."
                    : "No event located.";
            // Cleared so that the next fit does not try to select this region again.
            m_SelectRegionAfterFit = null;

            ShowCurrentEvent();

            UpdateEventsPanel();

            if (m_SelectionDeferred)
            {
                // The short-event tests are refreshed at most once per event list: only when no
                // refresh has happened yet, or when the last refresh was for a different list
                // object.
                ZoomToWholeLightCurve();
                // Only once per run of the fit
                if (m_ShortEventTestRefreshes == 0 || !ReferenceEquals(m_ShortEventTestRefreshEvents, m_Events))
                    RefreshShortEventTests(false);
            }

            // While a rerun is pending, report submission and event actions stay disabled. The
            // flag is cleared before RunFit so that the rerun's own completion does not start
            // another one.
            m_Settings.SetSubmitReportButton(!m_RerunPending);
            SetEventActionsEnabled(!m_RerunPending);
            if (m_RerunPending)
            {
                m_RerunPending = false;
                RunFit();
            }
            else
                RunNextAutomaticMonteCarlo();

            UpdateBusyCursor();
        }

        private void ShowCurrentEvent()
        {
            // The Monte Carlo item can start a run only when no blocking run is going and the
            // current fit succeeded with a verdict other than NoDetection.
            SetMonteCarloMenuItem(CurrentMonteCarlo != null, !MonteCarloBlocking && CurrentFit.Success && CurrentFit.Verdict != OccultationEventVerdict.NoDetection);

            if (m_DoubleStarArmed)
                SetDoubleStarArmed(false);

            DisplayResults();
            DrawChart();
            UpdateDoubleStarControls();

            // The chart zooms to the event unless m_KeepChartRange holds the range the user chose.
            if (CurrentFit.Success && !m_KeepChartRange)
                ZoomToEvent();
        }

        // The good events first, then the possible ones - which give way to anything asked for
        private void RunNextAutomaticMonteCarlo()
        {
            // Only events that have no Monte Carlo result yet are picked. Each completion calls
            // this again, so the events are worked through one at a time.
            var next = m_Events.FirstOrDefault(x => x.Result.Success && x.Result.Verdict == OccultationEventVerdict.Good && x.MonteCarlo == null);
            if (next != null)
            {
                RunMonteCarlo(next);
                return;
            }

            // Runs for Possible events are stoppable, so a run the user asks for can pre-empt
            // them.
            next = m_Events.FirstOrDefault(x => x.Result.Success && x.Result.Verdict == OccultationEventVerdict.Possible && x.MonteCarlo == null);
            if (next != null)
                RunMonteCarlo(next, stoppable: true);
        }

        private bool MonteCarloBlocking
        {
            // Only a run the user asked for (not stoppable) blocks anything. An automatic run can
            // be stopped.
            get { return m_MonteCarloWorker.IsBusy && !m_MonteCarloStoppable; }
        }

        // The automatic run has to give way to anything asked for
        private bool MonteCarloInTheWay()
        {
            // When the worker is idle, nothing is in the way.
            if (!m_MonteCarloWorker.IsBusy)
                return false;

            if (!m_MonteCarloStoppable)
                return true;

            // The stop flag is read by the running trials through their cancel callback. Returning
            // false lets the caller go ahead while that run winds down.
            m_MonteCarloStopRequested = true;
            return false;
        }

        private void RunMonteCarlo(FitEvent ev, bool stoppable = false, int trialCount = MONTE_CARLO_TRIAL_COUNT)
        {
            // Nothing is started while a fit is running, or for an event without a successful
            // result.
            if (m_FitWorker.IsBusy || ev == null || ev.Result == null || !ev.Result.Success)
                return;

            if (m_MonteCarloWorker.IsBusy)
            {
                // the automatic run - stop it and run the requested one when it stops
                if (m_MonteCarloStoppable)
                {
                    // Any earlier queued request is replaced by this one. A request made while a
                    // non-stoppable run is busy is dropped.
                    m_MonteCarloQueued = ev;
                    m_MonteCarloQueuedTrials = trialCount;
                    m_MonteCarloStopRequested = true;
                }
                return;
            }

            m_MonteCarloStoppable = stoppable;
            m_MonteCarloStopRequested = false;

            // Only a run the user asked for locks the settings and event actions. Automatic runs
            // leave them usable.
            if (!stoppable)
                SetControlsEnabledForMonteCarloRun(true);
            SetProgress(0);
            // Set before FormatMonteCarloProgress, which reads it and also records ev as
            // m_MonteCarloEvent.
            m_MonteCarloTrialCount = trialCount;
            lblProgressStatus.Text = FormatMonteCarloProgress(ev, 0);

            var args = new MonteCarloArgs { Event = ev, Statistic = SelectedStatistic, TrialCount = trialCount };
            // Called just before RunWorkerAsync, because that is when BackgroundWorker picks up
            // the context on which its progress and completion events are raised.
            EnsureUiSynchronizationContext();
            m_MonteCarloWorker.RunWorkerAsync(args);
            UpdateBusyCursor();

            // With the run now busy on this event, redisplaying drops the error bar from its event
            // times (see FormatEventTime).
            if (ev == m_Current)
                DisplayResults();
        }

        private bool IsRunningMonteCarloOfCurrent
        {
            get
            {
                // m_MonteCarloEvent is set by FormatMonteCarloProgress whenever a run starts or
                // reports progress.
                return m_MonteCarloWorker.IsBusy && m_MonteCarloEvent != null && ReferenceEquals(m_MonteCarloEvent, m_Current);
            }
        }

        // While a run of this event is on, the error bar is not shown at all: the time turns up with it when the result does
        private string FormatEventTime(DateTime time, double errorMs)
        {
            if (!IsRunningMonteCarloOfCurrent)
                return FormatTimeWithError(time, errorMs / 1000);

            return FormatTime(time);
        }

        private string FormatMonteCarloProgress(FitEvent ev, int trial)
        {
            // Records which event the running trials belong to, for IsRunningMonteCarloOfCurrent
            // and later progress reports.
            m_MonteCarloEvent = ev;

            // which event of several - without it the whole run reads as if it belonged to the first of them
            if (m_Events.Count <= 1)
                return string.Format("Running Monte Carlo ({0}/{1})...", trial, m_MonteCarloTrialCount);

            // For example, the second of 3 events at trial 40 of 200 gives "Running Monte Carlo
            // for event 2 (40/200)...".
            return string.Format("Running Monte Carlo for event {0} ({1}/{2})...",
                m_Events.IndexOf(ev) + 1, trial, m_MonteCarloTrialCount);
        }

        private void MonteCarloWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var args = (MonteCarloArgs)e.Argument;
            // Runs on the worker thread. The last lambda is the cancel check, so setting
            // m_MonteCarloStopRequested ends the trials early.
            var monteCarlo = OccultationMonteCarlo.Run(args.Event.Points, args.Event.Result, args.Statistic, args.TrialCount,
                p => m_MonteCarloWorker.ReportProgress(p),
                // Keyed off the event and the count, so each one's uncertainty is drawn the same way on every pass
                OccultationMonteCarlo.SeedFor(args.Event.Points, args.Event.Result, args.TrialCount),
                () => m_MonteCarloStopRequested);
            // The result is paired with its event, so the completion handler updates the right
            // event even if the selection changed meanwhile.
            e.Result = new KeyValuePair<FitEvent, OccultationMonteCarloResult>(args.Event, monteCarlo);
        }

        private void MonteCarloWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Stop asked for - the form settles from its completion event, set by stopping - the progress the run reports
            // up to then draws the busy symbol back over it and hides the control again: the wait reads as over
            if (IsClosed || m_MonteCarloStopRequested)
                return;

            var percent = Math.Max(0, Math.Min(STAR_B_ESTIMATE_TRIALS, e.ProgressPercentage));
            SetProgress(percent);

            // The trial shown is the percentage scaled to the trial count, with integer division
            // rounding down. At half the upper bound, half the trials are shown.
            lblProgressStatus.Text = FormatMonteCarloProgress(m_MonteCarloEvent,
                percent * m_MonteCarloTrialCount / STAR_B_ESTIMATE_TRIALS);
        }

        private void MonteCarloWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (IsClosed)
                return;

            var result = (KeyValuePair<FitEvent, OccultationMonteCarloResult>)e.Result;
            var ev = result.Key;

            // Records whether the finished run was stoppable before the flags are reset for the
            // next one.
            var requested = m_MonteCarloStoppable;
            m_MonteCarloStoppable = false;
            m_MonteCarloStopRequested = false;
            var queued = m_MonteCarloQueued;
            m_MonteCarloQueued = null;
            UpdateBusyCursor();

            // Cancelled before finishing - there is nothing in it for this event
            if (result.Value.Cancelled)
            {
                // If a fit has started, nothing new is started here; the fit's own completion
                // starts automatic runs again.
                if (m_FitWorker.IsBusy)
                    return;

                // A queued request is started only if its event is still in the list.
                if (queued != null && m_Events.Contains(queued))
                    RunMonteCarlo(queued, trialCount: m_MonteCarloQueuedTrials);
                else
                    RunNextAutomaticMonteCarlo();
                return;
            }

            // The result is stored on the event even when a fit has started meanwhile.
            ev.MonteCarlo = result.Value;

            // A fit started meanwhile leaves its progress to that run
            if (m_FitWorker.IsBusy)
                return;

            SetProgress(STAR_B_ESTIMATE_TRIALS);

            if (!ev.MonteCarlo.Success)
                lblProgressStatus.Text = "Monte Carlo failed: " + ev.MonteCarlo.FailureReason;
            else if (ev.MonteCarlo.ImpreciseTiming)
                lblProgressStatus.Text = ev.MonteCarlo.Warning;

            // After a run the user asked for, controls are unlocked. After an automatic one, only
            // the menu item is refreshed.
            if (!requested)
                SetControlsEnabledForMonteCarloRun(false);
            else
                SetMonteCarloMenuItem(CurrentMonteCarlo != null, CurrentFit != null && CurrentFit.Success && CurrentFit.Verdict != OccultationEventVerdict.NoDetection);

            if (ev == m_Current)
                DisplayResults();

            // a run requested while this one was on - run it now (one whose event has since gone away is skipped)
            if (queued != null && m_Events.Contains(queued))
                RunMonteCarlo(queued, trialCount: m_MonteCarloQueuedTrials);
            else if (m_ReloadPending)
            {
                m_ReloadPending = false;
                StartFreshFit();          // a fresh report beat the run - fit its data now
            }
            else if (m_DataChangedPending)
            {
                m_DataChangedPending = false;
                RefitForChangedData();    // the data changed while this run was on - fit again
            }
            else if (m_Events.Contains(ev))
                RunNextAutomaticMonteCarlo();
        }

        private void SetControlsEnabledForMonteCarloRun(bool running)
        {
            m_Settings.SetSettingsEnabled(!running);
            // Fit also stays disabled while m_Hints is set.
            miFit.Enabled = !running && m_Hints == null;
            SetMonteCarloMenuItem(CurrentMonteCarlo != null, !running && CurrentFit != null && CurrentFit.Success && CurrentFit.Verdict != OccultationEventVerdict.NoDetection);
            SetEventActionsEnabled(!running);
        }

        private void DisplayResults()
        {
            // The prediction check and the short-event test are worked out again each time the
            // results are shown.
            UpdateInstrumentalDelayStatus();
            m_PredictionCheck = PredictionCheckOf(m_Current);

            m_ShortEventTest = RunShortEventTest();
            UpdateShortEventTestStatus();
            UpdateEventButtonColours();

            if (!CurrentFit.Success)
            {
                // The placeholder reads "Testing the Events..." while selection is deferred and
                // "No Event Selected" otherwise; a real failed fit reads "No Event Found".
                lblResultsHeader.Text = m_Current == m_NoneSelected && m_NoneSelected != null
                    ? (m_SelectionDeferred ? "Testing the Events..." : "No Event Selected")
                    : "No Event Found";
                lblVerdict.Text = "-";
                lblVerdict.ForeColor = SystemColors.ControlText;
                txtDTime.Text = @"D: -";
                txtRTime.Text = @"R: -";
                lblSnr.Text = @"SNR: -";
                UpdateStarButtons();
                UpdateStarBStatus();
                m_Logs.LogText = FormatEventDetails() + FormatProcessingDetails() + CurrentFit.FailureReason;
                return;
            }

            var userAdded = m_Current != null && m_Current.UserAdded;
            // For example, the second of 3 events, added by the user, reads "User Selection 2 of
            // 3". The suffix " - 2 stars?" is added only when no double star is active and one is
            // suggested.
            lblResultsHeader.Text = (m_Events.Count > 1
                    ? string.Format(userAdded ? "User Selection {0} of {1}" : "Event {0} of {1}", m_Events.IndexOf(m_Current) + 1, m_Events.Count)
                    : userAdded ? "User Selection" : "Event Found")
                + (ActiveDoubleStar != null ? string.Empty : SuggestDoubleStar() ? " - 2 stars?" : string.Empty);
            UpdateStarButtons();

            Color verdictColor;
            string verdictConfidence;
            var verdict = FormatVerdict(out verdictColor, out verdictConfidence);
            lblVerdict.Text = verdict;
            lblVerdict.ForeColor = verdictColor;

            // evTimes feeds the D and R time lines of the log below.
            var evTimes = ComputeEventTimes();

            UpdateEventTimesText();

            lblSnr.Text = @"SNR: " + CurrentFit.EventSNR.ToString("0.00");

            PlaceShortEventTestLabel();

            m_Logs.LogText = FormatEventDetails()
                + FormatProcessingDetails()
                + FormatLocatedBy()
                + FormatDetailLine("Confidence", string.Format("{0} ({1})", verdict, verdictConfidence))
                + FormatDetailLine("SNR (baseline σ)", CurrentFit.EventSNR.ToString("0.00"))
                + FormatDetailLine("SNR (bottom σ)", FormatSnr(CurrentFit.EventSNRBottom))
                + FormatDetailLine("Baseline Flux", CurrentFit.BaselineFlux.ToString("0.0"))
                + FormatDetailLine("Bottom Flux", CurrentFit.BottomFlux.ToString("0.0"))
                + FormatDetailLine("Depth", CurrentFit.EventDepth.ToString("0.0"))
                + FormatDetailLine("Baseline Sigma", CurrentFit.SigmaBaseline.ToString("0.00"))
                + FormatDetailLine("Bottom Sigma", CurrentFit.SigmaBottom.ToString("0.00"))
                + "\r\n"
                + FormatDetailLine("F-statistic", CurrentFit.FStatistic.ToString("0.0"))
                + FormatDetailLine("X² (model)", CurrentFit.ReducedChiSquareModel.ToString("0.000"))
                + FormatDetailLine("X² (flat)", CurrentFit.ReducedChiSquareFlat.ToString("0.000"))
                + "\r\n"
                + FormatDetailLine("D frame", FormatFramePosition(DFrame))
                + FormatDetailLine("R frame", FormatFramePosition(RFrame))
                + FormatDetailLine("D/R level", string.Format("{0:0.0}% ({1})", 100 * CurrentFit.CrossingLevel, FormatEdgeModel(CurrentFit.EdgeModel)))
                + FormatDetailLine("  at flux", CrossingFlux(CurrentFit).ToString("0.0"))
                + FormatCrossingLevels(CurrentFit)
                + FormatGradualDetails()
                + FormatLimbCoverageNote()
                + FormatDetailLine("D Time (UT)", FormatEventTime(evTimes.DTime, evTimes.DErrorMs))
                + FormatDetailLine("R Time (UT)", FormatEventTime(evTimes.RTime, evTimes.RErrorMs))
                + FormatEdgeGaps()
                + FormatDetailLine("D best fit", FormatTime(evTimes.DTimeBestFit))
                + FormatDetailLine("R best fit", FormatTime(evTimes.RTimeBestFit))
                + FormatShortEventTestDetails()
                + FormatPredictionCheckDetails()
                + FormatDoubleStarDetails()
                + FormatMonteCarloDetails();
        }

        /// <summary>
        /// Returns the event's cached double-star fit. It runs the fit again when there is none, or
        /// when the cached fit was not placed by the user and was made for a different result
        /// object. A refit leaves DoubleStarActive false, and events without their own points use
        /// m_Points.
        /// </summary>
        private DoubleStarFitResult DoubleStarOf(FitEvent ev)
        {
            if (ev == null || ev.Result == null)
                return null;

            if (ev.DoubleStar == null || (!ev.DoubleStar.UserPlaced && !ReferenceEquals(ev.DoubleStarFor, ev.Result)))
            {
                ev.DoubleStar = DoubleStarFit.Run(ev.Points ?? m_Points, ev.Result);
                ev.DoubleStarFor = ev.Result;
                ev.DoubleStarActive = false;
            }

            return ev.DoubleStar;
        }

        /// <summary>
        /// Caches the event's wide fit. Unlike DoubleStarOf, this cache has no user-placed
        /// exception: any change of result object triggers a refit.
        /// </summary>
        private DoubleStarFitResult WideOf(FitEvent ev)
        {
            if (ev == null || ev.Result == null)
                return null;

            // Refitted in full when the fit it was judged against is no longer the result's
            if (ev.WideFit == null || !ReferenceEquals(ev.WideFitFor, ev.Result))
            {
                ev.WideFit = WideDoubleStar.Fit(ev.Points ?? m_Points, ev.Result, SelectedStatistic, userAsked: false);
                ev.WideFitFor = ev.Result;
            }

            return ev.WideFit;
        }

        private bool SuggestDoubleStar()
        {
            return SuggestedDoubleStar() != null;
        }

        private DoubleStarFitResult SuggestedDoubleStar()
        {
            // A suggestion is made only for a successful Good current event that has no active
            // double star.
            if (m_Current == null || CurrentFit == null || !CurrentFit.Success
                || CurrentFit.Verdict != OccultationEventVerdict.Good || m_Current.DoubleStarActive)
                return null;

            // The searched fit is considered only at an SNR of 3 or more, and a user-placed one
            // never counts. For example, an SNR of 2.5 goes straight to the wide fit.
            if (CurrentFit.EventSNR >= 3)
            {
                var searched = DoubleStarOf(m_Current);
                if (searched != null && searched.Found && !searched.UserPlaced)
                    return searched;
            }

            var ds = WideOf(m_Current);
            // A wide fit is suggested only when it was found and IsObvious accepts it.
            return ds != null && ds.Found && WideDoubleStar.IsObvious(ds.Wide) ? ds : null;
        }

        private DoubleStarFitResult ActiveDoubleStar
        {
            // This is null unless the current event has an active double star that was found.
            get { return m_Current == null || !m_Current.DoubleStarActive || m_Current.DoubleStar == null || !m_Current.DoubleStar.Found ? null : m_Current.DoubleStar; }
        }

        private DoubleStarFitResult ActiveWide
        {
            get
            {
                var ds = ActiveDoubleStar;
                // A usable wide pair needs the TwoDips pattern and both a main and a companion
                // fit.
                return ds != null && ds.Pattern == DoubleStarPattern.TwoDips && ds.Wide != null && ds.Wide.Main != null && ds.Wide.Companion != null
                    ? ds
                    : null;
            }
        }

        private static OccultationEventFitResult WideStarFit(DoubleStarFitResult ds, bool main)
        {
            // With main true, this returns whichever dip has the later D position, or Companion on
            // a tie; with main false, it returns the other. For example, Main.D 100 and
            // Companion.D 140 with main true return Companion.
            return (ds.Wide.Main.DPosition <= ds.Wide.Companion.DPosition) == main ? ds.Wide.Companion : ds.Wide.Main;
        }

        /// <summary>
        /// Lets the user choose the companion dip of the active wide pair, either by dragging over
        /// fromPoint..toPoint or by clicking at clickPoint.
        /// </summary>
        private void ReplaceWideCompanion(int fromPoint, int toPoint, int? clickPoint)
        {
            var ds = ActiveWide;
            if (ds == null || !CanAddEvent())
                return;

            var baseline = m_Current.Points ?? m_Points;
            var mainFit = ds.Wide.Main;
            int mainFrom, mainTo;
            // mainFrom..mainTo is the span of the main dip. A click inside it and an overlapping
            // new dip are both judged against it.
            OccultationEventFinder.GetExclusionRange(baseline, mainFit, out mainFrom, out mainTo);

            if (clickPoint != null && clickPoint.Value >= mainFrom && clickPoint.Value <= mainTo)
            {
                // Clicking the window lands on the dip that is already here - its star (also reachable from the
                // star buttons), not an error message
                SelectStar(WideStarFit(ds, true) == mainFit);
                return;
            }

            // The main dip is cut out so the search cannot find it again.
            var rest = OccultationEventFinder.ExcludeEvent(baseline, mainFit);
            var edited = WithWaitCursor(() => clickPoint == null
                ? OccultationEventFit.LocateWithin(rest, fromPoint, toPoint, SelectedStatistic, null)
                : OccultationEventFit.LocateContaining(rest, clickPoint.Value, SelectedStatistic, null));

            const string noDip = "No dip found there for the other star.";
            if (edited == null || !edited.Success)
            {
                lblProgressStatus.Text = noDip;
                return;
            }
            // A NoDetection verdict is rejected only for a click. A dragged range is accepted as
            // fitted.
            if (clickPoint != null && edited.Verdict == OccultationEventVerdict.NoDetection)
            {
                lblProgressStatus.Text = string.Format("No significant dip at frame {0} - drag over the frames of the other star's dip.", clickPoint.Value);
                return;
            }
            // The frame spans overlap, for example main 100-110 and chosen 108-115, so the choice
            // is refused.
            if (edited.IngressFrameNo <= mainTo && edited.EgressFrameNo >= mainFrom)
            {
                lblProgressStatus.Text = "That is the main dip - choose the other star's dip away from it.";
                return;
            }

            var withPair = WideDoubleStar.WithCompanion(baseline, CurrentFit, ds.Wide, edited);
            var ds2 = WideDoubleStar.ToDoubleStarFit(withPair, CurrentFit);
            if (!ds2.Found)
            {
                lblProgressStatus.Text = "Not fitted as a double star: " + ds2.Reason + ".";
                return;
            }

            m_Current.DoubleStar = ds2;
            // Tying the fit to CurrentFit by reference means DoubleStarOf keeps it until the
            // event's result changes.
            m_Current.DoubleStarFor = CurrentFit;
            m_Current.DoubleStarActive = true;
            ShowDoubleStar();
            SelectStar(WideStarFit(ds2, true) != ds2.Wide.Main);
            // The frames shown are whole frames inside the dip: the D position rounded up and the
            // R position rounded down. For example, 101.4 to 107.8 shows as 102-107.
            lblProgressStatus.Text = string.Format("The other star's dip: your choice, frames {0:0}-{1:0} - see the Fit Log.",
                Math.Ceiling(ToFrame(edited.DPosition)), Math.Floor(ToFrame(edited.RPosition)));
        }
    }
}
