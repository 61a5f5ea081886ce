// Part of the stand-in for the main Bralador program (the host of the add-ins): a light curve read from
// the plain text file described in README.md, handed to the add-in as Bralador.SDK.ILightCurveDataProvider.
namespace BraladorHost
{
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Text;

	using Bralador.Model.Numerical;
	using Bralador.SDK;

	public class LightCurveFile : ILightCurveDataProvider, ILightCurveReprocessing
	{
		private readonly Dictionary<string, string> m_Header = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private readonly List<string> m_HeaderLines = new List<string>();
		private readonly CameraDelays m_Delays;
		private readonly HostSettings m_Settings;

		private string[] m_Names;
		private int m_TargetIndex;
		private int[] m_Frames;
		private DateTime[] m_Times;
		private double[][] m_Flux;          // [object][row], NaN where not measured
		private double[][] m_Background;    // [object][row]
		private LightCurveProcessing m_Processing;

		public LightCurveFile(string fileName, HostSettings settings, CameraDelays delays)
		{
			FileName = Path.GetFullPath(fileName);
			m_Settings = settings;
			m_Delays = delays;
			Read(File.ReadAllLines(FileName));
		}

		public string FileName { get; private set; }

		public int FrameCount { get { return m_Frames.Length; } }

		public int FrameAt(int row) { return m_Frames[row]; }

		public DateTime TimeAt(int row) { return m_Times != null ? m_Times[row] : DateTime.MinValue; }

		public double FluxAt(int objectIndex, int row) { return m_Flux[objectIndex][row]; }

		public int RowOfFrame(int frameNo) { return Array.IndexOf(m_Frames, frameNo); }

		private string HeaderValue(string key)
		{
			string value;
			return m_Header.TryGetValue(key, out value) ? value : null;
		}

		private bool HeaderFlag(string key)
		{
			string value = HeaderValue(key);
			return value != null && (value.Equals("yes", StringComparison.OrdinalIgnoreCase) || value.Equals("true", StringComparison.OrdinalIgnoreCase));
		}

		private void Read(string[] lines)
		{
			var rows = new List<string[]>();
			foreach (string raw in lines)
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				int colon = line.IndexOf(':');
				if (rows.Count == 0 && colon > 0 && !char.IsDigit(line[0]))
				{
					m_Header[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
					m_HeaderLines.Add(line);
					continue;
				}
				rows.Add(line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries));
			}

			m_Names = (HeaderValue("Objects") ?? "Target").Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
			string target = HeaderValue("Target");
			m_TargetIndex = target != null ? Math.Max(0, Array.FindIndex(m_Names, n => n.Equals(target, StringComparison.OrdinalIgnoreCase))) : 0;
			bool timed = rows.Count > 0 && rows.All(r => r.Length > 1 && r[1] != "-");
			int firstFlux = timed ? 2 : 1;
			if (rows.Count == 0 || rows.Any(r => r.Length < firstFlux + 2 * m_Names.Length))
				throw new FormatException(string.Format("Each frame needs its number, {0}and a flux and a background for each of the {1} objects.",
					timed ? "its time, " : string.Empty, m_Names.Length));

			m_Frames = rows.Select(r => int.Parse(r[0], CultureInfo.InvariantCulture)).ToArray();
			m_Times = timed ? rows.Select(r => DateTime.Parse(r[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal)).ToArray() : null;
			m_Flux = new double[m_Names.Length][];
			m_Background = new double[m_Names.Length][];
			for (int o = 0; o < m_Names.Length; o++)
			{
				m_Flux[o] = rows.Select(r => ParseValue(r[firstFlux + 2 * o])).ToArray();
				m_Background[o] = rows.Select(r => ParseValue(r[firstFlux + 2 * o + 1])).ToArray();
			}

			m_Processing = new LightCurveProcessing { MinFrame = m_Frames.Min(), MaxFrame = m_Frames.Max() };
			if (m_Times != null && m_Frames.Length == m_Processing.MaxFrame - m_Processing.MinFrame + 1 && m_Frames.SequenceEqual(Enumerable.Range(m_Processing.MinFrame, m_Frames.Length)))
			{
				m_Processing.FirstFrameTime = m_Times[0];
				m_Processing.FrameTimes = m_Times.Select(t => (t - m_Times[0]).TotalSeconds).ToArray();
				double exposure;
				if (!double.TryParse(HeaderValue("Exposure") ?? string.Empty, NumberStyles.Float, CultureInfo.InvariantCulture, out exposure))
					exposure = m_Frames.Length > 1 ? (m_Times[m_Times.Length - 1] - m_Times[0]).TotalSeconds / (m_Frames.Length - 1) : 0;
				m_Processing.FrameExposures = Enumerable.Repeat(exposure, m_Frames.Length).ToArray();
			}
			else
				m_Processing.NoFrameTimesReason = m_Times == null ? "the light curve file has no frame times" : "the light curve file's frames are not consecutive";
			// How the times were taken, as the main program's measurement records it: a header named after a timing field
			foreach (var field in typeof(LightCurveProcessing).GetFields().Where(f => f.Name == "WindowsClockTimes" || f.Name == "OtherTimestamping" || f.Name.EndsWith("Ms") || f.Name == "RollingCorrections" || f.Name == "StarLine" || f.Name == "FrameHeight" || f.Name == "ShutterType"))
			{
				string value = HeaderValue(field.Name);
				Type type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
				if (value != null)
					field.SetValue(m_Processing, type == typeof(bool) ? HeaderFlag(field.Name) : type.IsEnum ? Enum.Parse(type, value, true) : Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
			}
		}

		private static double ParseValue(string text)
		{
			double value;
			return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : double.NaN;
		}

		// The object's points as measured, one a frame
		private FluxPoint[] RawPoints(double[][] values, int objectIndex)
		{
			if (objectIndex < 0 || objectIndex >= m_Names.Length)
				return null;
			return m_Frames.Select((f, i) => new FluxPoint(f, double.IsNaN(values[objectIndex][i]) ? 0 : values[objectIndex][i], !double.IsNaN(values[objectIndex][i]))).ToArray();
		}

		// Binned as the processing says, the way the add-in's Apply asked for
		private FluxPoint[] Processed(FluxPoint[] points)
		{
			if (points == null || !m_Processing.IsBinned)
				return points;
			return m_Processing.BinStartFrames != null
				? IntegratedFluxSeries.BinAsLightCurve(points, m_Processing.Binning, m_Processing.BinStartFrames).Exposures
				: IntegratedFluxSeries.BinAsLightCurve(points, m_Processing.Binning, m_Processing.FirstBinStartFrame).Exposures;
		}

		#region ILightCurveDataProvider

		public FluxPoint[] GetOccultedStarFluxPoints(out int objectIndex)
		{
			objectIndex = m_TargetIndex;
			FluxPoint[] points = Processed(RawPoints(m_Flux, m_TargetIndex));
			if (m_Processing.IsNormalised)
				points = LightCurveNormalisation.Normalise(points, Processed(RawPoints(m_Flux, m_Processing.NormalisationObjectIndex)),
					m_Processing.NormalisationMethod, m_Processing.IsBinned);
			return points;
		}

		public LightCurveProcessing GetLightCurveProcessing()
		{
			return m_Processing;
		}

		public FluxPoint[] GetObjectFluxPoints(int objectIndex)
		{
			return Processed(RawPoints(m_Flux, objectIndex));
		}

		public FluxPoint[] GetObjectBackgroundPoints(int objectIndex)
		{
			return Processed(RawPoints(m_Background, objectIndex));
		}

		public string[] GetObjectNames()
		{
			return (string[])m_Names.Clone();
		}

		public DateTime GetTimeForFrame(double frameNo)
		{
			double seconds = FluxPointTiming.TimeOfFrame(m_Processing, frameNo);
			return double.IsNaN(seconds) ? DateTime.MinValue : m_Processing.FirstFrameTime.AddTicks((long)Math.Round(seconds * TimeSpan.TicksPerSecond));
		}

		// The file holds no pixels: there are no aperture readings to give.
		public ApertureReading[] GetApertureReadings(int objectIndex, int fromFrame, int toFrame) { return null; }

		public ApertureFluxReading[] GetApertureFluxes(int objectIndex, int fromFrame, int toFrame, double[] radii) { return null; }

		public FixedBrightPixel[] GetFixedBrightPixels(int objectIndex, int fromFrame, int toFrame) { return null; }

		public bool HasEmbeddedTimeStamps { get { return HeaderFlag("EmbeddedTimeStamps"); } }

		public bool HasReliableTimeBase { get { return HeaderFlag("ReliableTimeBase"); } }

		public int NumberOfMeasuredComparisonObjects { get { return m_Names.Length - 1; } }

		public string VideoCameraName { get { return HeaderValue("Camera"); } }

		public string VideoSystem { get { return HeaderValue("VideoSystem"); } }

		public bool SaveLightCurveImage(string fileName)
		{
			FluxPoint[] points = RawPoints(m_Flux, m_TargetIndex).Where(p => p.IsValid).ToArray();
			if (points.Length < 2)
				return false;
			using (var bitmap = new Bitmap(800, 400))
			using (Graphics g = Graphics.FromImage(bitmap))
			{
				g.Clear(Color.White);
				double minX = points.Min(p => p.FrameNo), maxX = points.Max(p => p.FrameNo);
				double minY = Math.Min(0, points.Min(p => p.Flux)), maxY = points.Max(p => p.Flux);
				Func<FluxPoint, PointF> at = p => new PointF(
					(float)(20 + 760 * (p.FrameNo - minX) / Math.Max(1, maxX - minX)),
					(float)(380 - 360 * (p.Flux - minY) / Math.Max(1e-9, maxY - minY)));
				g.DrawLines(Pens.Black, points.Select(at).ToArray());
				g.DrawString(Path.GetFileName(FileName), SystemFonts.DefaultFont, Brushes.Black, 22, 4);
				bitmap.Save(fileName, ImageFormat.Png);
			}
			return true;
		}

		public bool SaveLightCurveSubset(string fileName, int fromFrame, int toFrame)
		{
			var text = new StringBuilder();
			foreach (string line in m_HeaderLines)
				text.AppendLine(line);
			for (int i = 0; i < m_Frames.Length; i++)
				if (m_Frames[i] >= fromFrame && m_Frames[i] <= toFrame)
					text.AppendLine(Row(i, " "));
			File.WriteAllText(fileName, text.ToString());
			return true;
		}

		public bool SaveLightCurveCsv(string fileName)
		{
			var text = new StringBuilder();
			text.AppendLine("Frame,Time," + string.Join(",", m_Names.Select(n => n + "," + n + " background")));
			for (int i = 0; i < m_Frames.Length; i++)
				text.AppendLine(Row(i, ","));
			File.WriteAllText(fileName, text.ToString());
			return true;
		}

		private string Row(int i, string separator)
		{
			Func<double, string> value = v => double.IsNaN(v) ? "-" : v.ToString("0.###", CultureInfo.InvariantCulture);
			var cells = new List<string> { m_Frames[i].ToString(CultureInfo.InvariantCulture) };
			if (m_Times != null)
				cells.Add(m_Times[i].ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture));
			for (int o = 0; o < m_Names.Length; o++)
			{
				cells.Add(value(m_Flux[o][i]));
				cells.Add(value(m_Background[o][i]));
			}
			return string.Join(separator, cells);
		}

		public bool ShowZeroLevel { get { return m_Settings.ShowZeroLevel; } }

		public void SetShowZeroLevel(bool show)
		{
			m_Settings.ShowZeroLevel = show;
			m_Settings.Save();
		}

		public bool TryGetInstrumentalDelay(string camera, int integration, double frameNo, out double delaySeconds)
		{
			return m_Delays.TryGet(camera, VideoSystem, integration, out delaySeconds);
		}

		public string[] GetInstrumentalDelayCameras()
		{
			return m_Delays.CamerasFor(VideoSystem);
		}

		#endregion

		public void Reprocess(LightCurveProcessing wanted)
		{
			m_Processing.Binning = wanted.Binning;
			m_Processing.FirstBinStartFrame = wanted.FirstBinStartFrame;
			m_Processing.BinStartFrames = wanted.BinStartFrames;
			m_Processing.NormalisationObjectIndex = wanted.NormalisationObjectIndex;
			m_Processing.NormalisationMethod = wanted.NormalisationMethod;
		}
	}
}
