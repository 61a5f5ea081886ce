/*
 * Exercises TotaReportJson on a report built by Report(). The tests cover the JSON round trip,
 * lists left out of the JSON, and pairing the report's events with a fit's events. They also cover
 * ticking the events a report already holds, matching a saved equipment configuration, the
 * conditions token mapping and the splitting of star names. The last test checks automatic
 * reviewer notes kept apart from the observer's. Each test builds a fresh report, so one test's
 * changes never reach another.
 */
namespace Bralador.Tests.Reporting
{
    using System;
    using System.Collections.Generic;
    using Bralador.Model.Helpers;
    using Xunit;

    public class TotaReportJsonTests
    {
        /// <summary>
        /// The added ticks are 0.1234567 s, so equality after a round trip proves that full tick
        /// precision survives, not only whole seconds or milliseconds.
        /// </summary>
        private static readonly DateTime D = new DateTime(2024, 3, 14, 11, 45, 20, DateTimeKind.Utc).AddTicks(1234567);

        /// <summary>
        /// Two events: the first on the main star with an SNR, and the second 40 s later on the
        /// second star with none. The double-star entry ties events 1 and 2 and holds a magnitude
        /// hint, so nested lists are written and read too.
        /// </summary>
        private static TotaReport Report()
        {
            var report = new TotaReport { EventDate = D.Date, AsteroidNumber = 1038, AsteroidName = "Tuckia", StarCatalogue = "TYC", StarNumber = "0624-00519-1", Positive = true };
            report.ObserverNames.Add("Example, P.");
            report.Events.Add(new TotaReportEvent { DTimeUtc = D, RTimeUtc = D.AddSeconds(3.5), DErrorSeconds = 0.021, RErrorSeconds = 0.034, Snr = 7.2 });
            report.Events.Add(new TotaReportEvent { DTimeUtc = D.AddSeconds(40), RTimeUtc = D.AddSeconds(41), DErrorSeconds = 0.05, RErrorSeconds = 0.05, SecondStar = true });
            report.TimingCorrections = new TotaReportTimingCorrections { OffsetSeconds = -0.5, ExtraErrorMs = 40 };
            report.DoubleStars.Add(new TotaReportDoubleStar { EventA = 1, EventB = 2, Arrangement = TotaReportDoubleStar.ARRANGEMENT_SEPARATE });
            report.DoubleStars[0].MagnitudeHints.Add(new TotaReportMagnitudeHint { Band = "V", MagA = 10.5, MagB = 11.0 });
            return report;
        }

        [Fact]
        public void AWrittenReportReadsBackAsItWas()
        {
            TotaReport read = TotaReportJson.Read(TotaReportJson.Write(Report()));

            // Both the value and the Utc kind must survive, since a Local or Unspecified kind
            // would compare equal in value but shift on conversion.
            Assert.Equal(D, read.Events[0].DTimeUtc);
            Assert.Equal(DateTimeKind.Utc, read.Events[0].DTimeUtc.Kind);
            Assert.Equal(D.Date, read.EventDate);
            Assert.Equal(7.2, read.Events[0].Snr);
            // An SNR never set and a longitude never set both read back as null rather than zero.
            Assert.Null(read.Events[1].Snr);
            Assert.True(read.Events[1].SecondStar);
            Assert.Equal(1038, read.AsteroidNumber);
            Assert.Null(read.Longitude);
            Assert.Equal(new[] { "Example, P." }, read.ObserverNames);
            Assert.Equal(-0.5, read.TimingCorrections.OffsetSeconds);
            Assert.Equal(11.0, read.DoubleStars[0].MagnitudeHints[0].MagB);
            Assert.True(read.Positive);
        }

        [Fact]
        public void AReportWithoutItsListsReadsWithEmptyOnes()
        {
            // JSON that leaves out the lists still yields empty, non-null lists. Malformed JSON
            // surfaces as a SerializationException rather than as a partial report.
            TotaReport read = TotaReportJson.Read("{\"Positive\":false,\"AsteroidName\":\"Tuckia\"}");
            Assert.Empty(read.Events);
            Assert.Empty(read.ObserverNames);
            Assert.Empty(read.DoubleStars);
            Assert.Throws<System.Runtime.Serialization.SerializationException>(() => TotaReportJson.Read("[1,2"));
        }

        [Fact]
        public void TheFitIsComparedEventByEventWithTheNearestOfTheSameStar()
        {
            // The fit is listed in reverse order, so pairing must go by star and by nearest time,
            // not by position.
            var fitted = new List<TotaReportEvent>
            {
                new TotaReportEvent { DTimeUtc = D.AddSeconds(40.2), RTimeUtc = D.AddSeconds(41), DErrorSeconds = 0.05, RErrorSeconds = 0.05, SecondStar = true },
                new TotaReportEvent { DTimeUtc = D.AddMilliseconds(0.3), RTimeUtc = D.AddSeconds(3.5), DErrorSeconds = 0.021, RErrorSeconds = 0.040, Snr = 7.2 }
            };
            List<TotaReportEventCheck> checks = TotaReportJson.CheckAgainstFit(Report(), fitted, 10);

            // The first report event pairs with fitted[1]. Its D is 0.3 ms later and still counts
            // as unchanged, while an R error of 0.040 s against 0.034 s counts as changed.
            Assert.Same(fitted[1], checks[0].Fitted);
            Assert.False(checks[0].DTimeChanged);
            Assert.True(checks[0].RErrorChanged);
            Assert.True(checks[0].Changed);
            Assert.Same(fitted[0], checks[1].Fitted);
            // The second-star event pairs with the fitted event 0.2 s later, which counts as a D
            // change. Both SNRs are null, so the SNR is unchanged.
            Assert.True(checks[1].DTimeChanged);
            Assert.False(checks[1].SnrChanged);

            // A fit event 11 s after the first D lies outside the 10 s window, so that report
            // event is left without a match.
            Assert.Null(TotaReportJson.CheckAgainstFit(Report(), new List<TotaReportEvent> { new TotaReportEvent { DTimeUtc = D.AddSeconds(11) } }, 10)[0].Fitted);
        }

        [Fact]
        public void TheEarlierReportTicksTheEventsItReported()
        {
            // With the 10 s window, −30 s is too far and 0.4 s matches the first event. The null
            // entry stays unticked, and 39 s is within 1 s of the event at 40 s.
            var now = new List<DateTime?> { D.AddSeconds(-30), D.AddSeconds(0.4), null, D.AddSeconds(39) };
            Assert.Equal(new[] { false, true, false, true }, TotaReportJson.ReportedEventTicks(Report(), now, 10));

            TotaReport miss = Report();
            miss.Positive = false;
            // A negative report yields null. So does a list where nothing lies within 10 s of any
            // reported event, rather than all false.
            Assert.Null(TotaReportJson.ReportedEventTicks(miss, now, 10));
            Assert.Null(TotaReportJson.ReportedEventTicks(Report(), new List<DateTime?> { D.AddMinutes(5) }, 10));
        }

        [Fact]
        public void AReportMatchesTheConfigurationItWasMadeWith()
        {
            var configuration = new OwEquipmentConfiguration { Aperture = 8, ApertureUnit = 1, TelescopeType = 1, Timing = 0, NearestTown = "Dunedin", IsPermanentSite = true, Longitude = 170.5, Latitude = -45.9 };
            // The configuration's aperture of 8 in unit 1 is taken to match 20.3 cm, consistent
            // with 8 × 2.54 = 20.32. The site "dunedin " matches despite its case and trailing
            // space.
            var report = new TotaReport { ApertureCm = 20.3, TelescopeType = TotaReportJson.TelescopeTypeToken(1), TimingSource = TotaReportJson.TimingSourceToken(0), SiteLocation = "dunedin ", Longitude = 170.5, Latitude = -45.9 };
            Assert.True(TotaReportJson.MatchesConfiguration(report, configuration));

            // Moving the latitude by 0.1 degree is enough to break the match.
            report.Latitude = -45.8;
            Assert.False(TotaReportJson.MatchesConfiguration(report, configuration));
        }

        [Fact]
        public void TheObserversChoicesGoAsTokensAndComeBack()
        {
            // Each display text maps to a token and back. An unknown token gives null, and so does
            // a datum index of −1.
            Assert.Equal("ThinCloud", TotaReportJson.TransparencyToken("Thin cloud < 2"));
            Assert.Equal("Thin cloud < 2", TotaReportJson.TransparencyItem("ThinCloud"));
            Assert.Equal("Slight flickering", TotaReportJson.StabilityItem(TotaReportJson.StabilityToken("Slight flickering")));
            Assert.Null(TotaReportJson.StabilityItem("Wobbly"));
            Assert.Null(TotaReportJson.DatumToken(-1));

            string catalogue, number;
            // A star name splits at a space, or where the catalogue letters meet the digits when
            // there is no space.
            TotaReportJson.SplitStar("UCAC4 493-051210", out catalogue, out number);
            Assert.Equal(new[] { "UCAC4", "493-051210" }, new[] { catalogue, number });
            TotaReportJson.SplitStar("HIP12345", out catalogue, out number);
            Assert.Equal(new[] { "HIP", "12345" }, new[] { catalogue, number });
        }

        [Fact]
        public void TotasNotesToTheReviewerAreKeptApartFromTheObservers()
        {
            // Duplicate notes are dropped. The note is appended after a CRLF with
            // AUTO_NOTE_PREFIX, so ObserversReviewerComments can strip it again.
            string combined = TotaReportJson.WithAutoReviewerNotes("Seeing poor.", new[] { "Event 1 is Possible.", "Event 1 is Possible." });
            Assert.Equal("Seeing poor.\r\n" + TotaReportJson.AUTO_NOTE_PREFIX + "Event 1 is Possible.", combined);
            Assert.Equal("Seeing poor.", TotaReportJson.ObserversReviewerComments(combined));
            // Adding a note that is already present leaves the text unchanged, so the notes can be
            // reapplied on each submission.
            Assert.Equal(combined, TotaReportJson.WithAutoReviewerNotes(combined, new[] { "Event 1 is Possible." }));
        }
    }
}
