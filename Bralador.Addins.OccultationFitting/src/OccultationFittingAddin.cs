using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Bralador.Model.Numerical;
using Bralador.SDK;

[assembly: InternalsVisibleTo("Bralador.Tests")]

namespace Bralador.Addins.OccultationFitting
{
	/// <summary>
	/// The add-in as the host creates it: it looks at the light curve first (integration, clouds,
	/// dropped frames), asks about what it finds, and then opens the fit window on it.
	/// </summary>
	public class OccultationFittingAddin : IBraladorAddin
	{
		private frmOccultationFit m_Form;

		public string DisplayName
		{
			get { return "Analysis and Reporting"; }
		}

		public event Action<int> FrameClicked;

		public void Run(IWin32Window owner, IBraladorHost3 host, ISettingsStorageProvider settings, ILightCurveDataProvider lightCurve)
		{
			// One fit window at a time; running again brings it forward.
			if (m_Form != null && !m_Form.IsDisposed)
			{
				m_Form.Activate();
				return;
			}

			if (!Prepare(owner, lightCurve))
				return;

			m_Form = new frmOccultationFit(host, settings, lightCurve);
			m_Form.FrameClicked += frameNo =>
			{
				if (FrameClicked != null)
					FrameClicked(frameNo);
			};
			m_Form.Show(owner);
		}

		public void SetSelectedFrame(int? frameNo)
		{
			if (m_Form != null && !m_Form.IsDisposed)
				m_Form.SetSelectedFrame(frameNo);
		}

		/// <summary>The fit window, while it is open.</summary>
		internal frmOccultationFit FitWindow
		{
			get { return m_Form != null && !m_Form.IsDisposed ? m_Form : null; }
		}

		/// <summary>
		/// What LightCurvePreparation finds is asked about before anything is fitted. False when
		/// there is nothing to fit or the user cancelled; Apply hands the recommended binning and
		/// normalisation to the host, which reprocesses its light curve.
		/// </summary>
		internal static bool Prepare(IWin32Window owner, ILightCurveDataProvider lightCurve)
		{
			int targetIndex;
			FluxPoint[] target = lightCurve.GetOccultedStarFluxPoints(out targetIndex);
			if (target == null || target.Length == 0)
			{
				MessageBox.Show(owner, "The light curve has no measurements of the occulted star to fit.", "Bralador - Analysis and Reporting",
					MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;
			}

			LightCurveProcessing processing = lightCurve.GetLightCurveProcessing() ?? new LightCurveProcessing();
			string[] names = lightCurve.GetObjectNames() ?? new string[0];
			List<OtherStar> others = Enumerable.Range(0, names.Length)
				.Where(i => i != targetIndex)
				.Select(i => new OtherStar { ObjectIndex = i, Name = names[i], Points = lightCurve.GetObjectFluxPoints(i) })
				.Where(s => s.Points != null && s.Points.Length > 0)
				.ToList();

			LightCurvePreparation preparation = LightCurvePreparation.Detect(target, others, processing,
				frmOccultationFit.IsAnalogueVideoSystem(lightCurve.VideoSystem));
			if (!preparation.HasSomethingToSay)
				return true;

			switch (frmDataPreparation.Ask(owner, preparation))
			{
				case DataPreparationChoice.Cancel:
					return false;
				case DataPreparationChoice.Apply:
					var reprocessing = lightCurve as ILightCurveReprocessing;
					if (preparation.IsRecommended && reprocessing != null)
						reprocessing.Reprocess(Wanted(processing, preparation));
					return true;
				default:
					return true;
			}
		}

		/// <summary>The light curve's processing with the recommended binning and normalisation.</summary>
		private static LightCurveProcessing Wanted(LightCurveProcessing current, LightCurvePreparation preparation)
		{
			var wanted = new LightCurveProcessing
			{
				Binning = current.Binning,
				FirstBinStartFrame = current.FirstBinStartFrame,
				BinStartFrames = current.BinStartFrames,
				NormalisationObjectIndex = current.NormalisationObjectIndex,
				NormalisationMethod = current.NormalisationMethod
			};
			if (preparation.Integration != null)
			{
				wanted.Binning = preparation.Integration.Interval;
				wanted.FirstBinStartFrame = preparation.BinningFirstFrame;
				wanted.BinStartFrames = preparation.BinStartFrames;
			}
			if (preparation.Normalisation != null)
			{
				wanted.NormalisationObjectIndex = preparation.Normalisation.Star.ObjectIndex;
				wanted.NormalisationMethod = preparation.Normalisation.Method;
			}
			return wanted;
		}
	}
}
