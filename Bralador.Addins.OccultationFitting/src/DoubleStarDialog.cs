/*
 * Shows a fixed-size dialog where the user picks how a double-star occultation is fitted:
 * automatically, as one of four step arrangements, as a wide separate pair, or by marking the
 * bottom with a drag. Each radio button carries its choice in its Tag. Checking a button runs
 * OnChoiceChanged, which rewrites the description, shows or hides the assisted-fit button and
 * invalidates the sketch panel. The panel's Paint handler then reads Choice and draws a schematic
 * light curve through DrawSketch, DrawCurve and DrawBar. The caller reads the outcome from
 * DialogResult (OK for Fit, Yes for User Assisted Fit, Cancel) together with Choice, and can turn
 * the choice into a hint with HintOf.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
	/// <summary>
	/// Display strings for the two stars and the step arrangements; each pattern string gives the
	/// order of the stars' disappearances and reappearances, with (1+2) for both at once.
	/// </summary>
	internal static class DoubleStarNames
	{
		public const string STAR_1 = "Star 1";
		public const string STAR_2 = "Star 2";
		public const string BOTH = "(1+2)";
		public const string OVERLAPPING = "1-2-1-2";
		public const string NESTED = "1-2-2-1";
		public const string TOGETHER_AT_D = "(1+2)-2-1";
		public const string TOGETHER_AT_R = "1-2-(1+2)";
		public const string SEPARATE = "1-1 2-2";

		public static string Of(bool secondStar) => secondStar ? STAR_2 : STAR_1;

		/// <summary>
		/// Any value not matched below, Overlapping included, falls to the default and yields
		/// OVERLAPPING.
		/// </summary>
		public static string PatternOf(DoubleStarPattern pattern)
		{
			switch (pattern)
			{
				case DoubleStarPattern.TogetherAtD: return TOGETHER_AT_D;
				case DoubleStarPattern.TogetherAtR: return TOGETHER_AT_R;
				case DoubleStarPattern.Nested: return NESTED;
				case DoubleStarPattern.Separate: return SEPARATE;
				default: return OVERLAPPING;
			}
		}
	}

	internal class frmDoubleStarFit : Form
	{
		private readonly RadioButton[] m_Options;
		private readonly Panel m_Sketch;
		private readonly Label m_LblDescription;
		private readonly Button m_BtnUserHints;
		private readonly string m_AutoNote;

		/// <summary>
		/// autoNote is appended to the Auto description only when it is not null or empty.
		/// </summary>
		public frmDoubleStarFit(string autoNote)
		{
			m_AutoNote = autoNote;

			BraladorLook.TintFormOnLoad(this);

			Text = "Fit as Double Star";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(520, 290);

			var lbl = new Label
			{
				Text = "Look for:",
				Location = new Point(12, 12),
				AutoSize = true
			};
			Controls.Add(lbl);

			string[] names =
			{
				"Auto",
				DoubleStarNames.OVERLAPPING, DoubleStarNames.NESTED,
				DoubleStarNames.TOGETHER_AT_D, DoubleStarNames.TOGETHER_AT_R,
				"1-1 2-2", "Mark the bottom with a drag"
			};

			// Each button's Tag is its index cast to DoubleStarChoice, so the order of names
			// decides which choice each button reports through Choice and HintOf.
			m_Options = new RadioButton[names.Length];
			for (int i = 0; i < names.Length; i++)
			{
				m_Options[i] = new RadioButton
				{
					Text = names[i],
					Location = new Point(18, 36 + 28 * i),
					AutoSize = true,
					Tag = (DoubleStarChoice)i
				};
				// CheckedChanged fires on the button losing the check as well as on the one
				// gaining it, so OnChoiceChanged runs only for the newly checked one.
				m_Options[i].CheckedChanged += (s, e) =>
				{
					if (((RadioButton)s).Checked)
						OnChoiceChanged();
				};
				Controls.Add(m_Options[i]);
			}

			m_Sketch = new DoubleBufferedPanel
			{
				Location = new Point(210, 12),
				Size = new Size(298, 150),
				BorderStyle = BorderStyle.FixedSingle,
				BackColor = Color.White
			};
			// The sketch is drawn from the current Choice on every Paint, so invalidating the
			// panel is enough to show a new choice.
			m_Sketch.Paint += (s, e) => DrawSketch(e.Graphics, m_Sketch.ClientRectangle, Choice);
			Controls.Add(m_Sketch);

			m_LblDescription = new Label
			{
				Location = new Point(210, 168),
				Size = new Size(298, 50),
				AutoSize = false
			};
			Controls.Add(m_LblDescription);

			var btnOK = new Button
			{
				Text = "Fit",
				DialogResult = DialogResult.OK,
				Location = new Point(352, 254),
				Size = new Size(75, 25)
			};

			var btnCancel = new Button
			{
				Text = "Cancel",
				DialogResult = DialogResult.Cancel,
				Location = new Point(433, 254),
				Size = new Size(75, 25)
			};

			// At least 110 pixels wide, and wider when the caption plus 20 pixels of padding needs
			// more.
			int hintsWidth = Math.Max(110,
				TextRenderer.MeasureText("User Assisted Fit", Font).Width + 20);

			// Closes the dialog with DialogResult.Yes so the caller can tell an assisted fit from
			// a plain Fit (OK); it starts hidden and OnChoiceChanged decides when to show it.
			m_BtnUserHints = new Button
			{
				Text = "User Assisted Fit",
				DialogResult = DialogResult.Yes,
				Location = new Point(12, 254),
				Size = new Size(hintsWidth, 25),
				Visible = false
			};
			Controls.Add(m_BtnUserHints);
			Controls.Add(btnOK);
			Controls.Add(btnCancel);

			AcceptButton = btnOK;
			CancelButton = btnCancel;

			// Checked last because it raises OnChoiceChanged, which needs the description label,
			// sketch and hints button created above; this fills them in for Auto.
			m_Options[0].Checked = true;
		}

		/// <summary>
		/// Returns the Tag of the checked button, or Auto if no button is checked.
		/// </summary>
		public DoubleStarChoice Choice
		{
			get
			{
				foreach (var opt in m_Options)
					if (opt.Checked)
						return (DoubleStarChoice)opt.Tag;
				return DoubleStarChoice.Auto;
			}
		}

		/// <summary>
		/// Auto, MarkBottom and any other unlisted choice map to DoubleStarHint.None.
		/// </summary>
		public static DoubleStarHint HintOf(DoubleStarChoice choice)
		{
			switch (choice)
			{
				case DoubleStarChoice.Overlapping: return DoubleStarHint.Overlapping;
				case DoubleStarChoice.Nested: return DoubleStarHint.Nested;
				case DoubleStarChoice.TogetherAtD: return DoubleStarHint.TogetherAtD;
				case DoubleStarChoice.TogetherAtR: return DoubleStarHint.TogetherAtR;
				case DoubleStarChoice.Separate: return DoubleStarHint.Separate;
				default: return DoubleStarHint.None;
			}
		}

		private void OnChoiceChanged()
		{
			switch (Choice)
			{
				case DoubleStarChoice.Auto:
					// The auto note goes on its own line, and only when there is one.
					m_LblDescription.Text =
						"TOTA finds the steps and the arrangement itself, held to its tests." +
						(string.IsNullOrEmpty(m_AutoNote) ? string.Empty : "\r\n" + m_AutoNote);
					break;
				case DoubleStarChoice.Overlapping:
					m_LblDescription.Text =
						"Star 1 goes, Star 2 goes, Star 1 back, Star 2 back: " +
						"Star 2's light before the bottom, Star 1's after it.";
					break;
				case DoubleStarChoice.Nested:
					m_LblDescription.Text =
						"Star 2's event inside Star 1's: Star 2's light on both sides of " +
						"the bottom (one level).";
					break;
				case DoubleStarChoice.TogetherAtD:
					m_LblDescription.Text =
						"Both go at the same moment; Star 2 is back first, then Star 1: " +
						"Star 2's light after the bottom only.";
					break;
				case DoubleStarChoice.TogetherAtR:
					m_LblDescription.Text =
						"Star 1 goes, then Star 2; both come back at the same moment: " +
						"Star 2's light before the bottom only.";
					break;
				case DoubleStarChoice.Separate:
					m_LblDescription.Text =
						"A wide pair: each star's dip on its own, the full light between. " +
						"The other star's dip is looked for elsewhere in the light curve.";
					break;
				default:
					m_LblDescription.Text =
						"Then drag over the frames where both stars are covered (the " +
						"lowest level); a middle level is looked for each side of them.";
					break;
			}

			// The assisted-fit button is hidden for Auto, MarkBottom and Separate and shown for
			// every other choice.
			m_BtnUserHints.Visible = Choice != DoubleStarChoice.Auto
				&& Choice != DoubleStarChoice.MarkBottom
				&& Choice != DoubleStarChoice.Separate;
			m_Sketch.Invalidate();
		}

		/// <summary>
		/// Double buffering keeps the sketch from flickering as it is cleared and redrawn;
		/// ResizeRedraw repaints the whole panel on a resize.
		/// </summary>
		private class DoubleBufferedPanel : Panel
		{
			public DoubleBufferedPanel()
			{
				DoubleBuffered = true;
				ResizeRedraw = true;
			}
		}

		/// <summary>
		/// Star 1 and Star 2 colours, used for the step labels and for the bars under the sketch.
		/// </summary>
		private static readonly Color A_COLOUR = Color.FromArgb(31, 94, 168);
		private static readonly Color B_COLOUR = Color.FromArgb(214, 112, 20);

		private static void DrawSketch(Graphics g, Rectangle area, DoubleStarChoice choice)
		{
			g.SmoothingMode = SmoothingMode.AntiAlias;
			g.Clear(Color.White);

			// Each case gives DrawCurve the step positions as fractions of the width, one level
			// more than there are distinct steps (1 is full light, 0 both stars covered), a label
			// per step and each star's bar span. TogetherAtD repeats 0.14 because both stars go at
			// once: the duplicates merge into one breakpoint, leaving three steps through levels
			// 1, 0, 0.4, 1 and three labels.
			switch (choice)
			{
				case DoubleStarChoice.TogetherAtD:
					DrawCurve(g, area,
						new[] { 0.14, 0.14, 0.68, 0.88 }, new[] { 1.0, 0.0, 0.4, 1.0 },
						new[] { "1+2", "2", "1" },
						new[] { 0.14, 0.88 }, new[] { 0.14, 0.68 });
					break;
				case DoubleStarChoice.TogetherAtR:
					DrawCurve(g, area,
						new[] { 0.12, 0.32, 0.86, 0.86 }, new[] { 1.0, 0.4, 0.0, 1.0 },
						new[] { "1", "2", "1+2" },
						new[] { 0.12, 0.86 }, new[] { 0.32, 0.86 });
					break;
				case DoubleStarChoice.Overlapping:
					DrawCurve(g, area,
						new[] { 0.12, 0.30, 0.70, 0.88 }, new[] { 1.0, 0.4, 0.0, 0.6, 1.0 },
						new[] { "1", "2", "1", "2" },
						new[] { 0.12, 0.70 }, new[] { 0.30, 0.88 });
					break;
				case DoubleStarChoice.Nested:
					DrawCurve(g, area,
						new[] { 0.12, 0.30, 0.70, 0.88 }, new[] { 1.0, 0.4, 0.0, 0.4, 1.0 },
						new[] { "1", "2", "2", "1" },
						new[] { 0.12, 0.88 }, new[] { 0.30, 0.70 });
					break;
				case DoubleStarChoice.Separate:
					DrawCurve(g, area,
						new[] { 0.10, 0.36, 0.60, 0.86 }, new[] { 1.0, 0.4, 1.0, 0.6, 1.0 },
						new[] { "1", "1", "2", "2" },
						new[] { 0.10, 0.36 }, new[] { 0.60, 0.86 });
					break;
				// No labels or bars; markBottom shades the span between the second and third
				// steps, which is the lowest level in this curve.
				case DoubleStarChoice.MarkBottom:
					DrawCurve(g, area,
						new[] { 0.12, 0.30, 0.70, 0.88 }, new[] { 1.0, 0.45, 0.0, 0.55, 1.0 },
						new[] { "", "", "", "" }, null, null, markBottom: true);
					break;
				// Auto and any other choice: a generic four-step curve with question marks and a
				// caption in place of the bars.
				default:
					DrawCurve(g, area,
						new[] { 0.12, 0.30, 0.70, 0.88 }, new[] { 1.0, 0.45, 0.0, 0.55, 1.0 },
						new[] { "?", "?", "?", "?" },
						null, null, caption: "TOTA decides");
					break;
			}
		}

		private static void DrawCurve(Graphics g, Rectangle area, double[] steps, double[] levels,
			string[] letters, double[] aBar, double[] bBar, bool markBottom = false, string caption = null)
		{
			// The plot area is inset 12 pixels from each side, with levels between 14 and 82
			// pixels below the top; labels, bars and caption go below it.
			int left = area.Left + 12, right = area.Right - 12, top = area.Top + 14, bottom = area.Top + 82;

			// x maps a fraction of the width and y a level (1 at the top, 0 at the bottom). For a
			// 296-pixel-wide area at the origin, x(0.5) = 12 + 0.5 * 272 = 148 and y(0.4) = 82 -
			// 0.4 * 68 = 54.8.
			Func<double, float> x = f => (float)(left + f * (right - left));
			Func<double, float> y = level => (float)(bottom - level * (bottom - top));

			// Consecutive steps within 1e-9 of each other collapse into one breakpoint, so a
			// simultaneous event is drawn as a single jump; levels must then hold exactly one
			// entry more than the breakpoints, because the loop below reads levels[i + 1].
			var breakpoints = new System.Collections.Generic.List<double>();
			foreach (double s in steps)
			{
				if (breakpoints.Count == 0 || Math.Abs(breakpoints[breakpoints.Count - 1] - s) > 1e-9)
					breakpoints.Add(s);
			}

			// Reads breakpoints[1] and breakpoints[2], so marking the bottom needs at least three
			// breakpoints.
			if (markBottom)
			{
				// Mark the bottom: a tinted span over the lowest step and an arrow under it
				using (var tint = new SolidBrush(Color.FromArgb(60, 120, 160, 210)))
					g.FillRectangle(tint, x(breakpoints[1]), top - 6, x(breakpoints[2]) - x(breakpoints[1]), bottom - top + 12);
				using (var arrow = new Pen(Color.FromArgb(70, 110, 160), 1.5f))
				{
					arrow.StartCap = LineCap.ArrowAnchor;
					arrow.EndCap = LineCap.ArrowAnchor;
					g.DrawLine(arrow, x(breakpoints[1]) + 4, bottom + 12, x(breakpoints[2]) - 4, bottom + 12);
				}
			}

			using (var pen = new Pen(Color.FromArgb(40, 40, 40), 2f))
			{
				float lastX = left, lastY = y(levels[0]);
				// Draws a staircase: for each breakpoint, a horizontal run at the current level up
				// to it, then a vertical drop or rise to the next level.
				for (int i = 0; i < breakpoints.Count; i++)
				{
					float bx = x(breakpoints[i]);
					g.DrawLine(pen, lastX, lastY, bx, lastY);
					float ny = y(levels[i + 1]);
					g.DrawLine(pen, bx, lastY, bx, ny);
					lastX = bx;
					lastY = ny;
				}
				// Finishes the last level out to the right edge.
				g.DrawLine(pen, lastX, lastY, right, lastY);
			}

			using (var font = new Font("Segoe UI", 9f, FontStyle.Bold))
			using (var format = new StringFormat { Alignment = StringAlignment.Center })
			{
				// Labels are centred under their breakpoint and coloured for "1" or "2"; any other
				// label, such as "1+2" or "?", is grey. Labels beyond the number of breakpoints
				// are skipped.
				for (int i = 0; i < letters.Length && i < breakpoints.Count; i++)
				{
					string letter = letters[i];
					Color colour = letter == "1" ? A_COLOUR : (letter == "2" ? B_COLOUR : Color.FromArgb(80, 80, 80));
					using (var brush = new SolidBrush(colour))
						g.DrawString(letter, font, brush, x(breakpoints[i]), bottom + 4, format);
				}
			}

			// Bars are drawn only when both spans are given, with Star 2's bar 16 pixels below
			// Star 1's.
			if (aBar != null && bBar != null)
			{
				DrawBar(g, x(aBar[0]), x(aBar[1]), bottom + 26, A_COLOUR, "Star 1");
				DrawBar(g, x(bBar[0]), x(bBar[1]), bottom + 42, B_COLOUR, "Star 2");
			}

			// The caption sits centred in the space the bars would take and is used when there are
			// no bars.
			if (caption != null)
			{
				using (var font = new Font("Segoe UI", 8.25f, FontStyle.Italic))
				using (var format = new StringFormat { Alignment = StringAlignment.Center })
					g.DrawString(caption, font, Brushes.DimGray, (left + right) / 2f, bottom + 30, format);
			}
		}

		/// <summary>
		/// Fills a 6-pixel-high bar between the two x positions and right-aligns the name so that
		/// it ends 3 pixels left of the bar.
		/// </summary>
		private static void DrawBar(Graphics g, float from, float to, float y, Color colour, string name)
		{
			using (var brush = new SolidBrush(colour))
			{
				g.FillRectangle(brush, from, y, to - from, 6f);
				using (var font = new Font("Segoe UI", 7.5f))
				using (var format = new StringFormat { Alignment = StringAlignment.Far })
					g.DrawString(name, font, brush, from - 3, y - 5, format);
			}
		}
	}
}
