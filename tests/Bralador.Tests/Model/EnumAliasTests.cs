namespace Bralador.Tests.Model
{
    using Bralador.Model.Config;
    using Bralador.Model.Numerical;
    using Xunit;

    /// <summary>
    /// The add-in reads the library's values under the names of another version of the code:
    /// a value set under one name must read as the other, keep its order, and show the library's name.
    /// </summary>
    public class EnumAliasTests
    {
        [Fact]
        public void VerdictsSetByTheLibraryReadUnderTheAddinsNames()
        {
            // A dip the fit grades HighConfidence is the add-in's Reliable/Good/HighConfidenceEvent.
            OccultationEventFitResult strong = OccultationEventFit.Locate(LightCurves.Dip(300, 10, 81, 100, 140, 0.2));
            Assert.Equal(OccultationEventVerdict.HighConfidenceEvent, strong.Verdict);
            Assert.Equal(OccultationEventVerdict.Reliable, strong.Verdict);
            Assert.Equal(OccultationEventVerdict.Good, strong.Verdict);
            Assert.Equal("HighConfidence", strong.Verdict.ToString());
            // An unreliable fit is the add-in's None (dropped) and NoDetection, below Marginal/Possible.
            Assert.Equal(OccultationEventVerdict.Unreliable, OccultationEventVerdict.None);
            Assert.Equal(OccultationEventVerdict.NoDetection, OccultationEventVerdict.Noise);
            Assert.True(OccultationEventVerdict.None < OccultationEventVerdict.Possible);
            Assert.True(OccultationEventVerdict.Likely < OccultationEventVerdict.Good);
            Assert.Equal("Unreliable", OccultationEventVerdict.None.ToString());
            Assert.Equal("Marginal", OccultationEventVerdict.ShallowMergedEvent.ToString());

            // The short-event test: the add-in's pass is Marginal or better, Doubtful is not one.
            Assert.Equal(ShortEventTestVerdict.Probable, ShortEventTestVerdict.Passes);
            Assert.Equal(ShortEventTestVerdict.Probable, ShortEventTestVerdict.DefinitelyEvent);
            Assert.Equal(ShortEventTestVerdict.Fail, ShortEventTestVerdict.Fails);
            Assert.True(ShortEventTestVerdict.Possible >= ShortEventTestVerdict.Marginal);
            Assert.False(ShortEventTestVerdict.Doubtful >= ShortEventTestVerdict.Marginal);
            Assert.False(ShortEventTestVerdict.Preliminary >= ShortEventTestVerdict.Marginal);
            Assert.Equal("Probable", ShortEventTestVerdict.EventConfirmed.ToString());
            Assert.Equal("Possible", ShortEventTestVerdict.EventProbable.ToString());
            Assert.Equal("Doubtful", ShortEventTestVerdict.EventPossible.ToString());
            Assert.Equal("Fail", ShortEventTestVerdict.Noise.ToString());
        }

        [Fact]
        public void ArrangementsAndSettingsReadUnderTheAddinsNames()
        {
            // A step at D (the stars back together at R) is the dialog's "together at R".
            Assert.Equal(DoubleStarHint.TogetherAtR, DoubleStarFit.HintOf(DoubleStarPattern.StepAtD));
            Assert.Equal(DoubleStarPattern.TogetherAtR, DoubleStarPattern.StepAtD);
            Assert.Equal(DoubleStarPattern.AtD, DoubleStarPattern.StepAtR);
            Assert.Equal(DoubleStarPattern.AABB, DoubleStarPattern.Separate);
            Assert.Equal(DoubleStarPattern.ABBA, DoubleStarPattern.Nested);
            // No pattern gives Auto, which the confidence test and the dialog read as None.
            Assert.Equal(DoubleStarHint.None, DoubleStarFit.HintOf(DoubleStarPattern.None));
            Assert.Equal("Separate", DoubleStarPattern.TwoDips.ToString());
            Assert.Equal("StepAtR", DoubleStarPattern.OverlappingInverted.ToString());

            // The short-event test's zero background is the flux as given, the add-in's Excess/Both.
            Assert.Equal(default(ShortEventTestBackground), ShortEventTestBackground.Both);
            Assert.Equal(ShortEventTestBackground.Weighted, ShortEventTest.START_BACKGROUND);
            Assert.Equal(ShortEventTestBackground.WeightedRunningMean, ShortEventTest.START_BACKGROUND);
            Assert.Equal(ShortEventTestBackground.Vetoed, ShortEventTestBackground.Veto);
            Assert.Equal(ShortEventTestBackground.None, ShortEventTestBackground.Signal);

            Assert.Equal(EdgeModelChoice.Automatic, EdgeModelChoice.Single);
            Assert.Equal(EdgeModelChoice.Automatic, EdgeModelChoice.UvBrightnessProfile);
            Assert.Equal(EdgeModelChoice.InstantDisappearance, EdgeModelChoice.Instant);
            Assert.Equal(EdgeModelChoice.Physical, EdgeModelChoice.Wood);
            Assert.Equal(OccultationEdgeModel.InstantDisappearance, OccultationEdgeModel.Step);
            Assert.Equal(OccultationEdgeModel.Physical, OccultationEdgeModel.Atmosphere);
            Assert.Equal(GradualFitStatus.EventTooShortToTest, GradualFitStatus.TooShortToFit);
            Assert.Equal("Automatic", EdgeModelChoice.SingleAuto.ToString());
            Assert.Equal("StellarDiameter", OccultationEdgeModel.Box.ToString());
            Assert.Equal("NotSignificant", GradualFitStatus.NotMeaningful.ToString());

            // A readout correction set by the library is reported as TruncatedFrame's "ReadoutCorrection".
            var processing = new LightCurveProcessing { RollingCorrections = BraladorConfig.RollingShutterCorrections.TruncatedFrame, ReadoutTimeMs = 20 };
            Assert.Equal(20, processing.ReadoutErrorMs);
            Assert.Equal("ReadoutCorrection", processing.RollingCorrections.ToString());
            Assert.Equal("FrameCenter", BraladorConfig.RollingShutterCorrections.FrameCenterAcquisitionDelayAndReadout.ToString());
        }
    }
}
