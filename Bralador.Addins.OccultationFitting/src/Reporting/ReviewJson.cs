/*
 * Shows a borderless modal dialogue where the user ticks which reported events to save and can
 * mark a single-star event as the second star of a double. The grid has one row per fitted event,
 * and each row's Tag points back to its ReviewJsonEvent. Edits are written straight into those
 * objects (Include, SecondStar), which belong to the list the caller passed in. Rows of a double
 * star share one object, so a Save tick on one of them is copied to the others. Save checks the
 * ticked set and only then sets DialogResult to OK.
 */
namespace Bralador.Addins.OccultationFitting.Reporting
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;
	using Bralador.Model.Config;
	using Bralador.Model.Helpers;

	/// <summary>One reported event. A double star holds one fitted event per star.</summary>
	internal class ReviewJsonEvent
	{
		public string Name;
		public List<TotaReportEvent> Events;
		public string Verdict;
		public Color VerdictColour;
		public bool Include;
		/// <summary>The event is the second star of a double star. Used only when the event is not itself a
		/// double star.</summary>
		public bool SecondStar;

		/// <summary>
		/// True only when Events has more than one entry; a null or single-entry list counts as a
		/// single star.
		/// </summary>
		public bool IsDoubleStar
		{
			get { return Events != null && Events.Count > 1; }
		}
	}

	/// <summary>Borderless dialogue for choosing the events to save.</summary>
	internal class frmSaveReviewJson: Form
	{
		/// <summary>
		/// Sets the header panel height and the close label height, and is used to centre the title
		/// vertically.
		/// </summary>
		private const int HEADER_HEIGHT = 40;

		/// <summary>
		/// These indexes must match the order in which CreateBody adds the columns.
		/// </summary>
		private const int COL_SAVE = 0;
		private const int COL_EVENT = 1;
		private const int COL_SECOND_STAR = 2;
		private const int COL_D = 3;
		private const int COL_R = 4;
		private const int COL_VERDICT = 5;

		private static readonly Color REPORT_RED = Color.FromArgb(122, 31, 36);
		private static readonly Color REPORT_RED_DEEP = Color.FromArgb(90, 18, 22);
		private static readonly Color REPORT_RED_LIGHT = Color.FromArgb(150, 46, 52);

		/// <summary>
		/// This is the caller's list, not a copy, so ticks in the grid change its items.
		/// </summary>
		private readonly List<ReviewJsonEvent> m_Events;

		private DataGridView m_Grid;
		private Button m_BtnSave;
		private Button m_BtnCancel;

		private readonly ToolTip m_ToolTip = new ToolTip {AutoPopDelay = 15000};

		/// <summary>
		/// Set while the Save tick is copied to sibling rows, so that the writes the handler itself
		/// makes do not re-enter it.
		/// </summary>
		private Boolean m_Syncing;

		public frmSaveReviewJson(List<ReviewJsonEvent> events, String baseFileName)
		{
			m_Events = events;

			Text = "Save JSON";
			Font = new Font("Segoe UI", 9f);
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterParent;
			ShowInTaskbar = false;
			KeyPreview = true;
			BackColor = REPORT_RED;
			Padding = new Padding(3);
			ClientSize = new Size(700, 300);

			// Docking follows z-order: header is sent to the back and docks first at the top,
			// footer docks at the bottom, and the body is brought to the front to fill what
			// remains.
			CreateFooter();
			CreateBody(baseFileName);
			CreateHeader(baseFileName);

			// StyleSaveButton runs after TintControls, so its colours are the last ones set on the
			// Save button.
			BraladorLook.TintControls(this);
			StyleSaveButton();
		}

		private void CreateHeader(String fileName)
		{
			var header = new Panel
			{
				Dock = DockStyle.Top,
				Height = HEADER_HEIGHT,
				BackColor = REPORT_RED
			};
			// Width is set before the panel is docked because child positions are computed from
			// it: 700 - 6 = 694.
			header.Width = ClientSize.Width - Padding.Horizontal;

			var title = new Label
			{
				Text = "SAVE JSON",
				Font = new Font(Font.FontFamily, 11f, FontStyle.Bold),
				ForeColor = Color.White,
				BackColor = REPORT_RED,
				AutoSize = true,
				UseMnemonic = false
			};
			// For example, a title with a preferred height of 20 gets a top of (40 - 20) / 2 = 10.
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
			lblClose.MouseEnter += new EventHandler((s, e) => { lblClose.BackColor = REPORT_RED_LIGHT; });
			lblClose.MouseLeave += new EventHandler((s, e) => { lblClose.BackColor = REPORT_RED; });
			// Closing routes through the Cancel button, so it takes the same DialogResult.Cancel
			// path as Escape.
			lblClose.Click += new EventHandler((s, e) => { m_BtnCancel.PerformClick(); });
			m_ToolTip.SetToolTip(lblClose, "Close without saving");

			var lblTitle = new Label
			{
				Text = fileName ?? String.Empty,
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
			// Sits 8 px left of the close label: 664 - 8 - 460 = 196.
			lblTitle.Location = new Point(lblClose.Left - 8 - lblTitle.Width, 0);
			m_ToolTip.SetToolTip(lblTitle, fileName);

			header.Controls.AddRange(new Control[] {title, lblTitle, lblClose});

			// The close label is left out so its click is not turned into a drag.
			foreach (Control widget in new Control[] { header, title, lblTitle })
				widget.MouseDown += DragWindow;

			Controls.Add(header);
			header.SendToBack();
		}

		private void CreateFooter()
		{
			var footerPanel = new Panel
			{
				Dock = DockStyle.Bottom,
				Height = 44,
				BackColor = SystemColors.Control
			};
			footerPanel.Width = ClientSize.Width - Padding.Horizontal;

			m_BtnCancel = new Button
			{
				Text = "Cancel",
				Size = new Size(90, 26),
				DialogResult = DialogResult.Cancel,
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};

			m_BtnSave = new Button
			{
				Text = "Save...",
				Size = new Size(110, 26),
				Anchor = AnchorStyles.Top | AnchorStyles.Right
			};

			// With a footer width of 694, right is 680. Cancel then sits at 590 and Save at 590 -
			// 10 - 110 = 470.
			var right = footerPanel.Width - 14;
			m_BtnCancel.Location = new Point(right - m_BtnCancel.Width, 9);
			m_BtnSave.Location = new Point(m_BtnCancel.Left - 10 - m_BtnSave.Width, 9);

			// Save has no DialogResult of its own, so the form closes only when Save() passes its
			// checks.
			m_BtnSave.Click += new EventHandler((s, e) => { Save(); });
			m_ToolTip.SetToolTip(m_BtnSave, "Choose where to save the report file.");

			var note = new Label
			{
				Text = "Nothing is sent. The observer's report file is not changed.",
				AutoSize = true,
				ForeColor = SystemColors.GrayText,
				Location = new Point(12, 15)
			};

			footerPanel.Controls.AddRange(new Control[] { note, m_BtnSave, m_BtnCancel });
			Controls.Add(footerPanel);
			// Escape clicks Cancel, which returns DialogResult.Cancel.
			CancelButton = m_BtnCancel;
		}

		private void StyleSaveButton()
		{
			m_BtnSave.FlatStyle = FlatStyle.Flat;
			m_BtnSave.UseVisualStyleBackColor = false;
			m_BtnSave.BackColor = REPORT_RED;
			m_BtnSave.ForeColor = Color.White;
			m_BtnSave.Font = new Font(m_BtnSave.Font, FontStyle.Bold);
			m_BtnSave.FlatAppearance.BorderColor = REPORT_RED_DEEP;
			m_BtnSave.FlatAppearance.MouseOverBackColor = REPORT_RED_LIGHT;
			m_BtnSave.FlatAppearance.MouseDownBackColor = REPORT_RED_DEEP;
		}

		// A borderless window: add a drop shadow behind it.
		protected override CreateParams CreateParams
		{
			get
			{
				var createParams = base.CreateParams;
				// CS_DROPSHADOW gives the window class a shadow.
				createParams.ClassStyle |= 0x20000; // CS_DROPSHADOW
				return createParams;
			}
		}

		private const Int32 WM_NCLBUTTONDOWN = 0xA1;
		private const Int32 HTCAPTION = 0x2;

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern Boolean ReleaseCapture();

		[System.Runtime.InteropServices.DllImport("user32.dll")]
		private static extern IntPtr SendMessage(IntPtr hWnd, Int32 msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// Releasing mouse capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat
		/// the press as a title-bar press and start moving the window.
		/// </summary>
		private void DragWindow(object sender, MouseEventArgs e)
		{
			if (e.Button != MouseButtons.Left)
				return;

			try
			{
				ReleaseCapture();
				SendMessage(Handle, WM_NCLBUTTONDOWN, new IntPtr(HTCAPTION), IntPtr.Zero);
			}
			catch (Exception ex)
			{
				// If the calls fail, the failure is only traced and the window does not move.
				Trace.WriteLine(ex);
			}
		}

		private void CreateBody(String baseFileName)
		{
			var bodyPanel = new Panel
			{
				Dock = DockStyle.Fill,
				BackColor = SystemColors.Control,
				Padding = new Padding(12, 10, 12, 8)
			};

			var intro = new Label
			{
				Text = "The events to save. The observer, site and equipment are kept from " + (baseFileName ?? "the observer's report") + ".",
				Dock = DockStyle.Top,
				Height = 34,
				UseMnemonic = false
			};

			m_Grid = new DataGridView
			{
				Dock = DockStyle.Fill,
				AllowUserToAddRows = false,
				AllowUserToDeleteRows = false,
				AllowUserToResizeRows = false,
				RowHeadersVisible = false,
				SelectionMode = DataGridViewSelectionMode.CellSelect,
				BackgroundColor = SystemColors.Window,
				ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
				ShowCellToolTips = true
			};

			m_Grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Save", Width = 45 });
			m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Event", Width = 115, ReadOnly = true });
			m_Grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "Star 2", Width = 50, ToolTipText = "The event is the second star's of a double star." });
			m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "D (UT)", Width = 140, ReadOnly = true });
			m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "R (UT)", Width = 140, ReadOnly = true });
			m_Grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, ReadOnly = true });

			foreach (DataGridViewColumn column in m_Grid.Columns)
				column.SortMode = DataGridViewColumnSortMode.NotSortable;

			// One row per fitted star; the rows of a double star share its event object.
			foreach (ReviewJsonEvent e in m_Events)
				for (var i = 0; i < e.Events.Count; i++)
				{
					var detection = e.Events[i];
					// A double named X gives rows "X - Star 1" and "X - Star 2".
					var name = e.IsDoubleStar ? String.Format("{0} - Star {1}", e.Name, i + 1) : e.Name;
					// For a double, Star 2 shows each detection's own flag; otherwise it shows the
					// event-level flag. The verdict appears only on a double's first row.
					var row = m_Grid.Rows.Add(new Object[]
					{
						e.Include,
						name,
						e.IsDoubleStar ? detection.SecondStar : e.SecondStar,
						ReportedTimes.Format(detection.DTimeUtc, detection.DErrorSeconds),
						ReportedTimes.Format(detection.RTimeUtc, detection.RErrorSeconds),
						i == 0 ? e.Verdict : String.Empty
					});
					var dataGridViewRow = m_Grid.Rows[row];
					dataGridViewRow.Tag = e;
					// An empty verdict colour falls back to the normal text colour.
					dataGridViewRow.Cells[COL_VERDICT].Style.ForeColor = e.VerdictColour.IsEmpty ? SystemColors.WindowText : e.VerdictColour;

					// A double star's Star 2 flag comes from the fitting and cannot be edited.
					if (e.IsDoubleStar)
					{
						dataGridViewRow.Cells[COL_SECOND_STAR].ReadOnly = true;
						dataGridViewRow.Cells[COL_SECOND_STAR].Style.ForeColor = SystemColors.GrayText;
						dataGridViewRow.Cells[COL_SECOND_STAR].ToolTipText = "A double star as TOTA fitted it.";
					}
				}

			// A checkbox edit is normally committed only when the cell loses focus. Committing on
			// the dirty change makes CellValueChanged fire on each click.
			m_Grid.CurrentCellDirtyStateChanged += new EventHandler((s, e) =>
			{
				if (m_Grid.CurrentCell is DataGridViewCheckBoxCell)
					m_Grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
			});

			m_Grid.CellValueChanged += new DataGridViewCellEventHandler((s, e) =>
			{
				// RowIndex is -1 for the header row.
				if (m_Syncing || e.RowIndex < 0)
					return;

				var ev = (ReviewJsonEvent)m_Grid.Rows[e.RowIndex].Tag;
				// A null cell value is treated as unticked.
				var value = m_Grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value as Boolean? ?? false;

				if (e.ColumnIndex == COL_SAVE)
				{
					ev.Include = value;
					m_Syncing = true;
					try
					{
						// Keeps every row of a double star in step: unticking the Star 2 row also
						// unticks the Star 1 row, since both rows share one Include flag.
						foreach (DataGridViewRow dataGridViewRow in m_Grid.Rows.Cast<DataGridViewRow>().Where(x => x.Tag == ev && x.Index != e.RowIndex))
							dataGridViewRow.Cells[COL_SAVE].Value = value;
					}
					finally
					{
						m_Syncing = false;
					}
				}
				else if (e.ColumnIndex == COL_SECOND_STAR && !ev.IsDoubleStar)
					ev.SecondStar = value;
			});

			bodyPanel.Controls.Add(m_Grid);
			bodyPanel.Controls.Add(intro);
			Controls.Add(bodyPanel);
			bodyPanel.BringToFront();
		}

		private void Save()
		{
			// Commits any pending cell edit so the last click counts before Include is read.
			m_Grid.EndEdit();
			var saveEvents = m_Events.Where(x => x.Include).ToList();

			if (saveEvents.Count == 0)
			{
				MessageBox.Show(this, "Tick at least one event.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// A Star 2 event needs another saved event to be its Star 1.
			if (saveEvents.Any(x => !x.IsDoubleStar && x.SecondStar) && !saveEvents.Any(x => x.IsDoubleStar || !x.SecondStar))
			{
				// Reached when every saved event is a single star flagged Star 2. For example,
				// saving just one single event ticked as Star 2 is refused, while adding any
				// double or any unflagged single event lets the save pass.
				MessageBox.Show(this, "A Star 2 event needs a Star 1 event saved with it.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// Setting DialogResult closes the modal form with OK.
			DialogResult = DialogResult.OK;
		}
	}
}
