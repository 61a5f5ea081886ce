/*
 * A borderless dialog that shows a TotaReport's fields in text boxes, combo boxes and an events
 * grid, and writes the edits back into the same report object. The constructor builds the footer,
 * the body and then the header, fills the controls with ShowReport, and then calls RefreshFlags.
 * RefreshFlags compares each grid row with the light curve's fitted events through
 * TotaReportJson.CheckAgainstFit and colours the differing cells orange. GridEvents turns the rows
 * into events for RefreshFlags, UseTheFitsValues and Save, and m_Refreshing keeps cell writes from
 * re-entering RefreshFlags. Save changes the report only after every field reads back; otherwise
 * it marks fields red and keeps the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bralador.Model.Helpers;

namespace Bralador.Addins.OccultationFitting.Reporting
{
	/// <summary>
	/// Edits a report.json: the observation's overview, the site and the event times, with
	/// the times checked against the light curve's fit now - in orange, with the fit's value a tooltip.
	/// </summary>
	internal class frmUpdateReportJson : Form
	{
		/// <summary>
		/// Layout in pixels. A field's x is its column's caption x plus CAPTION_WIDTH, so a
		/// first-column field starts at 12 + 118 = 130 and a second-column field at 382 + 118 =
		/// 500, ending at 720. ROW_HEIGHT is the step NextRow takes down the body.
		/// </summary>
		private const int HEADER_HEIGHT = 40;
		private const int FIELD_HEIGHT = 21;
		private const int ROW_HEIGHT = 27;
		private const int CAPTION_WIDTH = 118;
		private const int FIELD_WIDTH = 220;
		private const int SECOND_COLUMN = 382;

		/// <summary>How far a fitted event may be from a reported one and still be it.</summary>
		private const double MATCH_SECONDS = 10.0;

		/// <summary>The format UTC times are shown and read in.</summary>
		private const string TIME_FORMAT = "yyyy-MM-dd HH:mm:ss.fff";

		/// <summary>
		/// CHANGED_BACK and CHANGED_ORANGE mark values that differ from the fit now, and SAME_GREEN
		/// marks rows that match it. INVALID_BACK marks values Save can't read; text boxes lose it
		/// on their next TextChanged, and grid cells lose it on the next RefreshFlags.
		/// </summary>
		private static readonly Color REPORT_RED = Color.FromArgb(122, 31, 36);
		private static readonly Color REPORT_RED_DEEP = Color.FromArgb(90, 18, 22);
		private static readonly Color REPORT_RED_LIGHT = Color.FromArgb(150, 46, 52);
		private static readonly Color CHANGED_BACK = Color.FromArgb(255, 214, 168);
		private static readonly Color CHANGED_ORANGE = Color.FromArgb(178, 80, 0);
		private static readonly Color SAME_GREEN = Color.FromArgb(0, 110, 0);
		private static readonly Color INVALID_BACK = Color.FromArgb(255, 200, 200);

		/// <summary>
		/// The formats TryParseTime accepts: the displayed form with up to seven optional fraction
		/// digits, the same without a fraction, and the ISO form with a literal T and Z, with or
		/// without a fraction.
		/// </summary>
		private static readonly string[] TIME_FORMATS = new string[]
			{"yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss'Z'"};

		/// <summary>
		/// One tooltip serves every control. AutoPopDelay keeps a tip up for 15 seconds, long
		/// enough to read the fitted values.
		/// </summary>
		private readonly ToolTip m_ToolTip = new ToolTip { AutoPopDelay = 15000 };

		/// <summary>
		/// Save writes the edits into m_Report. When m_Fitted is null there is nothing to compare
		/// with, so CreateEvents hides the "Use the Fit's Values" button and the "Fit now" column,
		/// and the note shows m_NoFitNote instead.
		/// </summary>
		private readonly TotaReport m_Report;
		private readonly IList<TotaReportEvent> m_Fitted;
		private readonly string m_NoFitNote;

		private Panel m_PnlBody;
		/// <summary>
		/// The y at which the next caption and field are placed; only the Create* and Add* methods
		/// move it while the body is built.
		/// </summary>
		private int m_Y;

		// Observation.
		private ComboBox m_CbxResult;
		private TextBox m_TxtEventDate;
		private TextBox m_TxtPredictedTime;

		// Asteroid and star.
		private TextBox m_TxtAsteroidNumber;
		private TextBox m_TxtAsteroidName;
		private TextBox m_TxtStarCatalogue;
		private TextBox m_TxtStarNumber;

		// Observers.
		private TextBox m_TxtObservers;
		private CheckBox m_ChkMoreObservers;

		// Site.
		private TextBox m_TxtLocation;
		private TextBox m_TxtLongitude;
		private TextBox m_TxtLatitude;
		private TextBox m_TxtAltitude;
		private ComboBox m_CbxDatum;

		// Telescope and timing.
		private TextBox m_TxtAperture;
		private ComboBox m_CbxTelescopeType;
		private ComboBox m_CbxTimingMethod;
		private ComboBox m_CbxTimingSource;
		private ComboBox m_CbxTimingDevice;

		// Conditions and comments.
		private ComboBox m_CbxStability;
		private ComboBox m_CbxTransparency;
		private TextBox m_TxtComments;

		// Events.
		private Label m_LblFitNote;
		private Button m_BtnUseFit;
		private DataGridView m_GridEvents;
		private Button m_BtnSave;
		private Button m_BtnCancel;

		/// <summary>
		/// Indices into m_GridEvents.Columns. They must follow the order of Columns.Add in
		/// CreateEvents and the order of values in ShowReport's Rows.Add.
		/// </summary>
		private const int COL_NUMBER = 0;
		private const int COL_SECOND_STAR = 1;
		private const int COL_D = 2;
		private const int COL_D_ERROR = 3;
		private const int COL_R = 4;
		private const int COL_R_ERROR = 5;
		private const int COL_SNR = 6;
		private const int COL_FIT = 7;

		/// <summary>
		/// RefreshFlags writes the row numbers and the "Fit now" text, and those writes raise
		/// CellValueChanged, which calls RefreshFlags again; this flag stops that recursion.
		/// UseTheFitsValues sets it so that its cell writes don't start one refresh each.
		/// </summary>
		private bool m_Refreshing;

		[DllImport("user32.dll")]
		private static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
		/// <summary>
		/// Sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the press as one on a title
		/// bar, so it moves the window; DragWindow relies on this for the borderless form.
		/// </summary>
		private const int WM_NCLBUTTONDOWN = 0xA1;
		private const int HTCAPTION = 2;

		/// <param name="report">The parsed report file; saving edits it.</param>
		/// <param name="fileName">The report file's name, shown in the header.</param>
		/// <param name="fitted">The light curve's fitted events to compare with. Null - no fit to compare with now.</param>
		/// <param name="noFitNote">What to say instead of the comparison when there is no fit at all.</param>
		public frmUpdateReportJson(TotaReport report, string fileName, IList<TotaReportEvent> fitted, string noFitNote = null)
		{
			m_Report = report;
			m_Fitted = fitted;
			// Default note for a fit that is missing entirely, used when the caller gives none.
			m_NoFitNote = noFitNote ?? "The light curve has no fit to compare the events with now.";

			Text = "Update Report JSON";
			Font = new Font("Segoe UI", 9f);
			// With no border there is no system title bar; the header panel built in CreateHeader
			// serves as one, with dragging and a close label.
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			KeyPreview = true;
			BackColor = REPORT_RED;
			Padding = new Padding(3);
			ClientSize = new Size(780, 800);

			// The order matters. CreateHeader needs m_BtnCancel from CreateFooter for its close
			// label and m_PnlBody from CreateBody to bring forward. Docking lays out controls from
			// the back of the z-order first, so the header is sent to the back and the Fill body
			// is brought to the front, where it takes the space left.
			CreateFooter();
			CreateBody();
			CreateHeader(fileName);

			// The rows must exist before the comparison runs. RefreshFlags returns at once if the
			// grid hasn't been created yet.
			ShowReport();
			RefreshFlags();

			// The Save button is styled after the tint pass, so its red colours are the last ones
			// applied.
			BraladorLook.TintControls(this);
			StyleSaveButton();
		}

		/// <summary>The report as edited.</summary>
		public TotaReport Report { get { return m_Report; } }

		#region Header

		private void CreateHeader(string fileName)
		{
			// The width is taken from ClientSize minus the padding because docking hasn't laid out
			// the panel yet. This puts the close label, placed at header.Width - 30, at the right
			// edge; its anchors keep it there when the form is resized.
			var header = new Panel
			{
				Dock = DockStyle.Top,
				Height = HEADER_HEIGHT,
				BackColor = REPORT_RED,
				Width = ClientSize.Width - Padding.Horizontal
			};

			var title = new Label
			{
				Text = "UPDATE REPORT JSON",
				Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
				ForeColor = Color.White,
				BackColor = REPORT_RED,
				AutoSize = true,
				UseMnemonic = false
			};
			// Centres the title vertically in the 40 px header: (40 - preferred height) / 2.
			title.Location = new Point(12, (HEADER_HEIGHT - title.PreferredHeight) / 2);

			var lblClose = new Label
			{
				Text = "✕",
				Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
				ForeColor = Color.White,
				BackColor = REPORT_RED,
				AutoSize = false,
				Size = new Size(30, HEADER_HEIGHT),
				TextAlign = ContentAlignment.MiddleCenter,
				Cursor = Cursors.Hand,
				Anchor = AnchorStyles.Top | AnchorStyles.Right,
				Location = new Point(header.Width - 30, 0)
			};
			lblClose.MouseEnter += (s, e) => lblClose.BackColor = REPORT_RED_LIGHT;
			lblClose.MouseLeave += (s, e) => lblClose.BackColor = REPORT_RED;
			// The close label takes the same path as the Cancel button, so the dialog ends with
			// DialogResult.Cancel and the report untouched.
			lblClose.Click += (s, e) => m_BtnCancel.PerformClick();
			m_ToolTip.SetToolTip(lblClose, "Close without saving");

			var lblFile = new Label
			{
				Text = fileName ?? string.Empty,
				Font = new Font(Font.FontFamily, 9f),
				ForeColor = Color.FromArgb(240, 225, 225),
				BackColor = REPORT_RED,
				AutoSize = false,
				AutoEllipsis = true,
				TextAlign = ContentAlignment.MiddleRight,
				UseMnemonic = false,
				Anchor = AnchorStyles.Top | AnchorStyles.Right,
				Size = new Size(460, HEADER_HEIGHT)
			};
			// Placed 8 px left of the close label. AutoEllipsis cuts long file names short, and
			// the tooltip shows the full name.
			lblFile.Location = new Point(lblClose.Left - 8 - lblFile.Width, 0);
			m_ToolTip.SetToolTip(lblFile, fileName);

			header.Controls.AddRange(new Control[] { title, lblFile, lblClose });
			// Pressing the header, the title or the file name drags the window. The close label is
			// left out so that a click on it closes the dialog.
			foreach (Control c in new Control[] { header, title, lblFile })
				c.MouseDown += DragWindow;

			Controls.Add(header);
			header.SendToBack();
			m_PnlBody.BringToFront();
		}

		#endregion

		#region Footer

		private void CreateFooter()
		{
			var footer = new Panel
			{
				Dock = DockStyle.Bottom,
				Height = 44,
				BackColor = SystemColors.Control,
				Width = ClientSize.Width - Padding.Horizontal
			};

			// Cancel's DialogResult closes the modal form with no handler of its own. Save has
			// none, because Save() sets DialogResult only after validation passes, so failed input
			// keeps the dialog open.
			m_BtnCancel = new Button
			{
				Text = "Cancel",
				Size = new Size(90, 26),
				DialogResult = DialogResult.Cancel,
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};

			m_BtnSave = new Button
			{
				Text = "Save",
				Size = new Size(110, 26),
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};

			// Both buttons are right-aligned 14 px from the footer's edge, with Save 10 px left of
			// Cancel.
			int right = footer.Width - 14;
			m_BtnCancel.Location = new Point(right - m_BtnCancel.Width, 9);
			m_BtnSave.Location = new Point(m_BtnCancel.Left - 10 - m_BtnSave.Width, 9);
			m_BtnSave.Click += (s, e) => Save();
			m_ToolTip.SetToolTip(m_BtnSave, "Save the report file beside the light curve with these values.");

			var lblHint = new Label
			{
				Text = "Only the report file is changed - nothing is sent.",
				AutoSize = true,
				ForeColor = SystemColors.GrayText,
				Location = new Point(12, 15)
			};

			footer.Controls.AddRange(new Control[] { lblHint, m_BtnSave, m_BtnCancel });
			Controls.Add(footer);
			// Escape clicks Cancel.
			CancelButton = m_BtnCancel;
		}

		private void StyleSaveButton()
		{
			// A flat style, with UseVisualStyleBackColor off, lets the button's BackColor and
			// FlatAppearance colours show.
			m_BtnSave.FlatStyle = FlatStyle.Flat;
			m_BtnSave.UseVisualStyleBackColor = false;
			m_BtnSave.BackColor = REPORT_RED;
			m_BtnSave.ForeColor = Color.White;
			m_BtnSave.Font = new Font(m_BtnSave.Font, FontStyle.Bold);
			m_BtnSave.FlatAppearance.BorderColor = REPORT_RED_DEEP;
			m_BtnSave.FlatAppearance.MouseOverBackColor = REPORT_RED_LIGHT;
			m_BtnSave.FlatAppearance.MouseDownBackColor = REPORT_RED_DEEP;
		}

		#endregion

		#region Dragging

		protected override CreateParams CreateParams
		{
			get
			{
				CreateParams cp = base.CreateParams;
				cp.ClassStyle |= 0x00020000; // CS_DROPSHADOW - the borderless form keeps its shadow.
				return cp;
			}
		}

		/// <summary>
		/// Only the left button drags. ReleaseCapture drops the capture the control took on mouse
		/// down; the caption message then hands the move to Windows. Failures are traced rather
		/// than thrown, so a drag that fails leaves the form working.
		/// </summary>
		private void DragWindow(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;
			try
			{
				ReleaseCapture();
				SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine(ex);
			}
		}

		#endregion

		#region Body

		private void CreateBody()
		{
			// The body fills the space between header and footer and scrolls when the fields run
			// taller than the form.
			m_PnlBody = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = SystemColors.Control,
				AutoScroll = true
			};
			Controls.Add(m_PnlBody);

			m_Y = 10;

			// Rows are stacked by m_Y. Each AddText or AddCombo places at the current m_Y, in
			// column 0 or 1, and NextRow moves down one ROW_HEIGHT, so two fields share a row when
			// both are added before NextRow.
			AddSection("Observation");
			m_CbxResult = AddCombo("Result", 0, new string[] { "Positive", "Negative" }, ComboBoxStyle.DropDownList);
			m_TxtEventDate = AddText("Event date", 1, "The UTC date the observation is filed under (yyyy-MM-dd).");
			NextRow();
			m_TxtPredictedTime = AddText("Predicted at site", 0,
				"The predicted time at the observer's site, UTC (" + TIME_FORMAT + "); empty when not known.");
			NextRow();

			AddSection("Asteroid and star");
			m_TxtAsteroidNumber = AddText("Asteroid number", 0, "Empty for an unnumbered asteroid.");
			m_TxtAsteroidName = AddText("Asteroid name", 1, null);
			NextRow();
			m_TxtStarCatalogue = AddText("Star catalogue", 0, "UCAC4, TYC, HIP ... - J-coords for a J (positional) star.");
			m_TxtStarNumber = AddText("Star number", 1, null);
			NextRow();

			AddSection("Observers");
			// The observers box is 48 px high, so the body advances by 48 + 6 below instead of
			// calling NextRow. The check box sits at the second column's caption x on the same
			// row.
			m_TxtObservers = AddText("Names", 0, "One name a line, the reporting observer first: the archive takes the first two.");
			m_TxtObservers.Multiline = true;
			m_TxtObservers.ScrollBars = ScrollBars.Vertical;
			m_TxtObservers.Height = 48;
			m_ChkMoreObservers = new CheckBox
			{
				Text = "More observers than listed",
				AutoSize = true,
				Location = new Point(SECOND_COLUMN, m_Y + 2)
			};
			m_PnlBody.Controls.Add(m_ChkMoreObservers);
			m_Y += 48 + 6;

			AddSection("Site");
			m_TxtLocation = AddText("Location", 0, "Near location, then after the last comma the state or country (\"Dunedin, New Zealand\").");
			// 590 px wide, from x 130 to 720, so the box spans both columns; Comments takes the
			// same width.
			m_TxtLocation.Width = 590;
			NextRow();
			m_TxtLongitude = AddText("Longitude", 0, "Degrees, east positive; empty when not given.");
			m_TxtLatitude = AddText("Latitude", 1, "Degrees, north positive; empty when not given.");
			NextRow();
			m_TxtAltitude = AddText("Altitude (m)", 0, "Metres; empty when not given.");
			// Select adds any stored value that isn't among the tokens, so a value from the file
			// is shown and saved back unchanged.
			m_CbxDatum = AddCombo("Datum", 1, TotaReportJson.DATUM_TOKENS, ComboBoxStyle.DropDownList);
			NextRow();

			AddSection("Telescope and timing");
			m_TxtAperture = AddText("Aperture (cm)", 0, null);
			m_CbxTelescopeType = AddCombo("Telescope type", 1, TotaReportJson.TELESCOPE_TYPE_TOKENS, ComboBoxStyle.DropDownList);
			NextRow();
			// The only choice besides blank; Save writes "VideoFrameAnalysis" when it is left
			// blank.
			m_CbxTimingMethod = AddCombo("Method", 0, new string[] { "VideoFrameAnalysis" }, ComboBoxStyle.DropDownList);
			m_CbxTimingSource = AddCombo("Time source", 1, TotaReportJson.TIMING_SOURCE_TOKENS, ComboBoxStyle.DropDownList);
			NextRow();
			// DropDown rather than DropDownList, so the user can type a device that isn't listed;
			// ComboValue reads Text for this style.
			m_CbxTimingDevice = AddCombo("Timing device", 0, OwReportingConfig.TIMING_DEVICES, ComboBoxStyle.DropDown);
			NextRow();

			AddSection("Conditions and comments");
			m_CbxStability = AddCombo("Stability", 0, TotaReportJson.STABILITY_TOKENS, ComboBoxStyle.DropDownList);
			m_CbxTransparency = AddCombo("Transparency", 1, TotaReportJson.TRANSPARENCY_TOKENS, ComboBoxStyle.DropDownList);
			NextRow();
			m_TxtComments = AddText("Comments", 0, "The observer's comment archived with the observation.");
			m_TxtComments.Width = m_TxtLocation.Width;
			NextRow();

			AddSection("Events");
			CreateEvents();
		}

		private void AddSection(string title)
		{
			m_Y += 4;
			var lbl = new Label
			{
				Text = title,
				Font = new Font(Font.FontFamily, 9.75f, FontStyle.Bold),
				ForeColor = REPORT_RED_DEEP,
				AutoSize = true,
				Location = new Point(12, m_Y)
			};
			var sep = new Label
			{
				BorderStyle = BorderStyle.Fixed3D,
				AutoSize = false,
				Height = 2,
				Location = new Point(12, m_Y + 20),
				Width = ROW_BODY_WIDTH
			};
			m_PnlBody.Controls.Add(lbl);
			m_PnlBody.Controls.Add(sep);
			m_Y += 28;
		}

		/// <summary>
		/// Spans from x 12 to 720, the right edge of the second column's fields (382 + 118 + 220).
		/// </summary>
		private const int ROW_BODY_WIDTH = 708;

		private void NextRow()
		{
			m_Y += ROW_HEIGHT;
		}

		private Point FieldLocation(int column)
		{
			// Column 0 gives x 130; any other column value gives x 500.
			return new Point((column == 0 ? 12 : SECOND_COLUMN) + CAPTION_WIDTH, m_Y);
		}

		/// <summary>
		/// The caption is 6 px narrower than CAPTION_WIDTH, leaving a gap before the field. The
		/// tooltip, when given, goes on both the caption and the field.
		/// </summary>
		private void AddCaption(string caption, int column, string toolTip, Control field)
		{
			var lbl = new Label
			{
				Text = caption,
				AutoSize = false,
				Size = new Size(CAPTION_WIDTH - 6, FIELD_HEIGHT),
				TextAlign = ContentAlignment.MiddleLeft,
				Location = new Point(column == 0 ? 12 : SECOND_COLUMN, m_Y)
			};
			m_PnlBody.Controls.Add(lbl);
			m_PnlBody.Controls.Add(field);
			if (toolTip != null)
			{
				m_ToolTip.SetToolTip(lbl, toolTip);
				m_ToolTip.SetToolTip(field, toolTip);
			}
		}

		private TextBox AddText(string caption, int column, string toolTip)
		{
			var box = new TextBox
			{
				Location = FieldLocation(column),
				Size = new Size(FIELD_WIDTH, FIELD_HEIGHT)
			};
			// Editing a box clears the red mark Save puts on it. ShowReport's assignments also
			// raise this event, but that happens before anything is marked.
			box.TextChanged += (s, e) => box.BackColor = SystemColors.Window;
			AddCaption(caption, column, toolTip, box);
			return box;
		}

		private ComboBox AddCombo(string caption, int column, IEnumerable<string> values, ComboBoxStyle style)
		{
			var combo = new ComboBox
			{
				Location = FieldLocation(column),
				Size = new Size(FIELD_WIDTH, FIELD_HEIGHT),
				DropDownStyle = style
			};
			// A blank first item lets "not given" be selected, and ComboValue turns it into null.
			// Distinct drops repeated tokens.
			combo.Items.Add(string.Empty);
			foreach (string value in values.Distinct())
				combo.Items.Add(value);
			AddCaption(caption, column, null, combo);
			return combo;
		}

		private void CreateEvents()
		{
			m_LblFitNote = new Label
			{
				AutoSize = false,
				Location = new Point(12, m_Y),
				Size = new Size(558, 34),
				UseMnemonic = false
			};
			// Placed at x 580, just right of the 558 px note label, on the same row.
			m_BtnUseFit = new Button
			{
				Text = "Use the Fit's Values",
				Size = new Size(140, FIELD_HEIGHT + 4),
				Location = new Point(12 + 568, m_Y + 2)
			};
			m_BtnUseFit.Click += (s, e) => UseTheFitsValues();
			m_ToolTip.SetToolTip(m_BtnUseFit, "Take the D/R times, errors and S/N the fit gives now\ninto the events flagged in orange.");
			m_PnlBody.Controls.Add(m_LblFitNote);
			m_PnlBody.Controls.Add(m_BtnUseFit);
			m_Y += 40;

			// Rows can be deleted but not added; RowsRemoved refreshes, which renumbers the rows
			// and rechecks them.
			m_GridEvents = new DataGridView
			{
				Location = new Point(12, m_Y),
				Size = new Size(ROW_BODY_WIDTH, 150),
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = true,
				AllowUserToResizeRows = false,
				RowHeadersWidth = 24,
				SelectionMode = DataGridViewSelectionMode.CellSelect,
				BackgroundColor = SystemColors.Window,
				ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
				ShowCellToolTips = true
			};
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "#", Width = 30, ReadOnly = true });
			m_GridEvents.Columns.Add(new DataGridViewCheckBoxColumn
			{
				HeaderText = "2nd star",
				Width = 55,
				ToolTipText = "The event is of the second star of a double star."
			});
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "D (UTC)", Width = 160 });
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "D ± (s)", Width = 60 });
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "R (UTC)", Width = 160 });
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "R ± (s)", Width = 60 });
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "S/N", Width = 50 });
			m_GridEvents.Columns.Add(new DataGridViewTextBoxColumn
			{
				HeaderText = "Fit now",
				AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
				ReadOnly = true
			});
			// Sorting is off because row i must stay event i. RefreshFlags reads checks[i] for row
			// i, and UseTheFitsValues writes to Rows[ReportedIndex].
			foreach (DataGridViewColumn c in m_GridEvents.Columns)
				c.SortMode = DataGridViewColumnSortMode.NotSortable;

			m_GridEvents.CellValueChanged += (s, e) => RefreshFlags();
			m_GridEvents.RowsRemoved += (s, e) => RefreshFlags();
			// A check box click only makes the cell dirty. Committing it at once raises
			// CellValueChanged, so toggling "2nd star" refreshes the flags without leaving the
			// cell.
			m_GridEvents.CurrentCellDirtyStateChanged += (s, e) =>
			{
				if (m_GridEvents.CurrentCell is DataGridViewCheckBoxCell)
					m_GridEvents.CommitEdit(DataGridViewDataErrorContexts.Commit);
			};
			m_PnlBody.Controls.Add(m_GridEvents);
			m_Y += m_GridEvents.Height + 12;

			// Without a fit there is nothing to take or show, so the button and the "Fit now"
			// column are hidden.
			m_BtnUseFit.Visible = m_Fitted != null;
			m_GridEvents.Columns[COL_FIT].Visible = m_Fitted != null;
		}

		#endregion

		#region Filling and reading

		private void ShowReport()
		{
			TotaReport report = m_Report;

			m_CbxResult.SelectedItem = report.Positive ? "Positive" : "Negative";
			// DateTime.MinValue stands for "no date" and is shown as an empty box.
			m_TxtEventDate.Text = report.EventDate == DateTime.MinValue
				? string.Empty : report.EventDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
			m_TxtPredictedTime.Text = FormatTime(report.PredictedTimeAtSiteUtc);

			m_TxtAsteroidNumber.Text = report.AsteroidNumber == null
				? string.Empty : report.AsteroidNumber.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
			m_TxtAsteroidName.Text = report.AsteroidName ?? string.Empty;
			m_TxtStarCatalogue.Text = report.StarCatalogue ?? string.Empty;
			m_TxtStarNumber.Text = report.StarNumber ?? string.Empty;
			// One observer per line; a null list gives an empty box.
			m_TxtObservers.Text = string.Join(Environment.NewLine, report.ObserverNames ?? new List<string>());
			m_ChkMoreObservers.Checked = report.MoreObserversThanListed;

			m_TxtLocation.Text = report.SiteLocation ?? string.Empty;
			m_TxtLongitude.Text = FormatNumber(report.Longitude);
			m_TxtLatitude.Text = FormatNumber(report.Latitude);
			m_TxtAltitude.Text = FormatNumber(report.AltitudeMetres);
			Select(m_CbxDatum, report.Datum);

			m_TxtAperture.Text = FormatNumber(report.ApertureCm);
			Select(m_CbxTelescopeType, report.TelescopeType);
			Select(m_CbxTimingMethod, report.TimingMethod);
			Select(m_CbxTimingSource, report.TimingSource);
			Select(m_CbxTimingDevice, report.TimingDevice);

			Select(m_CbxStability, report.Stability);
			Select(m_CbxTransparency, report.Transparency);
			m_TxtComments.Text = report.Comments ?? string.Empty;

			// Each new row is numbered by the count before it is added, so rows are numbered 1, 2,
			// 3 and so on. The "Fit now" cell starts blank and is filled by RefreshFlags.
			m_GridEvents.Rows.Clear();
			foreach (TotaReportEvent ev in report.Events ?? new List<TotaReportEvent>())
			{
				m_GridEvents.Rows.Add(
					m_GridEvents.Rows.Count + 1,
					ev.SecondStar,
					FormatTime(ev.DTimeUtc), FormatError(ev.DErrorSeconds),
					FormatTime(ev.RTimeUtc), FormatError(ev.RErrorSeconds),
					FormatSnr(ev.Snr),
					string.Empty);
			}
		}

		/// <summary>
		/// Looks for an item equal to the value, ignoring case. When none matches, the value is
		/// appended and selected, so it survives a save. Null becomes the empty string, which
		/// matches the blank item at index 0.
		/// </summary>
		private static void Select(ComboBox combo, string value)
		{
			value = value ?? string.Empty;
			int index = combo.Items.Cast<object>().ToList().FindIndex(x => string.Equals((string)x, value, StringComparison.OrdinalIgnoreCase));
			if (index < 0)
				index = combo.Items.Add(value);
			combo.SelectedIndex = index;
		}

		private static string ComboValue(ComboBox combo)
		{
			// A DropDownList combo is read from its selected item, a DropDown one from its typed
			// text. Blank or whitespace text gives null; anything else comes back trimmed.
			string text = (combo.DropDownStyle == ComboBoxStyle.DropDownList
				? combo.SelectedItem as string : combo.Text) ?? string.Empty;
			return text.Trim().Length == 0 ? null : text.Trim();
		}

		private static string FormatTime(DateTime? time)
		{
			return time == null ? string.Empty
				: time.Value.ToString(TIME_FORMAT, System.Globalization.CultureInfo.InvariantCulture);
		}

		private static string FormatNumber(double? value)
		{
			// Up to six decimals, with trailing zeros dropped: 170.5 shows as "170.5" and
			// 12.1234567 as "12.123457".
			return value == null ? string.Empty
				: value.Value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
		}

		private static string FormatError(double seconds)
		{
			// Always three decimals, so 0.04 shows as "0.040".
			return seconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture);
		}

		private static string FormatSnr(double? snr)
		{
			return snr == null ? string.Empty : snr.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
		}

		private static bool TryParseTime(string text, out DateTime time)
		{
			// The trimmed text must match one of TIME_FORMATS exactly, with the invariant culture.
			// AssumeUniversal with AdjustToUniversal reads a time without a zone as UTC and
			// returns it with Kind Utc. Empty text fails.
			return DateTime.TryParseExact((text ?? string.Empty).Trim(), TIME_FORMATS, System.Globalization.CultureInfo.InvariantCulture,
				System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out time);
		}

		/// <summary>A decimal number; an empty box is "not given".</summary>
		private static bool TryParseNumber(string text, out double? value)
		{
			// Returns true with a null value for an empty box, so a caller that needs a value must
			// check for null itself, as the error columns do. The invariant culture means "1,5"
			// fails, while "1.5" and "1e-3" parse.
			value = null;
			text = (text ?? string.Empty).Trim();
			if (text.Length == 0)
				return true;

			double result;
			if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
				System.Globalization.CultureInfo.InvariantCulture, out result))
				return false;

			value = result;
			return true;
		}

		/// <summary>
		/// The grid's events, in grid order; null stands for a row whose two times, an error
		/// or the S/N can't be read - they are coloured red and <paramref name="firstBad"/>
		/// set only when <paramref name="mark"/> is true.
		/// </summary>
		private List<TotaReportEvent> GridEvents(bool mark, out DataGridViewCell firstBad)
		{
			// Each row adds exactly one entry, a null one when unreadable, so the list's index is
			// the grid's row index. RefreshFlags and UseTheFitsValues index the list that way.
			firstBad = null;
			var events = new List<TotaReportEvent>();
			foreach (DataGridViewRow row in m_GridEvents.Rows)
			{
				DateTime dTime, rTime;
				double? dError, rError, snr;
				bool goodD = TryParseTime(row.Cells[COL_D].Value as string, out dTime);
				bool goodR = TryParseTime(row.Cells[COL_R].Value as string, out rTime);
				// Both errors are required: an empty error is null and counts as bad, and so does
				// a negative one. The S/N may be empty, which gives a null Snr.
				bool goodDe = TryParseNumber(row.Cells[COL_D_ERROR].Value as string, out dError) && dError != null && dError.Value >= 0;
				bool goodRe = TryParseNumber(row.Cells[COL_R_ERROR].Value as string, out rError) && rError != null && rError.Value >= 0;
				bool goodSnr = TryParseNumber(row.Cells[COL_SNR].Value as string, out snr);

				if (mark)
				{
					// Only unreadable cells are coloured here; readable ones keep their colour
					// until Flag resets all five columns on the next refresh. firstBad is the
					// first bad cell in row order, then in the order D, D±, R, R±, S/N.
					foreach (Tuple<int, bool> cell in new[]{
						Tuple.Create(COL_D, goodD), Tuple.Create(COL_D_ERROR, goodDe),
						Tuple.Create(COL_R, goodR), Tuple.Create(COL_R_ERROR, goodRe), Tuple.Create(COL_SNR, goodSnr) })
					{
						if (cell.Item2)
							continue;
						row.Cells[cell.Item1].Style.BackColor = INVALID_BACK;
						if (firstBad == null)
							firstBad = row.Cells[cell.Item1];
					}
				}

				bool good = goodD && goodR && goodDe && goodRe && goodSnr;
				if (!good)
				{
					events.Add(null);
					continue;
				}
				events.Add(new TotaReportEvent
				{
					SecondStar = row.Cells[COL_SECOND_STAR].Value is bool && (bool)row.Cells[COL_SECOND_STAR].Value,
					DTimeUtc = dTime,
					DErrorSeconds = dError.Value,
					RTimeUtc = rTime,
					RErrorSeconds = rError.Value,
					Snr = snr
				});
			}
			return events;
		}

		#endregion

		#region Comparison with the fit now

		private void RefreshFlags()
		{
			if (m_Refreshing || m_GridEvents == null)
				return;
			m_Refreshing = true;
			try
			{
				DataGridViewCell badCell;
				// No marking here: the comparison must not paint cells red while the user is still
				// typing.
				List<TotaReportEvent> events = GridEvents(false, out badCell);

				// A row which can't be read becomes a placeholder whose check is left out.
				List<TotaReportEvent> similar = events.Select(x => x ?? new TotaReportEvent { DTimeUtc = DateTime.MinValue, RTimeUtc = DateTime.MinValue }).ToList();

				// Without a fit, checks stays null and every row's flags are cleared. checks[i] is
				// read for row i, so the list is taken to hold one entry per reported event in
				// grid order.
				List<TotaReportEventCheck> checks = m_Fitted == null
					? null : TotaReportJson.CheckAgainstFit(new TotaReport { Events = similar }, m_Fitted, MATCH_SECONDS);

				int differing = 0;
				for (int i = 0; i < m_GridEvents.Rows.Count; i++)
				{
					DataGridViewRow row = m_GridEvents.Rows[i];
					// Renumbers after a deletion. The write raises CellValueChanged, which
					// m_Refreshing turns back.
					row.Cells[COL_NUMBER].Value = i + 1;
					bool valid = events[i] != null;
					// c is null for an unreadable row or when there is no fit, so Flag clears the
					// highlight and the tooltip on those rows.
					TotaReportEventCheck c = checks == null || !valid ? null : checks[i];

					// Each column is flagged from its own part of the check. The tooltip shows the
					// fitted value in the same format as the cell, so the two can be compared as
					// text.
					Flag(row.Cells[COL_D], c != null && c.DTimeChanged, c == null || c.Fitted == null ? null : FormatTime(c.Fitted.DTimeUtc));
					Flag(row.Cells[COL_D_ERROR], c != null && c.DErrorChanged, c == null || c.Fitted == null ? null : FormatError(c.Fitted.DErrorSeconds));
					Flag(row.Cells[COL_R], c != null && c.RTimeChanged, c == null || c.Fitted == null ? null : FormatTime(c.Fitted.RTimeUtc));
					Flag(row.Cells[COL_R_ERROR], c != null && c.RErrorChanged, c == null || c.Fitted == null ? null : FormatError(c.Fitted.RErrorSeconds));
					Flag(row.Cells[COL_SNR], c != null && c.SnrChanged, c == null || c.Fitted == null ? null : FormatSnr(c.Fitted.Snr));

					DataGridViewCell fitCell = row.Cells[COL_FIT];
					if (!valid)
					{
						fitCell.Value = "not a valid time or number";
						fitCell.Style.ForeColor = Color.Red;
						continue;
					}
					if (c == null)
					{
						fitCell.Value = string.Empty;
						continue;
					}
					// A row with no fitted event near its D counts as differing, but it gives the
					// button nothing to take, because haveDifference needs a fitted event.
					if (c.Fitted == null)
					{
						differing++;
						fitCell.Value = "no fitted event near its D";
						fitCell.Style.ForeColor = CHANGED_ORANGE;
						continue;
					}
					// Lists the parts that differ, so a row whose D and S/N moved reads "D, S/N
					// changed".
					if (c.Changed)
					{
						differing++;
						var which = new List<string>();
						if (c.DTimeChanged) which.Add("D");
						if (c.DErrorChanged) which.Add("D ±");
						if (c.RTimeChanged) which.Add("R");
						if (c.RErrorChanged) which.Add("R ±");
						if (c.SnrChanged) which.Add("S/N");
						fitCell.Value = string.Join(", ", which) + " changed";
						fitCell.Style.ForeColor = CHANGED_ORANGE;
					}
					else
					{
						fitCell.Value = "as fitted";
						fitCell.Style.ForeColor = SAME_GREEN;
					}
				}

				// The button is enabled only when at least one readable row has a matching fitted
				// event that differs.
				bool haveDifference = checks != null && checks.Any(c => c.Fitted != null && c.Changed && events[c.ReportedIndex] != null);
				m_BtnUseFit.Enabled = haveDifference;

				if (m_Fitted == null)
				{
					m_LblFitNote.Text = m_NoFitNote;
					m_LblFitNote.ForeColor = SystemColors.GrayText;
				}
				else if (differing > 0)
				{
					// With 2 of 3 rows differing this reads "2 of 3 reported events differ"; with
					// 1 of 1 it reads "1 of 1 reported event differs". The count includes rows
					// with no fitted event near them.
					m_LblFitNote.Text = string.Format(
						"The fit has changed since this report was made: {0} of {1} reported event{2} {3} from it - in orange, with the fit's value in the tooltip.",
						differing, m_GridEvents.Rows.Count, m_GridEvents.Rows.Count == 1 ? "" : "s",
						differing == 1 ? "differs" : "differ");
					m_LblFitNote.ForeColor = CHANGED_ORANGE;
					m_LblFitNote.Font = new Font(Font, FontStyle.Bold);
				}
				else
				{
					m_LblFitNote.Text = m_GridEvents.Rows.Count == 0
						? "No events reported." : "The events' times, errors and S/N are the fit's now.";
					m_LblFitNote.ForeColor = SAME_GREEN;
					// Resets the font, since the orange branch may have left it bold.
					m_LblFitNote.Font = Font;
				}
			}
			finally
			{
				m_Refreshing = false;
			}
		}

		private static void Flag(DataGridViewCell cell, bool changed, string fitValue)
		{
			// A cell that doesn't differ goes back to the window colour, which also clears the red
			// mark Save may have left. The tooltip appears only when the cell differs and the fit
			// gives a value.
			cell.Style.BackColor = changed ? CHANGED_BACK : SystemColors.Window;
			cell.ToolTipText = changed && fitValue != null ? "The fit now: " + fitValue : string.Empty;
		}

		/// <summary>Take the D/R times, errors and S/N the fit gives now into the events which are off it.</summary>
		private void UseTheFitsValues()
		{
			DataGridViewCell badCell;
			// The checks are recomputed from the rows as they are now, with the same placeholders
			// for unreadable rows as RefreshFlags, so edits made since the last refresh are taken
			// into account. The button is visible only with a fit and enabled only when
			// haveDifference holds.
			List<TotaReportEvent> events = GridEvents(false, out badCell);
			List<TotaReportEventCheck> checks = TotaReportJson.CheckAgainstFit(
				new TotaReport { Events = events.Select(x => x ?? new TotaReportEvent { DTimeUtc = DateTime.MinValue, RTimeUtc = DateTime.MinValue }).ToList() },
				m_Fitted, MATCH_SECONDS);

			// The guard keeps each cell write from starting a refresh; a single RefreshFlags after
			// the loop recolours every row.
			m_Refreshing = true;
			try
			{
				foreach (TotaReportEventCheck c in checks.Where(c => c.Fitted != null && c.Changed && events[c.ReportedIndex] != null))
				{
					DataGridViewRow row = m_GridEvents.Rows[c.ReportedIndex];
					// All five values are replaced, even when only one differed. The "2nd star"
					// check box is left alone.
					row.Cells[COL_D].Value = FormatTime(c.Fitted.DTimeUtc);
					row.Cells[COL_D_ERROR].Value = FormatError(c.Fitted.DErrorSeconds);
					row.Cells[COL_R].Value = FormatTime(c.Fitted.RTimeUtc);
					row.Cells[COL_R_ERROR].Value = FormatError(c.Fitted.RErrorSeconds);
					row.Cells[COL_SNR].Value = FormatSnr(c.Fitted.Snr);
				}
			}
			finally
			{
				m_Refreshing = false;
			}
			RefreshFlags();
		}

		#endregion

		#region Save

		private void Save()
		{
			// Commits a cell that is still being edited, so its text is checked and saved.
			m_GridEvents.EndEdit();

			Control firstBad = null;
			// Marks a control red and remembers the first one, in the order checked, so that it
			// can be focused.
			Action<Control> bad = c =>
			{
				c.BackColor = INVALID_BACK;
				if (firstBad == null)
					firstBad = c;
			};

			DateTime eventDate;
			// The event date is required and must be exactly yyyy-MM-dd.
			if (!DateTime.TryParseExact(m_TxtEventDate.Text.Trim(), "yyyy-MM-dd",
				System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out eventDate))
				bad(m_TxtEventDate);

			DateTime predicted;
			// The predicted time is optional; only a time that is given must parse.
			bool hasPredicted = m_TxtPredictedTime.Text.Trim().Length > 0;
			if (hasPredicted && !TryParseTime(m_TxtPredictedTime.Text, out predicted))
				bad(m_TxtPredictedTime);

			int number = 0;
			bool hasNumber = m_TxtAsteroidNumber.Text.Trim().Length > 0;
			// NumberStyles.None allows digits only, with no sign or separators, and zero is
			// rejected: "433" passes, while "+433" and "0" are marked red.
			if (hasNumber && (!int.TryParse(m_TxtAsteroidNumber.Text.Trim(), System.Globalization.NumberStyles.None,
				System.Globalization.CultureInfo.InvariantCulture, out number) || number <= 0))
				bad(m_TxtAsteroidNumber);

			double? longitude, latitude, altitude, aperture;
			// Longitude must lie in -180..180, latitude in -90..90, and the aperture must not be
			// negative. Each may be empty, and the altitude has no range.
			if (!TryParseNumber(m_TxtLongitude.Text, out longitude) || (longitude != null && Math.Abs(longitude.Value) > 180))
				bad(m_TxtLongitude);
			if (!TryParseNumber(m_TxtLatitude.Text, out latitude) || (latitude != null && Math.Abs(latitude.Value) > 90))
				bad(m_TxtLatitude);
			if (!TryParseNumber(m_TxtAltitude.Text, out altitude))
				bad(m_TxtAltitude);
			if (!TryParseNumber(m_TxtAperture.Text, out aperture) || (aperture != null && aperture.Value < 0))
				bad(m_TxtAperture);

			DataGridViewCell eventCell;
			// The grid is checked even when fields have failed, so every bad value is marked red
			// at once.
			List<TotaReportEvent> events = GridEvents(true, out eventCell);

			// The first bad field gets the focus; only when all fields pass does the first bad
			// grid cell become current.
			if (firstBad != null || eventCell != null)
			{
				MessageBox.Show(this, "The fields marked in red can't be read: dates as yyyy-MM-dd, times as " + TIME_FORMAT +
					" (UTC), numbers with a dot for the decimals.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
				if (firstBad != null)
					firstBad.Focus();
				else
					m_GridEvents.CurrentCell = eventCell;
				return;
			}

			TotaReport report = m_Report;
			// Anything but "Negative", including a blank selection, saves as positive.
			report.Positive = (m_CbxResult.SelectedItem as string) != "Negative";
			report.EventDate = eventDate;
			// The time is parsed again here; validation above has already shown it reads.
			report.PredictedTimeAtSiteUtc = hasPredicted ? (DateTime?)ParsedTime(m_TxtPredictedTime.Text) : null;
			report.AsteroidNumber = hasNumber ? (int?)number : null;
			report.AsteroidName = TextOrNull(m_TxtAsteroidName);
			report.StarCatalogue = TextOrNull(m_TxtStarCatalogue);
			report.StarNumber = TextOrNull(m_TxtStarNumber);
			// Lines are trimmed and blank ones dropped.
			report.ObserverNames = m_TxtObservers.Lines.Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
			report.MoreObserversThanListed = m_ChkMoreObservers.Checked;
			// SiteLocation and Comments are stored trimmed and stay empty strings when blank,
			// where the TextOrNull fields become null.
			report.SiteLocation = m_TxtLocation.Text.Trim();
			report.Longitude = longitude;
			report.Latitude = latitude;
			report.AltitudeMetres = altitude;
			report.Datum = ComboValue(m_CbxDatum);
			report.ApertureCm = aperture;
			report.TelescopeType = ComboValue(m_CbxTelescopeType);
			report.TimingMethod = ComboValue(m_CbxTimingMethod) ?? "VideoFrameAnalysis";
			report.TimingSource = ComboValue(m_CbxTimingSource);
			report.TimingDevice = ComboValue(m_CbxTimingDevice);
			report.Stability = ComboValue(m_CbxStability);
			report.Transparency = ComboValue(m_CbxTransparency);
			report.Comments = m_TxtComments.Text.Trim();
			// Validation passed, so the list holds no nulls.
			report.Events = events;

			// Setting DialogResult closes the modal dialog; the caller reads the edited report
			// from Report.
			DialogResult = DialogResult.OK;
		}

		/// <summary>
		/// Returns default(DateTime) when the text can't be read; it is called only after
		/// TryParseTime has accepted the text.
		/// </summary>
		private static DateTime ParsedTime(string text)
		{
			DateTime time;
			TryParseTime(text, out time);
			return time;
		}

		private static string TextOrNull(TextBox box)
		{
			// Blank or whitespace text gives null; anything else comes back trimmed.
			string value = box.Text.Trim();
			return value.Length == 0 ? null : value;
		}

		#endregion
	}
}
