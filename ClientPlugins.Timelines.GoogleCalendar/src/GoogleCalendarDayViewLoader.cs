/*
 * Loads calendar events for day-view timelines on a queued work item, so BeginLoad returns before
 * any import runs and onLoadComplete is invoked from that work item. Each timeline is reported
 * separately through onLoadComplete as a one-entry dictionary, so results arrive one timeline at a
 * time. If one timeline fails, that timeline is reported with a null result and the exception, and
 * the loop moves on to the next. If iterating the timelines fails, every timeline is reported with
 * a null result and that exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GoogleCalendarImporter googleCalendarImporter;

        public GoogleCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory, 
            GoogleCalendarImporter googleCalendarImporter)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.googleCalendarImporter = googleCalendarImporter;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            ThreadHelper.QueueUserWorkItem(
                () =>
                {
                    try
                    {
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            try
                            {
                                // The timeline is cast to GoogleCalendarTimeline, and its key and
                                // CalendarsToShow choose what is fetched. The factories are passed
                                // as delegates so the importer creates groups and activities bound
                                // to this timeline. No folders are returned, and the timestamp
                                // values in the dictionary are not read.
                                onLoadComplete(
                                    new[] { timeline }.ToDictionary(
                                        a => a,
                                        a => new DayViewLoadResult(googleCalendarImporter.GetEvents(
                                                ((GoogleCalendarTimeline)a).TimelineKey,
                                                () => timelineEntityFactory.Create<Group>(timeline),
                                                () => timelineEntityFactory.Create<Activity>(timeline),
                                                ((GoogleCalendarTimeline)a).CalendarsToShow,
                                                fromLocalTime,
                                                toLocalTime), new Folder[0], null)), null);
                            }
                            catch (Exception ex)
                            {
                                onLoadComplete(
                                    new[] { timeline }.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached only for failures outside the per-timeline try, so timelines
                        // already reported are reported again here with null.
                        onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), ex);
                    }
                });
        }
    }
}
