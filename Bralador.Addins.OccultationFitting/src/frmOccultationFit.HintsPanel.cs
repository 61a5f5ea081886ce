/*
 * Runs a two-page double-star hint assistant inside the results panel. On the first page the user
 * places vertical step lines at frame times, and on the second page horizontal level lines at flux
 * heights, all held in m_Hints. Every edit, whether a click, a drag, a remove button or a page
 * change, goes through OnHintsChanged. That call rebuilds the chart marks, refreshes the page text
 * and rows, and redraws the chart. The form's mouse handlers forward to HintsMouseDown/Move/Up,
 * which use HintMarkAt to find a mark near the cursor. CreateHintsPanel must have built the panel
 * before UpdateHintsPage can show anything.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using Bralador.Model.Config;
using Bralador.Model.Context;
using Bralador.Model.Helpers;
using Bralador.Model.Image;
using Bralador.Model.Numerical;
using ZedGraph;
using Label = System.Windows.Forms.Label;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		private static readonly string AXIS_FONT_FAMILY = FontFamily.GenericMonospace.Name;

		/// <summary>Nice step sizes for the frame axis, in frames.</summary>
		private static readonly int[] FRAME_AXIS_STEPS = new int[] { 1, 2, 5, 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000, 50000, 100000 };

		private static readonly TimeSpan WHOAMI_CACHE_TIME = TimeSpan.FromMinutes(30);
		private static readonly Dictionary<string, KeyValuePair<DateTime, OwcWhoAmI>> s_WhoAmIByKey = new Dictionary<string, KeyValuePair<DateTime, OwcWhoAmI>>();
		private static readonly Color VERDICT_ORANGE = Color.FromArgb(230, 118, 0);
		private static readonly double[] MAGNITUDE_STEPS = new double[] { 0.1, 0.5, 1, 5, 10 };
		private static readonly Color HINTS_TINT = Color.FromArgb(70, 110, 190);

		/// <summary>The double-star assistant's state while it is open.</summary>
		private DoubleStarHints m_Hints;

		/// <summary>
		/// Builds detail lines from the hints stored in a fit result. Steps are deduplicated and
		/// shown as frames with one decimal. Levels after the first are shown as percentages of the
		/// first, e.g. levels [1000, 600, NaN] give "60% / -".
		/// </summary>
		private string FormatUserHints(DoubleStarFitResult ds)
		{
			string text = string.Empty;
			if (ds.UserSteps != null)
			{
				text += FormatDetailLine("Lines shown", string.Join(" ", ds.UserSteps.Distinct().Select(s => ToFrame(s).ToString("0.0"))));
			}
			// The first level is the divisor for the percentages, so the block is skipped when it
			// is zero or negative.
			if (ds.UserLevels != null && ds.UserLevels.Length != 0 && ds.UserLevels[0] > 0)
			{
				double full = ds.UserLevels[0];
				text += FormatDetailLine("Levels shown", string.Join(" / ", ds.UserLevels.Skip(1).Select(l => double.IsNaN(l) ? "-" : string.Format("{0:0}%", 100.0 * l / full))));
			}
			// NaN marks a full-light value that the user did not set.
			if (!double.IsNaN(ds.UserFullLight))
			{
				text += FormatDetailLine("Full light", string.Format("{0:0} (the user's line)", ds.UserFullLight));
			}
			return text;
		}

		private void CreateHintsPanel()
		{
			// Builds the panel once; later calls reuse the existing controls.
			if (m_PnlHints != null)
				return;

			// Starts hidden; nothing here makes it visible.
			m_PnlHints = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4), Visible = false };
			m_HintsToolTip = new ToolTip { AutoPopDelay = 15000 };

			var content = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
			// Wrap width for the labels, taken from the results panel's current width; a
			// MaximumSize height of 0 leaves the height unbounded, so long text wraps downward.
			int width = pnlResults.ClientSize.Width - 14;

			m_LblHintsHeader = new Label { AutoSize = true, MaximumSize = new Size(width, 0), Font = new Font(this.Font.FontFamily, 9.75f, FontStyle.Bold), Margin = new Padding(2, 4, 2, 2) };
			m_LblHintsStep = new Label { AutoSize = true, MaximumSize = new Size(width, 0), Font = new Font(this.Font, FontStyle.Bold), Margin = new Padding(2, 6, 2, 2) };
			m_LblHintsInstruction = new Label { AutoSize = true, MaximumSize = new Size(width, 0), Margin = new Padding(2, 2, 2, 8) };
			m_PnlHintRows = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };

			content.Controls.Add(m_LblHintsHeader);
			content.Controls.Add(m_LblHintsStep);
			content.Controls.Add(m_LblHintsInstruction);
			content.Controls.Add(m_PnlHintRows);

			var buttons = new Panel { Dock = DockStyle.Bottom, Height = 64 };
			// Cancel sits top right; Previous and Next share a second row at the left and right
			// edges of the same width.
			m_BtnHintsCancel = new Button { Text = "Cancel", Size = new Size(80, 25), Location = new Point(width - 78, 4) };
			m_BtnHintsPrevious = new Button { Text = "< Previous", Size = new Size(84, 25), Location = new Point(0, 34) };
			m_BtnHintsNext = new Button { Text = "Next >", Size = new Size(84, 25), Location = new Point(width - 82, 34) };
			buttons.Controls.Add(m_BtnHintsCancel);
			buttons.Controls.Add(m_BtnHintsPrevious);
			buttons.Controls.Add(m_BtnHintsNext);

			m_HintsToolTip.SetToolTip(m_BtnHintsCancel, "Close without keeping the hints");

			m_BtnHintsCancel.Click += (s, e) => EndDoubleStarHints(false);

			// There are only two pages, so Previous always returns to page 0.
			m_BtnHintsPrevious.Click += (s, e) =>
			{
				if (m_Hints == null || m_Hints.Page == 0)
					return;

				m_Hints.Page = 0;
				OnHintsChanged();
			};

			// UpdateHintsPage also enables Next from these same conditions, but the handler checks
			// them again. Page 0 advances only once all steps are placed; page 1 finishes and
			// keeps the hints only once every level is set.
			m_BtnHintsNext.Click += (s, e) =>
			{
				if (m_Hints == null)
					return;

				if (m_Hints.Page == 0)
				{
					if (!m_Hints.TimesComplete)
						return;

					m_Hints.Page = 1;
					OnHintsChanged();
					return;
				}

				if (m_Hints.LevelsComplete)
					EndDoubleStarHints(true);
			};

			m_PnlHints.Controls.Add(content);
			m_PnlHints.Controls.Add(buttons);
			pnlResults.Controls.Add(m_PnlHints);
			BraladorLook.TintControls(m_PnlHints);
		}

		/// <summary>
		/// Marks are rebuilt before the page text, and Invalidate makes the chart repaint with the
		/// new marks.
		/// </summary>
		private void OnHintsChanged()
		{
			AddHintMarks();
			UpdateHintsPage();
			zgcChart.Invalidate();
		}

		private void UpdateHintsPage()
		{
			if (m_Hints == null || m_PnlHints == null)
				return;

			string arrangement = HintArrangement(m_Hints.Choice);
			m_LblHintsHeader.Text = "Double Star: " + arrangement;

			// Layout is suspended while labels and rows change, and the finally block resumes it
			// even if building the text throws.
			m_PnlHints.SuspendLayout();
			try
			{
				if (m_Hints.Page == 0)
				{
					int remaining = m_Hints.TimesNeeded - m_Hints.Times.Count;
					m_LblHintsStep.Text = "1 of 2: the steps";
					m_LblHintsInstruction.Text = string.Format(
						"Click on the chart at each of the {0} steps ({1}): where a star goes or comes back. {2}\r\n\r\nDrag a line to move it. Dragging elsewhere pans, the wheel zooms.",
						m_Hints.TimesNeeded,
						string.Join(", ", HintStepLetters(m_Hints.Choice)),
						remaining > 0 ? string.Format("{0} more to place.", remaining) : "All placed.");
				}
				else
				{
					string[] levelNames = HintLevelNames(m_Hints.Choice);
					// Index 0 is the full-light level; the text names a next level only when the
					// first unset index is above 0.
					int next = Array.FindIndex(m_Hints.Levels, x => !x.HasValue);
					m_LblHintsStep.Text = "2 of 2: the levels";
					m_LblHintsInstruction.Text = string.Format(
						"Click on the chart at the height of each level. The full light's line is placed - drag it if it is off. {0}\r\n\r\nDrag a line to move it. Dragging elsewhere pans, the wheel zooms (Ctrl + wheel the flux).",
						next > 0 ? "Next: " + levelNames[next] + "." : "All placed.");
				}

				UpdateHintRows();

				m_BtnHintsPrevious.Enabled = m_Hints.Page > 0;
				m_BtnHintsNext.Text = m_Hints.Page == 0 ? "Next >" : "Finish";
				// Next is enabled only when the current page's marks are complete, which matches
				// the checks in its click handler.
				m_BtnHintsNext.Enabled = m_Hints.Page == 0 ? m_Hints.TimesComplete : m_Hints.LevelsComplete;
			}
			finally
			{
				m_PnlHints.ResumeLayout(true);
			}
		}

		private void UpdateHintRows()
		{
			List<string> texts;
			List<bool> removable;
			HintRowTexts(out texts, out removable);

			// The key joins the page with each row's removable flag, e.g. page 0 with two of three
			// steps placed gives "0:1,1,0". When the key and the row count match, only the label
			// texts change and the existing buttons are kept.
			string layout = m_Hints.Page.ToString() + ":" + string.Join(",", removable.Select(x => x ? "1" : "0"));
			if (layout == m_HintRowsLayout && m_HintRowLabels.Count == texts.Count)
			{
				for (int i = 0; i < texts.Count; i++)
					m_HintRowLabels[i].Text = texts[i];
				return;
			}

			m_HintRowsLayout = layout;

			// The ToList copy is needed because disposing a control removes it from the collection
			// being iterated.
			foreach (Control control in m_PnlHintRows.Controls.Cast<Control>().ToList())
				control.Dispose();
			m_PnlHintRows.Controls.Clear();
			m_HintRowLabels.Clear();

			for (int i = 0; i < texts.Count; i++)
			{
				// A per-row copy, so each remove button's lambda captures its own index rather
				// than the loop variable.
				int index = i;
				var row = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0, 0, 0, 2) };
				var label = new Label
				{
					AutoSize = false,
					Size = new Size(146, 20),
					TextAlign = ContentAlignment.MiddleLeft,
					Text = texts[i],
					Margin = new Padding(2, 0, 2, 0),
					Font = new Font("Consolas", 8.25f)
				};
				row.Controls.Add(label);
				m_HintRowLabels.Add(label);

				if (removable[i])
				{
					// A row gets a remove button only when HintRowTexts marked it removable.
					var btnRemove = new Button { Text = "×", Size = new Size(RECENTER_BUTTON_SIZE, 20), Margin = new Padding(0) };
					btnRemove.Click += (s, e) => RemoveHintMark(index);
					m_HintsToolTip.SetToolTip(btnRemove, "Take this line off");
					row.Controls.Add(btnRemove);
				}

				m_PnlHintRows.Controls.Add(row);
			}

			BraladorLook.TintControls(m_PnlHintRows);
		}

		/// <summary>
		/// Produces one row text and one removable flag per row of the current page. On page 0
		/// there is a row for every needed step, with a dash for unplaced ones. On page 1 there is
		/// a row for every level name.
		/// </summary>
		private void HintRowTexts(out List<string> texts, out List<bool> removable)
		{
			texts = new List<string>();
			removable = new List<bool>();

			if (m_Hints.Page == 0)
			{
				string[] letters = HintStepLetters(m_Hints.Choice);
				for (int i = 0; i < m_Hints.TimesNeeded; i++)
				{
					bool placed = i < m_Hints.Times.Count;
					// Step letters are used only once every step is placed, because letters follow
					// sorted order and would shift while steps are still being added.
					string name = m_Hints.TimesComplete ? letters[i] : "Step " + (i + 1).ToString();
					texts.Add(placed
						? string.Format("{0,-12}frame {1:0.0}", name, FrameOfX(m_Hints.Times[i]))
						: string.Format("{0,-12}-", name));
					removable.Add(placed);
				}
				return;
			}

			string[] levelNames = HintLevelNames(m_Hints.Choice);
			for (int i = 0; i < levelNames.Length; i++)
			{
				double? level = m_Hints.Levels[i];
				texts.Add(string.Format("{0,-13}{1}", levelNames[i], level.HasValue ? level.Value.ToString("N0") : "-"));
				// The full-light row (index 0) never gets a remove button, even when set.
				removable.Add(i > 0 && level.HasValue);
			}
		}

		/// <summary>
		/// On page 0 this deletes the time at the index, and the list stays sorted. On page 1 it
		/// clears the level but never index 0. Out-of-range indexes change nothing, but the view is
		/// still refreshed.
		/// </summary>
		private void RemoveHintMark(int index)
		{
			if (m_Hints == null)
				return;

			if (m_Hints.Page == 0)
			{
				if (index < m_Hints.Times.Count)
					m_Hints.Times.RemoveAt(index);
			}
			else if (index > 0 && index < m_Hints.Levels.Length)
			{
				m_Hints.Levels[index] = null;
			}

			OnHintsChanged();
		}

		/// <summary>
		/// Removes every object added on the previous pass (tracked in m_HintObjs) and draws the
		/// current hints again. Steps are vertical lines spanning the chart's full height in
		/// Y-fraction coordinates, and levels are dashed horizontal lines spanning its full width.
		/// The page not being edited is drawn faded with DROPPED_FRAME_SHADE_ALPHA and thinner
		/// lines.
		/// </summary>
		private void AddHintMarks()
		{
			GraphPane pane = zgcChart.GraphPane;

			foreach (GraphObj obj in m_HintObjs)
				pane.GraphObjList.Remove(obj);
			m_HintObjs.Clear();

			if (m_Hints == null)
				return;

			bool onTimesPage = m_Hints.Page == 0;
			string[] letters = HintStepLetters(m_Hints.Choice);
			var stepLabels = new List<TextObj>();

			for (int i = 0; i < m_Hints.Times.Count; i++)
			{
				string name = m_Hints.TimesComplete ? letters[i] : "Step " + (i + 1).ToString();
				Color colour = m_Hints.TimesComplete ? HintStepColour(letters[i]) : m_LabelColor;
				if (!onTimesPage)
					colour = Color.FromArgb(DROPPED_FRAME_SHADE_ALPHA, colour);

				var line = new LineObj(colour, m_Hints.Times[i], 0, m_Hints.Times[i], 1);
				line.Location.CoordinateFrame = CoordType.XScaleYChartFraction;
				line.Line.Width = onTimesPage ? 1.5f : 1f;
				line.IsClippedToChartRect = true;
				line.ZOrder = ZOrder.B_BehindLegend;
				AddHintObj(line);

				// Star-2 step labels go at the bottom edge and the others at the top, so the two
				// stars' labels stay apart.
				bool atBottom = m_Hints.TimesComplete && IsStar2Step(letters[i]);
				var text = new TextObj(name, m_Hints.Times[i], atBottom ? 0.99 : 0.01, CoordType.XScaleYChartFraction,
					AlignH.Center, atBottom ? AlignV.Bottom : AlignV.Top);
				StyleHintLabel(text, colour);
				stepLabels.Add(text);
			}

			string[] levelNames = HintLevelNames(m_Hints.Choice);
			for (int i = 0; i < levelNames.Length; i++)
			{
				if (!m_Hints.Levels[i].HasValue)
					continue;

				double level = m_Hints.Levels[i].Value;
				Color colour = HintLevelColour(levelNames[i]);
				if (onTimesPage)
					colour = Color.FromArgb(DROPPED_FRAME_SHADE_ALPHA, colour);

				var line = new LineObj(colour, 0, level, 1, level);
				line.Location.CoordinateFrame = CoordType.XChartFractionYScale;
				line.Line.Width = onTimesPage ? 1f : 1.5f;
				line.Line.Style = DashStyle.Dash;
				line.IsClippedToChartRect = true;
				line.ZOrder = ZOrder.B_BehindLegend;
				AddHintObj(line);

				var text = new TextObj(levelNames[i], 0.005, level, CoordType.XChartFractionYScale, AlignH.Left, AlignV.Bottom);
				StyleHintLabel(text, colour);
				AddHintObj(text);
			}

			// Step labels are inserted at the head of the object list after all other marks, and
			// they are still tracked in m_HintObjs so the next pass removes them.
			foreach (TextObj text in stepLabels)
			{
				zgcChart.GraphPane.GraphObjList.Insert(0, text);
				m_HintObjs.Add(text);
			}
		}

		private void StyleHintLabel(TextObj label, Color colour)
		{
			label.FontSpec.FontColor = colour;
			label.FontSpec.Family = AXIS_FONT_FAMILY;
			label.FontSpec.Size = AXIS_FONT_SIZE;
			label.FontSpec.IsBold = true;
			label.FontSpec.Border.IsVisible = false;
			// The label fill uses the tinted chart background, so lines passing behind the text do
			// not show through it.
			label.FontSpec.Fill = new Fill(HintsChartBackground(m_BackgroundColor));
			label.IsClippedToChartRect = true;
			label.ZOrder = ZOrder.A_InFront;
		}

		private void AddHintObj(GraphObj obj)
		{
			zgcChart.GraphPane.GraphObjList.Add(obj);
			m_HintObjs.Add(obj);
		}

		/// <summary>
		/// Returns the index of the nearest mark on the current page within 5.5 pixels of the
		/// point, or -1. Steps are compared by x pixel and levels by y pixel. For example, steps at
		/// 100 px and 104 px with the cursor at 103 px give distances 3 and 1, so index 1 is
		/// returned.
		/// </summary>
		private int HintMarkAt(Point location)
		{
			GraphPane pane = zgcChart.GraphPane;
			if (m_Hints == null || !pane.Chart.Rect.Contains(location))
				return -1;

			int found = -1;
			float bestDistance = 5.5f;

			if (m_Hints.Page == 0)
			{
				for (int i = 0; i < m_Hints.Times.Count; i++)
				{
					float distance = Math.Abs(pane.GeneralTransform(m_Hints.Times[i], pane.YAxis.Scale.Min, CoordType.AxisXYScale).X - location.X);
					if (distance < bestDistance)
					{
						found = i;
						bestDistance = distance;
					}
				}
			}
			else
			{
				for (int i = 0; i < m_Hints.Levels.Length; i++)
				{
					if (!m_Hints.Levels[i].HasValue)
						continue;

					float distance = Math.Abs(pane.GeneralTransform(pane.XAxis.Scale.Min, m_Hints.Levels[i].Value, CoordType.AxisXYScale).Y - location.Y);
					if (distance < bestDistance)
					{
						found = i;
						bestDistance = distance;
					}
				}
			}

			return found;
		}

		/// <summary>
		/// Returns true only when a left press lands on a mark. It records the page and index so
		/// later moves drag that mark.
		/// </summary>
		private bool HintsMouseDown(MouseEventArgs e)
		{
			if (m_Hints == null || e.Button != MouseButtons.Left)
				return false;

			int index = HintMarkAt(e.Location);
			if (index < 0)
				return false;

			m_HintDragPage = m_Hints.Page;
			m_HintDragIndex = index;
			return true;
		}

		/// <summary>
		/// Returns true while dragging a mark. Without a button held, it only switches the cursor
		/// between the resize shapes and null as the pointer passes over marks.
		/// </summary>
		private bool HintsMouseMove(MouseEventArgs e)
		{
			if (m_Hints == null)
				return false;

			GraphPane pane = zgcChart.GraphPane;

			if (m_HintDragIndex >= 0 && e.Button == MouseButtons.Left)
			{
				double x, y;
				pane.ReverseTransform(new PointF(e.X, e.Y), out x, out y);

				if (m_HintDragPage == 0 && m_HintDragIndex < m_Hints.Times.Count)
				{
					// After clamping, the times are re-sorted and the moved value's new index is
					// found again, so the drag keeps following the same line when it crosses
					// another.
					m_Hints.Times[m_HintDragIndex] = ClampHintX(x);
					double moved = m_Hints.Times[m_HintDragIndex];
					m_Hints.Times.Sort();
					m_HintDragIndex = m_Hints.Times.IndexOf(moved);
				}
				else if (m_HintDragPage == 1 && m_HintDragIndex < m_Hints.Levels.Length)
				{
					m_Hints.Levels[m_HintDragIndex] = y;
				}

				OnHintsChanged();
				return true;
			}

			if (e.Button == MouseButtons.None)
			{
				Cursor cursor = HintMarkAt(e.Location) >= 0
					? (m_Hints.Page == 0 ? Cursors.SizeWE : Cursors.SizeNS)
					: null;

				// The chart cursor is reassigned only when the hover state changes, not on every
				// move.
				if (cursor != m_HintCursor)
				{
					m_HintCursor = cursor;
					zgcChart.Cursor = ChartCursor;
				}
			}

			return false;
		}

		/// <summary>
		/// Ends a drag if one is active. Otherwise a left release within 3 pixels of the press
		/// point, in both x and y and inside the chart rectangle, counts as a click; larger
		/// movements are left alone. A click adds the next step on page 0 or fills the first empty
		/// level on page 1.
		/// </summary>
		private bool HintsMouseUp(MouseEventArgs e, Point? down)
		{
			if (m_Hints == null)
				return false;

			if (m_HintDragIndex >= 0)
			{
				m_HintDragPage = -1;
				m_HintDragIndex = -1;
				return true;
			}

			if (!down.HasValue || e.Button != MouseButtons.Left ||
				Math.Abs(e.X - down.Value.X) > 3 || Math.Abs(e.Y - down.Value.Y) > 3)
				return false;

			GraphPane pane = zgcChart.GraphPane;
			if (!pane.Chart.Rect.Contains(e.Location))
				return false;

			double x, y;
			pane.ReverseTransform(new PointF(e.X, e.Y), out x, out y);

			if (m_Hints.Page == 0)
			{
				// Once all steps are placed, a click only shows a status message; moving a step
				// needs a drag.
				if (m_Hints.TimesComplete)
				{
					lblProgressStatus.Text = "All the steps are placed - drag a line to move it, or take one off with its [x].";
					return false;
				}

				m_Hints.Times.Add(ClampHintX(x));
				m_Hints.Times.Sort();
			}
			else
			{
				int next = Array.FindIndex(m_Hints.Levels, l => !l.HasValue);
				if (next < 0)
				{
					lblProgressStatus.Text = "All the levels are placed - drag a line to move it, or take one off with its [x].";
					return false;
				}

				m_Hints.Levels[next] = y;
			}

			// Clears any earlier "all placed" message after a successful placement.
			lblProgressStatus.Text = string.Empty;
			OnHintsChanged();
			return false;
		}

		/// <summary>
		/// Keeps a step time between the x values of m_MinFrame and m_MaxFrame.
		/// </summary>
		private double ClampHintX(double x)
		{
			return Math.Max(XOfFrame(m_MinFrame), Math.Min(XOfFrame(m_MaxFrame), x));
		}

		private static Color HintsChartBackground(Color background)
		{
			// Blend amount is 0.12 for backgrounds brighter than 0.5 and 0.22 for darker ones.
			return Blend(HINTS_TINT, background, background.GetBrightness() > 0.5f ? 0.12 : 0.22);
		}

		/// <summary>
		/// Plain data holder for one event; it has no behavior of its own.
		/// </summary>
		private class FitEvent
		{
			public int? SearchFrom;
			public int? SearchTo;
			public bool UserAdded;
			public bool Suggested;
			public bool Inner;
			public bool Kept;
			public OccultationEventFitResult Result;
			public OccultationMonteCarloResult MonteCarlo;
			public ShortEventTestResult ShortEventTest;
			public string ShortEventTestKey;
			public bool ArvRequested;
			public bool LiftedByArv;
			public PredictionCheck PredictionCheck;
			public OccultationEventFitResult PredictionCheckFit;
			public OccelmntPrediction PredictionCheckPrediction;
			public bool SwitchedToInner;
			public FluxPoint[] Points;
			public DoubleStarFitResult DoubleStar;
			public OccultationEventFitResult DoubleStarFor;
			public bool DoubleStarActive;
			public DoubleStarFitResult WideFit;
			public OccultationEventFitResult WideFitFor;
			public DoubleStarConfidenceResult StarBConfidence;
			public DoubleStarFitResult StarBConfidenceFor;
			public bool StarBConfidenceEstimate;
			public bool StarBConfidenceRunning;
		}

		private class KeptRegion
		{
			public int From;
			public int To;
			public bool Suggested;
			public bool Inner;
		}

		private class FitAnalysis
		{
			public OccultationEventSplit Split;
			public bool BestCandidateIsNoise;
			public bool AllDeleted;
			public List<FitEvent> Events = new List<FitEvent>();
		}

		/// <summary>
		/// State of one hint session. Times are kept sorted by the handlers that add and move them.
		/// Levels index 0 holds the full light.
		/// </summary>
		private class DoubleStarHints
		{
			public FitEvent Event;
			public DoubleStarChoice Choice;
			public int Page;
			public double?[] Levels;
			public double InitialFullLight;
			public readonly List<double> Times = new List<double>();

			public int TimesNeeded
			{
				get
				{
					// Overlapping and Nested need 4 steps; every other choice needs 3.
					return Choice == DoubleStarChoice.Overlapping || Choice == DoubleStarChoice.Nested ? 4 : 3;
				}
			}

			public bool TimesComplete
			{
				get { return Times.Count == TimesNeeded; }
			}

			public bool LevelsComplete
			{
				// True when every entry has a value; this also holds for an empty array.
				get { return Levels.All(x => x.HasValue); }
			}

			/// <summary>
			/// Shares the Event reference, clones the Levels array and copies the times into a new
			/// list, but always restarts on page 0.
			/// </summary>
			public DoubleStarHints Copy()
			{
				var copy = new DoubleStarHints
				{
					Event = Event,
					Choice = Choice,
					Page = 0,
					Levels = (double?[])Levels.Clone(),
					InitialFullLight = InitialFullLight
				};
				copy.Times.AddRange(Times);
				return copy;
			}
		}
	}
}
