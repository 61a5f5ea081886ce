/*
 * Tests the rules the submission builds on, mostly one static or private method at a time. They
 * check the setup needed before reporting and the reading and writing of angles. They also check
 * the timing corrections listed for each rolling-shutter choice and the mapping of a hub
 * observation to an OccRep-style status. The last two tests cover which events the wizard ticks at
 * first and how OccRep's status sets the label, the OK button and the reason a report can't be
 * sent. Private members are reached by reflection, so renaming them breaks these tests without a
 * compile error.
 */
namespace Bralador.Tests.Submission
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Windows.Forms;

	using Bralador.Addins.OccultationFitting.Reporting;
	using Bralador.Model.Config;
	using Bralador.Model.Helpers;
	using Bralador.Model.Numerical;
	using BraladorHost;
	using Xunit;

	/// <summary>The rules the report's jobs rest on.</summary>
	public class SubmissionRuleTests
	{
		private static T Call<T>(Type type, string method, params object[] arguments)
		{
			// Only non-public static methods are found. A wrong name gives a
			// NullReferenceException, and a wrong signature fails at Invoke.
			return (T)type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, arguments);
		}

		[Fact]
		public void ReportingNeedsAHostWithAKeyAndTheHubOnlyWhereTheHostNamesIt()
		{
			// With no host there is a single message, about reaching OccultWatcher Cloud.
			Assert.Equal(new[] { "This version of Bralador can't reach OccultWatcher Cloud." }, ReportSubmission.FindMissingSetup(null));
			var settings = new HostSettings();
			var host = new Host(settings, () => new string[0]);
			Assert.Contains("OWC API key", ReportSubmission.FindMissingSetup(host).Single());
			// A host without a hub URL gives no hub session.
			Assert.Null(IotaHubSession.For(host));

			settings.OwcApiKey = "OWC-TEST-KEY";
			settings.IotaHubUrl = "http://127.0.0.1:1/";
			Assert.Empty(ReportSubmission.FindMissingSetup(host));
			// With a key and a hub URL nothing is missing, and the hub session exists even before
			// an IOTA Hub key is held.
			Assert.False(IotaHubSession.For(host).HasKey);
		}

		[Fact]
		public void TheSitesAnglesAreReadAndWrittenAsDegreesMinutesAndSeconds()
		{
			double angle;
			// "150 30 36" is 150 + 30/60 + 36/3600 = 150.51.
			Assert.True(frmSubmitReport.AngleToDouble("150 30 36", out angle));
			Assert.Equal(150.51, angle, 9);
			// The minus sign is not kept in the result, and missing seconds count as zero.
			Assert.True(frmSubmitReport.AngleToDouble("-45 52", out angle));
			Assert.Equal(45 + 52 / 60.0, angle, 9);
			// Fractional degrees followed by minutes are refused, and so is blank input.
			Assert.False(frmSubmitReport.AngleToDouble("45.5 10", out angle));
			Assert.False(frmSubmitReport.AngleToDouble(" ", out angle));
			// Writing also drops the sign. Minutes are padded to two digits and seconds carry two
			// decimals.
			Assert.Equal("150 30 36.00", frmSubmitReport.DoubleToAngle(-150.51));
			Assert.Equal("0 00 59.99", frmSubmitReport.DoubleToAngle(59.99 / 3600));
			// The announced station more than 50 m away is offered: 0.001 degree of latitude is about 111 m.
			Assert.Equal(111.2, frmSubmitReport.DistanceMetres(170, -45, 170, -45.001), 1);
		}

		[Fact]
		public void TheCorrectionsTheMeasurementMadeAreListedByTheCamerasChoice()
		{
			// Builds the wording for one rolling-shutter choice with a fixed set of delays. U+2212
			// minus signs are replaced by ASCII hyphens so the expected strings can use '-'.
			Func<BraladorConfig.RollingShutterCorrections, bool, List<string>> lines = (choice, windowsClock) => frmTimingCorrections.AccountedForLines(new LightCurveProcessing
			{
				RollingCorrections = choice, WindowsClockTimes = windowsClock, AcquisitionDelayMs = 20, LineDelayMs = 1.5,
				ReferenceTimeToUtcOffsetMs = -3, ReadoutTimeMs = 10, StarLine = 100, FrameHeight = 480
			}).Select(x => x.Replace('\u2212', '-')).ToList();

			// The row fraction shown, 100 / 379, is StarLine 100 over 480 − 100 − 1 for a
			// FrameHeight of 480.
			Assert.Equal(new[] { "Line Delay: 1.500 ms (y = 100 / 379) (added)" }, lines(BraladorConfig.RollingShutterCorrections.LineDelayOnly, false));
			Assert.Equal(new[] { "Readout Correction: +1.500 ms (y = 100 / 379) (added)" }, lines(BraladorConfig.RollingShutterCorrections.ReadoutCorrection, false));
			// The total correction is listed only for times from the PC clock.
			Assert.Empty(lines(BraladorConfig.RollingShutterCorrections.TotalTimingCorrection, false));
			Assert.Equal(new[] { "Total Timing Correction: +20.000 ms (y = 100 / 379) (subtracted)" }, lines(BraladorConfig.RollingShutterCorrections.TotalTimingCorrection, true));
			// The acquisition delay shown is 20 + 1.5 = 21.5 ms, with the line delay and the −3 ms
			// clock offset listed after it.
			Assert.Equal(new[] { "Acquisition Delay: 21.500 ms (subtracted)", "Line Delay: 1.500 ms (y = 100 / 379) (added)", "Windows Clock Correction: -3.000 ms (added)" },
				lines(BraladorConfig.RollingShutterCorrections.FrameLineAcquisitionDelayWithLineTiming, true));
			Assert.Equal(3, lines(BraladorConfig.RollingShutterCorrections.FrameCenterAcquisitionDelayAndReadout, true).Count);
			Assert.Equal(new[] { "Acquisition Delay at the star's line: 20.000 ms (y = 100 / 379) (subtracted)", "Windows Clock Correction: -3.000 ms (added)" },
				lines(BraladorConfig.RollingShutterCorrections.FrameLineAcquisitionDelay, true));
			// Only times from the PC's clock with no delay make the dialog ask for one.
			Assert.True(frmSubmitReport.AcquisitionDelayMissing(new LightCurveProcessing { WindowsClockTimes = true }));
			// An acquisition delay left unset counts as missing, but one set explicitly to 0 does
			// not.
			Assert.False(frmSubmitReport.AcquisitionDelayMissing(new LightCurveProcessing { WindowsClockTimes = true, AcquisitionDelayMs = 0 }));
			// For PC-clock times a jitter of 12 ms gives 36 ms, three times as much.
			Assert.Equal(36, frmSubmitReport.JitterMs(new LightCurveProcessing { WindowsClockTimes = true, TimestampJitterMs = 12 }));
		}

		[Fact]
		public void TheHubKnowsTheObservationByTheStarsCatalogueAndNumberAndTellsItsStateInOccRepsWords()
		{
			// The star text splits into catalogue and number, a blank station becomes null, and
			// the date is written date-only.
			var identity = Call<IotaHubReport>(typeof(frmSubmitReport), "HubIdentityOf", OccRepObservation.Create("72", "Feronia", "TYC 1868-01187-1", "observer@example.org", " ", new DateTime(2026, 12, 11), "Example, P."));
			Assert.Equal(new[] { "72", "TYC", "1868-01187-1", null }, new[] { identity.AsteroidNumber, identity.StarCatalogue, identity.StarNumber, identity.Station });
			Assert.Matches(@"^2026-12-11$", identity.EventDate);

			// A hub observation is mapped to OccRep's status words. Both in_review and processed
			// become InReview, and an observation not yours becomes None whatever its state.
			Func<string, bool, OccRepReport> status = (state, yours) => Call<OccRepReport>(typeof(frmSubmitReport), "AsOccRepStatus",
				new IotaHubCheck { IsYours = yours, Observation = new IotaHubObservation { Id = "H-1", Status = state, AmendmentCount = 1 } });
			Assert.Equal(new[] { "InReview", "InReview", "Amended", "Submitted", "Draft", "None" },
				new[] { status("in_review", true), status("processed", true), status("amended", true), status("submitted", true), status("draft", true), status("submitted", false) }.Select(r => r.Status));
		}

		[Fact]
		public void TwoConfidentEventsApartAreTickedAtFirstAndOneFailingItsTestNever()
		{
			// Builds a confident event; failed marks the event as failing its test.
			Func<int, int, int, bool, ReportedEvent> ev = (number, from, to, failed) => new ReportedEvent { Number = number, FromPoint = from, ToPoint = to, Confident = true, TestFailed = failed };
			Func<ReportedEvent[], string> ticked = events =>
			{
				using (var wizard = new frmSubmitReport(new ReportedOccultation(), events))
				{
					ListView list = ReportSession.Field<ListView>(wizard, "m_LvEvents");
					// Records the ticks as first shown, before every item is ticked by hand.
					string first = string.Join(" ", list.Items.Cast<ListViewItem>().Select(x => x.Checked));
					// Ticked by the user too, an event failing its test isn't reported.
					foreach (ListViewItem item in list.Items)
						item.Checked = true;
					return first + " / " + string.Join(" ", wizard.SelectedEventNumbers);
				}
			};
			// Events 1 and 2 do not overlap and are ticked at first. Event 3 fails its test, so it
			// is neither ticked at first nor reported even when ticked.
			Assert.Equal("True True False / 1 2", ticked(new[] { ev(1, 100, 120, false), ev(2, 300, 320, false), ev(3, 500, 510, true) }));
			// One inside the other: neither is ticked at first.
			Assert.Equal("False False / 1 2", ticked(new[] { ev(1, 100, 200, false), ev(2, 120, 150, false) }));
		}

		[Fact]
		public void WhatOccRepHoldsDecidesBetweenSubmitAmendAndNothing()
		{
			using (var wizard = new frmSubmitReport(new ReportedOccultation(), new ReportedEvent[0]))
			{
				Func<string, bool, string> shown = (state, yours) =>
				{
					// ShowStatus is private, so it is invoked by reflection with null for its last
					// two arguments.
					typeof(frmSubmitReport).GetMethod("ShowStatus", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(wizard, new object[] { new OccRepReport { Status = state, Yours = yours }, null, null });
					return ReportSession.Field<Label>(wizard, "m_LblStatus").Text + " / " + ReportSession.Field<Button>(wizard, "btnOK").Text + " / " + ReportSession.Field<string>(wizard, "m_CannotSendReason");
				};
				// Each case reads the status label, the OK button's text and the cannot-send
				// reason together. An empty reason means the report can be sent.
				Assert.Equal("Not submitted / Submit Report / ", shown("None", true));
				Assert.Equal("Submitted / Amend Report / ", shown("Submitted", true));
				Assert.Equal("Submitted by another observer / Submit Report / The observation was reported by another observer.", shown("Submitted", false));
				Assert.Equal("Processed / Submit Report / The observation has been processed - it can't be changed.", shown("Processed", true));
				Assert.Equal("In review / Submit Report / ", shown("InReview", true));
			}
		}
	}
}
