using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Bralador;
using Bralador.Addins;
using Bralador.Addins.OccultationFitting;
using Bralador.Model.Astro;
using Bralador.Model.Config;
using Bralador.Model.Context;
using Bralador.Model.Helpers;
using Bralador.Model.Image;
using Bralador.Model.Numerical;
using ZedGraph;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : System.Windows.Forms.Form
	{
		/// <summary>Adds the "Fit at &Click", double star, Monte Carlo and ARV items to the
		/// Fit menu, in code.</summary>
		private void CreateFitAtClickMenuItem()
		{
			m_MiFitAtClick = new ToolStripMenuItem("Fit at &Click")
			{
				ToolTipText = "Then click on a dip in the light curve to fit an event there - or drag over\n" +
					"the frames the event is in, to fit an event within them only."
			};
			// Toggles the toolbar button; the menu's check mark follows it when the menu opens.
			m_MiFitAtClick.Click += (_, __) => { if (m_EventActionsEnabled) m_BtnFitAtClick.Checked = !m_BtnFitAtClick.Checked; };

			m_MiMonteCarlo = new ToolStripMenuItem("Run &Monte Carlo")
			{
				Enabled = false,
				ToolTipText = string.Format("Refit {0} times with the noise resampled,\n" +
					"to get error bars on D and R (the automatic run\nafter a fit does it {1} times).",
					MONTE_CARLO_RERUN_TRIAL_COUNT, MONTE_CARLO_TRIAL_COUNT)
			};
			m_MiMonteCarlo.Click += (_, __) => RunMonteCarlo(m_Current, false, MONTE_CARLO_RERUN_TRIAL_COUNT);

			m_MiRunArv = new ToolStripMenuItem("Run &ARV")
			{
				Enabled = false,
				ToolTipText = "The ARV test of this event, for information: how often the light curve's\n" +
					"own slow noise makes a drop this strong anywhere in it. It runs on its own\n" +
					"only for a shallow event, and it doesn't change the verdict."
			};
			m_MiRunArv.Click += (_, __) => RunArv(m_Current);

			m_MiDoubleStar = new ToolStripMenuItem("Fit as &Double Star...")
			{
				Enabled = false,
				ToolTipText = "The event's light has a middle level - one component covered, then both.\n" +
					"Asks what to look for: TOTA's suggestion (\"2 stars?\"), an arrangement of the\n" +
					"two stars' events (1-2-1-2, 1-2-2-1, (1+2)-2-1, 1-2-(1+2)), or a drag over the\n" +
					"frames where both stars are covered. The fit, the verdict and the report\n" +
					"stay those of the whole drop."
			};
			m_MiDoubleStar.Click += (_, __) => ToggleDoubleStar();

			// Indices count from the top after each insert, so this order is the menu's order;
			// moving one line shifts the others.
			miFit.DropDownItems.Insert(0, m_MiFitAtClick);
			miFit.DropDownItems.Insert(1, m_MiDoubleStar);
			miFit.DropDownItems.Insert(2, new ToolStripSeparator());
			miFit.DropDownItems.Insert(3, m_MiMonteCarlo);
			miFit.DropDownItems.Insert(4, m_MiRunArv);
			miFit.DropDownItems.Insert(5, new ToolStripSeparator());
		}

		/// <summary>Runs the ARV test on the given event, as an information added to the
		/// result; asking a second time re-runs it.</summary>
		private void RunArv(FitEvent ev)
		{
			// Nothing is cleared or started when the test can't run on this event.
			if (!CanRunArv(ev)) return;

			ev.ArvRequested = true;
			// Clearing the stored test and its key makes the refresh run it again instead of
			// reusing the old result.
			ev.ShortEventTest = null;
			ev.ShortEventTestKey = null;
			// Also cleared for the current event, so the status doesn't show the old test
			// meanwhile.
			if (ev == m_Current) m_ShortEventTest = null;

			RefreshShortEventTests(false);
			UpdateShortEventTestStatus();
			lblProgressStatus.Text = "ARV test...";
		}

		private bool CanRunArv(FitEvent ev)
		{
			// The test needs more than five frames inside the event. It isn't started while a fit
			// is running or a test refresh is still under way.
			return ev != null
				&& ev.Result != null
				&& ev.Result.Success
				&& ev.Result.Verdict == OccultationEventVerdict.Possible
				&& ShortEventTest.EventFrames(ev.Points ?? m_Points, ev.Result).Length > 5
				&& !m_FitWorker.IsBusy
				&& m_ShortEventTestRefreshes == 0;
		}

		/// <summary>"Run ARV" / "Re-run ARV", and enabled only when an event has been fitted,
		/// the test can run on it, and the last refresh has finished.</summary>
		private void UpdateRunArvMenuItem()
		{
			if (m_MiRunArv == null) return;
			bool rerun = m_Current != null && m_Current.ShortEventTest != null &&
				m_Current.ShortEventTest.Autoregressive;
			m_MiRunArv.Text = rerun ? "Re-run &ARV" : "Run &ARV";
			m_MiRunArv.Enabled = CanRunArv(m_Current);
		}

		private void SetMonteCarloMenuItem(bool rerun, bool enabled)
		{
			m_MiMonteCarlo.Text = rerun ? "Re-run &Monte Carlo" : "Run &Monte Carlo";
			m_MiMonteCarlo.Enabled = enabled;
		}

		private void UpdateFitMenu()
		{
			if (m_MiFitAtClick != null)
			{
				m_MiFitAtClick.Enabled = m_EventActionsEnabled;
				m_MiFitAtClick.Checked = m_BtnFitAtClick.Checked;
			}

			miLevelMean.Checked = m_Settings.Statistic == FluxStatistic.Mean;
			miLevelMedian.Checked = m_Settings.Statistic == FluxStatistic.Median;
			UpdateRunArvMenuItem();
			UpdateDoubleStarControls();
		}

		private void miFit_DropDownOpening(object sender, EventArgs e)
		{
			UpdateFitMenu();
		}

		private void miExit_Click(object sender, EventArgs e)
		{
			Close();
		}

		private void miSaveAsImage_Click(object sender, EventArgs e)
		{
			// ".tota" marks it as a TOTA file, and ".png" is what makes the shell know
			// which program opens it.
			string imagePath = TotaEventStore.SidecarPath(m_DataProvider.FileName, ".tota.png");

			// Asked for where there was no sidecar to put it and where one is already there.
			if (imagePath == null || File.Exists(imagePath))
			{
				// The suggestion avoids an existing image, and the dialog still asks before any
				// overwrite.
				string suggestion = imagePath != null ? TotaEventStore.UnusedPath(imagePath, ".tota.png", null) : null;
				using (SaveFileDialog dlg = new SaveFileDialog
				{
					Title = "Save as Image File",
					Filter = "PNG image (*.png)|*.png",
					DefaultExt = "png",
					InitialDirectory = suggestion != null ? Path.GetDirectoryName(suggestion) : string.Empty,
					FileName = suggestion != null ? Path.GetFileName(suggestion) : "Occultation Fit.tota.png",
					OverwritePrompt = true
				})
				{
					if (dlg.ShowDialog(this) != DialogResult.OK) return;
					imagePath = dlg.FileName;
				}
			}

			// Posted rather than called, so that the menu and the save dialog have closed and the
			// screen under them has repainted before the screen is copied.
			BeginInvoke(new Action(() => SaveScreenshot(imagePath)));
		}

		/// <summary>Pops and hides all visible tool tip windows of this thread - they cover
		/// the form's image and come out in the image saved.</summary>
		private static void HideToolTips()
		{
			try
			{
				StringBuilder className = new StringBuilder(256);
				// Only this thread's windows are walked. Returning true keeps the walk going past
				// every window.
				EnumThreadWindows(GetCurrentThreadId(), (hWnd, lParam) =>
				{
					// The builder is shared by every call, so it is emptied before each class name
					// is read.
					className.Length = 0;
					if (GetClassName(hWnd, className, className.Capacity) > 0 &&
						className.ToString().IndexOf("tooltips_class32", StringComparison.OrdinalIgnoreCase) >= 0 &&
						IsWindowVisible(hWnd))
					{
						// The pop ends the tip's own showing, and the hide covers a tip that stays
						// up after the pop.
						SendMessage(hWnd, TTM_POP, IntPtr.Zero, IntPtr.Zero);
						ShowWindow(hWnd, SW_HIDE);
					}
					return true;
				}, IntPtr.Zero);
			}
			catch (DllNotFoundException) { }
			catch (EntryPointNotFoundException) { }
		}

		private void SaveScreenshot(string path)
		{
			// The form can close between the post and this call.
			if (IsClosed) return;

			try
			{
				// Brings the form above other windows, since the copy is taken from the screen.
				Activate();
				HideToolTips();
				Refresh();
				Application.DoEvents();

				// A tip can still come up right after the hide.
				Thread.Sleep(STAR_B_ESTIMATE_TRIALS);
				Application.DoEvents();
				HideToolTips();
				Thread.Sleep(50);

				Rectangle frame = frmFitLog.VisibleFrame(this);
				using (Bitmap bmp = new Bitmap(frame.Width, frame.Height))
				{
					using (Graphics g = Graphics.FromImage(bmp))
						g.CopyFromScreen(frame.Location, Point.Empty, frame.Size);
					bmp.Save(path, ImageFormat.Png);
				}

				lblProgressStatus.Text = "Saved as " + path;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "The image couldn't be saved:\r\n\r\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		private void miLevelMean_Click(object sender, EventArgs e)
		{
			m_Settings.Statistic = FluxStatistic.Mean;
			UpdateFitMenu();
		}

		private void miLevelMedian_Click(object sender, EventArgs e)
		{
			m_Settings.Statistic = FluxStatistic.Median;
			UpdateFitMenu();
		}

		/// <summary>The toolstrip test status and the event times box's per-event test value,
		/// and their tool tips - the current event's, except on a double-star event with
		/// the second star shown in the EVENTS box, where that star's are shown instead.</summary>
		private void UpdateShortEventTestStatus()
		{
			UpdateShortEventTestStatusOnly();
			// When the second star isn't in the EVENTS box, its status still goes in the strip.
			// The other case is handled inside the call above.
			if (ActiveDoubleStar != null && !StarBInEventBox)
				UpdateStarBStatus();
		}

		private void UpdateShortEventTestStatusOnly()
		{
			// The EVENTS box labels belong to the second star here, so the first test's strip
			// label is hidden.
			if (ActiveDoubleStar != null && StarBInEventBox)
			{
				tsslShortEventTest.Visible = false;
				m_Settings.ShowShortEventTestRunningAverage(false);
				UpdateFitMenu();
				UpdateStarBStatus();
				return;
			}

			m_TsslStarB.Visible = false;
			// Drops the second star's tip, which would otherwise stay on the label after the first
			// test takes it back.
			m_StarToolTip.SetToolTip(lblShortEventTestValue, null);

			ShortEventTestResult test = m_ShortEventTest;
			// The test that's on its way, if there is no result yet.
			string pending =
				test == null && ShortEventTestPending ? PendingTestName() : null;
			// A possible event with an ARV test shows only its p-value, in neutral colours.
			if (CurrentFit != null && CurrentFit.Success &&
				CurrentFit.Verdict == OccultationEventVerdict.Possible &&
				(test != null ? test.Autoregressive : pending == "ARV"))
			{
				tsslShortEventTest.Visible = false;
				// The labels come up only once the test has finished; before that nothing is
				// shown.
				bool armed = test != null && test.Completed;
				lblShortEventTest.Visible = armed;
				lblShortEventTestValue.Visible = armed;
				if (armed)
				{
					lblShortEventTest.Text = "ARV:";
					lblShortEventTestValue.Text = FormatPValue(test);
					lblShortEventTest.ForeColor = SystemColors.ControlText;
					lblShortEventTestValue.ForeColor = SystemColors.ControlText;
					PlaceShortEventTestLabel();
				}

				m_Settings.ShowShortEventTestRunningAverage(false);
				UpdateFitMenu();
				return;
			}

			tsslShortEventTest.Visible = test != null || pending != null;
			lblShortEventTest.Visible = test != null && test.Completed;
			lblShortEventTestValue.Visible = lblShortEventTest.Visible;
			// The running average goes with the STE test only, whether it has finished or is
			// pending.
			m_Settings.ShowShortEventTestRunningAverage(test != null ? !test.Autoregressive : pending == "STE");
			UpdateFitMenu();

			if (test == null)
			{
				if (pending != null)
				{
					tsslShortEventTest.Text = pending + ": testing...";
					tsslShortEventTest.ToolTipText = (pending == "ARV" ? "Autoregressive Evaluation (ARV)" : "Student-t Evaluation (STE)") + ": still being worked out";
					tsslShortEventTest.ForeColor = SystemColors.GrayText;
				}
				return;
			}

			string name = TestName(test);
			// The shown verdict can differ from the test's own through the prediction check. The
			// value label keeps the p-value's colour.
			ShortEventTestVerdict shown = PredictionCheck.Shown(m_PredictionCheck, test.Verdict);
			// The reason line is for when the call has been moved beyond what the p-value gives.
			bool hasReason = test.Completed && shown != test.Verdict;
			tsslShortEventTest.Text = name + ": " + (test.Completed ? shown.ToString() : "n/a");
			tsslShortEventTest.ToolTipText = (test.Autoregressive ? "Autoregressive Evaluation (ARV): " : "Student-t Evaluation (STE): ") + (test.Completed ? ShownVerdictName(test, m_PredictionCheck) + (hasReason ? " - " + m_PredictionCheck.Reason : string.Empty) : "n/a");
			lblShortEventTest.Text = name + ":";
			lblShortEventTestValue.Text = test.Completed ? FormatPValue(test) : "n/a";
			PlaceShortEventTestLabel();
			tsslShortEventTest.ForeColor = test.Completed ? VerdictColour(shown) : SystemColors.GrayText;
			lblShortEventTest.ForeColor = tsslShortEventTest.ForeColor;
			lblShortEventTestValue.ForeColor = test.Completed ? VerdictColour(test.Verdict) : SystemColors.GrayText;
		}

		#region Double-star controls ("Star 1" / "Star 2")

		/// <summary>Creates the two small toggle buttons on the event summary panel for an
		/// event fitted as a double star: "Star 1"/"Star 2" switch the shown D and R between
		/// the two stars. Also adds the second star's test status to the status strip.</summary>
		private void CreateStarControls()
		{
			m_StarToolTip = new ToolTip();

			Font starFont = new Font(Font.FontFamily, 8.25f, FontStyle.Bold);
			Size glyph = TextRenderer.MeasureText("W", starFont, Size.Empty, TextFormatFlags.NoPadding);
			Size wordWidth = TextRenderer.MeasureText("Star 2", starFont, Size.Empty, TextFormatFlags.NoPadding);
			// The short width holds one wide glyph with padding, so "1" and "2" fit. The full
			// width holds "Star 2".
			Size starSize = new Size(glyph.Width + 10, glyph.Height + 6);
			m_StarButtonShortWidth = starSize.Width;
			m_StarButtonFullWidth = wordWidth.Width + 10;

			Func<string, string, CheckBox> makeStarButton = (text, tip) =>
			{
				CheckBox b = new CheckBox
				{
					Appearance = Appearance.Button,
					AutoCheck = false,
					AutoSize = false,
					Size = starSize,
					FlatStyle = FlatStyle.Flat,
					TabStop = false,
					Cursor = Cursors.Default,
					TextAlign = ContentAlignment.MiddleCenter,
					Padding = Padding.Empty,
					Margin = Padding.Empty,
					Font = starFont,
					Text = text,
					Visible = false
				};
				b.FlatAppearance.BorderSize = 1;
				m_StarToolTip.SetToolTip(b, tip);
				return b;
			};

			m_ChkStarA = makeStarButton("Star 1", "Show Star 1's D and R (the first star to go)");
			m_ChkStarB = makeStarButton("Star 2", "Show Star 2's D and R (the second star)");
			m_ChkStarA.Click += (sender, e) => SelectStar(false);
			m_ChkStarB.Click += (sender, e) => SelectStar(true);

			// On the event summary panel - UpdateStarButtons places them.
			pnlEventSummary.Controls.Add(m_ChkStarA);
			pnlEventSummary.Controls.Add(m_ChkStarB);
			// Brought to the front so the panel's other controls don't cover them.
			m_ChkStarA.BringToFront();
			m_ChkStarB.BringToFront();

			// The second star's test, after the first's in the status strip.
			m_TsslStarB = new ToolStripStatusLabel { Visible = false };
			// Placed right after the first test's label. The index lookup needs that label to be
			// in the strip already.
			ssStatus.Items.Insert(ssStatus.Items.IndexOf(tsslShortEventTest) + 1, m_TsslStarB);
		}

		/// <summary>Switches which star's D and R are shown.</summary>
		private void SelectStar(bool b)
		{
			m_ShowStarB = b;
			UpdateStarButtons();
			UpdateEventTimesText();
			if (ActiveWide != null)
			{
				UpdateEventsPanel();
				// With all events shown, the view is left as it is.
				if (!ShowAllEvents) ZoomToEvent();
			}
		}

		private void UpdateStarButtons()
		{
			DoubleStarFitResult dsr = CurrentFit != null && CurrentFit.Success ? ActiveDoubleStar : null;
			// A different fit object, or none, counts as a new fit.
			if (dsr != m_StarButtonsFor)
			{
				// A new fit: start back at the first star.
				m_StarButtonsFor = dsr;
				m_ShowStarB = false;
			}

			bool b = dsr != null;
			m_ChkStarA.Visible = b;
			m_ChkStarB.Visible = b;
			if (!b) return;

			m_ChkStarA.Checked = !m_ShowStarB;
			m_ChkStarB.Checked = m_ShowStarB;

			// The full "Star 1"/"Star 2" text where it fits next to the header, else the
			// digits; right-aligned at the panel's right edge.
			bool shortText = lblResultsHeader.Left + lblResultsHeader.PreferredWidth + 4 +
				2 * m_StarButtonFullWidth + 4 > pnlEventSummary.ClientSize.Width - lblResultsHeader.Left;
			int w = shortText ? m_StarButtonShortWidth : m_StarButtonFullWidth;
			m_ChkStarA.Text = shortText ? "1" : "Star 1";
			m_ChkStarB.Text = shortText ? "2" : "Star 2";
			m_ChkStarA.Width = m_ChkStarB.Width = w;
			// Right-aligned, but never pushed left over the header on a narrow panel.
			m_ChkStarB.Left = Math.Max(lblResultsHeader.Left + lblResultsHeader.PreferredWidth + 4 + m_ChkStarA.Width + 4,
				pnlEventSummary.ClientSize.Width - lblResultsHeader.Left - m_ChkStarB.Width);
			m_ChkStarA.Left = m_ChkStarB.Left - 4 - m_ChkStarA.Width;
			// Centred on the header, 2 pixels higher, and never above the panel's top.
			m_ChkStarA.Top = m_ChkStarB.Top = Math.Max(0, lblResultsHeader.Top + (lblResultsHeader.Height - m_ChkStarA.Height) / 2 - 2);
		}

		private void UpdateEventTimesText()
		{
			if (CurrentFit == null || !CurrentFit.Success) return;

			DoubleStarFitResult dsr = ActiveDoubleStar;
			if (dsr != null)
			{
				StarTimes st = StarTimesOf(dsr, m_ShowStarB);
				txtDTime.Text = "D  " + FormatEventTime(st.DTime, st.DErrorMs);
				txtRTime.Text = "R  " + FormatEventTime(st.RTime, st.RErrorMs);
			}
			else
			{
				EventTimeInfo times = ComputeEventTimes();
				txtDTime.Text = "D  " + FormatEventTime(times.DTime, times.DErrorMs);
				txtRTime.Text = "R  " + FormatEventTime(times.RTime, times.RErrorMs);
			}
		}

		/// <summary>The second star's test of the current event's fit, or null if it
		/// hasn't been run (or the fit has been replaced since).</summary>
		private DoubleStarConfidenceResult CurrentStarBConfidence
		{
			get
			{
				DoubleStarFitResult dsr = ActiveDoubleStar;
				// Compared by reference, so a result from an earlier fit of this event is never
				// shown for the new one.
				return dsr != null && m_Current.StarBConfidenceFor == dsr ? m_Current.StarBConfidence : null;
			}
		}

		/// <summary>The second star's test - in the EVENTS box's two labels when the second
		/// star is shown there, and in the status strip's "Star 2: ..." label; "testing..."
		/// until the first estimate is in.</summary>
		private void UpdateStarBStatus()
		{
			DoubleStarFitResult dsr = CurrentFit != null && CurrentFit.Success ? ActiveDoubleStar : null;
			if (dsr == null)
			{
				m_TsslStarB.Visible = false;
				return;
			}

			// Run the test the first time this fit's second star is shown.
			if (m_Current.StarBConfidenceFor != dsr)
				StartStarBConfidence(m_Current, dsr);

			DoubleStarConfidenceResult result = CurrentStarBConfidence;
			// The quick estimate counts as not complete: it shows as "testing..." in grey, with no
			// verdict colour.
			bool complete = result != null && result.Completed && !m_Current.StarBConfidenceEstimate;
			bool labels = StarBInEventBox;
			if (labels)
			{
				lblShortEventTest.Visible = true;
				lblShortEventTestValue.Visible = true;
				lblShortEventTest.Text = "Star 2:";
			}

			m_TsslStarB.Visible = true;
			if (result == null || !result.Completed)
			{
				if (labels)
				{
					m_StarToolTip.SetToolTip(lblShortEventTestValue, null);
					// A result that exists but never completed means the test failed. No result
					// yet means it is still running.
					lblShortEventTestValue.Text = result != null ? "n/a" : "testing...";
					lblShortEventTest.ForeColor = lblShortEventTestValue.ForeColor = SystemColors.GrayText;
				}
				m_TsslStarB.Text = "Star 2: " + (result != null ? "n/a" : "testing...");
				m_TsslStarB.ForeColor = SystemColors.GrayText;
				m_TsslStarB.ToolTipText = result != null ?
					"The second star's test could not run: " + result.Reason :
					"The second star's test: still being worked out";
			}
			else
			{
				// An arrow marks a verdict moved away from what the p-value alone gives:
				// up by the full-disappearance test, down by the caps.
				bool lifted = complete && result.FullDisappearance != null && result.FullDisappearance.Lifted
					&& result.Verdict == ShortEventTestVerdict.Possible;
				// A lift and a cap are never marked together; the lift takes the arrow.
				bool capped = complete && !lifted && result.Verdict != result.PValueVerdict;
				if (labels)
				{
					lblShortEventTestValue.Text = FormatStarBPValue(result, !complete) + (capped ? " ↓" : (lifted ? " ↑" : string.Empty));
					m_StarToolTip.SetToolTip(lblShortEventTestValue, capped ? StarBCapReason(result) : (lifted ? StarBLiftReason(result) : null));
					lblShortEventTest.ForeColor = complete ? VerdictColour(result.Verdict) : SystemColors.GrayText;
					lblShortEventTestValue.ForeColor = complete ? VerdictColour(result.PValueVerdict) : SystemColors.GrayText;
				}

				m_TsslStarB.Text = "Star 2: " + (complete ? result.Verdict.ToString() : "testing...");
				m_TsslStarB.ForeColor = complete ? VerdictColour(result.Verdict) : SystemColors.GrayText;
				m_TsslStarB.ToolTipText = complete ?
					"The second star: " + StarBVerdictMeaning(result) :
					"The second star's test: an estimate from " + result.Trials + " trials, the full test still running";
			}

			if (labels) PlaceShortEventTestLabel();
		}

		/// <summary>The second star's test value: a bound when no trial matched it, else the
		/// p-value, with a "≈" while it is still an estimate.</summary>
		private static string FormatStarBPValue(DoubleStarConfidenceResult c, bool estimate)
		{
			// A split carries no trial p-value - its z score stands instead.
			if (c.Separate) return double.IsNaN(c.SeparateZ) ? "split" : "z " + c.SeparateZ.ToString("0.0");
			// With no trial as good as the fit, only a bound is known. For example, 999 trials
			// give p<0.001.
			if (c.BeyondEveryTrial) return (estimate ? "p≈<" : "p<") + (1.0 / (c.Trials + 1)).ToString("0.###");
			// Values under 0.01 get up to four decimals, so small p-values don't all read as 0.00.
			return (estimate ? "p≈" : "p ") + (c.PValue < 0.01 ? c.PValue.ToString("0.000#") : c.PValue.ToString("0.00"));
		}

		private static string StarBLiftReason(DoubleStarConfidenceResult c)
		{
			DoubleStarFullDisappearanceResult f = c.FullDisappearance;
			return string.Format(
				"Possible by the full-disappearance test: the bottom at {0:0%} of the full light, Star 2's level at {1:0%} over {2} points stands clear of the bottom ({3:0.0}σ of the inside noise) and of the full light ({4:0.0}σ); a single star with a full disappearance does as well with p {5:0.000}.\r\n" +
				"The test lifts a Fail to Possible at most. The Star 2 test's own p-value (in its own colour) would make it Fail.",
				f.BottomShare, f.MiddleShare, f.MiddlePoints, f.TBottom, f.TFull, f.PValue);
		}

		private static string StarBCapReason(DoubleStarConfidenceResult c)
		{
			List<string> reasons = new List<string>();
			if (c.SlowEdgeFitsAsWell)
				reasons.Add(string.Format("a single star with a slow edge fits nearly as well (Δχ² {0:0.0}, under {1:0.0})", c.DeltaChiSquareOverEdgeModel, 9.2));
			if (c.StepElsewhere) reasons.Add(string.Format("one of Star 2's steps comes out {0:0} points or more away in {1:0%} of refits", 3.0, Math.Max(c.DBElsewhere, c.RBElsewhere)));
			// The checks' definite calls carry their own reason.
			if (c.Verdict == ShortEventTestVerdict.Doubtful && c.Checks != null && c.Checks.Doubtful)
				return "Doubtful: " + c.Checks.Reason + "." +
					(reasons.Count > 0 ? "\r\nAlso: " + string.Join("; ", reasons) + "." : string.Empty) +
					"\r\nThe p-value alone (in its own colour) would make it " + c.PValueVerdict + ".";
			return "At most " + c.Verdict + ": " + string.Join("; ", reasons) + ".\r\n" +
				"The p-value alone (in its own colour) would make it " + c.PValueVerdict + ".";
		}

		private static string StarBVerdictMeaning(DoubleStarConfidenceResult c)
		{
			if (c.Separate)
				return c.Verdict + (c.Verdict == ShortEventTestVerdict.FalseEvent
					? " (1-1 2-2: the main dip leaves 20% or more of the light and the two depths add up to the full light)"
					: (c.Verdict == ShortEventTestVerdict.Possible
						? " (1-1 2-2: the other dip passes TOTA's tests, but the depths don't clearly add up to the full light)"
						: " (1-1 2-2 as asked: the other dip doesn't pass TOTA's tests)"));
			string s = c.Verdict + string.Format(" (noise makes a second star as good in {0})",
				c.BeyondEveryTrial ? "none of " + c.Trials + " trials" : string.Format("{0:0.###} of trials", c.PValue));
			if (c.Verdict == ShortEventTestVerdict.Doubtful && c.Checks != null && c.Checks.Doubtful)
				s += " - Doubtful: " + c.Checks.Reason;
			else if (c.FullDisappearance != null && c.FullDisappearance.Lifted && c.Verdict == ShortEventTestVerdict.Possible)
				s += " - " + StarBLiftReason(c);
			else if (c.Verdict != c.PValueVerdict)
			{
				List<string> reasons = new List<string>();
				if (c.SlowEdgeFitsAsWell) reasons.Add("a single star with a slow edge fits nearly as well");
				if (c.StepElsewhere) reasons.Add("one of Star 2's steps comes out somewhere else in " + Math.Max(c.DBElsewhere, c.RBElsewhere).ToString("0%") + " of refits");
				s += " - at most Possible: " + string.Join("; ", reasons);
			}
			return s;
		}

		private void StartStarBConfidence(FitEvent ev, DoubleStarFitResult ds)
		{
			// Set before any work is queued, so stale() and the delivery check can tell a result
			// meant for a replaced fit.
			ev.StarBConfidenceFor = ds;
			ev.StarBConfidence = null;
			ev.StarBConfidenceEstimate = false;

			// This pattern's test is worked out at once, with no background run and no estimate.
			if (ds.Pattern == DoubleStarPattern.ParentSubsidiary)
			{
				ev.StarBConfidence = WideDoubleStar.Star2Test(ds);
				ev.StarBConfidenceRunning = false;
				return;
			}

			ev.StarBConfidenceRunning = true;
			// Taken now, so the background run works on the points and fit this test was started
			// for.
			FluxPoint[] points = ev.Points ?? m_Points;
			OccultationEventFitResult fit = ev.Result;
			// Abandoned once the event's second star fit has changed since this was started.
			Func<bool> stale = () => ev.StarBConfidenceFor != ds || IsDisposed;

			// Two results: a quick estimate first, then the full test.
			Action<DoubleStarConfidenceResult, bool> deliver = (result, estimate) =>
			{
				try
				{
					// BeginInvoke needs the window handle. It can still be destroyed between this
					// check and the call, and the catch below covers that.
					if (IsDisposed || !IsHandleCreated) return;
					BeginInvoke(new Action(() =>
					{
						// Checked again on the UI thread: the fit can be replaced after this was
						// posted and before it runs.
						if (ev.StarBConfidenceFor != ds) return;
						ev.StarBConfidence = result;
						ev.StarBConfidenceEstimate = estimate;
						if (!estimate)
						{
							ev.StarBConfidenceRunning = false;
							// Only if no other run is using the progress bar.
							if (!m_FitWorker.IsBusy && !m_MonteCarloWorker.IsBusy) SetProgress(STAR_B_ESTIMATE_TRIALS);
						}
						if (ev == m_Current) DisplayResults();
					}));
				}
				catch (InvalidOperationException) { }
			};
			ThreadPool.QueueUserWorkItem(_ =>
			{
				DoubleStarConfidenceResult partial = null;
				DoubleStarConfidenceResult final = null;
				try
				{
					// Computed once for both runs.
					DoubleStarCheckInput input = StarBCheckInputFor(points, ds);
					partial = DoubleStarConfidence.Run(points, fit, ds, STAR_B_ESTIMATE_TRIALS, 0,
						stale, null, 20261110, input);
					// A stale run delivers nothing, neither the estimate nor the full result.
					if (stale()) return;
					deliver(partial, true);
					final = DoubleStarConfidence.Run(points, fit, ds, REPORT_LC_POINTS_AROUND_EVENTS, 40,
						stale, share => PostProgress((int)(100 * share), "Star 2 test..."), 20261110, input);
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
					// A failure is still delivered, as a result carrying the message, so the
					// status can show why the test could not run.
					final = new DoubleStarConfidenceResult { Reason = ex.Message };
				}
				if (!stale()) deliver(final, false);
			});
		}

		#endregion
	}
}
