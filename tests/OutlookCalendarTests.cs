/*
 * Runs the desktop-calendar timeline plug-in against events read from a file that the constructor
 * writes: two calendars and five events. It loads an assembly by name first, as its comment says,
 * then sets OUTLOOK_DATA_FILE to the file's path. Showing builds a timeline from a list of
 * calendar ids and a flag for grouping by category. The tests compare rendered activities and the
 * group's source and colour in a day view and in an activity search on a shifted day.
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
	public class OutlookCalendarTests
	{
		private const string TypeName = ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarLoaderPlugin.TimelineTypeName;
		private readonly PluginHost _host = TestHost.Start(typeof(ClientPlugins.Timelines.OutlookCalendar.OutlookCalendarLoaderPlugin));

		public OutlookCalendarTests()
		{
			// The stand-in Outlook runs once its assembly is loaded; it reads this file.
			System.Reflection.Assembly.Load("OutlookStandIn");
			Environment.SetEnvironmentVariable("OUTLOOK_DATA_FILE", EventsFile(
				new[] { JObject.FromObject(new { id = "work", summary = "Work" }), JObject.FromObject(new { id = "home", summary = "Home" }) },
				Event("work", "Standup", At(9), At(10), "Room 2", new[] { "Team", "Daily" }),
				Event("work", "Late", At(23), At(25)),
				Event("work", "Holiday", "2026-12-14", "2026-12-15", isAllDay: true),
				Event("work", "Review", At(34), At(35), categories: new[] { "Team" }),
				Event("home", "Dentist", At(11), At(12))));
		}

		private Timeline Showing(bool useCategories, params string[] calendars)
		{
			return _host.Timeline(TypeName, "outlook", new
			{
				UseCategories = useCategories,
				OutlookCalendars = calendars.Select(c => new { Name = char.ToUpper(c[0]) + c.Substring(1), Color = c.Length, OutlookCalendarId = c })
			});
		}

		[Fact]
		public void DayViewShowsTheDaysAppointmentsOfTheTimelinesCalendarInItsGroup()
		{
			var timeline = Showing(false, "work");

			var (activities, error) = _host.DayView(Day, Day.AddDays(1), timeline)[timeline];

			Assert.Null(error);
			// Here the all-day Holiday is expected first, ahead of the timed events.
			Assert.Equal(new[]
			{
				"14 00:00-15 00:00 Holiday [Work] inactive",
				"14 09:00-14 10:00 Standup (Room 2) [Work]",
				"14 23:00-15 00:00 Late [Work]"
			}, activities.Select(Shown));
			Assert.Equal(("work", 4), (activities[0].Group.SourceId, activities[0].Group.Color));
		}

		[Fact]
		public void ActivitySearchGivesTheNewestDayFirst_InCategoryGroups_OnShiftedDays()
		{
			_host.Settings.Set(DayStartShiftExtensions.DayStartShiftKey, TimeSpan.FromHours(2));

			// With categories on, an event that has categories is expected under its first one, so
			// Standup ("Team", "Daily") shows as [Team]; the others keep their calendar name.
			var activities = _host.ActivitySearch(Showing(true, "work", "home"), Day, Day.AddDays(1));

			Assert.Equal(new[]
			{
				"15 10:00-15 11:00 Review [Team]",
				"14 02:00-15 02:00 Holiday [Work] inactive",
				"14 23:00-15 01:00 Late [Work]",
				"14 11:00-14 12:00 Dentist [Home]",
				"14 09:00-14 10:00 Standup (Room 2) [Team]"
			}, activities.Select(Shown));
		}
	}
}
