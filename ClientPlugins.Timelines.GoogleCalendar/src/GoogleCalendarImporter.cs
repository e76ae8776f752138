/*
 * Turns calendar events fetched for one timeline into activities, with one group per calendar. It
 * waits for the service's fetch, builds a group for each calendar from its id, title and color,
 * then maps that calendar's events to activities. Timed events are clipped to the requested
 * window. All-day events are kept only when they cover the window's start dates, and then they
 * span the window exactly and are marked inactive. Because SelectMany is lazy, groups and
 * activities are created only when ToArray runs, and a group is still created for a calendar whose
 * events are all filtered out.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Common;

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

        public Activity[] GetEvents(
            string timelineKey,
            Func<Group> createGroup,
            Func<Activity> createActivity,
            string[] calendarIds,
            DateTime from, DateTime to)
        {
            // Reading Result makes the calling thread wait for the fetch. In the day-view loader,
            // that thread is the queued work item.
            var calendarGroups = googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            return calendarGroups.SelectMany(calendarGroup =>
                            {
                                var group = createGroup();
                                group.Color = calendarGroup.Color;
                                // Reading the day-start shift inside the lambda re-reads the
                                // settings snapshot for each calendar. The value feeds the
                                // start-date bounds in the all-day filter below.
                                var dayStartOffset = globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
                                group.SourceId = calendarGroup.Id;
                                // Both key and name are the calendar title, so each calendar
                                // keeps a group of its own.
                                group.DisplayKey = calendarGroup.Title;
                                group.DisplayName = calendarGroup.Title;

                                return calendarGroup.CalendarEvents
                                    .Where(
                                        calendarEvent =>
                                            (!calendarEvent.IsAllDay ||
                                             (DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime) <= from.AsStartDate(dayStartOffset) &&
                                              DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime) >= to.AsStartDate(dayStartOffset))))
                                    .Select(
                                        calendarEvent =>
                                        {
                                            var activity = createActivity();
                                            activity.SourceId = calendarEvent.Id;
                                            // Every activity from one calendar shares the same
                                            // group instance.
                                            activity.Group = group;
                                            activity.AdditionalData = calendarEvent.Description;
                                            if (!calendarEvent.IsAllDay)
                                            {
                                                // Clips the event to the window. For a 09:00–17:00
                                                // window, an event from 08:00 to 10:00 becomes
                                                // 09:00–10:00.
                                                activity.StartTime = new(from > calendarEvent.StartTime
                                                    ? from
                                                    : calendarEvent.StartTime);
                                                activity.EndTime = new(to < calendarEvent.EndTime
                                                    ? to
                                                    : calendarEvent.EndTime);
                                            }
                                            else
                                            {
                                                // All-day events take the whole window rather than
                                                // their own times and are marked inactive.
                                                activity.StartTime = new(from);
                                                activity.IsActive = false;
                                                activity.EndTime = new(to);
                                            }

                                            // For example, "Standup" with location "Room 4"
                                            // becomes "Standup (Room 4)". A null or empty location
                                            // leaves only the summary.
                                            activity.DisplayName = calendarEvent.Summary +
                                                                   (!string.IsNullOrEmpty(calendarEvent.Location)
                                                                       ? $" ({calendarEvent.Location})"
                                                                       : "");

                                            return activity;
                                        });
                            })
                            .ToArray();
        }
    }
}
