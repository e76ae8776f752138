using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Implements logic fetches activities
	/// </summary>
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		/// <summary>
		/// Initializes a new instance of the <see cref="OutlookCalendarActivityFetcher" /> class.
		/// </summary>
		/// <param name="timelineEntityFactory">The timeline entity factory.</param>
		/// <param name="globalAppSettings">The global appSettings</param>
		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Enumerates over activities in given <paramref name="timeline" />
		/// </summary>
		/// <param name="timeline">Timeline to search in</param>
		/// <param name="startDate">Local first date to read</param>
		/// <param name="endDate">Local last date to read</param>
		/// <param name="query">Exact activity name search</param>
		/// <param name="matchAdditionalData">If other data of activity should be compared for match</param>
		/// <returns>List of activities from endDate back to startDate</returns>
		public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
		{
			// Walks backwards from endDate so days come out newest first; startDate and endDate
			// are both read, and nothing is yielded when startDate is after endDate.
			var date = endDate;
			// Read once per call, so every day in one enumeration uses the same shift even if
			// settings change while the caller is still iterating.
			var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();

			while (date >= startDate)
			{
				var outlookCalendarTimeline = (OutlookCalendarTimeline) timeline;
                // Each pass covers one shifted day, from the start of the date to the start of the
                // next day; with a shift of 2 hours, day 10 runs from 02:00 on day 10 to 02:00 on
                // day 11.
                var activities = OutlookCalendarImporter.GetEvents(
                    outlookCalendarTimeline.OutlookCalendars,
                    outlookCalendarTimeline.UseCategories,
					() => timelineEntityFactory.Create<Group>(outlookCalendarTimeline),
                    () => timelineEntityFactory.Create<Activity>(outlookCalendarTimeline),
                    date.AsStartDateTime(dayStartShift),
                    (date + 1).AsStartDateTime(dayStartShift),
                    dayStartShift)
                    .OrderByDescending(a => a.EndTime);

				// Sorting is per day only, so the full sequence is newest first because days are
				// visited in descending order and each day is sorted by end time descending.
				foreach (var activity in activities)
					yield return activity;

				date--;
			}
		}
	}
}
