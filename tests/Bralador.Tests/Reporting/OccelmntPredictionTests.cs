/*
 * Tests reading an occultation prediction from Occelmnt-style XML events, which Event builds from
 * a time, shadow fields, a star line and an id. OccelmntPrediction.TryParse reads a document's
 * first event and gives a reason when it can't. The parsed prediction then yields the span the
 * shadow is on the Earth and the time at a site. OccelmntEvents splits documents into events,
 * drops near-duplicates and converts one into a listed event.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.Globalization;
    using Bralador.Model.Helpers;
    using Xunit;

    public class OccelmntPredictionTests
    {
        private static readonly DateTime EVENT = new DateTime(2024, 3, 14, 11, 45, 20, DateTimeKind.Utc);

        internal static string Event(DateTime time, string shadow, string star = "TYC 0624-00519-1,9.1215,8.5523,,11.2,,0.12", string id = "E-1")
        {
            // Year, month and day are followed by the hour as a decimal to seven places, then the
            // shadow fields, all in invariant culture.
            return string.Format(CultureInfo.InvariantCulture,
                "<Event>\r\n<Elements>Occult,{0},{1},{2},{3:0.0000000},{4}</Elements>\r\n<Star>{5}</Star>\r\n<Object>1038,Tuckia,15.1,38.2,2.118</Object>\r\n<Errors>2.5,0</Errors>\r\n<ID>{6}</ID>\r\n</Event>",
                time.Year, time.Month, time.Day, time.TimeOfDay.TotalHours, shadow, star, id);
        }

        private static OccelmntPrediction Parse(string text)
        {
            OccelmntPrediction prediction;
            string error;
            Assert.True(OccelmntPrediction.TryParse(text, out prediction, out error), error);
            return prediction;
        }

        [Fact]
        public void ADocumentsFirstEventIsRead()
        {
            OccelmntPrediction p = Parse(OccelmntEvents.ToDocument(new[] { Event(EVENT, "0.051,0.612,-0.3990,0.2210"), Event(EVENT.AddDays(1), "0,0,1,0") }));

            Assert.Equal(EVENT, p.EventTimeUtc, TimeSpan.FromMilliseconds(1));
            Assert.Equal("1038", p.AsteroidNumber);
            Assert.Equal("TYC 0624-00519-1", p.StarName);
            // The star line leaves the B magnitude empty, so it reads as null while V is 11.2.
            Assert.Null(p.StarMagB);
            Assert.Equal(11.2, p.StarMagV);
            // The shadow moves sqrt(0.399² + 0.221²) ≈ 0.4561 Earth radii per hour, and 0.4561 ×
            // 6378 km / 3600 ≈ 0.808 km/s.
            Assert.Equal(0.8081, p.ShadowSpeedKmPerSec, 4);
            // The maximum duration is the Object line's 38.2 divided by that speed, about 47.3 s.
            Assert.Equal(38.2 / 0.80811, p.MaxDurationSec, 1);
            Assert.True(p.HasErrors);
        }

        [Theory]
        [InlineData("<Event><Star>TYC 1-2-3</Star></Event>", "<Elements>")]
        [InlineData("<Event><Elements>Occult,2024,13,14,11.5,0,0,1,0</Elements></Event>", "date")]
        [InlineData("<Event><Elements>Occult,2024,3,14,11.5,0,x,1,0</Elements></Event>", "isn't a number")]
        public void AnUnreadablePredictionSaysWhy(string text, string reason)
        {
            OccelmntPrediction prediction;
            string error;
            Assert.False(OccelmntPrediction.TryParse(text, out prediction, out error));
            Assert.Contains(reason, error);
        }

        [Fact]
        public void TheShadowIsOnTheEarthWhileItsAxisCrossesTheDisk()
        {
            DateTime from, to;
            Parse(Event(EVENT, "0,0,0.5,0").Replace("38.2", "0")).GetShadowOnEarth(out from, out to);
            // one Earth radius each side at half a radius an hour
            Assert.Equal(EVENT.AddHours(-2), from, TimeSpan.FromSeconds(1));
            Assert.Equal(EVENT.AddHours(2), to, TimeSpan.FromSeconds(1));

            // Starting 1.5 radii off the axis and moving only along x, the shadow never crosses
            // the disk, so both times come out equal.
            Parse(Event(EVENT, "0,1.5,0.5,0")).GetShadowOnEarth(out from, out to);
            Assert.Equal(from, to);
        }

        [Fact]
        public void TheTimeAtASiteUnderTheShadowsAxisIsItsClosestApproach()
        {
            // the star overhead on the equator at the event: the site is at the origin of the fundamental plane
            double longitude = 6 * 15 - OccelmntPrediction.GreenwichSiderealDegrees(EVENT);
            OccelmntPrediction p = Parse(Event(EVENT, "0,0,0.5,0.1", "HIP 1,6,0,,9.0"));
            Assert.Equal(EVENT, p.TimeAtSiteUtc(longitude, 0, 0).Value, TimeSpan.FromSeconds(1));

            // the axis a quarter of a radius short of it: the site, turning with the Earth, is reached later
            OccelmntPrediction later = Parse(Event(EVENT, "-0.25,0,0.5,0", "HIP 1,6,0,,9.0"));
            double minutes = (later.TimeAtSiteUtc(longitude, 0, 0).Value - EVENT).TotalMinutes;
            // The site turns about 0.2625 radii per hour the same way, so closing 0.25 radius
            // takes 0.25/(0.5 − 0.2625) h ≈ 63 min, within 2 min.
            Assert.InRange(minutes, 30 * 0.5 / (0.5 - 0.2625) - 2, 30 * 0.5 / (0.5 - 0.2625) + 2);

            // A star line without coordinates gives no site time.
            Assert.Null(Parse(Event(EVENT, "0,0,0.5,0", "HIP 1")).TimeAtSiteUtc(longitude, 0, 0));
        }

        [Fact]
        public void AnEventFoundFromTwoDaysElementsIsKeptOnce()
        {
            int duplicates;
            // The second event, 20 s after the first, counts as its duplicate, while the third,
            // five hours later, is kept.
            var events = OccelmntEvents.WithoutDuplicates(OccelmntEvents.Split(OccelmntEvents.ToDocument(new[]
            {
                Event(EVENT, "0,0,0.5,0"), Event(EVENT.AddSeconds(20), "0,0,0.5,0", id: "E-2"), Event(EVENT.AddHours(5), "0,0,0.5,0", id: "E-3")
            })), out duplicates);

            Assert.Equal(1, duplicates);
            Assert.Equal(2, events.Count);
            // The listed event keeps the prediction's time and id and is flagged as coming from
            // Occult.
            OwcEvent listed = OccelmntEvents.ToListedEvent(Parse(events[1]));
            Assert.Equal(EVENT.AddHours(5), listed.EventTimeUtc.Value, TimeSpan.FromSeconds(1));
            Assert.True(listed.IsFromOccult);
            Assert.Equal("E-3", listed.Id);
        }
    }
}
