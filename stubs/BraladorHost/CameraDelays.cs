// Part of the stand-in for the main Bralador program: its table of cameras and their instrumental delays,
// read from camera-delays.txt beside the program ("camera | video system | frames integrated | delay in seconds").
namespace BraladorHost
{
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	public class CameraDelays
	{
		private class Entry
		{
			public string Camera;
			public string VideoSystem;
			public int Integration;
			public double DelaySeconds;
		}

		private readonly List<Entry> m_Entries = new List<Entry>();

		public CameraDelays(string fileName)
		{
			if (!File.Exists(fileName))
				return;
			foreach (string raw in File.ReadAllLines(fileName))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line.StartsWith("#"))
					continue;
				string[] cells = line.Split('|').Select(x => x.Trim()).ToArray();
				int integration;
				double delay;
				if (cells.Length == 4 && int.TryParse(cells[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out integration)
					&& double.TryParse(cells[3], NumberStyles.Float, CultureInfo.InvariantCulture, out delay))
					m_Entries.Add(new Entry { Camera = cells[0], VideoSystem = cells[1], Integration = integration, DelaySeconds = delay });
			}
		}

		private static bool SameSystem(Entry entry, string videoSystem)
		{
			return string.IsNullOrEmpty(videoSystem) || string.Equals(entry.VideoSystem, videoSystem, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>The cameras listed for the video system; null when none is.</summary>
		public string[] CamerasFor(string videoSystem)
		{
			string[] cameras = m_Entries.Where(e => SameSystem(e, videoSystem)).Select(e => e.Camera).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
			return cameras.Length > 0 ? cameras : null;
		}

		public bool TryGet(string camera, string videoSystem, int integration, out double delaySeconds)
		{
			Entry entry = m_Entries.FirstOrDefault(e => SameSystem(e, videoSystem) && e.Integration == integration
				&& string.Equals(e.Camera, camera == null ? null : camera.Trim(), StringComparison.OrdinalIgnoreCase));
			delaySeconds = entry != null ? entry.DelaySeconds : 0.0;
			return entry != null;
		}
	}
}
