using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService googleCalendarService;
        private readonly GlobalAppSettings globalAppSettings;

        public GoogleCalendarImporter(
            GoogleCalendarService googleCalendarService,
            GlobalAppSettings globalAppSettings)
        {
            this.googleCalendarService = googleCalendarService;
            this.globalAppSettings = globalAppSettings;
        }

        /// <summary>
        /// Returns one activity per kept event, each linked to a group created for its calendar.
        /// </summary>
        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from, DateTime to)
        {
            // Blocks on the asynchronous fetch; any fault surfaces here and is caught by the day
            // view loader.
            var calendarGroups = googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            return calendarGroups.SelectMany(a =>
                            {
                                var group = createGroup();
                                group.Color = a.Color;
                                // The day start shift is read again for each calendar, so a
                                // settings change between calendars is picked up.
                                var dayStartOffset = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
                                ((TimelineEntity)group).SourceId = a.Id;
                                // Both key and name are the calendar title, so each calendar
                                // keeps a group of its own.
                                group.DisplayKey = a.Title;
                                group.DisplayName = a.Title;

                                // Timed events are always kept. All-day events are kept only when
                                // they start at or before the shifted start of from's day and end
                                // at or after the shifted start of to's day.
                                return a.CalendarEvents
                                    .Where(
                                        a =>
                                            (!a.IsAllDay ||
                                             (DateTimeHelper.FromUnshiftedDateTime(a.StartTime) <= from.AsStartDate(dayStartOffset) &&
                                              DateTimeHelper.FromUnshiftedDateTime(a.EndTime) >= to.AsStartDate(dayStartOffset))))
                                    .Select(
                                        a =>
                                        {
                                            var activity = createActivity();
                                            ((TimelineEntity)activity).SourceId = a.Id;
                                            activity.Group = group;
                                            activity.AdditionalData = a.Description;
                                            if (!a.IsAllDay)
                                            {
                                                // Clips the event to the viewed period; an event
                                                // from 08:00 to 12:00 viewed from 09:00 to 17:00
                                                // becomes 09:00 to 12:00.
                                                activity.StartTime = new(from > a.StartTime
                                                    ? from
                                                    : a.StartTime);
                                                activity.EndTime = new(to < a.EndTime
                                                    ? to
                                                    : a.EndTime);
                                            }
                                            else
                                            {
                                                // All-day events fill the whole period and are
                                                // marked inactive.
                                                activity.StartTime = new(from);
                                                activity.IsActive = false;
                                                activity.EndTime = new(to);
                                            }

                                            // The location is appended in parentheses only when it
                                            // is non-empty, for example "Standup (Room 2)".
                                            activity.DisplayName = a.Summary +
                                                                   (!string.IsNullOrEmpty(a.Location)
                                                                       ? $" ({a.Location})"
                                                                       : "");

                                            return activity;
                                        });
                            })
                            .ToArray();
        }
    }
}
