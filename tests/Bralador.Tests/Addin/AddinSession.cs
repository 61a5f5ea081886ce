namespace Bralador.Tests.Addin
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Drawing;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Reflection;
	using System.Text;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting;
	using BraladorHost;
	using ZedGraph;

	/// <summary>
	/// The host stand-in's main window on a light curve in a folder of its own, with the add-in run
	/// from it as the user runs it, and the means to wait for the fit and to press what a user presses.
	/// </summary>
	internal sealed class AddinSession : IDisposable
	{
		// The windows of one test at a time: Mono's drawing isn't safe from two threads at once.
		public const string COLLECTION = "The fit window";

		/// <summary>The tests' own folder, with the host's files beside them (the runner's folder is another).</summary>
		public static readonly string BinFolder = Path.GetDirectoryName(typeof(AddinSession).Assembly.Location);

		private static readonly List<Timer> s_Answers = new List<Timer>();

		public readonly string Folder;
		public readonly string LightCurvePath;
		public readonly HostSettings Settings;
		public readonly frmMain Main;

		public AddinSession(string lightCurveText = null)
		{
			Folder = Path.Combine(Path.GetTempPath(), "bralador-addin-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(Folder);
			LightCurvePath = Path.Combine(Folder, "event.lc");
			string sample = Path.Combine(BinFolder, "Samples", "occultation.lc");
			File.WriteAllText(LightCurvePath, lightCurveText ?? File.ReadAllText(sample));
			Settings = HostSettings.Load(Path.Combine(Folder, "settings.xml"));
			var delays = new CameraDelays(Path.Combine(BinFolder, "camera-delays.txt"));
			frmMain main = null;
			var host = new Host(Settings, () => main.LightCurve.GetInstrumentalDelayCameras());
			Main = main = new frmMain(host, delays);
			Main.Show();
			Main.OpenLightCurve(LightCurvePath);
		}

		public frmOccultationFit Fit
		{
			get { return Main.Addin == null ? null : ((OccultationFittingAddin)Main.Addin).FitWindow; }
		}

		/// <summary>Runs the add-in from the host's menu and waits for its first fit.</summary>
		public AddinSession Run()
		{
			Main.RunAddin();
			WaitForFit();
			return this;
		}

		public void WaitForFit()
		{
			Pump(() => Fit == null || (!Get<BackgroundWorker>("m_FitWorker").IsBusy && !Get<BackgroundWorker>("m_MonteCarloWorker").IsBusy
				&& Get<int>("m_ShortEventTestRefreshes") == 0));
			Pump(null, 200);
		}

		/// <summary>Handles the window messages until the condition holds (or for the time given).</summary>
		public static void Pump(Func<bool> until, int milliseconds = 120000)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
			while (DateTime.UtcNow < end && (until == null || !until()))
			{
				Application.DoEvents();
				System.Threading.Thread.Sleep(5);
			}
			if (until != null && !until())
				throw new TimeoutException("The fit window didn't get there in time.");
		}

		/// <summary>Answers the next modal dialog of the type with the button of that text.</summary>
		public static void Answer<TForm>(string button) where TForm : Form
		{
			WhenShown<TForm>(dialog => AllControls(dialog).OfType<Button>().Single(b => b.Text == button).PerformClick());
		}

		/// <summary>
		/// Answers the next dialog of the type once it shows. A session's end stops the answers whose
		/// dialog never came, so none is left to answer another test's dialog.
		/// </summary>
		public static void WhenShown<TForm>(Action<TForm> answer) where TForm : Form
		{
			var timer = new Timer { Interval = 50 };
			timer.Tick += (s, e) =>
			{
				TForm dialog = Application.OpenForms.OfType<TForm>().FirstOrDefault(f => f.Visible);
				if (dialog == null)
					return;
				Stop(timer);
				answer(dialog);
			};
			s_Answers.Add(timer);
			timer.Start();
		}

		private static void Stop(Timer timer)
		{
			timer.Dispose();
			s_Answers.Remove(timer);
		}

		public T Get<T>(string field)
		{
			return (T)typeof(frmOccultationFit).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Fit);
		}

		public T Control<T>(string name) where T : Control
		{
			return (T)Fit.Controls.Find(name, true).Single();
		}

		public string Text(string name)
		{
			return Fit.Controls.Find(name, true).Single().Text;
		}

		public ToolStripMenuItem MenuItem(string text)
		{
			return Fit.MainMenuStrip.Items.OfType<ToolStripMenuItem>().SelectMany(AllItems).Single(i => i.Text == text);
		}

		private static IEnumerable<ToolStripMenuItem> AllItems(ToolStripMenuItem item)
		{
			return new[] { item }.Concat(item.DropDownItems.OfType<ToolStripMenuItem>().SelectMany(AllItems));
		}

		public T ChartControl<T>(Func<T, bool> which) where T : Control
		{
			return AllControls(Fit).OfType<T>().Single(which);
		}

		private static IEnumerable<Control> AllControls(Control parent)
		{
			return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
		}

		public string FitLog
		{
			get { return Fit.OwnedForms.OfType<frmFitLog>().Single().LogText; }
		}

		public int EventCount
		{
			get { return ((IList)Get<object>("m_Events")).Count; }
		}

		/// <summary>The chart's point of the light curve's index-th data point, in pixels.</summary>
		private PointF PointOf(int index)
		{
			GraphPane pane = Control<ZedGraphControl>("zgcChart").GraphPane;
			// The scales as they stand now, as the mouse handlers read them; the last drawing may be of an older view.
			pane.XAxis.Scale.SetupScaleData(pane, pane.XAxis);
			pane.YAxis.Scale.SetupScaleData(pane, pane.YAxis);
			PointPair p = pane.CurveList["Flux"].Points[index];
			return pane.GeneralTransform(p.X, p.Y, CoordType.AxisXYScale);
		}

		/// <summary>The whole light curve in the chart, as the user zooms out to it.</summary>
		public void ShowWholeLightCurve()
		{
			var chart = Control<ZedGraphControl>("zgcChart");
			IPointList points = chart.GraphPane.CurveList["Flux"].Points;
			chart.GraphPane.XAxis.Scale.Min = points[0].X;
			chart.GraphPane.XAxis.Scale.Max = points[points.Count - 1].X;
			chart.Invalidate();
			Pump(null, 50);
		}

		/// <summary>
		/// A press at one data point, moves across the frames between and a release at another, as the
		/// mouse gives them to the chart.
		/// </summary>
		public void Drag(int fromIndex, int toIndex)
		{
			Press(fromIndex, toIndex, 8);
		}

		public void Click(int index)
		{
			Press(index, index, 0);
		}

		private void Press(int fromIndex, int toIndex, int moves)
		{
			var chart = Control<ZedGraphControl>("zgcChart");
			// A click is at the pixel nearest the point; a drag starts at or before its first point
			// and ends at or after its last, whatever the pixel's width in frames.
			Point from = moves == 0 ? Point.Round(PointOf(fromIndex)) : Point.Truncate(PointOf(fromIndex));
			Point to = moves == 0 ? from : Point.Ceiling(PointOf(toIndex));
			Mouse(chart, "OnMouseDown", from);
			for (int i = 1; i <= moves; i++)
			{
				Mouse(chart, "OnMouseMove", new Point(from.X + (to.X - from.X) * i / moves, from.Y + (to.Y - from.Y) * i / moves));
				Application.DoEvents();
			}
			Mouse(chart, "OnMouseUp", to);
			Pump(null, 100);
		}

		private static void Mouse(Control control, string method, Point at)
		{
			typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)
				.Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
		}

		/// <summary>
		/// A light curve file: each frame's target and two comparison stars' fluxes, 25 frames a second,
		/// with noise that stays the same over each block of frames (a camera integrating that many).
		/// </summary>
		public static string LightCurve(int frames, Func<int, double> target, Func<int, double> comparison = null,
			Func<int, double> seconds = null, int blockFrames = 1)
		{
			var random = new Random(7);
			double[] noise = Enumerable.Range(0, 3 * frames).Select(_ => (random.NextDouble() + random.NextDouble() + random.NextDouble() - 1.5) * 40).ToArray();
			comparison = comparison ?? (f => 1);
			seconds = seconds ?? (f => 0.04 * f);
			var text = new StringBuilder("Objects: Target; Comp 1; Comp 2\nVideoSystem: PAL\nExposure: 0.04\n");
			var start = new DateTime(2026, 11, 3, 2, 14, 5, DateTimeKind.Utc);
			for (int f = 0; f < frames; f++)
			{
				int b = 3 * (f / blockFrames);
				text.AppendFormat(CultureInfo.InvariantCulture, "{0} {1:yyyy-MM-ddTHH:mm:ss.fff} {2:0.0} 100 {3:0.0} 100 {4:0.0} 100\n",
					f, start.AddTicks((long)(seconds(f) * TimeSpan.TicksPerSecond)), target(f) + noise[b], 800 * comparison(f) + noise[b + 1], 600 * comparison(f) + noise[b + 2]);
			}
			return text.ToString();
		}

		public void Dispose()
		{
			foreach (Timer timer in s_Answers.ToList())
				Stop(timer);
			foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				form.Close();
			Pump(null, 100);
			Main.Dispose();
			try { Directory.Delete(Folder, true); }
			catch (IOException) { }
		}
	}
}
