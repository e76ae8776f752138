/*
 * Loads Outlook calendar events for the day view on a queued work item. Each timeline's calendars
 * are read between the two given times, and the entity factory turns them into groups and
 * activities. onLoadComplete is called once per timeline with a one-entry dictionary: the events
 * with an empty folder list, or a null result and the exception if that timeline failed. An error
 * outside the per-timeline loop reports a null result for every timeline. The day start shift is
 * read from a fresh settings snapshot for each timeline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	/// <summary>
	/// Loads activities for the DayView.
	/// </summary>
	public class OutlookCalendarDayViewLoader : IDayViewLoader
	{
		/// <summary>
		/// Creates the groups and activities built from calendar events, bound to the timeline
		/// being loaded.
		/// </summary>
		private readonly ITimelineEntityFactory timelineEntityFactory;
		/// <summary>
		/// Source of the day start shift passed to the importer.
		/// </summary>
		private readonly GlobalAppSettings globalAppSettings;

		/// <summary>
		/// Initializes a new instance of the <see cref="OutlookCalendarDayViewLoader"/> class.
		/// </summary>
		/// <param name="timelineEntityFactory">The timeline entity factory.</param>
		/// <param name="globalAppSettings">The global app settings.</param>
		public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		/// <summary>
		/// Begins the load of activities for the day view
		/// </summary>
		/// <param name="timelinesWithTimestamps">Timelines to load activities for.</param>
		/// <param name="fromLocalTime">Exclusive from time.</param>
		/// <param name="toLocalTime">Inclusive to time.</param>
		/// <param name="onLoadComplete">The callback when load operation is complete.</param>
		public void BeginLoad(
			Dictionary<Timeline, object> timelinesWithTimestamps,
			DateTime fromLocalTime,
			DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
		{
			// BeginLoad returns at once; every onLoadComplete call is made from inside this queued
			// delegate.
			ThreadHelper.QueueUserWorkItem(() =>
			{
				try
				{
					foreach (var timeline in timelinesWithTimestamps.Keys)
					{
						// A failure here affects only this timeline, so the loop goes on with the
						// rest.
						try
						{
							// A timeline of another type makes this cast throw, which the inner
							// catch reports for that timeline alone.
							var outlookTimeline = (OutlookCalendarTimeline) timeline;

							// ToArray forces the events to be read inside this try, so an importer
							// failure is caught here and not during later enumeration.
							onLoadComplete(new[] {timeline}.ToDictionary(
								a => a,
								a => new DayViewLoadResult(
									OutlookCalendarImporter.GetEvents(
									                       outlookTimeline.OutlookCalendars,
									                       outlookTimeline.UseCategories,
									                       () => timelineEntityFactory.Create<Group>(outlookTimeline),
									                       () => timelineEntityFactory.Create<Activity>(outlookTimeline),
									                       fromLocalTime,
									                       toLocalTime,
									                       globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan())
                                   .ToArray(),
                                   new Folder[0],
                                   null
                               )),
                               null);
						}
						catch (Exception ex)
						{
							ApplicationLog.WriteError(ex);
							onLoadComplete(new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
						}
					}
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
					// Every timeline gets a null result here, even ones already reported by an
					// earlier callback.
					onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
				}
			});
		}
	}
}
