/*
 * Collects what is reported before a light curve is analysed: dropped frames, a frame-times note,
 * any detected integration, a cloud check and a suggested normalisation. Detect fills these in
 * order. When integration is found, it bins the target so the event can be located on whole
 * exposures. It then checks the event window in other stars and, only if the event looks like
 * cloud, picks the best-ranked normalisation from stars binned the same way.
 */
using System.Collections.Generic;
using System.Linq;

namespace Bralador.Model.Numerical
{
	/// <summary>
	/// What was found about a light curve before it is analysed: integration,
	/// dropped frames, cloud and a recommended normalisation.
	/// </summary>
	public class LightCurvePreparation
	{
		public IntegrationDetectionResult Integration;
		public int BinningFirstFrame;
		public int[] BinStartFrames;
		public CloudCheckResult Clouds;
		public NormalisationOption Normalisation;
		public DroppedFrameReport DroppedFrames;
		public string FrameTimesNote;

		/// <summary>
		/// Only a detected integration or a chosen normalisation counts as a recommendation;
		/// dropped frames, clouds and notes alone do not.
		/// </summary>
		public bool IsRecommended
		{
			get { return Integration != null || Normalisation != null; }
		}

		public bool HasSomethingToSay
		{
			get { return IsRecommended || DroppedFrames != null || Clouds != null || FrameTimesNote != null; }
		}

		public static LightCurvePreparation Detect(FluxPoint[] target,
			IList<OtherStar> others, LightCurveProcessing processing, bool integrationPossible)
		{
			LightCurvePreparation result = new LightCurvePreparation();

			result.DroppedFrames = DroppedFrameDetector.Find(processing, integrationPossible);

			result.FrameTimesNote = string.IsNullOrEmpty(processing.FrameTimesNote) ? null : processing.FrameTimesNote;

			IntegratedFluxSeries binnedForDetection = null;

			// Usable stars, which are steady with at least 100 valid points, serve for integration
			// detection and normalisation. Concurrent stars need only 30 valid points and serve
			// the cloud check.
			var usable = others.Where(s => s.Points != null && LightCurveNormalisation.IsUsable(s.Points)).ToList();
			var concurrent = others.Where(s => s.Points != null && LightCurveNormalisation.CanBeChecked(s.Points)).ToList();

			// Integration is looked for only on unbinned data, and only when the caller allows it.
			if (!processing.IsBinned && integrationPossible)
			{
				IntegrationDetectionResult integration = IntegrationDetector.Detect(target,
					usable.Select(s => s.Points).ToList());
				if (integration.IsIntegrated)
				{
					int firstFrameNo = target[0].FrameNo;

					result.Integration = integration;
					// Irregular exposures are binned from the detected start frames. Regular ones
					// are binned from the first target frame shifted by the phase difference
					// reduced modulo the interval.
					if (integration.HasIrregularExposures)
					{
						result.BinStartFrames = integration.ExposureStartFrames;
						result.BinningFirstFrame = integration.ExposureStartFrames[0];
						binnedForDetection = IntegratedFluxSeries.BinAsLightCurve(target,
							integration.Interval, result.BinStartFrames);
					}
					else
					{
						result.BinningFirstFrame =
							firstFrameNo + IntegrationDetector.PositiveModulo(
								integration.Phase - firstFrameNo, integration.Interval);
						binnedForDetection = IntegratedFluxSeries.BinAsLightCurve(target,
							integration.Interval, result.BinningFirstFrame);
					}
				}
			}

			// A curve that is already normalised is neither checked for cloud nor given a
			// normalisation.
			var frameForFrame = processing.IsNormalised;

			if (!frameForFrame && concurrent.Count > 0)
			{
				FluxPoint[] lookingReferTo = binnedForDetection != null
					? binnedForDetection.Exposures : target;

				var fit = OccultationEventFit.Locate(lookingReferTo, FluxStatistic.Median, null, false);
				if (fit.Success)
				{
					// The fit's ingress and egress refer to binned exposures, so they are widened
					// to the first and last original frames of those exposures.
					int fromFrame = binnedForDetection != null
						? (int)binnedForDetection.FirstFrameOf(fit.IngressFrameNo)
						: fit.IngressFrameNo;
					int toFrame = binnedForDetection != null
						? (int)binnedForDetection.LastFrameOf(fit.EgressFrameNo)
						: fit.EgressFrameNo;

					// The event window is given in the original frames, so the
					// unbinned light curves are checked
					CloudCheckResult clouds = LightCurveNormalisation.CheckEventInOtherStars(target, concurrent, fromFrame, toFrame);
					if (clouds.LooksLikeCloud)
					{
						result.Clouds = clouds;

						if (usable.Count > 0)
						{
							// Comparison stars are binned with the same interval and start frames
							// as the target, because Normalise pairs points by index.
							var continuations = binnedForDetection == null
								? usable
								: usable.Select(c => new OtherStar
								{
									ObjectIndex = c.ObjectIndex,
									Name = c.Name,
									Points = result.BinStartFrames != null
										? IntegratedFluxSeries.BinAsLightCurve(c.Points,
											binnedForDetection.Interval, result.BinStartFrames).Exposures
										: IntegratedFluxSeries.BinAsLightCurve(c.Points,
											binnedForDetection.Interval, result.BinningFirstFrame).Exposures
								}).ToList();

							// Options arrive ranked by fit success and then Wander, so this takes
							// the best successful one; Normalisation stays null if no fit
							// succeeds.
							result.Normalisation = LightCurveNormalisation
								.EvaluateOptions(lookingReferTo, continuations,
									binnedForDetection != null || processing.IsBinned)
								.FirstOrDefault(o => o.FitSuccess);
						}
					}
				}
			}

			return result;
		}
	}
}
