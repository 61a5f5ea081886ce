/*
 * Checks fitted events against the occultation prediction, builds the fit tab's report lines,
 * reacts when the host's light curve data changes, and runs each event's STE or ARV test.
 * PredictionCheckOf caches a PredictionCheck on the event together with the fit result and
 * prediction it came from. UpdateData takes new points only when processing and point count match,
 * reloads comparisons and backgrounds, then refits or defers the refit while a Monte Carlo is in
 * the way. RefreshShortEventTests runs the tests of the whole event list on a thread pool worker
 * and counts outstanding runs in m_ShortEventTestRefreshes. Results are written back on the UI
 * thread only if the event list and settings key are still the ones the run started with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Threading;
using Bralador.Model.Numerical;
using Bralador.SDK;
using System.Drawing;
using Bralador.Model.Helpers;

namespace Bralador.Addins.OccultationFitting
{
    public partial class frmOccultationFit : Form
    {
        /// <summary>The verdict shown on a test row, noting when the prediction's duration or time shows it differently.</summary>
        private static string ShownVerdictName(ShortEventTestResult test, PredictionCheck check)
        {
            // The " shown as " suffix is added only when Shown maps the verdict to a different
            // one, and the suffix carries that changed verdict.
            var stated = PredictionCheck.Shown(check, test.Verdict);
            return stated == test.Verdict ? test.VerdictName : test.VerdictName + " shown as " + stated;
        }

        /// <summary>
        /// Confirmed is green, Probable navy and Possible orange. Every other verdict value falls
        /// to the default and is drawn red.
        /// </summary>
        private static Color VerdictColour(ShortEventTestVerdict verdict)
        {
            switch (verdict)
            {
                case ShortEventTestVerdict.EventConfirmed: return Color.Green;
                case ShortEventTestVerdict.EventProbable: return Color.Navy;
                case ShortEventTestVerdict.EventPossible: return VERDICT_ORANGE;
                default: return Color.Red;
            }
        }

        /// <summary>The prediction check against a fit, kept on the event until its fit or the prediction changes.</summary>
        private PredictionCheck PredictionCheckOf(FitEvent ev)
        {
            // No check is made without a successful fit and a prediction, or when the edge model
            // is anything but Gradual, so callers must handle a null result.
            if (ev == null || ev.Result == null || !ev.Result.Success || m_Prediction == null
                || m_Settings.EdgeModel != EdgeModelChoice.Gradual) return null;
            // Staleness is judged by reference: a new fit result object or a new prediction object
            // forces a recompute, but a change made inside the same objects does not.
            if (ev.PredictionCheck == null || ev.PredictionCheckFit != ev.Result
                || ev.PredictionCheckPrediction != m_Prediction)
            {
                var ei = ForEvent(ev, () => ComputeEventTimes());

                // The best-fit D and R times give the duration when both are set. Otherwise it
                // falls back to the fitted positions, e.g. D at 100.0, R at 104.5 and 0.04 s per
                // point give 4.5 × 0.04 = 0.18 s.
                double duration = (ei.DTimeBestFit != DateTime.MinValue && ei.RTimeBestFit != DateTime.MinValue)
                    ? (ei.RTimeBestFit - ei.DTimeBestFit).TotalSeconds
                    : (ev.Result.RPosition - ev.Result.DPosition) * GetPhysicalParameters().SecondsPerPoint;
                // The fit and prediction used are stored beside the check so that the test above
                // can tell when it must be run again.
                ev.PredictionCheck = PredictionCheck.Run(m_Prediction, duration, ei.DTimeBestFit, ei.RTimeBestFit);
                ev.PredictionCheckFit = ev.Result;
                ev.PredictionCheckPrediction = m_Prediction;
            }
            return ev.PredictionCheck;
        }

        /// <summary>The two checks' own lines, shown on the fit tab.</summary>
        private string FormatPredictionCheckDetails()
        {
            // This reads the stored m_PredictionCheck, not PredictionCheckOf, so it reports the
            // check last set for the shown event. The result is empty when there is no check or
            // when neither part was checked.
            var check = m_PredictionCheck;
            if (check == null || (!check.DurationChecked && !check.TimeChecked)) return string.Empty;
            var report = "\r\n--- Prediction Checks ---\r\n";

            if (check.DurationChecked)
            {
                // The diameter's ± uncertainty is appended only when it is given and above zero.
                report += FormatDetailLine("Duration", string.Format("{0:0.00} s, {1:0.00}x the predicted maximum of {2:0.00} s",
                    check.DurationSec, check.ChordRatio, check.MaxDurationSec))
                    + string.Format("  a {0:0.0} km chord through a {1:0.0} km body{2}\r\n", check.ChordKm, check.DiameterKm,
                        check.DiameterUncertaintyKm.HasValue && check.DiameterUncertaintyKm.Value > 0
                            ? string.Format(" (± {0:0.0} km)", check.DiameterUncertaintyKm.Value) : string.Empty);
                // TooLongChord is tested first, so a chord that sets both flags is reported as
                // Doubtful. The 2x and 1.5x in the text are literals formatted in, not values read
                // from the check.
                if (check.TooLongChord)
                    report += string.Format("  Doubtful: over {0:0}x the diameter - too long even\r\n  for a very elongated body\r\n",
                        2.0);
                else if (check.LongChord)
                    report += string.Format("  over {0:0.0}x the diameter: a very elongated body\r\n  would be needed - a Probable is shown as Possible\r\n",
                        1.5);
                else report += "  fits within the predicted maximum\r\n";
            }
            else report += FormatDetailLine("Duration", "not checked - the prediction has no diameter or speed");

            // The window printed is three times the time error either side, e.g. a 2.5 s error
            // shows "± 7.5 s (3x the uncertainty in time of 2.5 s)". When time is not checked, a
            // prediction with a positive shadow speed is reported as lacking frame times.
            if (check.TimeChecked)
            {
                report += FormatDetailLine("Time", string.Format("{0:HH:mm:ss} UT, {1} the shadow's time on\r\n  the Earth",
                    check.EventMidUtc, check.OutsideWindow ? "OUTSIDE" : "within"))
                    + string.Format("  {0:HH:mm:ss} - {1:HH:mm:ss} UT, ± {2:0.0} s ({3:0}x the\r\n  uncertainty in time of {4:0.0} s)\r\n",
                        check.ShadowOnEarthFrom, check.ShadowOnEarthTo, 3.0 * check.TimeErrorSec,
                        3.0, check.TimeErrorSec);
                // The Fail line is added only when the event's middle time falls outside the
                // shadow's time on the Earth.
                if (check.OutsideWindow) report += string.Format("  Fail: {0} outside it - it cannot be the\r\n  predicted occultation\r\n",
                    FormatSecondsOutside(check.OutsideBySec));
            }
            else report += FormatDetailLine("Time", "not checked - " + (m_Prediction.ShadowSpeedEarthRadiiPerHour > 0
                ? "no frame times" : "the prediction has no motion"));
            return report;
        }

        /// <summary>Minutes and seconds shown from two minutes on.</summary>
        private static string FormatSecondsOutside(double seconds)
        {
            // From 120 s on the value is split into whole minutes and remaining seconds, e.g.
            // 185.3 gives floor(3.09) = 3 min and 5.3 rounded to "5 s". Below that, 95.27 shows as
            // "95.3 s".
            return seconds >= 120 ? string.Format("{0:0} min {1:0} s", Math.Floor(seconds / 60f), seconds % 60)
                : string.Format("{0:0.0} s", seconds);
        }

        /// <summary>"shown as ..." on a test whose verdict the prediction's duration or time check showed differently.</summary>
        private string FormatPredictionNoteOnTest(ShortEventTestResult test)
        {
            // No note is shown while there is no check or before the test has completed.
            if (m_PredictionCheck == null || !test.Completed) return string.Empty;
            var stated = PredictionCheck.Shown(m_PredictionCheck, test.Verdict);
            // The note quotes the check's Reason and points the reader to the Prediction Checks
            // section.
            return stated == test.Verdict ? string.Empty
                : string.Format("  shown as {0}: {1}\r\n  (see Prediction Checks)\r\n", stated, m_PredictionCheck.Reason);
        }

        /// <summary>The shadow's time on the Earth and the prediction's time error.</summary>
        private string FormatShadowOnEarth()
        {
            // A prediction without shadow motion has no time on the Earth to show, so nothing is
            // added.
            if (m_Prediction.ShadowSpeedEarthRadiiPerHour <= 0) return string.Empty;
            DateTime from, to;
            m_Prediction.GetShadowOnEarth(out from, out to);
            // Equal from and to times are reported as a path that misses the Earth. The time error
            // reads "not given" unless the prediction has errors.
            return FormatDetailLine("  on the Earth", from == to ? "the path misses the Earth"
                    : string.Format("{0:HH:mm:ss} - {1:HH:mm:ss} UT", from, to)) +
                FormatDetailLine("  time error", m_Prediction.HasErrors
                    ? string.Format("± {0:0.0} s", m_Prediction.TimeErrorSec) : "not given");
        }
        
        /// <summary>The absolute flux the timing was read at - from the event's gradual fit, which determines the timing whatever its drop's shape.</summary>
        private static double CrossingFlux(OccultationEventFitResult fit)
        {
            // When no gradual fit is chosen, the event fit's own baseline and bottom are used
            // instead.
            var gradual = OccultationGradualFit.ChosenFit(fit);
            var baseline = gradual != null ? gradual.BaselineFlux : fit.BaselineFlux;
            var bottom = gradual != null ? gradual.BottomFlux : fit.BottomFlux;
            // Linear interpolation between bottom and baseline, e.g. bottom 200, baseline 1000 and
            // crossing level 0.5 give 200 + 0.5 × 800 = 600.
            return bottom + fit.CrossingLevel * (baseline - bottom);
        }

        /// <summary>The absolute levels a gradual fit's timing was read at.</summary>
        private static string FormatCrossingLevels(OccultationEventFitResult fit)
        {
            // Without a chosen gradual fit there are no crossing levels to show.
            var gradual = OccultationGradualFit.ChosenFit(fit);
            if (gradual == null) return string.Empty;
            return FormatDetailLine("  baseline", gradual.BaselineFlux.ToString("0.0")) +
                   FormatDetailLine("  bottom", gradual.BottomFlux.ToString("0.0"));
        }

        /// <summary>How the shown event was located - the Autofinder or the user: its shape and the frames searched.</summary>
        private string FormatLocatedBy()
        {
            // There are three cases. An Autofinder-suggested event with a search range reads as
            // inner or further. A user-added event takes its origin text from m_UserRegionOrigins,
            // keyed by its search start. Anything else reads as plain Autofinder. Search points
            // are shown as frames through FrameOfPoint.
            var shape = FormatEdgeModelName(CurrentFit.EdgeModel);
            if (m_Current != null && m_Current.Suggested && m_Current.SearchFrom.HasValue)
                return FormatDetailLine("Located", string.Format(m_Current.Inner
                        ? "TOTA Autofinder, a short event inside the main event - an alternative to it ({0})"
                        : "TOTA Autofinder, a further event ({0})", shape)) +
                    string.Format("  searched in frames {0:0}-{1:0}\r\n", FrameOfPoint(m_Current.SearchFrom.Value),
                        FrameOfPoint(m_Current.SearchTo.Value)) + "\r\n";

            // A missing current event, one not added by the user, or one without a search range
            // falls here.
            if (m_Current == null || !m_Current.UserAdded || !m_Current.SearchFrom.HasValue)
                return FormatDetailLine("Located", string.Format("TOTA Autofinder ({0})", shape)) + "\r\n";

            string origin;
            // A search start with no recorded origin gets the generic "pointed out by the user"
            // text.
            if (!m_UserRegionOrigins.TryGetValue(m_Current.SearchFrom.Value, out origin))
                origin = "pointed out by the user";
            return FormatDetailLine("Located", string.Format("{0} ({1})", origin, shape)) +
                   string.Format("  searched in frames {0:0}-{1:0}\r\n", FrameOfPoint(m_Current.SearchFrom.Value),
                       FrameOfPoint(m_Current.SearchTo.Value)) + "\r\n";
        }

        internal void UpdateData(ILightCurveDataProvider dataProvider)
        {
            int occultedStarIndex;
            // The occulted star's index comes back through the out parameter together with its
            // points.
            var points = dataProvider.GetOccultedStarFluxPoints(out occultedStarIndex);
            var processing = dataProvider.GetLightCurveProcessing();

            // A bin or normalisation change means a different set of flux points, which this fit's event boundaries and settings are not valid for.
            if (points == null || !IsSameProcessing(processing) || points.Length != m_Points.Length)
            {
                // The fit keeps its old points and processing. Only the status line tells the
                // user.
                lblProgressStatus.Text = "The light curve's binning or normalisation has changed - close and open the fit again for its new data points.";
                return;
            }

            m_Points = points;
            m_Processing = processing;
            // The integrated series is rebuilt only when the fit already uses one.
            if (m_Series != null)
                m_Series = IntegratedFluxSeries.FromProcessing(points, processing);
            // A comparison star without points gets an empty array, so the positions stay aligned
            // with m_ComparisonObjectIndexes, which ShortEventTestComparisonSlots indexes by the
            // same position.
            m_ComparisonPoints = m_ComparisonObjectIndexes.Select(i => dataProvider.GetObjectFluxPoints(i) ?? new FluxPoint[0]).ToArray();
            m_OccultedStarObjectIndex = occultedStarIndex;
            // This must follow the update of m_OccultedStarObjectIndex, because LoadBackgrounds
            // reads the target's background through it.
            LoadBackgrounds(dataProvider);
            ApplyTiming();
            UpdateFitInTimeMenu();

            // While the Monte Carlo is in the way, the refit is only flagged as owed through
            // m_DataChangedPending.
            if (MonteCarloInTheWay())
            {
                m_DataChangedPending = true;
                lblProgressStatus.Text = "The light curve's data points changed - refitting when the Monte Carlo finishes...";
                return;
            }
            RefitForChangedData();
        }

        private bool IsSameProcessing(LightCurveProcessing processing)
        {
            // Two null processings count as the same, while one null and one set count as
            // different.
            if (m_Processing == null || processing == null) return m_Processing == null && processing == null;
            if (processing.IsBinned != m_Processing.IsBinned) return false;
            // Bin size, first bin start and bin start frames are compared only when the data is
            // binned.
            if (processing.IsBinned && (processing.Binning != m_Processing.Binning
                || processing.FirstBinStartFrame != m_Processing.FirstBinStartFrame
                || !SameFrames(processing.BinStartFrames, m_Processing.BinStartFrames))) return false;
            if (processing.IsNormalised != m_Processing.IsNormalised) return false;
            // Normalisation star and method are compared only when the data is normalised.
            return !processing.IsNormalised || (processing.NormalisationObjectIndex == m_Processing.NormalisationObjectIndex
                && processing.NormalisationMethod == m_Processing.NormalisationMethod);
        }

        private static bool SameFrames(int[] a, int[] b)
        {
            // Two null arrays are equal, and a null array never equals a non-null one.
            if (a == null || b == null) return a == null && b == null;
            return a.Length == b.Length && a.SequenceEqual(b);
        }

        /// <summary>Redraws and refits after the data points have changed.</summary>
        private void RefitForChangedData()
        {
            // An event the user located is selected again in its own search region.
            if (m_Current != null && m_Current.UserAdded && m_Current.SearchFrom.HasValue)
                m_SelectRegionAfterFit = new[] { m_Current.SearchFrom.Value, m_Current.SearchTo.Value };

            // The chart is drawn with the new points before the fit runs on them.
            DrawChart();
            RunFit();
        }

        private void LoadBackgrounds(ILightCurveDataProvider dataProvider)
        {
            // Backgrounds are held per comparison index in the same order as m_ComparisonPoints,
            // and any entry may be null.
            m_TargetBackground = dataProvider.GetObjectBackgroundPoints(m_OccultedStarObjectIndex);
            m_ComparisonBackgrounds = m_ComparisonObjectIndexes.Select(i => dataProvider.GetObjectBackgroundPoints(i)).ToArray();
        }

        /// <summary>The background value at each flux point, or null where the star has none recorded.</summary>
        private static double[] BackgroundsOf(FluxPoint[] points, FluxPoint[] background)
        {
            // Background values are matched to flux points by frame number, not by position.
            if (points == null || background == null) return null;
            var byFrame = new Dictionary<int, double>();
            // Where a frame appears twice in the background, the later value wins.
            foreach (var p in background) byFrame[p.FrameNo] = p.Flux;
            var result = new double[points.Length];
            for (int i = 0; i < points.Length; i++)
            {
                double value;
                // All or nothing: for points at frames 10, 11 and 12 and background at frames 10
                // and 12, the result is null.
                if (!byFrame.TryGetValue(points[i].FrameNo, out value)) return null;
                result[i] = value;
            }
            return result;
        }

        /// <summary>
        /// Collects up to three comparison stars in object order, skipping the occulted star and
        /// any without points. The names and object indexes are parallel arrays to the returned
        /// point sets.
        /// </summary>
        private static FluxPoint[][] LoadComparisonStars(ILightCurveDataProvider dataProvider, int occultedStarIndex,
            out string[] names, out int[] objectIndexes)
        {
            var allNames = dataProvider.GetObjectNames() ?? new string[0];
            var points = new List<FluxPoint[]>();
            var nameList = new List<string>();
            var indexList = new List<int>();
            for (int i = 0; i < allNames.Length && points.Count < 3; i++)
            {
                if (i == occultedStarIndex) continue;
                var pts = dataProvider.GetObjectFluxPoints(i);
                if (pts == null || pts.Length == 0) continue;
                points.Add(pts);
                nameList.Add(allNames[i]);
                indexList.Add(i);
            }
            names = nameList.ToArray();
            objectIndexes = indexList.ToArray();
            return points.ToArray();
        }
        
        /// <summary>Every comparison star a test may use - all but the normalising star.</summary>
        private int[] ShortEventTestComparisonSlots()
        {
            // Slots are positions in m_ComparisonPoints, not object indexes. For example,
            // comparison objects {1, 2, 4} with normalising object 2 give slots {0, 2}.
            return Enumerable.Range(0, m_ComparisonPoints.Length).Where(i => m_ComparisonObjectIndexes[i] != m_NormalisationObjectIndex).ToArray();
        }
        
        /// <summary>
        /// Gives each comparison star its 0.2-5x rule default and its tooltip, once - and never again,
        /// so the user's control of the comparisons stars tests are kept.
        /// </summary>
        private void SetUpComparisonChoice()
        {
            // The flag is set before any work is done, so later calls leave the user's ticks
            // alone.
            if (m_ComparisonChoiceSet) return;
            m_ComparisonChoiceSet = true;

            var slots = ShortEventTestComparisonSlots();
            var indexes = new int[slots.Length];
            var ticked = new bool[slots.Length];
            var tips = new string[slots.Length];
            for (int j = 0; j < slots.Length; j++)
            {
                int slot = slots[j];
                // The default tick follows the brightness ratio of the comparison to the target
                // and ShortEventTest.IsUsableBrightness.
                var ratio = ShortEventTest.BrightnessRatio(m_Points, m_ComparisonPoints[slot]);
                bool usable = ShortEventTest.IsUsableBrightness(ratio);
                // The settings receive each comparison's object index plus one.
                indexes[j] = m_ComparisonObjectIndexes[slot] + 1;
                ticked[j] = usable;
                tips[j] = string.Format("{0}: {1:0.00}x the target's brightness - {2} the 0.2-5x rule.\n" +
                    "Used: a drop of its own as unlikely as the event's, or one at\n" +
                    "the event's frames, makes the event Doubtful. Tick or untick\n" +
                    "to override the rule.", m_ComparisonNames[slot], ratio, usable ? "used by" : "outside");
            }
            m_Settings.SetShortEventTestComparisons(indexes, ticked, tips);
        }
        
        /// <summary>The shown fit's test - run in the background and cached against the settings.</summary>
        private ShortEventTestResult RunShortEventTest()
        {
            // A test exists only for a successfully fitted shown event.
            if (CurrentFit == null || !CurrentFit.Success) return null;

            SetUpComparisonChoice();
            m_ShortEventTestComparisonNames = ShortEventTestComparisonSlots().Select(i => m_ComparisonNames[i]).ToArray();

            var run = m_Settings.ShortEventTestRunningAverage;
            var ticked = m_Settings.ShortEventTestComparisonsTicked;
            // The key ties the cached result to the running average and the comparison ticks it
            // was run with.
            var key = ShortEventTestSettingsKey(run, ticked);
            // The cached test is returned when its key matches, or while a refresh is running and
            // the event has an earlier result, which stays on show until the refresh finishes.
            if (m_Current.ShortEventTestKey == key || (m_ShortEventTestRefreshes > 0 && m_Current.ShortEventTestKey != null))
            {
                // A finished refresh still owes a test to an event fitted afterwards.
                if (m_ShortEventTestRefreshes == 0 && !ReferenceEquals(m_ShortEventTestRefreshEvents, m_Events)
                    && m_Events.Any(x => x.ShortEventTestKey == null)) RefreshShortEventTests(false);
                return m_Current.ShortEventTest;
            }
            // A refresh starts unless one is already running for this same event list. Null tells
            // the caller the test is still pending.
            if (m_ShortEventTestRefreshes == 0 || !ReferenceEquals(m_ShortEventTestRefreshEvents, m_Events))
                RefreshShortEventTests(false);
            return null;
        }

        private bool ShortEventTestPending
        {
            // Pending means the shown event has a successful fit but no test has been stored for
            // it yet.
            get { return m_Current != null && CurrentFit != null && CurrentFit.Success && m_Current.ShortEventTestKey == null; }
        }

        /// <summary>Which test should now be run - the STE, when the event is too short for its drops and shapes to separate, or the ARV.</summary>
        private string PendingTestName()
        {
            return TestNeededFor(m_Current);
        }

        /// <summary>Which test an event needs - the STE, when it is too short for its drops and shapes to separate, or the ARV. The ARV of a Confirmed event does not run until it is asked for.</summary>
        private string TestNeededFor(FitEvent ev)
        {
            if (ev == null || ev.Result == null || !ev.Result.Success) return null;
            // The frame count inside the event chooses the test: 4 event points give the STE and 6
            // give the ARV.
            if (ShortEventTest.EventFrames(ev.Points ?? m_Points, ev.Result).Length <= 5) return "STE";
            // A longer Confirmed event gets no test unless the ARV has been requested for it.
            return ev.Result.Verdict == OccultationEventVerdict.EventConfirmed && !ev.ArvRequested ? null : "ARV";
        }

        /// <summary>Whether a test actually decides this event - an ARV never overrules a Confirmed.</summary>
        private bool TestDecides(FitEvent ev)
        {
            var needed = TestNeededFor(ev);
            // && binds tighter than ||, so an STE always decides, while an ARV decides only for an
            // event that is not Confirmed.
            return needed == "STE" || needed == "ARV" && ev.Result.Verdict != OccultationEventVerdict.EventConfirmed;
        }

        private string ShortEventTestSettingsKey(int runningAverage, bool[] ticked)
        {
            // The key is the running average, a colon and one digit per slot, e.g. average 3 with
            // ticks {true, false, true} gives "3:101".
            int slots = ShortEventTestComparisonSlots().Length;
            // Ticks that are missing or of the wrong length are replaced by the rule's defaults,
            // so they produce the same key as an untouched default choice.
            var choice = ticked != null && ticked.Length == slots ? ticked : RuleComparisonTicks();
            return runningAverage + ":" + string.Join("", choice.Select(x => x ? "1" : "0"));
        }

        private bool[] RuleComparisonTicks()
        {
            // These are the same defaults that SetUpComparisonChoice first gives each slot.
            return ShortEventTestComparisonSlots().Select(slot =>
                ShortEventTest.IsUsableBrightness(ShortEventTest.BrightnessRatio(m_Points, m_ComparisonPoints[slot]))).ToArray();
        }

        private ShortEventTestResult ShortEventTestOf(FitEvent ev, int runningAverage, bool[] ticked, IList<FitEvent> events, Action<int> reportProgress = null)
        {
            if (ev == null || ev.Result == null || !ev.Result.Success) return null;
            var points = ev.Points ?? m_Points; // the event's own light curve - after a rebin, different boundaries than the series'
            var eventPoints = ShortEventTest.EventFrames(points, ev.Result);
            bool autoregressive = eventPoints.Length > 5;      // longer events get the autoregressive test, short ones the STE
            if (autoregressive && ev.Result.Verdict == OccultationEventVerdict.EventConfirmed && !ev.ArvRequested) return null; // not asked for

            var slots = ShortEventTestComparisonSlots();
            var comparisons = slots.Select(i => m_ComparisonPoints[i]).ToArray();
            // A tick array that does not match the slot count is dropped, and null is passed on in
            // its place.
            var ticks = ticked != null && ticked.Length == slots.Length ? ticked : null;

            // The target's backgrounds are null when any event frame lacks one.
            var backgrounds = BackgroundsOf(points, m_TargetBackground);
            if (autoregressive)
            {
                // Every other successful fit of the series, and the short event nested inside this one.
                var others = events != null
                    ? events.Where(x => !ReferenceEquals(x, ev) && x.Result != null && x.Result.Success).Select(x => x.Result).ToList()
                    : new List<OccultationEventFitResult>();
                // The inner event is looked for only when this event is not itself inner. It is
                // the first successful inner event nested in this one.
                var inner = events != null && !ev.Inner
                    ? events.FirstOrDefault(x => !ReferenceEquals(x, ev) && x.Inner && x.Result != null && x.Result.Success && Nested(ev, x))
                    : null;
                // The inner event's frames come from its own points when it has them.
                var innerPoints = inner != null ? ShortEventTest.EventFrames(inner.Points ?? m_Points, inner.Result) : null;
                return AutoregressiveVerdict.Run(points, comparisons, eventPoints, ticks, backgrounds, ev.Result, others, reportProgress, ApertureInputsFor(eventPoints), innerPoints);
            }

            // A slot beyond the loaded background arrays gets a null background. The running
            // average is used only by this STE path.
            var comparisonBackgrounds = slots.Select(i => BackgroundsOf(m_ComparisonPoints[i],
                i < m_ComparisonBackgrounds.Length ? m_ComparisonBackgrounds[i] : null)).ToArray();
            return ShortEventTest.Run(points, comparisons, runningAverage, eventPoints, ticks, ShortEventTestBackground.Both, backgrounds, comparisonBackgrounds, reportProgress,
                ApertureInputsFor(eventPoints));
        }

        /// <summary>The apertures of the target and of every other star around the event, the target's fixed bright pixels, and the binning. Null where the target has no apertures there.</summary>
        private ApertureCheckInput ApertureInputsFor(int[] eventPoints)
        {
            // No event points means no aperture window.
            if (eventPoints == null || eventPoints.Length == 0) return null;
            int binning = m_Processing != null && m_Processing.IsBinned ? m_Processing.Binning : 1;
            int firstBinStart = m_Processing != null && m_Processing.IsBinned ? m_Processing.FirstBinStartFrame : 0;
            // The window reaches 50 points either side of the event, e.g. event points 200 to 203
            // give points 150 to 253.
            int from = eventPoints.Min() - 50, to = eventPoints.Max() + 50;
            // With a series, points map to frames, and the window is widened with floor and
            // ceiling to cover partial frames. Without one, the point indexes are used as frames.
            int fromFrame = m_Series != null ? (int)Math.Floor(m_Series.FirstFrameOf(from)) : from;
            int toFrame = m_Series != null ? (int)Math.Ceiling(m_Series.LastFrameOf(to)) : to;
            // Any failure while reading apertures is traced and gives null, so the test runs
            // without aperture input.
            try
            {
                var target = m_DataProvider.GetApertureReadings(m_OccultedStarObjectIndex, fromFrame, toFrame);
                if (target == null || target.Length == 0) return null;
                var others = new List<ApertureReading[]>();
                var names = m_DataProvider.GetObjectNames() ?? new string[0];
                // Every object other than the target that has readings is included, not only the
                // comparison slots.
                for (int i = 0; i < names.Length; i++)
                {
                    if (i == m_OccultedStarObjectIndex) continue;
                    var readings = m_DataProvider.GetApertureReadings(i, fromFrame, toFrame);
                    if (readings == null || readings.Length == 0) continue;
                    others.Add(readings);
                }
                return new ApertureCheckInput
                {
                    TargetApertures = target,
                    OtherApertures = others,
                    TargetFixedPixels = m_DataProvider.GetFixedBrightPixels(m_OccultedStarObjectIndex, fromFrame, toFrame),
                    Binning = binning,
                    FirstBinStartFrame = firstBinStart,
                    BinStartFrames = m_Processing != null && m_Processing.IsBinned ? m_Processing.BinStartFrames : null
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                return null;
            }
        }

        private void RefreshShortEventTests(bool settingsChanged)
        {
            SetUpComparisonChoice();

            // The settings, key and event list are captured now, so the worker and its completion
            // compare against the state at the start of the run.
            var runningAverage = m_Settings.ShortEventTestRunningAverage;
            var ticked = m_Settings.ShortEventTestComparisonsTicked;
            var key = ShortEventTestSettingsKey(runningAverage, ticked);
            var events = m_Events;
            // The counter and the recorded event list let RunShortEventTest avoid starting a
            // second run for the same list.
            m_ShortEventTestRefreshes++;
            m_ShortEventTestRefreshEvents = events;
            UpdateBusyCursor();

            ThreadPool.QueueUserWorkItem(state =>
            {
                List<ShortEventTestResult> results = null;
                try
                {
                    results = new List<ShortEventTestResult>();
                    // Results are added in event order, so result i belongs to events[i].
                    for (int i = 0; i < events.Count; i++)
                    {
                        // A copy of the loop variable keeps each progress callback on its own
                        // event index.
                        var index = i;
                        var prefix = settingsChanged ? "STE test with the new settings" : "STE / ARV tests";
                        var text = events.Count > 1
                            ? string.Format("{0}: event {1} of {2}...", prefix, index + 1, events.Count) : prefix + "...";
                        // An event the ARV lifted keeps its test while the settings are unchanged.
                        if (events[i].LiftedByArv && events[i].ShortEventTest != null && events[i].ShortEventTestKey == key)
                            results.Add(events[i].ShortEventTest);
                        else results.Add(ShortEventTestOf(events[i], runningAverage, ticked, events, percent => PostProgress((STAR_B_ESTIMATE_TRIALS * index + percent) / events.Count, text)));
                    }
                }
                catch (Exception ex) { System.Diagnostics.Trace.WriteLine(ex); }

                try
                {
                    // Nothing is applied once the form is gone or has no window handle.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new Action(() =>
                    {
                        // The counter is decremented inside the UI-thread callback.
                        m_ShortEventTestRefreshes--;
                        UpdateBusyCursor();
                        // The bar is filled only when no refresh, fit or Monte Carlo is still
                        // running.
                        if (m_ShortEventTestRefreshes == 0 && !m_FitWorker.IsBusy && !m_MonteCarloWorker.IsBusy) SetProgress(STAR_B_ESTIMATE_TRIALS);

                        // Results are kept only if the event list is the same object and the
                        // settings key is unchanged since the run began.
                        bool stillCurrent = ReferenceEquals(events, m_Events)
                            && key == ShortEventTestSettingsKey(m_Settings.ShortEventTestRunningAverage, m_Settings.ShortEventTestComparisonsTicked);
                        if (results != null && stillCurrent)
                        {
                            for (int i = 0; i < results.Count; i++)
                            {
                                events[i].ShortEventTest = results[i];
                                events[i].ShortEventTestKey = key;
                                // Each stored test may change whether the ARV lifts its event.
                                UpdateLiftByArv(events[i]);
                            }
                        }

                        // When event selection was deferred for the tests, it is made now that
                        // they are in.
                        if (stillCurrent && m_SelectionDeferred)
                        {
                            // The choice of event waited for the tests - it is made now.
                            ChooseEventAfterTests();
                            UpdateEventButtonColours();
                        }
                        else if (stillCurrent && CurrentFit != null)
                        {
                            // A better nested short event replaces the shown one, and the parent
                            // is marked as switched to it. Otherwise, unless DeselectFailedEvents
                            // already acted, the results are redrawn.
                            var nested = BetterNestedEvent(m_Current);
                            if (nested != null)
                            {
                                // A better short event inside the shown event is selected instead.
                                var parent = m_Current;
                                parent.SwitchedToInner = true;
                                SelectEvent(nested);
                                lblProgressStatus.Text = string.Format("Event {0} selected: the short event inside Event {1}, whose test is {2} - its drop is the short dip's.",
                                    m_Events.IndexOf(nested) + 1, m_Events.IndexOf(parent) + 1,
                                    PredictionCheck.Shown(PredictionCheckOf(parent), parent.ShortEventTest.Verdict));
                            }
                            else if (!DeselectFailedEvents()) DisplayResults();
                            UpdateEventButtonColours();
                        }
                    }));
                }
                catch (InvalidOperationException) { }
            });
        }

        /// <summary>
        /// Marshals progress from the worker to the UI thread.
        /// </summary>
        private void PostProgress(int percent, string text)
        {
            try
            {
                if (IsDisposed || !IsHandleCreated) return;
                BeginInvoke(new Action(() =>
                {
                    // Another worker owns the bar - it will show its own percentages.
                    if (m_FitWorker.IsBusy || m_MonteCarloWorker.IsBusy) return;
                    // The value is held below STAR_B_ESTIMATE_TRIALS, so the bar fills only when
                    // the refresh finishes. For example, with three events the second event at 50
                    // posts (STAR_B_ESTIMATE_TRIALS + 50) / 3.
                    SetProgress(Math.Min(STAR_B_ESTIMATE_TRIALS - 1, percent));
                    lblProgressStatus.Text = text;
                }));
            }
            catch (InvalidOperationException) { }
        }
        
        private void UpdateBusyCursor()
        {
            // The wait cursor covers the fit worker, a blocking Monte Carlo and any outstanding
            // test refresh.
            bool busy = m_FitWorker.IsBusy || MonteCarloBlocking || m_ShortEventTestRefreshes > 0;
            // Nothing changes when the busy state already matches the cursor.
            if (busy == UseWaitCursor) return;
            UseWaitCursor = busy;
            // Clearing the wait cursor restores the chart's own cursor.
            if (!busy) zgcChart.Cursor = ChartCursor;
        }
    }
}
