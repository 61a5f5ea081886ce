/*
 * Shows the fit log in a read-only tool window that sits against the right-hand side of the fit
 * window and remembers the size the user gives it. RestoreSize keeps the settings provider for
 * later saves, restores the saved width and, only if the user once resized the window, the saved
 * height; until it is called the provider is null and resizes are not saved. AttachTo places the
 * window from the visible frames of both forms, so the invisible resize margins around window
 * bounds don't open a gap. A user resize is detected between OnResizeBegin and OnResizeEnd and
 * saved at once.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Bralador.Model.Helpers;
using Bralador.SDK;

namespace Bralador.Addins.OccultationFitting
{
	internal class frmFitLog : Form
	{
		private readonly TextBox m_TbxLogs;

		private const int GAP_PIXELS = 1;
		private bool m_SizedByUser;
		private bool m_Attaching;
		private Size m_SizeBeforeUserResize;
		private ISettingsStorageProvider m_SettingsProvider;

		[StructLayout(LayoutKind.Sequential)]
		private struct RECT
		{
			public int Left;
			public int Top;
			public int Right;
			public int Bottom;
		}

		[DllImport("dwmapi.dll")]
		private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out RECT value, int size);

		// The extended frame bounds are the window rectangle a user sees.
		private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

		public frmFitLog()
		{
			BraladorLook.TintFormOnLoad(this);

			Text = "Fit Log";
			FormBorderStyle = FormBorderStyle.SizableToolWindow;
			ControlBox = false;		// Attached to the fit window: no title-bar buttons
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.Manual;
			ClientSize = new Size(300, 540);
			MinimumSize = new Size(180, 150);

			m_TbxLogs = new TextBox
			{
				Dock = DockStyle.Fill,
				Multiline = true,
				ReadOnly = true,
				WordWrap = false,
				ScrollBars = ScrollBars.Both,
				BorderStyle = BorderStyle.None,
				BackColor = Color.FromArgb(255, 252, 228),
				Font = new Font("Consolas", 8.25f)
			};
			Controls.Add(m_TbxLogs);
		}

		public string LogText
		{
			get => m_TbxLogs.Text;
			set
			{
				// Null shows as empty text; the caret moves to the start so the top of the log is
				// in view.
				m_TbxLogs.Text = value ?? string.Empty;
				m_TbxLogs.SelectionStart = 0;
				m_TbxLogs.SelectionLength = 0;
				m_TbxLogs.ScrollToCaret();
			}
		}

		public void RestoreSize(ISettingsStorageProvider settingsProvider)
		{
			m_SettingsProvider = settingsProvider;

			var settings = TotaAddinSettings.Load(settingsProvider);
			if (settings.FitLogWidth > 0)
				Width = Math.Max(MinimumSize.Width, settings.FitLogWidth);

			if (settings.FitLogSizedByUser && settings.FitLogHeight > 0)
			{
				Height = Math.Max(MinimumSize.Height, settings.FitLogHeight);
				m_SizedByUser = true;
			}
		}

		protected override void OnResizeBegin(EventArgs e)
		{
			base.OnResizeBegin(e);
			// ResizeBegin and ResizeEnd also accompany a plain move, so the size is recorded here
			// to tell a real resize apart when it ends.
			m_SizeBeforeUserResize = Size;
		}

		protected override void OnResizeEnd(EventArgs e)
		{
			base.OnResizeEnd(e);

			// Skipped while AttachTo is changing the bounds and when the size is unchanged. The
			// settings are loaded first so the other saved fields are written back as they were.
			if (m_Attaching || Size == m_SizeBeforeUserResize)
				return;

			m_SizedByUser = true;

			var settings = TotaAddinSettings.Load(m_SettingsProvider);
			settings.FitLogWidth = Width;
			settings.FitLogHeight = Height;
			settings.FitLogSizedByUser = true;
			settings.Save(m_SettingsProvider);
		}

		public void AttachTo(Form owner)
		{
			Rectangle ownerFrame = VisibleFrame(owner);
			Rectangle own = VisibleFrame(this);

			m_Attaching = true;
			try
			{
				// own.Left - Left is this window's invisible left margin; subtracting it puts the
				// visible left edge one pixel right of the owner's visible right edge. For
				// example, an owner visible right of 900 and a 7-pixel margin give Left = 894,
				// with the visible edge at 901.
				Left = ownerFrame.Right + 1 - (own.Left - Left);
				Top = ownerFrame.Top - (own.Top - Top);

				// Unless the user has sized the window, its visible height matches the owner's,
				// with this window's own margins added back.
				if (!m_SizedByUser)
					Height = ownerFrame.Height + (Height - own.Height);
			}
			finally
			{
				// Reset in finally so that a failure doesn't leave later user resizes ignored.
				m_Attaching = false;
			}
		}

		// The rectangle a user sees, shadow excluded -- not Bounds, which on Windows 10/11
		// carries the invisible resize margins around an otherwise flat window edge.
		internal static Rectangle VisibleFrame(Form form)
		{
			try
			{
				// A return of 0 (S_OK) means rect holds the visible frame; reading form.Handle
				// creates the window handle if it doesn't exist yet.
				if (DwmGetWindowAttribute(form.Handle, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT rect,
				                          Marshal.SizeOf(typeof(RECT))) == 0)
				{
					var frame = Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom);

					// The extended frame bounds are used only while they stay close to Bounds.
					Rectangle bounds = form.Bounds;
					// If any edge is more than 16 pixels from Bounds, the method falls back to
					// Bounds.
					if (Math.Abs(frame.Left - bounds.Left) <= 16 && Math.Abs(frame.Right - bounds.Right) <= 16
					    && Math.Abs(frame.Top - bounds.Top) <= 16 && Math.Abs(frame.Bottom - bounds.Bottom) <= 16)
						return frame;
				}
			}
			catch (DllNotFoundException) {}
			catch (EntryPointNotFoundException) {}

			// Also the result when the call fails or when dwmapi.dll or its function can't be
			// loaded.
			return form.Bounds;
		}
	}
}
