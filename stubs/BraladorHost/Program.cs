// The stand-in for the main Bralador program, which is not in this repository: a small window that loads a
// light curve from a plain text file and runs the add-ins on it. Start: mono BraladorHost.exe [light curve]
namespace BraladorHost
{
	using System;
	using System.IO;
	using System.Windows.Forms;

	using Bralador.Model.Helpers;

	public static class Program
	{
		[STAThread]
		public static void Main(string[] args)
		{
			BraladorLook.ApplyIfFlagged();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			HostSettings settings = HostSettings.Load(HostSettings.DefaultFileName());
			var delays = new CameraDelays(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "camera-delays.txt"));
			Host host = null;
			frmMain main = null;
			host = new Host(settings, () => main != null && main.LightCurve != null ? main.LightCurve.GetInstrumentalDelayCameras() : null);
			main = new frmMain(host, delays);
			if (args.Length > 0)
				main.Load += (s, e) => main.OpenLightCurve(args[0]);
			Application.Run(main);
		}
	}
}
