/*
 * Refits a light curve's occultation events against each other, looks for further and inner dips,
 * and picks which event to select once the short-event (STE / ARV) tests are in. AnalyseKept
 * builds events from kept and user regions, passes them through FitTogether, which refits each one
 * with the other events' frames left out and then prunes failures and overlaps, and orders them
 * with InButtonOrder. FindFurtherEvents and FindInnerEvent add candidate dips only if they pass a
 * short-event check. DeselectFailedEvents, ChooseEventAfterTests and ShowNoneSelected share
 * m_Events, m_Current, m_NoneSelected and the m_FailedEventsDeselected flag, so the first of them
 * to run settles the automatic selection.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Context;
using Bralador.Model.ImageTools;
using Bralador.Model.Numerical;
using Bralador.Model.VideoOperations;
using ZedGraph;

namespace Bralador.Addins.OccultationFitting
{
    public partial class frmOccultationFit : Form
    {
        /// <summary>
        /// Raises user-added events whose only weakness is SNR to a Marginal verdict when an
        /// autoregressive short-event test backs them, and stores that test and its settings key on
        /// the event.
        /// </summary>
        private void LiftUserEventsByArv(FitArgs args, List<FitEvent> events)
        {
            var unreliable = events.Where(x => x.UserAdded &&
                AutoregressiveVerdict.IsUnreliableOnlyBySnr(x.Result)).ToList();
            foreach (var userEvent in unreliable)
            {
                FluxPoint[] frames = userEvent.Points ?? m_Points;
                // Events of five frames or fewer are left as they are, so the ARV lift is only
                // tried on longer events.
                if (ShortEventTest.EventFrames(frames, userEvent.Result).Length <= 5)
                    continue;

                var result = ShortEventTestOf(userEvent,
                    args.ShortEventTestRunningAverage, args.ShortEventTestComparisonsUsed, events,
                        percent => m_FitWorker.ReportProgress(percent, "ARV test: checking the event you selected..."));

                if (AutoregressiveVerdict.LiftsUserEventToMarginal(userEvent.Result, result))
                {
                    userEvent.Result.Verdict = OccultationEventVerdict.Marginal;
                    userEvent.LiftedByArv = true;
                    userEvent.ShortEventTest = result;
                    // The key records the running-average and comparison settings that produced
                    // the stored test.
                    userEvent.ShortEventTestKey = ShortEventTestSettingsKey(
                        args.ShortEventTestRunningAverage, args.ShortEventTestComparisonsUsed);
                }
            }
        }

        /// <summary>
        /// Keeps the ARV lift of a successful user-added event in step with its current short-event
        /// test: a lifted event drops back to verdict None when its test is missing, unfinished,
        /// non-autoregressive or not passing, and an unlifted event is raised to Marginal when the
        /// lift rule now holds.
        /// </summary>
        private static void UpdateLiftByArv(FitEvent ev)
        {
            if (!ev.UserAdded || ev.Result == null || !ev.Result.Success)
                return;

            var result = ev.ShortEventTest;

            if (ev.LiftedByArv)
            {
                if (result == null || !result.Completed || !result.Autoregressive ||
                    result.Verdict != ShortEventTestVerdict.Passes)
                {
                    ev.Result.Verdict = OccultationEventVerdict.None;
                    ev.LiftedByArv = false;
                    return;
                }
            }

            // A still-valid lift leaves the flag set, so this branch only raises events that were
            // not lifted before.
            if (!ev.LiftedByArv && AutoregressiveVerdict.LiftsUserEventToMarginal(ev.Result, result))
            {
                ev.Result.Verdict = OccultationEventVerdict.Marginal;
                ev.LiftedByArv = true;
            }
        }

        /// <summary>
        /// Orders events for the buttons: automatic events first, sorted by DPosition when
        /// successful, then suggested events, then user-added ones, with ties kept in list order.
        /// For example, automatic events at DPosition 40 and 10, then a user event, come out as 10,
        /// 40, user.
        /// </summary>
        private static List<FitEvent> InButtonOrder(List<FitEvent> events)
        {
            return events.Select((x, i) => new { Event = x, Index = i })
                .OrderBy(x => x.Event.UserAdded ? 2 : (x.Event.Suggested ? 1 : 0))
                .ThenBy(x => !x.Event.UserAdded && !x.Event.Suggested && x.Event.Result.Success ? x.Event.Result.DPosition : 0)
                .ThenBy(x => x.Index)
                .Select(x => x.Event)
                .ToList();
        }

        /// <summary>
        /// Refits the kept regions and the user regions together, drops kept events that no longer
        /// fit, and returns an analysis whose event list always has at least one entry, which is a
        /// failure placeholder when nothing survived.
        /// </summary>
        private FitAnalysis AnalyseKept(FitArgs args)
        {
            FitAnalysis analysis = new FitAnalysis();

            List<FitEvent> events = new List<FitEvent>();
            foreach (KeptRegion kept in args.KeptRegions)
            {
                events.Add(new FitEvent
                {
                    SearchFrom = kept.From,
                    SearchTo = kept.To,
                    Suggested = kept.Suggested,
                    Inner = kept.Inner,
                    Kept = true
                });
            }
            foreach (int[] region in args.UserRegions)
            {
                // Each user region is a pair of frame numbers: index 0 is the start and index 1 is
                // the end of the search range.
                events.Add(new FitEvent { SearchFrom = region[0], SearchTo = region[1], UserAdded = true });
            }

            // No whole-curve result is passed, and the full point set serves as both the main and
            // the base points.
            FitTogether(args, analysis, events, null, m_Points, m_Points);

            events.RemoveAll(x => x.Kept && !x.Result.Success);

            LiftUserEventsByArv(args, events);

            // With every event gone, the placeholder explains how to fit one by clicking, and
            // AllDeleted marks the state.
            if (events.Count == 0)
            {
                analysis.AllDeleted = true;
                events.Add(new FitEvent
                {
                    Result = new OccultationEventFitResult
                    {
                        Success = false,
                        FailureReason = "No event: the events were deleted - click or drag over the frames of an event to fit it there (Fit at Click).\r\n"
                    },
                    Points = m_Points
                });
            }

            analysis.Events = InButtonOrder(events);
            return analysis;
        }

        /// <summary>
        /// Fits events in two passes. The first pass fits each search range with the other ranges
        /// cut out. The second pass refits every event with the other events' fitted dips excluded.
        /// Failed, empty and overlapping events are then removed in place.
        /// </summary>
        private void FitTogether(FitArgs args, FitAnalysis analysis, List<FitEvent> events,
            OccultationEventFitResult whole, FluxPoint[] mainPoints, FluxPoint[] basePoints)
        {
            // Returns at once for an empty list or for a single event that already has a result; a
            // lone unfitted event still goes through the fit.
            if (events.Count <= 1 && !(events.Count == 1 && events[0].Result == null)) return;

            // A nested pair keeps each other's frames, because an inner dip lies inside its host's
            // range.
            foreach (FitEvent ev in events.Where(x => x.SearchFrom.HasValue))
            {
                FluxPoint[] points = basePoints;
                foreach (FitEvent other in events.Where(
                    x => !ReferenceEquals(x, ev) && x.SearchFrom.HasValue && !Nested(ev, x)))
                {
                    points = LeaveOut(points, other.SearchFrom.Value, other.SearchTo.Value);
                }
                ev.Points = points;
                ev.Result = FitOne(args, points, ev.SearchFrom, ev.SearchTo, false);
            }

            // When fitting split dips separately leaves either of the first two events failed, the
            // split is abandoned and both are replaced by the whole-curve result on the main
            // points.
            if (analysis.Split != null && args.FitDipsSeparately && events.Count >= 2 &&
                !events[0].UserAdded && !events[0].Suggested &&
                events.Take(2).Any(x => !x.Result.Success))
            {
                analysis.Split = null;
                events.RemoveRange(0, 2);
                events.Insert(0, new FitEvent { Result = whole, Points = mainPoints });
            }

            // Automatic events that touch a user region give way to it. An event at frames 100–120
            // overlaps the region [115, 130] because 100 <= 130 and 120 >= 115.
            events.RemoveAll(
                x => !x.UserAdded && x.Result.Success && args.UserRegions.Any(
                    r => x.Result.IngressFrameNo <= r[1] && x.Result.EgressFrameNo >= r[0]));

            // New fits are gathered first and applied after the loop, so every refit excludes the
            // other events' first-pass results and not a mix of old and new ones.
            List<KeyValuePair<FluxPoint[], OccultationEventFitResult>> results = new List<KeyValuePair<FluxPoint[], OccultationEventFitResult>>();
            foreach (var ev in events)
            {
                FluxPoint[] points = basePoints;
                foreach (var other in events.Where(x => !ReferenceEquals(x, ev) && !Nested(ev, x)))
                {
                    points = ev.SearchFrom.HasValue && ev.SearchTo.HasValue ?
                        OccultationEventFinder.ExcludeEvent(points, other.Result, ev.SearchFrom.Value, ev.SearchTo.Value) :
                        OccultationEventFinder.ExcludeEvent(points, other.Result);
                }
                results.Add(new KeyValuePair<FluxPoint[], OccultationEventFitResult>(
                    points, FitOne(args, points, ev.SearchFrom, ev.SearchTo, false)));
            }
            for (int i = 0; i < events.Count; i++)
            {
                events[i].Points = results[i].Key;
                events[i].Result = results[i].Value;
            }

            // Removes user events that failed, automatic whole-curve fits whose verdict is None,
            // and suggested events that were not kept and either failed or have verdict None.
            events.RemoveAll(x => x.UserAdded && !x.Result.Success);
            events.RemoveAll(x => !x.UserAdded && !x.SearchFrom.HasValue && x.Result.Success &&
                x.Result.Verdict == OccultationEventVerdict.None);
            events.RemoveAll(x => x.Suggested && !x.Kept && (!x.Result.Success ||
                x.Result.Verdict == OccultationEventVerdict.None));

            // Walks backward so removals do not shift the earlier indices still to be checked; an
            // event overlapping any earlier successful, non-nested event is dropped, so the
            // earlier one wins.
            for (int i = events.Count - 1; i > 0; i--)
            {
                FitEvent current = events[i];
                bool duplicates = events.Take(i).Any(x =>
                    x.Result.Success && current.Result.Success && !Nested(current, x) &&
                    x.Result.IngressFrameNo <= current.Result.EgressFrameNo &&
                    x.Result.EgressFrameNo >= current.Result.IngressFrameNo);
                if (duplicates) events.RemoveAt(i);
            }
        }

        /// <summary>
        /// Looks for more dips on the base points and returns only those that pass a check, so that
        /// there are at most three automatic events and four successful events in all.
        /// </summary>
        private List<OccultationEventFitResult> FindFurtherEvents(FitArgs args, List<FitEvent> events, FluxPoint[] basePoints)
        {
            var reanalyses = new List<OccultationEventFitResult>();
            var located = events.Where(x => !x.UserAdded && x.Result.Success).Select(x => x.Result).ToList();
            var userAdded = events.Count(x => x.UserAdded && x.Result.Success);
            // For example, one automatic and two user events give min(2, 1) = 1 search; two
            // automatic and no user events give min(1, 2) = 1.
            int searches = Math.Min(3 - located.Count, 4 - located.Count - userAdded);
            if (searches <= 0) return reanalyses;

            var main = events.Where(x => !x.UserAdded && !x.Inner && x.Result.Success).Select(x => x.Result).ToList();
            // The search only runs when the strongest main verdict in enum order is not None, and
            // that verdict is handed to the finder.
            if (main.Count > 0 && main.Max(x => x.Verdict) != OccultationEventVerdict.None)
            {
                var rejected = new List<OccultationEventFitResult>();
                // Each found dip is excluded from later searches whether it passes or not, and the
                // loop stops after six rejections or when nothing more is found.
                while (reanalyses.Count < searches && rejected.Count < 6)
                {
                    var found = OccultationEventFinder.FindOtherEvents(basePoints, located.Concat(reanalyses).Concat(rejected),
                        main.Max(x => x.Verdict), args.Statistic, 1);
                    if (found.Count == 0) break;
                    if (PassesFurtherEventTest(args, located.Concat(reanalyses).ToList(), found[0], basePoints))
                        reanalyses.Add(found[0]);
                    else
                        rejected.Add(found[0]);
                }
            }

            // At most one short event is added, after up to three candidates found at Likely.
            if (reanalyses.Count < searches)
            {
                var rejected = new List<OccultationEventFitResult>();
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    var found = OccultationEventFinder.FindShortEvent(basePoints,
                        located.Concat(reanalyses).Concat(rejected), OccultationEventVerdict.Likely, args.Statistic);
                    if (found == null) break;
                    if (PassesShortEventTest(args, located.Concat(reanalyses).ToList(), found, basePoints))
                    {
                        reanalyses.Add(found);
                        break;
                    }
                    rejected.Add(found);
                }
            }

            return reanalyses;
        }

        /// <summary>
        /// Returns a short dip inside the single automatic whole-curve event only when there is no
        /// split, that event is not suggested and has a verdict, and fewer than four events
        /// succeeded, and only if the dip passes the short-event check on the host's points.
        /// </summary>
        private OccultationEventFitResult FindInnerEvent(FitArgs args, FitAnalysis analysis, List<FitEvent> events)
        {
            var main = events.Where(x => !x.UserAdded && x.Result != null && x.Result.Success).ToList();
            if (analysis.Split != null || main.Count != 1 || main[0].Suggested || main[0].SearchFrom.HasValue ||
                main[0].Result.Verdict == OccultationEventVerdict.None ||
                events.Count(x => x.Result != null && x.Result.Success) >= 4)
            {
                return null;
            }

            FitEvent host = main[0];
            var inner = OccultationEventFinder.FindInnerShortEvent(host.Points, host.Result, args.Statistic);
            if (inner == null || !PassesShortEventTest(args, new List<OccultationEventFitResult>(), inner, host.Points))
                return null;

            return inner;
        }

        /// <summary>
        /// Symmetric: true when either event is Inner and the other is neither suggested nor
        /// user-added.
        /// </summary>
        private static bool Nested(FitEvent a, FitEvent b)
        {
            return a.Inner && !b.Suggested && !b.UserAdded || b.Inner && !a.Suggested && !a.UserAdded;
        }

        /// <summary>
        /// Offers an inner event in place of a main event whose completed test is shown below
        /// Marginal. It returns the first successful nested inner event whose own completed test is
        /// shown at Marginal or above, and null once the main event has already switched.
        /// </summary>
        private FitEvent BetterNestedEvent(FitEvent main)
        {
            if (main == null || main.Inner || main.Result == null || !main.Result.Success || main.SwitchedToInner)
                return null;

            ShortEventTestResult mainTest = main.ShortEventTest;
            if (mainTest == null || !mainTest.Completed)
                return null;

            if (PredictionCheck.Shown(PredictionCheckOf(main), mainTest.Verdict) >= ShortEventTestVerdict.Marginal)
                return null;

            foreach (FitEvent nested in m_Events.Where(x => !ReferenceEquals(x, main) && x.Inner &&
                x.Result != null && x.Result.Success && Nested(main, x)))
            {
                ShortEventTestResult test = nested.ShortEventTest;
                if (test != null && test.Completed && 
                    PredictionCheck.Shown(PredictionCheckOf(nested), test.Verdict) >= ShortEventTestVerdict.Marginal)
                    return nested;
            }

            return null;
        }

        /// <summary>
        /// Runs its check at most once, because the flag is set before any early return. When the
        /// first event is current, no event is user-added, and every successful event has a
        /// completed test shown below Marginal, it selects the none-selected placeholder and
        /// returns true.
        /// </summary>
        private bool DeselectFailedEvents()
        {
            if (m_FailedEventsDeselected) return false;
            m_FailedEventsDeselected = true;

            if (m_Current == null || m_Events.Count == 0 || !ReferenceEquals(m_Current, m_Events[0]) ||
                m_Events.Any(x => x.UserAdded))
            {
                return false;
            }

            List<FitEvent> located = m_Events.Where(x => x.Result != null && x.Result.Success).ToList();
            if (located.Count == 0) return false;

            foreach (FitEvent ev in located)
            {
                ShortEventTestResult result = ev.ShortEventTest;
                if (result == null || !result.Completed ||
                    PredictionCheck.Shown(PredictionCheckOf(ev), result.Verdict) >= ShortEventTestVerdict.Marginal)
                {
                    return false;
                }
            }

            ShowNoneSelected(located);
            return true;
        }

        /// <summary>
        /// Selects the first event whose test passes, preferring the main event, then its nested event,
        /// and otherwise none.
        /// </summary>
        private void ChooseEventAfterTests()
        {
            // Setting the flag here keeps DeselectFailedEvents from acting after this choice.
            m_SelectionDeferred = false;
            m_FailedEventsDeselected = true;

            List<FitEvent> located = m_Events.Where(x => x.Result != null && x.Result.Success).ToList();
            // Returns without changes when nothing was located or the selection is no longer the
            // none-selected placeholder.
            if (located.Count == 0 || m_Current != m_NoneSelected)
                return;

            FitEvent main = m_Events[0];
            FitEvent chosen = PassesItsTest(main) ? main : null;
            if (chosen == null)
            {
                FitEvent nested = BetterNestedEvent(main);
                if (nested != null)
                {
                    // Marks the main event so that BetterNestedEvent will not offer the switch
                    // again.
                    main.SwitchedToInner = true;
                    chosen = nested;
                }
            }
            if (chosen == null)
                chosen = located.FirstOrDefault(x => !ReferenceEquals(x, main) && PassesItsTest(x));
            // While any test is still running, the main event is kept, or else the first located
            // event, rather than showing that none is selected.
            if (chosen == null &&
                located.Any(x => x.ShortEventTest != null && !x.ShortEventTest.Completed))
            {
                chosen = located.Contains(main) ? main : located[0];
            }

            if (chosen == null)
            {
                ShowNoneSelected(located);
                return;
            }

            SelectEvent(chosen);

            // Tells the user why an event other than the main one was selected, giving the main
            // event's shown verdict.
            if (!ReferenceEquals(chosen, main) && main.ShortEventTest != null)
            {
                ShortEventTestVerdict failedVerdict = PredictionCheck.Shown(PredictionCheckOf(main), main.ShortEventTest.Verdict);
                lblProgressStatus.Text = chosen.Inner
                    ? string.Format("Event {0} selected: the short event inside Event {1}, whose test is {2} - its drop is the short dip's.",
                        m_Events.IndexOf(chosen) + 1, m_Events.IndexOf(main) + 1, failedVerdict)
                    : string.Format("Event {0} selected: Event {1}'s test is {2}.",
                        m_Events.IndexOf(chosen) + 1, m_Events.IndexOf(main) + 1, failedVerdict);
            }
        }

        /// <summary>
        /// An event passes when it is successful and either has no test, has a test that does not
        /// decide, or has a completed test shown at Marginal or above; a deciding test that is
        /// still running does not pass.
        /// </summary>
        private bool PassesItsTest(FitEvent ev)
        {
            if (ev == null || ev.Result == null || !ev.Result.Success) return false;
            ShortEventTestResult test = ev.ShortEventTest;
            return test == null || !TestDecides(ev) ||
                (test.Completed && PredictionCheck.Shown(PredictionCheckOf(ev), test.Verdict) >= ShortEventTestVerdict.Marginal);
        }

        /// <summary>
        /// Every located event must carry a test, which both callers make sure of before getting
        /// here. It replaces m_NoneSelected with a new failure placeholder that lists each event's
        /// shown verdict, selects it and zooms out to the whole curve.
        /// </summary>
        private void ShowNoneSelected(List<FitEvent> located)
        {
            string why = string.Join(", ", located.Select(ev =>
                string.Format("Event {0} {1}", m_Events.IndexOf(ev) + 1,
                    PredictionCheck.Shown(PredictionCheckOf(ev), ev.ShortEventTest.Verdict))));
            string reason = located.Count == 1
                ? string.Format("the event the Autofinder found fails its {0} test ({1})", TestNameOf(located[0]), why)
                : string.Format("the events the Autofinder found all fail their STE / ARV tests ({0})", why);

            m_NoneSelected = new FitEvent
            {
                Result = new OccultationEventFitResult
                {
                    Success = false,
                    FailureReason = string.Format("No event selected: {0}.\r\n" +
                        "Press an event's button to look at it, or click or drag over the frames of an event to fit it there (Fit at Click).\r\n", reason)
                }
            };
            SelectEvent(m_NoneSelected);

            ZoomToWholeLightCurve();
            lblProgressStatus.Text = string.Format("No event selected: {0} - press an event's button to look at it.", reason);
        }

        /// <summary>
        /// Placeholder selection shown while the STE / ARV tests are still running.
        /// </summary>
        private static FitEvent WaitingForTests()
        {
            return new FitEvent
            {
                Result = new OccultationEventFitResult
                {
                    Success = false,
                    FailureReason = "No event selected yet: the STE / ARV tests of the events found are running - an event is selected when they are in, none when every event fails its test.\r\n"
                }
            };
        }

        private static string TestNameOf(FitEvent ev)
        {
            // An event without a test is named STE.
            return ev.ShortEventTest != null && ev.ShortEventTest.Autoregressive ? "ARV" : "STE";
        }

        /// <summary>
        /// Checks a candidate dip on the base points with the located events cut out. A dip with no
        /// frames fails. A dip of more than five frames uses the short-dip search probability. A
        /// shorter dip passes when its short-event test completes with any verdict other than
        /// Fails.
        /// </summary>
        private bool PassesShortEventTest(FitArgs args, List<OccultationEventFitResult> located,
            OccultationEventFitResult dip, FluxPoint[] basePoints)
        {
            FluxPoint[] points = basePoints;
            foreach (var ev in located)
                points = OccultationEventFinder.ExcludeEvent(points, ev);

            int[] frames = ShortEventTest.EventFrames(points, dip);
            if (frames.Length == 0) return false;
            if (frames.Length > 5)
            {
                return ShortEventTest.ShortDipSearchProbability(points, dip,
                    percent => m_FitWorker.ReportProgress(percent, "Checking a short dip...")).Passes;
            }

            ShortEventTestResult result = ShortEventTestOfDip(args, points, frames);
            return result.Completed && result.Verdict != ShortEventTestVerdict.Fails;
        }
    }
}
