/*
 * Drives the double-star side of the occultation fit. It decides when a double-star fit may be
 * offered, asks the user through a dialog or a chart drag, runs the fit and stores the result on
 * the current event. It then draws that result as a model curve with star labels and writes it
 * into the details text. Every successful path sets the event's DoubleStar, DoubleStarFor and
 * DoubleStarActive together and then calls ShowDoubleStar, which refreshes the results, the chart,
 * the menu item and the events panel. It also builds the verdict headline from the fit, the
 * short-event test and the prediction check.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using ZedGraph;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
	    /// <summary>
	    /// One menu action with three states. If a drag is armed, it cancels the drag. If a
	    /// double-star fit is active, it turns the fit off. Otherwise it offers the dialog and fits
	    /// as chosen.
	    /// </summary>
	    private void ToggleDoubleStar()
		{
			if (m_DoubleStarArmed)
			{
				SetDoubleStarArmed(false);
				lblProgressStatus.Text = string.Empty;
				return;
			}
			// Needs a successful current fit; without one the toggle does nothing.
			if (!m_EventActionsEnabled || m_Current == null || CurrentFit == null || !CurrentFit.Success)
				return;
			if (m_Current.DoubleStarActive)
			{
				// Read before the active flag is cleared, so the companion dip of a shown 1-1 2-2
				// fit can still be offered as an event of its own afterwards.
				var separate = ActiveWide;
				m_Current.DoubleStarActive = false;
				lblProgressStatus.Text = string.Empty;
				ShowDoubleStar();
				if (separate != null && CanAddEvent())
				{
					var other = separate.Wide.Companion;
					// Two frame ranges overlap when each starts no later than the other ends. For
					// example, an existing event at 100-120 and a dip at 118-130 give 100 <= 130
					// and 120 >= 118, so no event is added. Only successful results count.
					bool overlapped = m_Events.Any(x => x.Result != null && x.Result.Success && x.Result.IngressFrameNo <= other.EgressFrameNo && x.Result.EgressFrameNo >= other.IngressFrameNo);
					if (!overlapped)
						AddUserEventAround(other.IngressFrameNo, other.EgressFrameNo,
							string.Format("the other star's dip of the 1-1 2-2 (frames {0}-{1}), an event of its own when Fit as Double Star was unticked", other.IngressFrameNo, other.EgressFrameNo));
				}
				return;
			}
			if (!CanFitAsDoubleStar)
			{
				lblProgressStatus.Text = "Fit as Double Star is for High Confidence events.";
				return;
			}
			// A user-placed bottom is not reused as the suggestion: automatic detection runs again
			// on the event's own points, or on the whole light curve when the event has none.
			DoubleStarFitResult suggested = m_Current.DoubleStar != null && m_Current.DoubleStar.UserPlaced
				? DoubleStarFit.Run(m_Current.Points ?? m_Points, CurrentFit, false)
				: DoubleStarOf(m_Current);
			bool found = suggested != null && suggested.Found;
			var wide = WideOf(m_Current);
			// The wide, separate arrangement is only considered when no close arrangement was
			// found.
			bool wideObvious = !found && wide != null && wide.Found && WideDoubleStar.IsObvious(wide.Wide);
			// The headline prefers a found arrangement, then an obvious separate dip. Otherwise it
			// says nothing was found and appends the fit's reason when there is one.
			string headline = found
				? "It suggests " + ArrangementLetters(suggested.Pattern) + "."
				: wideObvious
					? "It suggests " + ArrangementLetters(DoubleStarPattern.Separate) + ": the other star's dip elsewhere."
					: "It finds no second star in this event" + (suggested != null && !string.IsNullOrEmpty(suggested.Reason) ? " (" + suggested.Reason + ")" : string.Empty) + ".";
			DoubleStarChoice answer;
			bool hintAll;
			using (var dlg = new frmDoubleStarFit(headline))
			{
				UpdateDoubleStarControls();
				DialogResult result = dlg.ShowDialog(this);
				// OK applies the choice to this event only, and Yes hands the same choice to
				// StartDoubleStarHints. Any other result cancels and just refreshes the menu item.
				switch (result)
				{
					case DialogResult.OK:
					case DialogResult.Yes:
						answer = dlg.Choice;
						hintAll = result == DialogResult.Yes;
						break;
					default:
						UpdateDoubleStarControls();
						return;
				}
			}
			if (hintAll)
			{
				UpdateDoubleStarControls();
				StartDoubleStarHints(answer);
				return;
			}
			switch (answer)
			{
				case DoubleStarChoice.Auto:
					// Auto takes the separate dip only when no close arrangement was found and the
					// wide one is obvious.
					if (!found && wideObvious)
					{
						m_Current.DoubleStar = wide;
						m_Current.DoubleStarFor = CurrentFit;
						m_Current.DoubleStarActive = true;
						lblProgressStatus.Text = "Fitted as a double star, " + ArrangementLetters(DoubleStarPattern.Separate) + " where TOTA suggested - see the Fit Log.";
						ShowDoubleStar();
						return;
					}
					if (!found)
					{
						lblProgressStatus.Text = "TOTA finds no second star in this event - choose an arrangement, or mark the bottom with a drag.";
						UpdateDoubleStarControls();
						return;
					}
					// Fits again with the default options. If that finds nothing, the suggestion
					// itself is stored instead.
					var fitted = WithWaitCursor(() => DoubleStarFit.Run(m_Current.Points ?? m_Points, CurrentFit));
					m_Current.DoubleStar = fitted.Found ? fitted : suggested;
					m_Current.DoubleStarFor = CurrentFit;
					m_Current.DoubleStarActive = true;
					lblProgressStatus.Text = "Fitted as a double star where TOTA suggested - see the Fit Log.";
					ShowDoubleStar();
					return;
				// Arming only changes the chart mode; the fit runs later in DoubleStarFromDrag
				// once the user has dragged.
				case DoubleStarChoice.MarkBottom:
					SetDoubleStarArmed(true);
					return;
				default:
					// The separate arrangement is fitted with the selected statistic, and every
					// other arrangement as a hint passed to RunWithHint. A failed fit leaves the
					// event's stored double star unchanged.
					var hinted = WithWaitCursor(() => answer == DoubleStarChoice.Separate
						? WideDoubleStar.Fit(m_Current.Points ?? m_Points, CurrentFit, SelectedStatistic, true)
						: DoubleStarFit.RunWithHint(m_Current.Points ?? m_Points, CurrentFit, frmDoubleStarFit.HintOf(answer)));
					if (!hinted.Found)
					{
						lblProgressStatus.Text = "Not fitted as a double star: " + hinted.Reason + ".";
						UpdateDoubleStarControls();
						return;
					}
					m_Current.DoubleStar = hinted;
					m_Current.DoubleStarFor = CurrentFit;
					m_Current.DoubleStarActive = true;
					lblProgressStatus.Text = "Fitted as a double star, " + ArrangementLetters(hinted.Pattern) + " as asked - see the Fit Log.";
					ShowDoubleStar();
					return;
			}
		}

		/// <summary>
		/// Shows the wait cursor while work runs and returns its result. The finally block restores
		/// the default cursor even if work throws.
		/// </summary>
		private static T WithWaitCursor<T>(Func<T> work)
		{
			Cursor.Current = Cursors.WaitCursor;
			try
			{
				return work();
			}
			finally
			{
				Cursor.Current = Cursors.Default;
			}
		}

		/// <summary>
		/// Only these five arrangements have letter names; any other pattern is shown as "-".
		/// </summary>
		private static string ArrangementLetters(DoubleStarPattern pattern)
		{
			switch (pattern)
			{
				case DoubleStarPattern.Nested:
				case DoubleStarPattern.NestedPluralised:
				case DoubleStarPattern.Overlapping:
				case DoubleStarPattern.OverlappingInverted:
				case DoubleStarPattern.Separate:
					return DoubleStarNames.PatternOf(pattern);
				default:
					return "-";
			}
		}

		/// <summary>
		/// Arming turns fit-at-click off so that a drag marks the bottom. Panning stays off while
		/// armed or while fit-at-click is checked. Any drag selection is cleared in both
		/// directions.
		/// </summary>
		private void SetDoubleStarArmed(bool armed)
		{
			m_DoubleStarArmed = armed;
			if (armed)
			{
				m_BtnFitAtClick.Checked = false;
				lblProgressStatus.Text = "Drag over the frames where both stars are covered (the event's lowest level); what is left of the event either side is one component's light.";
			}
			zgcChart.IsEnableHPan = !armed && !m_BtnFitAtClick.Checked;
			zgcChart.IsEnableVPan = zgcChart.IsEnableHPan;
			zgcChart.Cursor = ChartCursor;
			ClearDragSelection();
			UpdateDoubleStarControls();
		}

		/// <summary>
		/// Disarms first, so the drag mode ends even when the fit fails or there is no fit to work
		/// from.
		/// </summary>
		private void DoubleStarFromDrag(double fromFrame, double toFrame)
		{
			SetDoubleStarArmed(false);
			if (m_Current == null || CurrentFit == null || !CurrentFit.Success)
				return;
			// Keeps only whole frames inside the drag, whichever way it went. For example, a drag
			// from 101.3 back to 98.6 gives from 99 and to 101, which are then mapped to exposure
			// indices when a series is loaded.
			int from = (int)Math.Ceiling(Math.Min(fromFrame, toFrame));
			int to = (int)Math.Floor(Math.Max(fromFrame, toFrame));
			if (m_Series != null)
			{
				from = m_Series.ExposureIndexOf(from);
				to = m_Series.ExposureIndexOf(to);
			}
			var ds = WithWaitCursor(() => DoubleStarFit.RunWithBottom(m_Current.Points ?? m_Points, CurrentFit, from, to));
			if (!ds.Found)
			{
				lblProgressStatus.Text = "Not fitted as a double star: " + ds.Reason + ".";
				return;
			}
			m_Current.DoubleStar = ds;
			m_Current.DoubleStarFor = CurrentFit;
			m_Current.DoubleStarActive = true;
			// The message shows the dragged bounds rounded, not the frame indices that were
			// actually fitted.
			lblProgressStatus.Text = string.Format("Fitted as a double star, both stars covered over frames {0:0}-{1:0} - see the Fit Log.",
				Math.Min(fromFrame, toFrame), Math.Max(fromFrame, toFrame));
			ShowDoubleStar();
		}

		/// <summary>
		/// Refreshes everything that shows the double star, in the order results, chart, controls,
		/// events.
		/// </summary>
		private void ShowDoubleStar()
		{
			DisplayResults();
			DrawChart();
			UpdateDoubleStarControls();
			// A separate fit turns on Show All Events. m_UpdatingEventsPanel is raised while the
			// checkbox changes and is lowered in finally even if that throws; the panel is then
			// updated once below.
			if (ActiveWide != null && !m_CbxShowAllEvents.Checked)
			{
				m_UpdatingEventsPanel = true;
				try
				{
					m_CbxShowAllEvents.Checked = true;
				}
				finally
				{
					m_UpdatingEventsPanel = false;
				}
			}
			UpdateEventsPanel();
			if (ActiveWide != null && CurrentFit != null && CurrentFit.Success)
				ZoomToEvent();
		}

		/// <summary>
		/// Does nothing until the menu item exists. The item stays enabled while a fit is active or
		/// a drag is armed, even if the event is no longer eligible.
		/// </summary>
		private void UpdateDoubleStarControls()
		{
			if (m_MiDoubleStar == null)
				return;
			bool eligible = m_EventActionsEnabled && m_Current != null && CanFitAsDoubleStar;
			bool active = ActiveDoubleStar != null;
			m_MiDoubleStar.Enabled = eligible || active || m_DoubleStarArmed;
			m_MiDoubleStar.Checked = active || m_DoubleStarArmed;
			// The reviewer icon marks a fit on a successful event that is not High Confidence,
			// which only the reviewer branch of CanFitAsDoubleStar allows. The icon is drawn once
			// and cached.
			bool reviewer = IsObsReviewer && CurrentFit != null && CurrentFit.Success && CurrentFit.Verdict != OccultationEventVerdict.HighConfidenceEvent;
			if (reviewer && m_ReviewerIcon == null)
				m_ReviewerIcon = DrawOccRepAdminIcon(tsslOccRepAdmin.ForeColor);
			m_MiDoubleStar.Image = reviewer ? m_ReviewerIcon : null;
		}

		/// <summary>
		/// High Confidence events qualify for everyone; other successful fits qualify only for an
		/// observation reviewer.
		/// </summary>
		private bool CanFitAsDoubleStar
		{
			get { return CurrentFit != null && CurrentFit.Success && (CurrentFit.Verdict == OccultationEventVerdict.HighConfidenceEvent || IsObsReviewer); }
		}

        /// <summary>
        /// Unlike CanFitAsDoubleStar, this has no reviewer exception: it holds for High Confidence
        /// events only.
        /// </summary>
        private bool StarBInEventBox
        {
            get { return CurrentFit != null && CurrentFit.Success && CurrentFit.Verdict == OccultationEventVerdict.HighConfidenceEvent; }
        }

		/// <summary>
		/// Returns chart points from fromX to toX that start at the baseline before and end at the
		/// baseline after. A physical fit samples the model light curve; any other fit is drawn as
		/// level steps.
		/// </summary>
		private PointPairList BuildDoubleStarModelPoints(DoubleStarFitResult ds, double fromX, double toX, bool averaged)
		{
			var points = new PointPairList();
			if (ds.Physical)
			{
				IEnumerable<double> positions = DoubleStarFit.ModelCurvePositions(ds);
				if (averaged)
				{
					// For averaging, each model position also gets neighbours half a unit either
					// side. These are de-duplicated and sorted so the line stays monotonic in x.
					positions = positions.SelectMany(t => new[] { t - m_Unit / 2, t, t + m_Unit / 2 })
						.Distinct().OrderBy(t => t);
				}
				double half = averaged ? m_Unit : 0;
				points.Add(fromX, ds.BaselineBefore);
				foreach (var t in positions)
				{
					double x = XOfPosition(t);
					// Samples outside the open range are dropped, because the two end points are
					// added explicitly.
					if (x > fromX && x < toX)
					{
						points.Add(x, DoubleStarFit.ModelLight(ds, t, half));
					}
				}
				points.Add(toX, ds.BaselineAfter);
				return points;
			}
			// With h = 0 each step is vertical. When averaged, a step ramps across one unit: for
			// OuterD = 50 and m_Unit = 1, the level changes from (49.5, old) to (50.5, new).
			double h = averaged ? m_Unit / 2 : 0;
			double level = ds.BaselineBefore;
			points.Add(fromX, level);
			// Captures level and updates it, so each call starts from where the previous step
			// ended.
			Action<double, double> step = (position, to) =>
			{
				points.Add(XOfPosition(position - h), level);
				points.Add(XOfPosition(position + h), to);
				level = to;
			};
			// A NaN middle level means that level is absent, so the curve drops straight to the
			// bottom.
			if (!double.IsNaN(ds.FirstMiddleFlux))
			{
				step(ds.OuterD, ds.FirstMiddleFlux);
				step(ds.BottomFrom, ds.BottomFlux);
			}
			else
			{
				step(ds.OuterD, ds.BottomFlux);
			}
			if (!double.IsNaN(ds.SecondMiddleFlux))
			{
				step(ds.BottomTo, ds.SecondMiddleFlux);
				step(ds.OuterR, ds.BaselineAfter);
			}
			else
			{
				step(ds.OuterR, ds.BaselineAfter);
			}
			points.Add(toX, ds.BaselineAfter);
			return points;
		}

		/// <summary>
		/// Places one text label at each edge. Disappearance labels are centred on the level the
		/// light falls to; reappearance labels sit just above the level it rises to.
		/// </summary>
		private void AddDoubleStarLetters(GraphPane pane, DoubleStarFitResult ds)
		{
			double upper = !double.IsNaN(ds.FirstMiddleFlux) ? ds.FirstMiddleFlux : ds.BottomFlux;
			double lower = !double.IsNaN(ds.SecondMiddleFlux) ? ds.SecondMiddleFlux : ds.BaselineAfter;
			// Decides which star's reappearance comes first, so the earlier one is labelled at the
			// lower level and the later one at the baseline after.
			bool aFirst = ds.RA < ds.RB;
			string star1 = "Star 1", star2 = "Star 2";
			var labels = new List<Tuple<double, string, double, bool>>();
			if (ds.Pattern == DoubleStarPattern.Separate)
			{
				labels.Add(Tuple.Create(ds.DA, star1 + " ↓", ds.FirstMiddleFlux, true));
				labels.Add(Tuple.Create(ds.RA, star1 + " ↑", ds.BaselineAfter, false));
				labels.Add(Tuple.Create(ds.DB, star2 + " ↓", ds.SecondMiddleFlux, true));
				labels.Add(Tuple.Create(ds.RB, star2 + " ↑", ds.BaselineAfter, false));
			}
			else if (Math.Abs(ds.DA - ds.DB) < 1e-9)
			{
				labels.Add(Tuple.Create(ds.DA, HINT_BOTH_STARS + " ↓", ds.BottomFlux, true));
			}
			else
			{
				labels.Add(Tuple.Create(ds.DA, star1 + " ↓", upper, true));
				labels.Add(Tuple.Create(ds.DB, star2 + " ↓", ds.BottomFlux, true));
			}
			if (ds.Pattern != DoubleStarPattern.Separate)
			{
				if (Math.Abs(ds.RA - ds.RB) < 1e-9)
				{
					labels.Add(Tuple.Create(ds.RA, HINT_BOTH_STARS + " ↑", ds.BaselineAfter, false));
				}
				else
				{
					labels.Add(Tuple.Create(aFirst ? ds.RA : ds.RB, (aFirst ? star1 : star2) + " ↑", lower, false));
					labels.Add(Tuple.Create(aFirst ? ds.RB : ds.RA, (aFirst ? star2 : star1) + " ↑", ds.BaselineAfter, false));
				}
			}
			foreach (var label in labels)
			{
				bool below = label.Item4;
				var label_colour = HintStepColour(label.Item2);
				// Right-aligned, with a trailing space, so the text ends just before the edge. The
				// background fill keeps it readable over the curves, and clipping hides labels off
				// the plot.
				var mark = new TextObj(label.Item2 + " ", XOfPosition(label.Item1), label.Item3, CoordType.AxisXYScale, AlignH.Right, below ? AlignV.Center : AlignV.Bottom)
				{
					FontSpec = { FontColor = label_colour, Family = AXIS_FONT_FAMILY, Size = 13.8f, IsBold = true,
						Border = { IsVisible = false }, Fill = new Fill(m_BackgroundColor) },
					IsClippedToChartRect = true,
					ZOrder = ZOrder.A_InFront
				};
				pane.GraphObjList.Add(mark);
			}
		}

		/// <summary>
		/// Half of one fit point in milliseconds. In frame mode, 40 ms frames and 2 frames per
		/// point give 0.08 s × 500 = 40 ms. In time mode the exposure at that position is used
		/// instead.
		/// </summary>
		private double HalfPointMs(double position)
		{
			return 500 * (m_FitInTime ? ExposureAt(position) : FrameDurationMs() / 1000 * FramesPerFitPoint);
		}

		private string FormatDoubleStarEdge(double position, double error)
		{
			// The fitted error is converted to milliseconds and never shown below half a point.
			// For example, 0.2 points at 40 ms frames and 2 frames per point is 16 ms, which is
			// raised to 40 ms.
			double errorMs = Math.Max(HalfPointMs(position), error * (m_FitInTime ? 1000 : FrameDurationMs() * FramesPerFitPoint));
			return FormatFramePosition(ToFrame(position)) + "  " + FormatEventTime(TimeOfPosition(position), errorMs);
		}

		/// <summary>
		/// Reports the active double-star fit or, if none is active, the suggestion. With neither,
		/// it falls back to the other-dip note, which may be empty. Separate arrangements are
		/// formatted by their own method.
		/// </summary>
		private string FormatDoubleStarDetails()
		{
			var ds = ActiveDoubleStar;
			bool shown = ds != null;
			if (ds == null)
			{
				ds = SuggestedDoubleStar();
				if (ds == null)
					return FormatOtherDipNote();
			}
			if (ds.Pattern == DoubleStarPattern.Separate)
				return FormatSeparateDoubleStar(ds, shown);
			string arrangement;
			switch (ds.Pattern)
			{
				case DoubleStarPattern.NestedPluralised:
					arrangement = "1-2-(1+2): Star 1 goes, then\r\n" + new string(' ', 16) + "Star 2; both back together";
					break;
				case DoubleStarPattern.OverlappingInverted:
					arrangement = "(1+2)-2-1: both go together;\r\n" + new string(' ', 16) + "Star 2 back, then Star 1";
					break;
				case DoubleStarPattern.Nested:
					arrangement = "1-2-2-1: Star 2's event\r\n" + new string(' ', 16) + "inside Star 1's";
					break;
				default:
					arrangement = "1-2-1-2: Star 1 goes, Star 2\r\n" + new string(' ', 16) + "goes, Star 1 back, Star 2 back";
					break;
			}
			// Errors are only given for a fit that is shown; a suggestion lists plain positions
			// and times.
			Func<double, double, string> edge = (position, error) => shown
				? FormatDoubleStarEdge(position, error)
				: FormatFramePosition(ToFrame(position)) + "  " + FormatTime(TimeOfPosition(position));
			// A level as a percentage of full light, with "-" for an absent (NaN) level. For
			// example, 600 against 1200 gives "50%".
			Func<double, double, string> pct = (flux, full) => double.IsNaN(flux) ? "-" : string.Format("{0:0}%", 100 * flux / full);
			string source;
			// The source text is chosen in this order: user-hinted steps, then a chosen
			// arrangement, then a user-placed bottom, then an accepted suggestion.
			if (ds.UserHinted)
				source = "  the arrangement chosen by the user, its\r\n"
					+ "  steps shown on the chart (each boundary\r\n"
					+ "  within 2 points of the line), fitted\r\n"
					+ "  without TOTA's tests. The fit above is\r\n"
					+ "  of the whole drop.\r\n"
					+ FormatUserHints(ds);
			else if (ds.Hint != DoubleStarHint.Auto)
				source = "  the arrangement chosen by the user,\r\n"
					+ "  fitted without TOTA's tests. The fit\r\n"
					+ "  above is of the whole drop.\r\n";
			else if (ds.UserPlaced)
				source = "  the bottom (both stars covered) placed by\r\n"
					+ "  the user, the levels either side one\r\n"
					+ "  component's light. The fit above is of\r\n"
					+ "  the whole drop.\r\n";
			else
				source = "  TOTA's suggestion, accepted. The fit\r\n"
					+ "  above is of the whole drop.\r\n";
			// The Full light line only appears when the baselines differ by more than 2% of the
			// one before. For example, 1000 before and 1025 after differ by 25, which is more than
			// 20, so it is shown.
			string details = (shown ? "\r\n--- Double Star Fit ---\r\n" + source
					: "\r\n--- Double Star? ---\r\n"
					  + "  the light has a middle level at the\r\n"
					  + "  event: both components of a double star\r\n"
					  + "  may be occulted. A suggestion only - the\r\n"
					  + "  fit above is of the whole drop. Fit > Fit\r\n"
					  + "  as Double Star shows it.\r\n")
				+ FormatDetailLine("Arrangement", arrangement)
				+ FormatDetailLine("Star 1: D", edge(ds.DA, ds.DAError))
				+ FormatDetailLine("Star 1: R", edge(ds.RA, ds.RAError))
				+ FormatDetailLine("Star 2: D", edge(ds.DB, ds.DBError))
				+ FormatDetailLine("Star 2: R", edge(ds.RB, ds.RBError))
				+ (shown ? (ds.Physical
					? "  (every edge fitted on its own, physical:\r\n"
					  + "  the geometric edges; the error where χ²\r\n"
					  + "  is 1 more, at least half a point)\r\n"
					: "  (every edge fitted on its own, instant;\r\n"
					  + "  the error where χ² is 1 more, at least\r\n"
					  + "  half a point)\r\n") : string.Empty)
				+ (ds.Physical
					? FormatDetailLine("Physical", string.Format("tau {0:0.00} fr{1}", ToFrames(ds.Tau),
							ds.TauBeyondExpected ? " (beyond the expected)" : string.Empty))
					+ FormatDetailLine("  star sizes", ds.StarToFresnelA > 0 || ds.StarToFresnelB > 0
						? string.Format("Star 1 {0:0.00}, Star 2 {1:0.00} Fresnel",
							ds.StarToFresnelA, ds.StarToFresnelB)
						: "not known - point sources")
					+ FormatDetailLine("  Δχ² vs steps", ds.DeltaChiSquarePhysicalOverInstant.ToString("0.0"))
					: string.Empty)
				+ FormatDetailLine("Light 1 / 2", string.Format("Star 1 {0:0}%, Star 2 {1:0}%",
					100 * ds.FractionA, 100 * ds.FractionB))
				+ (!double.IsNaN(ds.FractionBAtD) && !double.IsNaN(ds.FractionBAtR)
					? FormatDetailLine("  Star 2 at D/R", string.Format("{0:0}% / {1:0}% (the mean above)",
						100 * ds.FractionBAtD, 100 * ds.FractionBAtR))
					: string.Empty)
				+ FormatDoubleStarDrops(ds)
				+ FormatDoubleStarMagnitudes(ds)
				+ FormatDetailLine("Δm (2 - 1)", double.IsNaN(ds.MagnitudeDifference) ? "-" : ds.MagnitudeDifference.ToString("0.00"))
				+ FormatDetailLine("Levels", string.Format("{0} / {1} / {2}",
					pct(ds.FirstMiddleFlux, ds.BaselineBefore), pct(ds.BottomFlux, ds.BaselineBefore), pct(ds.SecondMiddleFlux, ds.BaselineAfter)))
				+ FormatDetailLine("  points", string.Format("{0} / {1} / {2}",
					ds.FirstMiddlePoints, ds.BottomPoints, ds.SecondMiddlePoints))
				+ (Math.Abs(ds.BaselineAfter - ds.BaselineBefore) > 0.02 * ds.BaselineBefore
					? FormatDetailLine("Full light", string.Format("{0:0} before, {1:0} after", ds.BaselineBefore, ds.BaselineAfter))
					: string.Empty)
				+ FormatDetailLine("Δχ² vs box", string.Format("{0:0.0} (one step {1:0.0})",
					ds.DeltaChiSquareThreeLevel, ds.DeltaChiSquareStep))
				+ FormatDetailLine("Δχ² vs model", ds.DeltaChiSquareOverEdgeModel.ToString("0.0"))
				+ FormatDetailLine("Mid level", string.Format("{0:0.0}σ clear of both", ds.MiddleSeparationSigma));
			// The ambiguity note takes precedence. Otherwise the two deviations are listed only
			// when the user chose 1-2-2-1 or 1-2-1-2.
			if (ds.OrderingAmbiguous)
				details += string.Format("  the components are near-equal: which is\r\n"
					+ "  back first can't be told from one chord\r\n"
					+ "  (1-2-2-1 {0:0.0}σ, 1-2-1-2 {1:0.0}σ) - Fit as\r\n"
					+ "  Double Star can be told which\r\n", ds.NestedDeviation, ds.OverlappingDeviation);
			else if (ds.Hint == DoubleStarHint.Nested || ds.Hint == DoubleStarHint.Overlapping)
				details += string.Format("  the levels are {0:0.0}σ from 1-2-2-1 and\r\n"
					+ "  {1:0.0}σ from 1-2-1-2\r\n", ds.NestedDeviation, ds.OverlappingDeviation);
			// The Star 2 confidence text is only added for a fit that is shown.
			if (shown)
			{
				details += FormatStarBConfidence(ds);
			}
			return details;
		}

		/// <summary>
		/// Describes a possible companion dip elsewhere, only while no double-star fit is active
		/// and a wide companion has been found.
		/// </summary>
		private string FormatOtherDipNote()
		{
			if (m_Current == null || CurrentFit == null || !CurrentFit.Success || m_Current.DoubleStarActive)
				return string.Empty;
			var wide = WideOf(m_Current);
			if (wide == null || !wide.Found || wide.Wide == null || wide.Wide.Companion == null)
				return string.Empty;
			var companion = wide.Wide.Companion;
			return "\r\n--- Other Dip ---\r\n"
				+ string.Format("  a dip at {0}-{1}, {2:0%} deep, could be\r\n", FormatFramePosition(ToFrame(companion.DPosition)), FormatFramePosition(ToFrame(companion.RPosition)), wide.Wide.CompanionDepth)
				+ string.Format("  the other star of a wide double ({0});\r\n", "1-1 2-2")
				+ string.Format("  the depths add up to {0:0%}. Not\r\n", wide.Wide.DepthSum)
				+ string.Format("  suggested: wide pairs are rare. Fit as\r\n")
				+ string.Format("  Double Star ({0}) shows it.\r\n", "1-1 2-2");
		}

		/// <summary>
		/// Details for the 1-1 2-2 arrangement, where each star's dip is a separate event. The
		/// layout follows the close-pair text, with the dip depths and their sum in place of the
		/// levels.
		/// </summary>
		private string FormatSeparateDoubleStar(DoubleStarFitResult ds, bool shown)
		{
			var wide = ds.Wide;
			Func<double, double, string> edge = (position, error) => shown
				? FormatDoubleStarEdge(position, error)
				: FormatFramePosition(ToFrame(position)) + "  " + FormatTime(TimeOfPosition(position));
			string source = !shown ? "  each star's dip on its own: the other\r\n"
				+ "  star's dip, no deeper than the light the\r\n"
				+ "  main dip leaves, elsewhere in the light\r\n"
				+ "  curve. A suggestion only - the fit above\r\n"
				+ "  is of one dip. Fit > Fit as Double Star\r\n"
				+ "  shows it.\r\n"
				: ds.UserPlaced ? "  1-1 2-2 chosen by the user, fitted without\r\n"
					+ "  TOTA's tests. The fit above is of one dip.\r\n"
				: "  TOTA's suggestion, accepted. The fit\r\n"
					+ "  above is of one dip.\r\n";
			string details = (shown ? "\r\n--- Double Star Fit ---\r\n" : "\r\n--- Double Star? ---\r\n")
				+ source
				+ FormatDetailLine("Arrangement", "1-1 2-2: Star 1's dip,\r\n" + new string(' ', 16) + "then Star 2's")
				+ FormatDetailLine("Star 1: D", edge(ds.DA, ds.DAError))
				+ FormatDetailLine("Star 1: R", edge(ds.RA, ds.RAError))
				+ FormatDetailLine("Star 2: D", edge(ds.DB, ds.DBError))
				+ FormatDetailLine("Star 2: R", edge(ds.RB, ds.RBError))
				+ (shown ? "  (each dip fitted as an event of its own;\r\n"
					+ "  the error at least half a point)\r\n" : string.Empty)
				+ FormatDetailLine("Light 1 / 2", string.Format("Star 1 {0:0}%, Star 2 {1:0}%",
					100 * ds.FractionA, 100 * ds.FractionB))
				+ FormatDetailLine("Δm (2 - 1)", double.IsNaN(ds.MagnitudeDifference) ? "-" : ds.MagnitudeDifference.ToString("0.00"))
				+ FormatDetailLine("Dips", string.Format("{0:0%} / {1:0%} deep",
					1 - ds.FirstMiddleFlux / ds.BaselineFlux, 1 - ds.SecondMiddleFlux / ds.BaselineFlux))
				+ FormatDetailLine("  add up to", wide != null ? string.Format("{0:0%} of the full light", wide.DepthSum) : "-")
				+ (wide != null && !double.IsNaN(wide.Z) ? FormatDetailLine("  other dip",
					string.Format("z {0:0.0}, {1} fit", wide.Z, wide.Companion != null ? wide.Companion.Verdict.ToString() : "-")) : string.Empty)
				+ (wide != null && wide.FromSplit ? "  (both dips in the located event, the full\r\n"
					+ "  light back between them)\r\n" : string.Empty)
				+ FormatDoubleStarMagnitudes(ds);
			if (shown)
			{
				details += FormatStarBConfidence(ds);
			}
			return details;
		}

		/// <summary>
		/// Uses the form's current fit, short-event test and prediction check.
		/// </summary>
		private string FormatVerdict(out Color colour, out string meaning)
		{
			return FormatVerdict(CurrentFit, m_ShortEventTest, m_PredictionCheck, out colour, out meaning);
		}

		/// <summary>
		/// Returns the verdict headline and sets its colour and explanation. A short-event test
		/// result is used only once it has completed. check.Reason is read only when the effect is
		/// not None, which needs a non-null check.
		/// </summary>
		private static string FormatVerdict(OccultationEventFitResult fit, ShortEventTestResult shortEventTest, PredictionCheck check, 
            out Color colour, out string meaning)
		{
			var ste = shortEventTest != null && shortEventTest.Completed ? shortEventTest : null;
			var predictionConflict = check != null ? check.Effect : PredictionCheckEffect.None;
			string verdict = ste != null ? ShownVerdictName(ste, check) : null;
			if (fit.Verdict == OccultationEventVerdict.HighConfidenceEvent)
			{
				// A prediction miscalculation overrides every other finding for a strong drop.
				if (predictionConflict == PredictionCheckEffect.ExposeMiscalculation)
				{
					colour = Color.Red;
					meaning = "strong drop, but " + check.Reason;
					return "WRONG EVENT";
				}
				// When the test result is autoregressive, the two STE-based downgrades below are
				// skipped and the ARV p-value is reported instead.
				bool arvShownPresent = ste != null && ste.Autoregressive;
				if (ste != null && !arvShownPresent && ste.Verdict == ShortEventTestVerdict.PossibleNoise)
				{
					colour = VERDICT_ORANGE;
					meaning = "strong drop, but STE Fail - a similar drop elsewhere";
					return "DROP NOT UNIQUE";
				}
				if (ste != null && !arvShownPresent && ste.Verdict != ShortEventTestVerdict.DefinitelyEvent)
				{
					colour = VERDICT_ORANGE;
					meaning = "strong drop, STE " + verdict;
					return "POSSIBLE NOISE";
				}
				if (predictionConflict == PredictionCheckEffect.AmendDuration)
				{
					colour = Color.Green;
					meaning = "strong drop, but " + check.Reason + (arvShownPresent ? " - ARV " + FormatPValue(ste) : ste != null ? " - STE " + verdict : string.Empty);
					return "LONGER DROP";
				}
				colour = Color.Green;
				meaning = "strong drop" + (arvShownPresent ? ", ARV " + FormatPValue(ste) : string.Empty) + (predictionConflict == PredictionCheckEffect.CaveatOnly ? ", " + check.Reason + " (see Prediction Checks)" : string.Empty);
				return "HIGH CONFIDENCE";
			}
			if (fit.Verdict == OccultationEventVerdict.ShallowMergedEvent)
			{
				if (predictionConflict == PredictionCheckEffect.ExposeMiscalculation)
				{
					colour = Color.Red;
					meaning = "weak drop, and " + check.Reason;
					return "WRONG EVENT";
				}
				colour = VERDICT_ORANGE;
				meaning = ste != null && ste.Autoregressive ? "weak drop, ARV " + verdict : "weak drop";
				// A signal-to-noise ratio below 1 adds a note, but the verdict stays Marginal.
				if (fit.EventSNR < 1)
				{
					meaning += string.Format(" - SNR {0:0.00} is below 1, Marginal by its ARV (an event you selected)", fit.EventSNR);
				}
				if (predictionConflict != PredictionCheckEffect.None)
				{
					meaning += " - " + check.Reason;
				}
				return "MARGINAL / SHALLOW";
			}
			// Any other verdict counts as no clear drop.
			colour = Color.Red;
			meaning = "no clear drop" + (predictionConflict == PredictionCheckEffect.ExposeMiscalculation ? ", and " + check.Reason : string.Empty);
			return "UNRELIABLE / NOISE";
		}
	}
}
