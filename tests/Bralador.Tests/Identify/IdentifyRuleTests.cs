namespace Bralador.Tests.Identify
{
	using System;
	using System.Linq;

	using Bralador.Model.Helpers;
	using Xunit;

	/// <summary>The rules the dialog's lists rest on: the events' times, My Events' order, the light curve's event picked out.</summary>
	public class IdentifyRuleTests
	{
		private static OwcEvent Event(string id, string time, int number = 72)
		{
			return new OwcEvent { Id = id, Time = time, AsteroidNumber = number, Asteroid = "(" + number + ") Feronia", Star = "TYC 1868-01187-1" };
		}

		[Fact]
		public void MyEventsArePastOnlyNewestFirstByTheirTimesAndAnUnreadableTimeCountsAsPastAndComesLast()
		{
			var now = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
			OwcEvent[] events =
			{
				Event("older", "2026-Dec-01, 23:10:00"), Event("no time", "14/12/2026 11:00"), Event("tonight", "2026-Dec-14, 20:00:00"),
				Event("newer", " 2026-Dec-14, 11:59:59 ")
			};

			Assert.Equal(new DateTime(2026, 12, 1, 23, 10, 0, DateTimeKind.Utc), events[0].EventTimeUtc);
			Assert.Null(events[1].EventTimeUtc);
			Assert.Equal(new[] { "newer", "older", "no time" },
				OccultWatcherCloud.NewestFirst(OccultWatcherCloud.PastOnly(events, now)).Select(e => e.Id));
		}

		[Fact]
		public void TheLightCurvesEventIsTheOneOfItsAsteroidAndDayAndOfTwoTheOneNearItsTime()
		{
			OwcEvent[] events = { Event("other asteroid", "2024-Mar-14, 11:45:00", 1038), Event("early", "2024-Mar-14, 02:00:00"), Event("late", "2024-Mar-14, 11:50:00") };
			var finder = new LightCurveEventFinder { AsteroidNumber = 72, Day = new DateTime(2024, 3, 14), TimeUtc = new DateTime(2024, 3, 14, 11, 45, 0) };
			Assert.Equal(2, finder.Find(events));

			// far from both: neither is picked
			finder.TimeUtc = new DateTime(2024, 3, 14, 6, 0, 0);
			Assert.Equal(-1, finder.Find(events));
			// one of its asteroid: picked whatever the time
			Assert.Equal(1, finder.Find(events.Take(2).ToArray()));
			// a day away from the light curve's day
			finder.Day = new DateTime(2024, 3, 16);
			Assert.Equal(-1, finder.Find(events.Take(2).ToArray()));
		}
	}
}
