/*
 * Runs the web calendar timeline plug-in against a local server holding two calendars and six
 * events, with the API path appended to the server's address. Showing stores an access token under
 * the timeline's key in the plug-in's token folder, then creates a timeline listing the calendars
 * to show. The tests compare rendered activities, group names and colours from day views and
 * activity searches, including one call that loads a failing and a working timeline together.
 */
using System;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Newtonsoft.Json.Linq;
using Xunit;
using static Plugins.Tests.Calendars;

namespace Plugins.Tests
{
	public class GoogleCalendarTests
	{
		private const string TypeName = ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarLoaderPlugin.TimelineTypeName;
		private readonly PluginHost _host = TestHost.Start(typeof(ClientPlugins.Timelines.GoogleCalendar.GoogleCalendarLoaderPlugin));

		public GoogleCalendarTests()
		{
			var server = StartServer(
				new[] { JObject.FromObject(new { id = "work", summary = "Work", backgroundColor = "#3366cc" }), JObject.FromObject(new { id = "home", summary = "Home" }) },
				Event("work", "Standup", At(9), At(10), "Room 2"),
				Event("work", "Late", At(23), At(25)),
				Event("work", "Holiday", "2026-12-14", "2026-12-15", isAllDay: true),
				Event("work", "Conference", "2026-12-14", "2026-12-17", isAllDay: true),
				Event("work", "Review", At(34), At(35)),
				Event("home", "Dentist", At(11), At(12)));
			Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS", server + "/calendar/v3/");
		}

		// An unexpired token kept for the timeline, so no sign-in is needed.
		private Timeline Showing(string key, params string[] calendars)
		{
			// FileDataStore with true takes the folder as a full path inside the host's data
			// folder; Wait blocks until the token is written. The key names both the token and the
			// timeline, so two timelines in one host need different keys.
			new FileDataStore(Path.Combine(_host.DataDir, "ClientPlugins.Timelines.GoogleCalendar", "Tokens"), true)
				.StoreAsync(key, new TokenResponse { AccessToken = "token", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
			return _host.Timeline(TypeName, key, new { CalendarsToShow = calendars });
		}

		[Fact]
		public void DayViewShowsTheDaysEventsOfTheShownCalendarInItsGroup()
		{
			var timeline = Showing("g1", "work");

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), timeline)[timeline];

			Assert.Null(error);
			Assert.Equal(new[]
			{
				"14 09:00-14 10:00 Standup (Room 2) [Work]",
				"14 23:00-15 00:00 Late [Work]",
				"14 00:00-15 00:00 Holiday [Work] inactive",
				"14 00:00-15 00:00 Conference [Work] inactive"
			}, activities.Select(Shown));
			// The calendar's "#3366cc" colour becomes the group's integer colour.
			Assert.Equal(0x3366cc, activities[0].Group.Color);
		}

		[Fact]
		public void ActivitySearchGivesTheNewestDayFirst()
		{
			var activities = _host.ActivitySearch(Showing("g2", "work", "home"), Day, Day.AddDays(1));

			// Events touching two days are listed once for each day, so Conference and Late each
			// appear twice; Dentist's group comes from the second calendar.
			Assert.Equal(new[] { "Conference", "Review", "Late", "Late", "Holiday", "Conference", "Dentist", "Standup" }, activities.Select(a => a.DisplayName.Split(' ')[0]));
			Assert.Equal(new[] { "Work", "Work", "Work", "Work", "Work", "Work", "Home", "Work" }, activities.Select(a => a.Group.DisplayKey));
		}

		[Fact]
		public void AllDayEventIsKeptOnlyWhenItCoversTheWholePeriod()
		{
			var timeline = Showing("g3", "work");

			// In a two-day view the one-day Holiday no longer covers the period and is dropped,
			// while Conference is kept, cut to the two days.
			var (activities, _) = _host.DayView(Day, Day.AddDays(2), timeline)[timeline];

			Assert.Equal(new[]
			{
				"14 09:00-14 10:00 Standup (Room 2) [Work]",
				"14 23:00-15 01:00 Late [Work]",
				"14 00:00-16 00:00 Conference [Work] inactive",
				"15 10:00-15 11:00 Review [Work]"
			}, activities.Select(Shown));
		}

		[Fact]
		public void TimelineWhoseCalendarFailsReportsItsOwnError_TheOthersStillLoad()
		{
			var failing = Showing("g4", "missing");
			var loading = Showing("g5", "home");

			// One call loads both timelines, and each result is looked up by its own timeline.
			var results = _host.DayView(Day, Day.AddDays(1), failing, loading);

			Assert.Null(results[failing].Activities);
			// GetBaseException unwraps any wrapping exceptions down to the server's "Not Found"
			// reply.
			Assert.Contains("Not Found", results[failing].Error.GetBaseException().Message);
			Assert.Null(results[loading].Error);
			Assert.Equal(new[] { "14 11:00-14 12:00 Dentist [Home]" }, results[loading].Activities.Select(Shown));
		}
	}
}
