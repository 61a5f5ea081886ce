/*
 * Tests OccultWatcherCloud's queries against the OwcFixture server with a fixed key. It covers the
 * observer's own past events, searches for an asteroid's events around a date, an event's
 * prediction read back as an Occelmnt document, and reporting a station's observation.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.Linq;
    using Bralador.Model.Helpers;
    using Xunit;

    public class OccultWatcherCloudTests : IClassFixture<OwcFixture>
    {
        private const string KEY = "OWC-TEST-KEY";

        public OccultWatcherCloudTests(OwcFixture owc)
        {
            // the setting is read on every call, so each class's stand-in is the one asked
            Environment.SetEnvironmentVariable(OccultWatcherCloud.URL_SETTING, owc.Url);
        }

        [Fact]
        public void MyEventsAreThePastMonthsEventsOfMyStations()
        {
            // FindMyEvents is filtered to events before now and sorted newest first. The single
            // event left lists both of the observer's stations, comma-separated.
            OwcEvent[] mine = OccultWatcherCloud.NewestFirst(OccultWatcherCloud.PastOnly(OccultWatcherCloud.FindMyEvents(14, KEY), DateTime.UtcNow));

            Assert.Equal(new[] { "OWC-72-1" }, mine.Select(e => e.Id));
            Assert.Equal("Dunedin fixed, Dunedin mobile", mine[0].MyStationNames);
        }

        [Fact]
        public void ASearchFindsTheAsteroidsEventsAroundTheDateTheClosestFirst()
        {
            // With a span of 2 the closest event comes first; true in the fourth argument keeps
            // only one of them, and a date out of range finds none.
            OwcEvent[] all = OccultWatcherCloud.FindEvents(1038, new DateTime(2024, 3, 15), 2, false, KEY);
            Assert.Equal(new[] { "OWC-1038-2", "OWC-1038-1" }, all.Select(e => e.Id));
            Assert.Equal(new[] { "OWC-1038-1" }, OccultWatcherCloud.FindEvents(1038, new DateTime(2024, 3, 15), 2, true, KEY).Select(e => e.Id));
            Assert.Empty(OccultWatcherCloud.FindEvents(1038, new DateTime(2024, 3, 20), 2, false, KEY));
        }

        [Fact]
        public void TheEventsPredictionIsReadAsItsOccelmnt()
        {
            // A span of 0 on the event's own day must match exactly one event.
            OwcEvent ev = OccultWatcherCloud.FindEvents(1038, new DateTime(2024, 3, 14), 0, true, KEY).Single();
            OccelmntPrediction prediction;
            string error;

            Assert.True(OccelmntPrediction.TryParse(OccultWatcherCloud.GetEventPrediction(ev, KEY), out prediction, out error), error);
            Assert.Equal(ev.EventTimeUtc.Value, prediction.EventTimeUtc, TimeSpan.FromSeconds(1));
            // The prediction's time and maximum duration must agree with the listed event's, to
            // one second.
            Assert.Equal(ev.MaxDuration.Value, prediction.MaxDurationSec, 1);
        }

        [Fact]
        public void AReportedObservationIsTheStationsReportFromThenOn()
        {
            var report = new OwcObservationReport { EventId = "OWC-72-1", StationNo = 2, Positive = true, DurationSeconds = 1.234 };
            // A null return means the report was taken. The station's stored report then decodes
            // to REPORT_POSITIVE and keeps the duration to two decimals, so 1.234 becomes 1.23.
            Assert.Null(OccultWatcherCloud.ReportObservation(report, KEY));
            OwcMyStation station = OccultWatcherCloud.FindMyStations("OWC-72-1", KEY).Single(s => s.StationNo == 2);
            Assert.Equal(OccultWatcherCloud.REPORT_POSITIVE, OccultWatcherCloud.ReportCodeOf(station.Report));
            Assert.Equal("4;1.23", station.Report);
        }
    }
}
