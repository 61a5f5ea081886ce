/*
 * Checks how an occultation's asteroid, star, date and observer are read from file names and
 * paths. LcFileNameInfo parses a light-curve name, and VideoPathInfo parses a video path.
 * OccultationEventIdentity.Find combines optional object text with both paths and records which
 * source supplied each best value.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using Bralador.Model.Helpers;
    using Xunit;

    public class EventIdentityTests
    {
        [Fact]
        public void AReportsFileNameTellsTheEventTheResultAndTheObserver()
        {
            // Date, asteroid number, name and the star's catalogue and number are joined by
            // underscores, with the star's underscore read as a space. A plus sign then introduces
            // the observer and marks a positive; a hyphen instead does not.
            LcFileNameInfo name = LcFileNameInfo.Parse(@"C:\Obs\20240314_1038_Tuckia_TYC_0624-00519-1+Example.lc");

            Assert.True(name.Matched);
            Assert.Equal(new DateTime(2024, 3, 14), name.Date);
            Assert.Equal("1038", name.Names.AsteroidNumber);
            Assert.Equal("Tuckia", name.Names.AsteroidName);
            Assert.Equal("TYC 0624-00519-1", name.Names.StarName);
            Assert.True(name.IsPositive);
            Assert.Equal("Example", name.Observer);
            Assert.False(LcFileNameInfo.Parse("20240314_Tuckia-Example.lc").IsPositive);
            Assert.False(LcFileNameInfo.Parse("capture 2024.lc").Matched);
        }

        [Fact]
        public void TheFileNamesObjectComesBeforeThePathsAndTheFoldersDateBeforeTheVideos()
        {
            // With no object text, the asteroid comes from the light-curve folder's name. The date
            // comes from that folder too and wins over the video folder's date, which is still
            // parsed along with the local time.
            OccultationEventIdentity identity = OccultationEventIdentity.Find(null,
                "/data/2024-03-15 (1038) Tuckia/curve.lc", "/video/2024-03-14/21-05-33 capture.avi");

            Assert.Equal("1038", identity.BestAsteroidNumber);
            Assert.Equal("Tuckia", identity.BestAsteroidName);
            Assert.Equal(EventIdentitySource.LightCurveFolderPath, identity.AsteroidSource);
            Assert.Equal(EventIdentitySource.LightCurveFolder, identity.DateSource);
            Assert.Equal(new DateTime(2024, 3, 15), identity.EventDate);
            Assert.False(identity.FromLcPath.DateFromFileName);
            Assert.Equal(new DateTime(2024, 3, 14), identity.FromVideoPath.Date);
            Assert.Equal(new TimeSpan(21, 5, 33), identity.FromVideoPath.LocalTime);

            // Video names may be a compact date and time; the asteroid number comes from the
            // parent folder.
            VideoPathInfo video = VideoPathInfo.Parse("/video/72_Feronia/20241211_142205.ser");
            Assert.True(video.DateFromFileName);
            Assert.Equal(new TimeSpan(14, 22, 5), video.LocalTime);
            Assert.Equal("72", video.Names.AsteroidNumber);

            // When object text is given, the asteroid and star are read from it. Neither path
            // carries a date, so EventDate stays null.
            identity = OccultationEventIdentity.Find("(72) Feronia occults TYC 1868-01187-1", "/data/curve.lc", null);
            Assert.Equal(EventIdentitySource.LightCurveFile, identity.AsteroidSource);
            Assert.Equal("TYC 1868-01187-1", identity.BestStarName);
            Assert.Null(identity.EventDate);
        }
    }
}
