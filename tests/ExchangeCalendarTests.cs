/*
 * Runs the mail-calendar timeline plug-in against a local server that the constructor starts with
 * five events. The constructor points the two address variables at that server, with the second
 * address one port above the first. Each test builds a timeline, either with an access token or
 * with stored credentials, asks the host for a day view or an activity search and compares the
 * rendered activities. xUnit builds a new instance for each test, so every test gets its own host
 * and server.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;
using static Plugins.Tests.Calendars;

namespace Plugins.Tests
{
	public class ExchangeCalendarTests
	{
		private const string TypeName = ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
		private readonly PluginHost _host = TestHost.Start(typeof(ClientPlugins.Timelines.ExchangeCalendar.ExchangeCalendarLoaderPlugin));

		public ExchangeCalendarTests()
		{
			var graph = StartServer(new JObject[0],
				Event("work", "Standup", At(9), At(10), "Room 2", new[] { "Team", "Daily" }),
				Event("work", "Late", At(23), At(25)),
				Event("work", "Holiday", "2026-12-14", "2026-12-15", isAllDay: true),
				Event("work", "Trip", "2026-12-13", "2026-12-15", isAllDay: true),
				Event("work", "Review", At(34), At(35), ""));
			Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_ADDRESS", graph);
			// From the server's own port, for example 5000, the second service gets 5001 on the
			// same address.
			Environment.SetEnvironmentVariable("EXCHANGE_EWS_ADDRESS", $"https://127.0.0.1:{new Uri(graph).Port + 1}/EWS/Exchange.asmx");
		}

		/// <summary>
		/// The token is valid for one more hour and written as a round-trip "o" timestamp, so it
		/// counts as unexpired.
		/// </summary>
		private Timeline WithToken() => _host.Timeline(TypeName, "exchange", new { AccessToken = "token", ValidUntilUtc = DateTime.UtcNow.AddHours(1).ToString("o") });

		[Fact]
		public void DayViewShowsTheDaysEventsAsTheImporterShapesThem()
		{
			var timeline = WithToken();

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), timeline)[timeline];

			Assert.Null(error);
			// Review lies outside the day, and Trip, an all-day event starting the day before, is
			// left out; Late is cut at midnight, the all-day Holiday is shown inactive, and the
			// location and categories are appended.
			Assert.Equal(new[]
			{
				"14 09:00-14 10:00 Standup (Room 2) [Team,Daily] [Exchange/Office 365]",
				"14 23:00-15 00:00 Late [Exchange/Office 365]",
				"14 00:00-15 00:00 Holiday [Exchange/Office 365] inactive"
			}, activities.Select(Shown));
		}

		[Fact]
		public void DayViewTakesEveryPageOfTheServersEvents()
		{
			// Twelve half-hour meetings on one server; all of them must come back, in the server's
			// order.
			var events = Enumerable.Range(0, 12).Select(i => Event("work", $"Meeting {i}", At(8 + i), At(8.5 + i))).ToArray();
			Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_ADDRESS", StartServer(new JObject[0], events));
			var timeline = WithToken();

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), timeline)[timeline];

			Assert.Null(error);
			// The variable set here replaces the constructor's server for this test.
			Assert.Equal(events.Select(e => (string)e["subject"]), activities.Select(a => a.DisplayName));
		}

		[Fact]
		public void ActivitySearchGivesTheNewestDayFirst_OnShiftedDays()
		{
			// With a two-hour day start shift, the day runs from 02:00 to 02:00, so Late reaches
			// 01:00 and Holiday spans 02:00 to 02:00.
			_host.Settings.Set(DayStartShiftExtensions.DayStartShiftKey, TimeSpan.FromHours(2));

			var activities = _host.ActivitySearch(WithToken(), Day, Day.AddDays(1));

			Assert.Equal(new[]
			{
				"15 10:00-15 11:00 Review [Exchange/Office 365]",
				"14 02:00-15 02:00 Holiday [Exchange/Office 365] inactive",
				"14 23:00-15 01:00 Late [Exchange/Office 365]",
				"14 09:00-14 10:00 Standup (Room 2) [Team,Daily] [Exchange/Office 365]"
			}, activities.Select(Shown));
		}

		[Fact]
		public void TimelineWithStoredUserNameAndPasswordShowsTheDaysEventsOfTheLegacyService()
		{
			// Stored user name and password select the older service, whose activities carry a
			// different group label.
			var legacy = _host.Timeline(TypeName, "legacy", new { Username = "ann@example.org", Password = "pw" });

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), legacy)[legacy];

			Assert.Null(error);
			Assert.Equal(new[]
			{
				"14 09:00-14 10:00 Standup (Room 2) [Team,Daily] [Exchange]",
				"14 23:00-15 00:00 Late [Exchange]",
				"14 00:00-15 00:00 Holiday [Exchange] inactive"
			}, activities.Select(Shown));
		}

		[Fact]
		public void TimelineWithNeitherStoredPasswordNorTokenReportsTheError()
		{
			var withUserOnly = _host.Timeline(TypeName, "legacy", new { Username = "user" });

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), withUserOnly)[withUserOnly];

			Assert.Null(activities);
			// With only a user name there is neither password nor token, so the result holds the
			// error and no activities.
			Assert.Equal("Backup configuration not available.", error.Message);
		}
	}
}
