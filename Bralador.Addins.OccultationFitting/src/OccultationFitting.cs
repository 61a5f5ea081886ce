/*
 * Shows a fixed-size dialog, built entirely in code, that lists what a light-curve preparation
 * found (integrated video, clouds, dropped frames, frame-duration notes) and offers to apply its
 * recommendation. The constructor stacks wrapped labels downward through a shared running
 * y-coordinate and places the buttons at the final value. Ask shows the dialog modally and maps
 * the button pressed to a DataPreparationChoice. FormatDroppedFrames is static so its text can be
 * built without opening the dialog. The nested structs of frmOccultationFit only declare data
 * shapes and hold no logic.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Bralador.Model.Helpers;
using Bralador.Model.Numerical;

namespace Bralador.Addins.OccultationFitting
{
	public partial class frmOccultationFit : Form
	{
		/// <summary>
		/// Same shape as the Win32 EnumThreadWindows callback: it receives each window handle and
		/// returns true to continue enumerating.
		/// </summary>
		private delegate bool EnumThreadWindowsCallback(IntPtr hWnd, IntPtr lParam);

		private struct IconInfo
		{
			/// <summary>
			/// Marshalled as a 4-byte Win32 BOOL so the struct's layout matches the native
			/// ICONINFO.
			/// </summary>
			[MarshalAs(UnmanagedType.Bool)]
			public bool IsIcon;
			public int HotspotX;
			public int HotspotY;
			public IntPtr MaskBitmap;
			public IntPtr ColorBitmap;
		}

		private struct EventTimeInfo
		{
			public DateTime DTime, RTime;
			public DateTime DTimeBestFit, RTimeBestFit;

			public double IngressErrLow, IngressErrHigh;
			public double EgressErrLow, EgressErrHigh;

			public double DErrorMs, RErrorMs;
		}

		private struct StarTimes
		{
			public DateTime DTime, RTime;
			public double DErrorMs, RErrorMs;
		}

		private struct FitArgs
		{
			public FluxStatistic Statistic;
			public EdgeModelChoice EdgeModel;
			public PhysicalEdgeParameters Physical;
			public bool FitDipsSeparately;

			public int[][] UserRegions;
			public KeptRegion[] KeptRegions;

			public bool RequireBaselineEachSide;
			public int ShortEventTestRunningAverage;
			public bool[] ShortEventTestComparisonsUsed;
		}

		private struct MonteCarloArgs
		{
			public FitEvent Event;
			public FluxStatistic Statistic;
			public int TrialCount;
		}
	}

	// Asks, as its own window, before anything is fitted: the light curve may be the
	// integrated exposures of a video camera, other stars may show the same drop, and
	// frames may be missing. The answer changes what is fitted.
	internal class frmDataPreparation : Form
	{
		// An orange rather than red: this is information, and it comes with its remedy.
		internal static readonly Color DROPPED_FRAMES_COLOUR = Color.FromArgb(200, 90, 0);

		/// <summary>
		/// Returning null gives this MarshalByRefObject an unlimited remoting lease, so it is not
		/// disconnected when idle.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		private frmDataPreparation(LightCurvePreparation preparation)
		{
			Bralador.Model.Helpers.BraladorLook.TintFormOnLoad(this);

			Text = "Bralador - Analysis and Reporting";
			FormBorderStyle = FormBorderStyle.FixedDialog;
			StartPosition = FormStartPosition.CenterParent;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowInTaskbar = false;

			// The y-coordinate of the next control; AddWrapped captures it and moves it down, and
			// the buttons are placed at its final value.
			int top = 12;

			// A heading sits close above its message; messages are set apart from each other.
			Action<string, bool, Color?> AddWrapped = (text, bold, colour) =>
			{
				// With AutoSize and a maximum width of 416 and height 0, long text wraps at 416
				// pixels and grows as tall as it needs.
				var label = new Label
				{
					Text = text,
					Location = new Point(12, top),
					MaximumSize = new Size(416, 0),
					AutoSize = true
				};
				if (bold)
					label.Font = new Font(Font, FontStyle.Bold);
				if (colour.HasValue)
					label.ForeColor = colour.Value;
				Controls.Add(label);
				// For example, a bold heading 13 pixels high moves top from 12 to 28, and a
				// message 26 pixels high then moves it to 66.
				top += label.PreferredHeight + (bold ? 3 : 12);
			};

			var integration = preparation.Integration;
			if (integration != null)
			{
				int interval = integration.Interval;
				int first = preparation.BinningFirstFrame;
				// The camera's own bin boundaries, or null for the automatic grid.
				int[] relaunches = preparation.BinStartFrames;

				AddWrapped("Integrated video", true, null);

				// Without recorded boundaries the exposures lie on a regular grid, so the next
				// starts are computed: interval 8 and first frame 3 read "3, 11, 19, ...".
				if (relaunches == null)
					AddWrapped(String.Format(
						"Each exposure is repeated on {0} consecutive frames (exposures start at frames {1}, {2}, {3}, ...).\r\n" +
						"Recommended: binning of {0} frames, starting at frame {1}.",
						interval, first, first + interval, first + 2 * interval), false, null);
				else
				{
					// Only the first three recorded starts are listed, for example [4, 12, 20, 28]
					// reads "4, 12, 20, ...".
					AddWrapped(String.Format(
						"Each exposure is repeated on {0} consecutive frames (the first exposures start at frames {1}).\r\n" +
						"Recommended: binning of {0} frames along the exposures as recorded.",
						interval, String.Join(", ", relaunches.Take(3).Select(f => f.ToString())) + (relaunches.Length > 3 ? ", ..." : String.Empty)), false, null);
					AddWrapped(FormatDroppedFrames(integration), false, DROPPED_FRAMES_COLOUR);
				}
			}

			if (preparation.Clouds != null)
			{
				// The first listed star names the partner, and " and other stars" is added only
				// when more than one star has a significance of at least 10.
				string partner = preparation.Clouds.Stars.First().Star.Name + (preparation.Clouds.Stars.Count(s => s.Significance >= 10) > 1 ? " and other stars" : String.Empty);

				AddWrapped("Clouds", true, null);
				if (preparation.Normalisation != null)
					AddWrapped(String.Format(
						"The largest drop of the occulted star also shows in {0}.\r\n" +
						"Recommended: normalisation by {1} ({2}).",
						partner, preparation.Normalisation.Star.Name, LightCurveNormalisation.NameOf(preparation.Normalisation.Method)),
						false, null);
				else
					// No other star is steady enough to normalise by.
					AddWrapped(String.Format(
						"The largest drop of the occulted star also shows in {0}: a cloud, not an occultation.\r\n" +
						"No other star is steady enough to normalise by (each dims too far to divide out). The light curve is fitted as it is - normalise it yourself, or leave the clouded stretch out, if the drop is the cloud's.",
						partner), false, DROPPED_FRAMES_COLOUR);
			}

			if (preparation.DroppedFrames != null)
			{
				int dropped = preparation.DroppedFrames.TotalDropped;

				AddWrapped("Dropped frames", true, null);
				AddWrapped(dropped == 1
					? "1 dropped frame has been detected. It will be handled automatically during model fitting and time extraction."
					: String.Format("{0} dropped frames have been detected. They will be handled automatically during model fitting and time extraction.", dropped), false, DROPPED_FRAMES_COLOUR);
			}

			if (preparation.FrameTimesNote != null)
			{
				AddWrapped("Frame duration", true, null);
				AddWrapped(preparation.FrameTimesNote, false, DROPPED_FRAMES_COLOUR);
			}

			// IsRecommended decides both this explanation and whether Apply and Ignore are
			// offered, or only OK.
			if (preparation.IsRecommended)
				AddWrapped("'Apply' sets this in the light curve and fits the result. 'Ignore' fits the light curve as it is.", false, null);

			top += 4;

			// Buttons are right-aligned 81 pixels apart (75 wide plus a 6-pixel gap): Apply at
			// 185, Ignore at 266, Cancel at 347.
			var btnPrepCancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(347, top), Size = new Size(75, 23) };
			Controls.Add(btnPrepCancel);
			CancelButton = btnPrepCancel;

			if (preparation.IsRecommended)
			{
				var btnPrepApply = new Button { Text = "Apply", DialogResult = DialogResult.Yes, Location = new Point(185, top), Size = new Size(75, 23) };
				var btnPrepIgnore = new Button { Text = "Ignore", DialogResult = DialogResult.No, Location = new Point(266, top), Size = new Size(75, 23) };
				Controls.Add(btnPrepApply);
				Controls.Add(btnPrepIgnore);
				AcceptButton = btnPrepApply;
			}
			else
			{
				// OK returns No, so Ask reports Ignore and the light curve is fitted as it is.
				var btnPrepOk = new Button { Text = "OK", DialogResult = DialogResult.No, Location = new Point(266, top), Size = new Size(75, 23) };
				Controls.Add(btnPrepOk);
				AcceptButton = btnPrepOk;
			}

			// The buttons are 23 pixels high at top, leaving 12 pixels of margin below them.
			ClientSize = new Size(440, top + 35);
		}

		internal static string FormatDroppedFrames(IntegrationDetectionResult integration)
		{
			int interval = integration.Interval;
			var text = new StringBuilder();

			if (integration.DroppedFrames > 0)
			{
				// A null list is treated as empty, so the count reads 0 and the "first at frame"
				// clause is left out.
				int[] shortExposures = integration.ShortExposureStartFrames ?? new int[0];
				// For example, 1 dropped frame with short exposures [40] and interval 4 reads
				// "missing 1 frame, in 1 exposure that has fewer than 4 frames (the first at frame
				// 40)."
				text.AppendFormat("Dropped frames: the recording is missing {0} frame{1}, in {2} exposure{3} that {4} fewer than {5} frames{6}.",
					integration.DroppedFrames, integration.DroppedFrames == 1 ? String.Empty : "s",
					shortExposures.Length, shortExposures.Length == 1 ? String.Empty : "s", shortExposures.Length == 1 ? "has" : "have",
					interval, shortExposures.Length != 0 ? String.Format(" (the first at frame {0})", shortExposures[0]) : String.Empty);
			}

			if (integration.ExtraFrames > 0)
			{
				int[] longExposures = integration.LongExposureStartFrames ?? new int[0];
				if (text.Length > 0)
					text.Append("\r\n");
				text.AppendFormat("Repeated frames: the recording has {0} frame{1} too many, in {2} exposure{3} that {4} more than {5} frames{6}.",
					integration.ExtraFrames, integration.ExtraFrames == 1 ? String.Empty : "s",
					longExposures.Length, longExposures.Length == 1 ? String.Empty : "s", longExposures.Length == 1 ? "has" : "have",
					interval, longExposures.Length != 0 ? String.Format(" (the first at frame {0})", longExposures[0]) : String.Empty);
			}

			// A value of 0 or more is the frame where that exposure starts, so frame 0 still
			// counts; a negative value means nothing was left out at that end.
			if (integration.FirstExposureLeftOutAt >= 0 || integration.LastExposureLeftOutAt >= 0)
			{
				if (text.Length > 0)
					text.Append("\r\n");

				string leftOut = integration.FirstExposureLeftOutAt >= 0 && integration.LastExposureLeftOutAt >= 0
					? String.Format("The first exposure (at frame {0}) and the last (at frame {1}) are", integration.FirstExposureLeftOutAt, integration.LastExposureLeftOutAt)
					: integration.FirstExposureLeftOutAt >= 0
						? String.Format("The first exposure (at frame {0}) is", integration.FirstExposureLeftOutAt)
						: String.Format("The last exposure (at frame {0}) is", integration.LastExposureLeftOutAt);
				text.AppendFormat("{0} not {1} frames long and left out of the binning.", leftOut, interval);
			}

			// The correction line is always appended; the sentence about filling and trimming bins
			// is added only when frames are missing or extra.
			text.Append("\r\nCorrection: each bin is one exposure as recorded.");
			if (integration.DroppedFrames > 0 || integration.ExtraFrames > 0)
				text.Append(" A bin short of a frame repeats the reading nearest its mean" +
					(integration.ExtraFrames > 0 ? ", a bin with a frame too many leaves its farthest reading out" : String.Empty) +
					String.Format(", so every bin sums {0} frames.", interval));

			return text.ToString();
		}

		/// <summary>
		/// The using block disposes the form once the modal dialog closes; any result other than
		/// Yes or No, including closing the window, becomes Cancel.
		/// </summary>
		public static DataPreparationChoice Ask(IWin32Window owner, LightCurvePreparation preparation)
		{
			using (var form = new frmDataPreparation(preparation))
			{
				switch (form.ShowDialog(owner))
				{
					case DialogResult.Yes:
						return DataPreparationChoice.Apply;
					case DialogResult.No:
						return DataPreparationChoice.Ignore;
					default:
						return DataPreparationChoice.Cancel;
				}
			}
		}
	}
}
