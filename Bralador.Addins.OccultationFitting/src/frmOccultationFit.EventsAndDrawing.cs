/*
 * Drives the events panel and the light-curve chart of the occultation fit form. Event slots are
 * three lists used side by side by index: m_EventButtons, m_EventBoxes and m_EventDeleteButtons.
 * UpdateEventsPanel fills them from m_Events, or with a wide double star fills the first two slots
 * for the two stars. Chart clicks and drags end in FitAtFrame or FitWithinFrames. Those calls and
 * DeleteEvent change the region lists m_UserRegions, m_KeptRegions and m_UserRegionOrigins, then
 * call RunFit to refit. DrawChart rebuilds every curve from m_Points and the fit results, and the
 * zoom and zero-level methods reset the axis scales and repeat the same axis follow-up calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;
using Bralador.Model.Numerical;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
    {
        private static string FormatVerdictShort(OccultationEventVerdict verdict)
        {
            // Any verdict other than Reliable or Marginal, None included, is reported as
            // "unreliable".
            return verdict == OccultationEventVerdict.Reliable ? "high" :
                   verdict == OccultationEventVerdict.Marginal ? "marginal" : "unreliable";
        }  
   
        private void UpdateEventsPanel()
        {	
        	// The flag stays set while the controls are changed, and the finally block clears it
        	// even if an update throws.
        	m_UpdatingEventsPanel = true;
        	try
        	{
            // Only successful fits count here; the count decides whether the show-all checkbox and
            // the panel itself are shown.
            var fitted = m_Events.Where(x => x.Result != null && x.Result.Success).ToList();
            
            for (int i = 0; i < m_EventButtons.Count; i++)
            {
                var cbx = m_EventButtons[i];
                // Slot i always belongs to event i, so an event whose fit failed leaves its slot
                // hidden rather than shifting later events into it; slots past the end of m_Events
                // are hidden too.
                var ev = i < m_Events.Count && m_Events[i].Result != null && m_Events[i].Result.Success ? m_Events[i] : null;
                m_EventBoxes[i].Visible = ev != null;
                if (ev != null)
                {
                	bool isSelected = ev == m_Current;
                    cbx.Checked = isSelected;
                    m_EventBoxes[i].BorderStyle = isSelected ? BorderStyle.FixedSingle : BorderStyle.None;
                    // Only the selected event shows a delete button, and it is enabled only while
                    // event actions are allowed and no hints are shown.
                    m_EventDeleteButtons[i].Visible = isSelected;
                    m_EventDeleteButtons[i].Enabled = m_EventActionsEnabled && m_Hints == null;
                    m_EventsToolTip.SetToolTip(cbx, string.Format("{0}, SNR {1} ({2}) - {3}",
                            FormatEventFrames(ev.Result), ev.Result.EventSNR.ToString("0.00"),
                            FormatVerdictShort(ev.Result.Verdict), 
                            ev.UserAdded ? "added with Fit at Click"
                            : ev.Inner ? "found by the Autofinder, a short event inside the main event (an alternative to it)"
                            : ev.Suggested ? "found by the Autofinder, a further event"
                            : "found by the Autofinder"));
                }
            }
            // Colours are set after the checked state and tooltips. In wide mode this call returns
            // at once, and the loop below sets the text colour itself.
            UpdateEventButtonColours();

            // With a wide double star this pass overrides the one above: slots 0 and 1 stand for
            // Star 1 and Star 2, and every other slot and every delete button is hidden.
            var ds = ActiveWide;
            if (ds != null)
            {
                for (int i = 0; i < m_EventButtons.Count; i++)
                {
                    bool show = i < 2;
                    m_EventBoxes[i].Visible = show;
                    m_EventDeleteButtons[i].Visible = false;
                    if (show)
                    {
                        // Slot 0 is selected when m_ShowStarB is false, and slot 1 when it is
                        // true.
                        bool selected = (i == 1) == m_ShowStarB;
                        var r = WideStarFit(ds, i == 1);
                        m_EventButtons[i].Checked = selected;
                        m_EventButtons[i].ForeColor = SystemColors.ControlText;
                        m_EventBoxes[i].BorderStyle = selected ? BorderStyle.FixedSingle : BorderStyle.None;
                        m_EventsToolTip.SetToolTip(m_EventButtons[i], string.Format("{0}, {1} - {2}'s dip of the 1-1 2-2", FormatEventFrames(r), FormatVerdictShort(r.Verdict), i == 1 ? "Star 2" : "Star 1"));
                    }
                }
            }

            // Show-all only has a use with two or more fitted events, or with the two star dips of
            // a wide double star.
            m_CbxShowAllEvents.Visible = fitted.Count >= 2 || ds != null;
            
            m_CbxSeparateDips.Visible = m_Split != null;
            if (m_Split != null)
            {
                // The gap bounds are exposure indices and are shown as frame numbers when a series
                // exists: the first frame of the start index and the last frame of the end index.
                m_CbxSeparateDips.Text = string.Format("Two dips (full light at frames {0:0}-{1:0}) - fit separately",
                    m_Series != null ? m_Series.FirstFrameOf(m_Split.GapFromFrame) : m_Split.GapFromFrame,
                    m_Series != null ? m_Series.LastFrameOf(m_Split.GapToFrame) : m_Split.GapToFrame);
                m_CbxSeparateDips.Checked = m_FitDipsSeparately;
            }
            
            // The panel is hidden while the only fitted event came from the autofinder. Because of
            // the |=, once the panel has been shown it stays shown, even if that condition later
            // holds again.
            bool hideEventsPanel = fitted.Count == 1 && !fitted[0].UserAdded;
            m_EventsPanelShown |= !hideEventsPanel || m_Split != null
                || (m_NoneSelected != null && m_Current == m_NoneSelected) || ds != null;
            m_PnlEvents.Visible = m_EventsPanelShown;
            }
            finally
            {
            	m_UpdatingEventsPanel = false;
            }
        }

        private void UpdateEventButtonColours()
        {
            // In wide mode the star buttons' colour is set by UpdateEventsPanel instead.
            if (ActiveWide != null)
                return;
            for (int i = 0; i < m_EventButtons.Count; i++)
            {
                var ev = i < m_Events.Count ? m_Events[i] : null;
                if (ev == null || ev.Result == null || !ev.Result.Success)
                    continue;
                Color colour;
                string label;
                FormatVerdict(ev.Result, ev.ShortEventTest, PredictionCheckOf(ev), out colour, out label);
                // Colours are compared by ARGB value because Color equality also compares names,
                // so a green built from ARGB would not equal Color.Green. A green verdict is drawn
                // in the normal text colour, and only the warning colours stand out.
                m_EventButtons[i].ForeColor = colour.ToArgb() == Color.Green.ToArgb()
                    ? SystemColors.ControlText : colour;
            }
        }
    	
    	private void DeleteEvent(int index)
    	{
            // Deletion is refused while a fit or Monte Carlo run is in the way, for an index past
            // the list, and for an event without a successful fit.
            if (!CanAddEvent() || index >= m_Events.Count || m_Events[index].Result == null || !m_Events[index].Result.Success)
            	return;
            FitEvent ev = m_Events[index];
            	
            // The regions of all other events are kept for the next fit
            if (m_KeptRegions == null)
            {
                m_KeptRegions = new List<KeptRegion>();
                foreach (var other in m_Events.Where(x => x != ev))
                {
                    // An event with a stored search range keeps it; otherwise its region is
                    // rebuilt around its ingress and egress, clipped by every other event and user
                    // region. SearchTo is read whenever SearchFrom has a value.
                    int[] range = other.SearchFrom.HasValue
                        ? new[] { other.SearchFrom.Value, other.SearchTo.Value }
                        : RangeAround(other.Result.IngressFrameNo, other.Result.EgressFrameNo,
                            m_Events.Where(x => x != other).Select(x => x.Result), m_UserRegions);
                    // The snapshot is taken only on the first deletion; later deletions edit the
                    // existing m_KeptRegions list.
                    m_KeptRegions.Add(new KeptRegion { From = range[0], To = range[1], Suggested = other.Suggested, Inner = other.Inner });
                }
            }
            else if (!ev.UserAdded)
            {
                // The deleted event's region is no longer kept
                m_KeptRegions.RemoveAll(k => k.From == ev.SearchFrom && k.To == ev.SearchTo);
            }
            
            if (ev.UserAdded)
            {
                // A user-added event's region is found by exact bounds match. After that, origins
                // are kept only where some user-added event in m_Events still starts at that key.
                m_UserRegions.RemoveAll(r => r[0] == ev.SearchFrom && r[1] == ev.SearchTo);
                foreach (int f in m_UserRegionOrigins.Keys.Where(k => !m_Events.Any(x => x.UserAdded && x.SearchFrom.HasValue && x.SearchFrom.Value == k)).ToList())
                    m_UserRegionOrigins.Remove(f);
            }
            // The event is not taken out of m_Events here; the refit rebuilds the events from the
            // updated region lists.
            RunFit();
        }
        
        private void AddUserEvent(int fromPoint, int toPoint, string origin)
        {
            int[] range = { fromPoint, toPoint };
            // Regions overlapping the new one are replaced by it
            m_UserRegions.RemoveAll(r => r[0] <= toPoint && r[1] >= fromPoint);
            if (m_KeptRegions != null)
                m_KeptRegions.RemoveAll(k => k.From <= toPoint && k.To >= fromPoint);
            // At most four regions are fitted. Before any deletion the kept count is the number of
            // successful autofinder events. If kept plus user regions already reach four, the
            // newest user region is dropped to make room. Example: 2 kept and 2 user regions give
            // 4, so the last user region is removed and the new one added, leaving 2 and 2. With
            // no user regions, nothing is trimmed.
            if ((m_KeptRegions != null ? m_KeptRegions.Count : m_Events.Count(x => !x.UserAdded && x.Result != null && x.Result.Success)) + m_UserRegions.Count >= 4
            	&& m_UserRegions.Count > 0)
                m_UserRegions.RemoveAt(m_UserRegions.Count - 1);
            m_UserRegions.Add(range);
            // Drop the origins of regions that are gone
            foreach (int f in m_UserRegionOrigins.Keys.Where(k => !m_UserRegions.Any(r => r[0] == k)).ToList())
                m_UserRegionOrigins.Remove(f);
            // Origins are keyed by start point, so a new region starting at the same point
            // replaces the older origin text.
            m_UserRegionOrigins[fromPoint] = origin;
            m_SelectRegionAfterFit = range;
            RunFit();
        }

        // Fits an event over a region around the given ingress and egress
        private void AddUserEventAround(int ingressPoint, int egressPoint, string origin)
        {
            // Only successful events clip the region; the user regions clip it as well.
            int[] range = RangeAround(ingressPoint, egressPoint,
                m_Events.Where(x => x.Result.Success).Select(x => x.Result), m_UserRegions);
            AddUserEvent(range[0], range[1], origin);
        }
        
        // The region around an event: its width on each side, clipped at the
        // nearest other events and user regions
        private static int[] RangeAround(int ingressPoint, int egressPoint,
            IEnumerable<OccultationEventFitResult> events, IEnumerable<int[]> userRanges)
        {
            // The region extends by the event's own width on each side, with a width of at least 3
            // points. Example: ingress 100 and egress 104 give width 5 and a range of 95-109. An
            // event ending at 97 moves the start to 98, and a user range starting at 107 moves the
            // end to 106. Ranges that overlap 100-104 match neither branch and are ignored.
            int width = Math.Max(3, egressPoint - ingressPoint + 1);
            int from = ingressPoint - width;
            int to = egressPoint + width;
            foreach (var range in events.Select(x => new[] { x.IngressFrameNo, x.EgressFrameNo }).Concat(userRanges))
                if (range[1] < ingressPoint)
                    from = Math.Max(from, range[1] + 1);
                else if (range[0] > egressPoint)
                    to = Math.Min(to, range[0] - 1);
            return new[] { from, to };
        }
        
        private bool CanAddEvent()
        {
            return !m_FitWorker.IsBusy && !MonteCarloInTheWay();
        }

        private void SelectEvent(FitEvent ev)
        {
            // Selecting a real event ends a deferred selection; selecting the none-selected
            // placeholder leaves it pending.
            if (ev != m_NoneSelected)
                m_SelectionDeferred = false;
            m_Current = ev;
            ShowCurrentEvent();
            UpdateEventsPanel();
        }

        private void FitAtFrame(int frameNo)
        {
            if (m_FitWorker.IsBusy || MonteCarloInTheWay())
                return;
            // Without a series, the frame number is used directly as the point index.
            int point = m_Series != null ? m_Series.ExposureIndexOf(frameNo) : frameNo;
            if (ActiveWide != null)
            {
                // In wide mode a click only re-fits the companion at that single point and never
                // adds an event.
                ReplaceWideCompanion(point, point, point);
                return;
            }
            
            // Clicking an already accepted event selects it
            foreach (var ev in m_Events.Where(x => x.Result.Success))
            {
                int excludeFrom, excludeTo;
                // A click anywhere inside an existing event's exclusion range, not just between
                // ingress and egress, selects that event.
                OccultationEventFinder.GetExclusionRange(m_Points, ev.Result, out excludeFrom, out excludeTo);
                if (point >= excludeFrom && point <= excludeTo)
                {
                    SelectEvent(ev);
                    return;
                }
            }
            if (!CanAddEvent())
                return;
            
            // Every event's span is cut from the points first, so the search cannot land on an
            // event that is already known.
            FluxPoint[] remaining = m_Points;
            foreach (var ev in m_Events)
                remaining = OccultationEventFinder.ExcludeEvent(remaining, ev.Result);

            Cursor.Current = Cursors.WaitCursor;
            OccultationEventFitResult fit = OccultationEventFit.LocateContaining(remaining, point, SelectedStatistic, null);
            
            if (!fit.Success)
            {
                lblProgressStatus.Text = "No event found there.";
                return;
            }
            // A fit can succeed yet carry no significance; the user is then told to drag over the
            // frames instead.
            if (fit.Verdict == OccultationEventVerdict.None)
            {
                lblProgressStatus.Text = string.Format("No significant event at frame {0} - drag over the frames of the event to fit it there.",
                    frameNo);
                return;
            }
            
            // The located span overlaps an event already fitted
            var existing = m_Events.FirstOrDefault(x => x.Result.Success
                && fit.IngressFrameNo <= x.Result.EgressFrameNo && fit.EgressFrameNo >= x.Result.IngressFrameNo);
            // The usual interval overlap test: ingress 50-60 overlaps an existing 58-70 because 50
            // <= 70 and 60 >= 58.
            if (existing != null)
            {
            	SelectEvent(existing);
            	lblProgressStatus.Text = "No other event found there.";
            	return;
            }
            
            // The located span is widened by RangeAround before it becomes a user region, so the
            // refit has baseline on both sides.
            AddUserEventAround(fit.IngressFrameNo, fit.EgressFrameNo, string.Format("Fit at Click, a click at frame {0}", frameNo));
        }

        private void FitWithinFrames(double fromFrame, double toFrame)
        {
            // Ceiling and Floor keep only whole frames inside the drag, in either drag direction.
            // Example: a drag from 14.8 back to 10.3 gives 11-14.
            int fromPoint = (int)Math.Ceiling(Math.Min(fromFrame, toFrame));
            int toPoint = (int)Math.Floor(Math.Max(fromFrame, toFrame));
            if (m_Series != null)
            {
                // Frame numbers are converted to exposure indices
                fromPoint = m_Series.ExposureIndexOf(fromPoint);
                toPoint = m_Series.ExposureIndexOf(toPoint);
            }
            // Fewer than two valid points in the converted range cannot support a fit, so the drag
            // is refused with a message.
            int pointsInRange = m_Points.Count(p => p.IsValid && p.FrameNo >= fromPoint && p.FrameNo <= toPoint);
            if (pointsInRange < 2)
            {
                lblProgressStatus.Text = "Drag over at least two data points to fit an event there.";
                return;
            }
            
            if (ActiveWide != null)
            {
                // Wide mode replaces the companion over the dragged range, with no single click
                // point.
                ReplaceWideCompanion(fromPoint, toPoint, null);
                return;
            }
            
            if (!CanAddEvent())
                return;

            AddUserEvent(fromPoint, toPoint, string.Format("Fit at Click, a drag over frames {0:0}-{1:0}",
                Math.Min(fromFrame, toFrame), Math.Max(fromFrame, toFrame)));
        }
     
		private PointPairList BuildModelPoints(OccultationEventFitResult fit, double fromX, double toX, bool averaged)
        {
            var list = new PointPairList();
            double unit = m_Unit;
            // A chosen gradual fit gives a profile curve; without one, the event is drawn as a box
            // from DPosition to RPosition.
            var chosen = OccultationGradualFit.ChosenFit(fit);
            if (chosen != null)
            {
                // One segment per profile piece, so a cuspy profile keeps its
                // corner instead of being drawn through by a straight line
                IEnumerable<double> times = OccultationGradualFit.ModelCurvePositions(fit);
                // For the exposure-averaged curve, each profile position also gets points half an
                // exposure before and after it, so the smoothed corners appear; Distinct drops
                // positions that coincide.
                if (averaged)
                    times = times.SelectMany(t => new[] { t - unit / 2, t, t + unit / 2 })
                        .Distinct().OrderBy(t => t);
                // The curve always starts and ends at baseline at fromX and toX, and positions on
                // or outside those bounds are skipped, so the x values stay in order.
                list.Add(fromX, chosen.BaselineFlux);
                foreach (double t in times)
                {
                    double x = XOfPosition(t);
                    if (x <= fromX || x >= toX)
                        continue;
                    // The averaged value is the baseline minus the depth times the occulted
                    // fraction over one exposure. Example: baseline 1000, bottom 200 and fraction
                    // 0.5 give 600.
                    list.Add(x, averaged
                        ? chosen.BaselineFlux - (chosen.BaselineFlux - chosen.BottomFlux)
                            * OccultationGradualFit.OccultedFraction(t, unit, fit.DPosition, fit.DWidth,
                                fit.RPosition, fit.RWidth, chosen.Profile, chosen.StarToFresnelRatio)
                        : OccultationGradualFit.ModelLight(t, chosen.BaselineFlux, chosen.BottomFlux,
                            fit.DPosition, fit.DWidth, fit.RPosition, fit.RWidth, chosen.Profile, chosen.StarToFresnelRatio));
                }
                list.Add(toX, chosen.BaselineFlux);
            }
            else
            {
                // When averaged, each step becomes a ramp one exposure wide, capped at half the
                // event length so the two ramps cannot cross. Example: unit 1, D 10 and R 10.6
                // give half = min(0.5, 0.3) = 0.3. When not averaged, half is 0 and the steps are
                // vertical.
                double half = averaged ? Math.Min(unit / 2, (fit.RPosition - fit.DPosition) / 2) : 0;
                list.Add(fromX, fit.BaselineFlux);
                list.Add(XOfPosition(fit.DPosition - half), fit.BaselineFlux);
                list.Add(XOfPosition(fit.DPosition + half), fit.BottomFlux);
                list.Add(XOfPosition(fit.RPosition - half), fit.BottomFlux);
                list.Add(XOfPosition(fit.RPosition + half), fit.BaselineFlux);
                list.Add(toX, fit.BaselineFlux);
            }
            return list;
        }
		
		private void DrawChart()
        {
        	GraphPane pane = zgcChart.GraphPane;
            pane.CurveList.Clear();
            pane.GraphObjList.Clear();
            // GraphObjList was just cleared, so any drag-selection object is gone and its
            // reference is dropped.
            m_DragSelection = null;
            
            var dataPoints = new PointPairList();
            // Invalid points are drawn in a faint colour
            var invalidPoints = new PointPairList();
            foreach (var p in m_Points)
            {
                double x = XOfPoint(p);
                if (p.IsValid)
                    dataPoints.Add(x, p.Flux);
                else
                    invalidPoints.Add(x, p.Flux);
            }
            
            // Valid points use DATA_ALPHA and are joined by a line; invalid points use
            // INVALID_DATA_ALPHA, with no line.
            Color pointColour = Color.FromArgb(DATA_ALPHA, m_FluxColor);
            LineItem dataCurve = pane.AddCurve("Flux", dataPoints, pointColour, SymbolType.Circle);
            dataCurve.Line.IsVisible = true;
            dataCurve.Line.Width = 1.0f;
            dataCurve.Line.IsAntiAlias = true;
            dataCurve.Symbol.Size = m_DatapointSize;
            dataCurve.Symbol.Fill = new Fill(pointColour);
            dataCurve.Symbol.Border.IsVisible = false;
            dataCurve.Symbol.IsAntiAlias = true;

            if (invalidPoints.Count > 0)
            {
                Color invalidColour = Color.FromArgb(INVALID_DATA_ALPHA, m_FluxColor);
                LineItem invalidCurve = pane.AddCurve("Invalid", invalidPoints, invalidColour, SymbolType.Circle);
                invalidCurve.Line.IsVisible = false;
                invalidCurve.Symbol.Size = m_DatapointSize;
                invalidCurve.Symbol.Fill = new Fill(invalidColour);
                invalidCurve.Symbol.Border.IsVisible = false;
                invalidCurve.Symbol.IsAntiAlias = true;
            }
            
            // Model curves of the other events
            foreach (var other in m_Events.Where(x => m_Hints == null && x != m_Current && x.Result != null && x.Result.Success))
            {
                int excludeFrom, excludeTo;
                // Other events are drawn as averaged models only across their exclusion range, so
                // they do not lay a second baseline over the whole curve.
                OccultationEventFinder.GetExclusionRange(m_Points, other.Result, out excludeFrom, out excludeTo);
                var model = new LineItem("OtherFit", BuildModelPoints(other.Result, XOfPointStart(excludeFrom), XOfPointEnd(excludeTo), true),
                    m_OtherFitColor, SymbolType.None);
                model.Line.Width = 1.0f;
                model.Line.IsAntiAlias = true;
                pane.CurveList.Add(model);
            }

            // Not while there are hints
            if (m_Hints == null && CurrentFit != null && CurrentFit.Success && m_Points.Length > 0)
            {
                var ds = ActiveDoubleStar;
                // A double star gets its own model builder; single events use BuildModelPoints.
                // Both span the full frame range.
                PointPairList modelPoints = ds != null
                    ? BuildDoubleStarModelPoints(ds, XOfFrame(m_MinFrame), XOfFrame(m_MaxFrame), true)
                    : BuildModelPoints(CurrentFit, XOfFrame(m_MinFrame), XOfFrame(m_MaxFrame), true);
                if (m_ShowTheoretical)
                {
                    PointPairList theory = ds != null
                        ? BuildDoubleStarModelPoints(ds, XOfFrame(m_MinFrame), XOfFrame(m_MaxFrame), false)
                        : BuildModelPoints(CurrentFit, XOfFrame(m_MinFrame), XOfFrame(m_MaxFrame), false);
                    var theoryCurve = new LineItem("Theoretical", theory, m_TheoreticalColor, SymbolType.None);
                    theoryCurve.Line.Width = 1.0f;
                    theoryCurve.Line.IsAntiAlias = true;
                    // The theoretical, unaveraged curve goes to the front of the curve list; the
                    // fitted model and its halo are appended after it.
                    pane.CurveList.Insert(0, theoryCurve);
                }
                if (ds != null)
                    AddDoubleStarLetters(pane, ds);
                var model = new LineItem("Fit", modelPoints, m_FitColor, SymbolType.None);
                model.Line.Width = m_Theme.ModelLineWidth;
                model.Line.IsAntiAlias = true;
                pane.CurveList.Add(model);

                if (m_Theme.ModelHalo)
                {
                    // The halo reuses the model's points with a faint, 7-pixel-wide pen.
                    var halo = new LineItem("FitHalo", modelPoints, Color.FromArgb(46, m_FitColor), SymbolType.None);
                    halo.Line.Width = 7.0f;
                    halo.Line.IsAntiAlias = true;
                    pane.CurveList.Add(halo);
                }
            }
            
            // The selector objects lived in the cleared GraphObjList, so their references are
            // reset before UpdateSelector builds them again.
            m_SelectorLine = null;
            m_SelectorDot = null;
            UpdateSelector();
            // These lists held objects from the cleared GraphObjList.
            m_MagnitudeObjs.Clear();
            m_FrameAxisObjs.Clear();
            m_DroppedFrameObjs.Clear();
            m_HintObjs.Clear();

            // AxisChange must run first, because ShowZeroLevelInRange reads the Y minimum that
            // auto-scaling computes.
            zgcChart.AxisChange();
            ShowZeroLevelInRange();
            SyncX2AxisRange();
            UpdateMagnitudeAxis();
            PlaceRecenterButton();
            AddHintMarks();
            zgcChart.Invalidate();
        }

        private void ZoomToWholeLightCurve()
        {
        	GraphPane pane = zgcChart.GraphPane;
            // All four limits go back to auto scaling, and the same follow-up calls as in
            // DrawChart bring the zero level, second X axis, magnitude axis and recenter button in
            // line.
            pane.XAxis.Scale.MinAuto = true;
            pane.XAxis.Scale.MaxAuto = true;
            pane.YAxis.Scale.MinAuto = true;
            pane.YAxis.Scale.MaxAuto = true;

            zgcChart.AxisChange();
            ShowZeroLevelInRange();
            SyncX2AxisRange();
            UpdateMagnitudeAxis();
            PlaceRecenterButton();
            zgcChart.Invalidate();
        }
        
        private void ZoomToEvent()
        {
            if (m_Points.Length == 0)
                return;

            GraphPane pane = zgcChart.GraphPane;
            double fullFrom = XOfFrame(m_MinFrame);
            double fullTo = XOfFrame(m_MaxFrame);
            double stepX = PointWidthX;

            // With a wide double star the window is about the selected star's dip
            var ds = ActiveWide;
            // A wide double star zooms to the dip of the star picked by m_ShowStarB; otherwise the
            // current fit is used.
            var eventFit = ds != null ? WideStarFit(ds, m_ShowStarB) : CurrentFit;
            double eventStart = XOfPosition(eventFit.DPosition);
            double eventEnd = XOfPosition(eventFit.RPosition);

            double minX = eventStart;
            double maxX = eventEnd;

            // Other events are given room only when close enough to share the
            // window - otherwise they are simply outside it
            double proximity = 3 * Math.Max(stepX, eventEnd - eventStart) + 10 * stepX;
            foreach (var other in m_Events.Where(x => ds == null && x != m_Current && x.Result.Success))
            {
                double otherStart = XOfPosition(other.Result.DPosition);
                double otherEnd = XOfPosition(other.Result.RPosition);
                if (otherStart <= eventEnd + proximity && otherEnd >= eventStart - proximity)
                {
                    minX = Math.Min(minX, otherStart);
                    maxX = Math.Max(maxX, otherEnd);
                }
            }

            double width = Math.Max(stepX, maxX - minX);
            // By default the view pads twice the covered width on each side.
            double viewWidth = width * 2;

            // With all events shown the window spans every one of them
            List<OccultationEventFitResult> shown;
            if (ShowAllEvents)
            {
                if (ds == null)
                    shown = m_Events.Where(x => x != m_Current && x.Result != null && x.Result.Success).Select(x => x.Result).ToList();
                else
                    shown = new List<OccultationEventFitResult> { WideStarFit(ds, false), WideStarFit(ds, true) };
            }
            else
                shown = new List<OccultationEventFitResult>();

            if (shown.Count > 0)
            {
                double widest = width;
                foreach (var r in shown)
                {
                    double s = XOfPosition(r.DPosition);
                    double e = XOfPosition(r.RPosition);
                    minX = Math.Min(minX, s);
                    maxX = Math.Max(maxX, e);
                    widest = Math.Max(widest, e - s);
                }
                // With events shown, the padding is twice the widest single event, but at least a
                // tenth of the whole span. Example: the widest event is 5 and the span runs 0-300,
                // so the padding is max(10, 30) = 30.
                viewWidth = Math.Max(2 * Math.Max(stepX, widest), 0.1 * (maxX - minX));
            }

            // The window is clipped to the frame range of the data.
            double newMinX = Math.Max(fullFrom, minX - viewWidth);
            double newMaxX = Math.Min(fullTo, maxX + viewWidth);

            pane.XAxis.Scale.MinAuto = false;
            pane.XAxis.Scale.MaxAuto = false;
            pane.XAxis.Scale.Min = newMinX;
            pane.XAxis.Scale.Max = newMaxX;
            pane.YAxis.Scale.MinAuto = true;
            pane.YAxis.Scale.MaxAuto = true;

            zgcChart.AxisChange();
            ShowZeroLevelInRange();
            SyncX2AxisRange();
            UpdateMagnitudeAxis();
            PlaceRecenterButton();
            zgcChart.Invalidate();
        }
        
        private static bool ReadShowZeroLevel(ILightCurveDataProvider dataProvider)
        {
            try
            {
                // Any exception from the provider is traced and treated as false, so a failing
                // host cannot break the form.
                return dataProvider.ShowZeroLevel;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        // Keeps the Y axis at zero when the zoom would otherwise hide it
        private void ShowZeroLevelInRange()
        {
            GraphPane pane = zgcChart.GraphPane;
            // This acts only when the Y minimum is auto-scaled and came out above zero. A zero
            // level that is already in view, or a manual Y scale, is left alone.
            if (m_ShowZeroLevel && pane.YAxis.Scale.MinAuto && pane.YAxis.Scale.Min > 0)
            {
                pane.YAxis.Scale.Min = 0;
                zgcChart.AxisChange();
            }
        }

        // The host is told of the change unless it came from the host
        private void SetShowZeroLevel(bool show, bool tellHost)
        {
            m_ShowZeroLevel = show;
            // Controls are changed only when they differ, which avoids setting the same state
            // again.
            if (miShowZeroLevel.Checked != show)
                miShowZeroLevel.Checked = show;
            if (m_ChkZeroLevel != null && m_ChkZeroLevel.Checked != show)
                m_ChkZeroLevel.Checked = show;
            UpdateZeroLevelToolTip();
            if (tellHost)
            {
                try
                {
                    // A host failure is only traced; the form keeps the new setting.
                    m_DataProvider.SetShowZeroLevel(show);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.ToString());
                }
            }

            GraphPane pane = zgcChart.GraphPane;
            // The Y scale goes back to auto so that the new zero-level setting takes effect in the
            // next AxisChange.
            pane.YAxis.Scale.MinAuto = true;
            pane.YAxis.Scale.MaxAuto = true;
            zgcChart.AxisChange();
            ShowZeroLevelInRange();
            SyncX2AxisRange();
            UpdateMagnitudeAxis();
            PlaceRecenterButton();
            zgcChart.Invalidate();
        }
        
        internal void ApplyDisplaySettings(ILightCurveDataProvider dataProvider)
        {
            bool show = ReadShowZeroLevel(dataProvider);
            // The setting came from the host, so it is applied with tellHost false and is not sent
            // back to the host.
            if (show != m_ShowZeroLevel)
                SetShowZeroLevel(show, false);
        }
	}
}
