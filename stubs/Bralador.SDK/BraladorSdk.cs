// Stand-in for the main Bralador program's SDK (Bralador.SDK), which is not in this repository.
// It holds only the interfaces, the enum and the members that the add-in (Bralador.Addins.OccultationFitting) calls, and the plainest
// contract by which a host creates an add-in and runs it on a light curve (IBraladorAddin).
using System;
using System.Windows.Forms;
using Bralador.Model.Numerical;

namespace Bralador.SDK
{
	/// <summary>How the host lets the occultation fit choose its edge model.</summary>
	public enum TotaModelSelection
	{
		Automatic,
		Physical
	}

	/// <summary>The host's own settings and services that the add-in reads or changes.</summary>
	public interface IBraladorHost3
	{
		string OwcApiKey { get; }

		/// <summary>Shows the host's settings for the add-in as a modal dialog.</summary>
		void ShowTotaSettings();

		string TotaAutoSelectCamera { get; }
		void SetTotaAutoSelectCamera(string camera);

		TotaModelSelection TotaModelSelection { get; }
		bool TotaSaveSubmittedFiles { get; }

		string IotaHubUrl { get; }
		string IotaHubApiKey { get; }
		void SetIotaHubApiKey(string apiKey, string keyId, string expiresAt, string email, string displayName, string endpoint);
	}

	/// <summary>Keeps one add-in's settings as a single string.</summary>
	public interface ISettingsStorageProvider
	{
		string ReadSettings();
		void WriteSettings(string settings);
	}

	/// <summary>Lets an add-in read the settings another add-in has stored, by that add-in's name.</summary>
	public interface IAddinSettingsReader
	{
		string ReadAddinSettings(string addinName);
	}

	/// <summary>The light curve the host has loaded.</summary>
	public interface ILightCurveDataProvider
	{
		string FileName { get; }

		FluxPoint[] GetOccultedStarFluxPoints(out int objectIndex);
		LightCurveProcessing GetLightCurveProcessing();
		FluxPoint[] GetObjectFluxPoints(int objectIndex);
		FluxPoint[] GetObjectBackgroundPoints(int objectIndex);
		string[] GetObjectNames();

		/// <summary>The time of a (fractional) frame; DateTime.MinValue when the frame has no time.</summary>
		DateTime GetTimeForFrame(double frameNo);

		ApertureReading[] GetApertureReadings(int objectIndex, int fromFrame, int toFrame);
		ApertureFluxReading[] GetApertureFluxes(int objectIndex, int fromFrame, int toFrame, double[] radii);
		FixedBrightPixel[] GetFixedBrightPixels(int objectIndex, int fromFrame, int toFrame);

		bool HasEmbeddedTimeStamps { get; }
		bool HasReliableTimeBase { get; }
		int NumberOfMeasuredComparisonObjects { get; }
		string VideoCameraName { get; }
		string VideoSystem { get; }

		bool SaveLightCurveImage(string fileName);
		bool SaveLightCurveSubset(string fileName, int fromFrame, int toFrame);
		bool SaveLightCurveCsv(string fileName);

		bool ShowZeroLevel { get; }
		void SetShowZeroLevel(bool show);

		bool TryGetInstrumentalDelay(string camera, int integration, double frameNo, out double delaySeconds);

		/// <summary>The cameras TryGetInstrumentalDelay knows, for the fit's camera choice; null for none.</summary>
		string[] GetInstrumentalDelayCameras();
	}

	/// <summary>
	/// Implemented by a light curve that the host can reprocess: the add-in hands in the binning and
	/// normalisation it wants (the fields of LightCurveProcessing), and the host's points follow them.
	/// </summary>
	public interface ILightCurveReprocessing
	{
		void Reprocess(LightCurveProcessing wanted);
	}

	/// <summary>
	/// An add-in as the host creates it (through its public parameterless constructor) and runs on the
	/// light curve it has loaded.
	/// </summary>
	public interface IBraladorAddin
	{
		string DisplayName { get; }

		/// <summary>Runs the add-in on the light curve; returns once its window is shown.</summary>
		void Run(IWin32Window owner, IBraladorHost3 host, ISettingsStorageProvider settings, ILightCurveDataProvider lightCurve);

		/// <summary>Raised with the frame number when the user clicks a frame in the add-in.</summary>
		event Action<int> FrameClicked;

		/// <summary>The host's selected frame, or null for none.</summary>
		void SetSelectedFrame(int? frameNo);
	}
}
