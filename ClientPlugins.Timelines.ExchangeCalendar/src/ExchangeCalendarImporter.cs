/*
 * Turns calendar items from one of two sources into activities for a from–to range. GetEvents
 * picks the source from the timeline's stored settings: a username and password in Properties
 * select the legacy Exchange service, otherwise a stored access token selects
 * Office365CalendarService, and with neither it throws. Each source has its own ConvertEvents
 * overload. Both overloads apply the same rules: one shared group per call, all-day items kept
 * only when they start at the shifted range start, and timed items clipped to the range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using System;
using System.Linq;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to,
            Office365CalendarService office365CalenderService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
        {
            //Old Exchange Legacy Api
            if (timeline.Properties.TryGetValue(ExchangeCalendarConstants.PropertyNameUsername, out var username))
            {
                if (timeline.Properties.TryGetValue(ExchangeCalendarConstants.PropertyNamePassword, out var password))
                {

                    // The stored password goes through decryptPassword before use, and the legacy
                    // results are turned into an array so the matching ConvertEvents overload is
                    // chosen.
                    var calendarItems = ExchangeCalendarService.GetCalendarItems((string)username, decryptPassword((string)password), from, to);
                    return ConvertEvents(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
                }
            }

            //New api
            if (timeline.AccessToken != null)
            {
                // Blocks on the asynchronous call through Result, so a failure surfaces here
                // wrapped in an AggregateException.
                var calendarItems = office365CalenderService.GetCalendarItems(from, to, timeline).Result;
                return ConvertEvents(getNewActivity, getNewGroup, calendarItems, from, to, dayStartShift);
            }

            throw new Exception("Backup configuration not available.");
        }

        private static Activity[] ConvertEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, Office365CalendarItem[] calendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new System.Collections.Generic.List<Activity>();
            // One group is built per call and shared by every activity returned, so all items land
            // under the same name, key, source id and colour.
            var group = getNewGroup(); group.DisplayName = "Exchange/Office 365"; group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange/Office 365"; group.Color = ColorHelper.RgbValuesToColor(114, 134, 26);
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];
                // All-day items are kept only if their start equals the range start adjusted by
                // GetShiftedTime with dayStartShift; other all-day items in the result are
                // skipped.
                if (calendarItem.isAllDay == true && from.GetShiftedTime(dayStartShift) != calendarItem.start.dateTime)
                    continue;
                var activity = getNewActivity();
                activity.SourceId = calendarItem.id;
                // Builds the label from the subject, then the location in parentheses if it is
                // non-empty, then the categories in brackets; for example, subject Standup,
                // location Room 1 and categories Blue and Team give "Standup (Room 1)
                // [Blue,Team]".
                activity.DisplayName = calendarItem.subject + (String.IsNullOrEmpty(calendarItem.location.displayName) != true ? " (" + calendarItem.location.displayName + ")" : "") +
                    ((calendarItem.categories != null && calendarItem.categories.Count > 0) ? " [" + String.Join(",", calendarItem.categories.ToArray()) + "]" : "");
                activity.Group = group;
                activity.AdditionalData = calendarItem.subject;
                if (calendarItem.isAllDay == true)
                {
                    // A kept all-day item covers the whole from–to range and is marked inactive.
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    // Timed items are converted to local time and clipped to the range: with from
                    // 09:00, to 18:00 and an item from 08:00 to 10:00, the activity runs from
                    // 09:00 to 10:00.
                    activity.StartTime = (from > calendarItem.start.dateTime.ToLocalTime()) ? from : calendarItem.start.dateTime.ToLocalTime();
                    activity.EndTime = (to < calendarItem.end.dateTime.ToLocalTime()) ? to : calendarItem.end.dateTime.ToLocalTime();
                }
                activities.Add(activity);
            }
            return activities.ToArray();
        }

        private static Activity[] ConvertEvents(Func<Activity> getNewActivity, Func<Group> getNewGroup, Exchange365WS.CalendarItemType[] calendarItems,
            DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            var activities = new System.Collections.Generic.List<Activity>();
            var group = getNewGroup(); group.DisplayName = "Exchange"; group.DisplayKey = group.DisplayName;
            group.SourceId = "Exchange"; group.Color = ColorHelper.RgbValuesToColor(114, 134, 26);
            for (int i = 0; i < calendarItems.Length; i++)
            {
                var calendarItem = calendarItems[i];
                // Unlike the Office 365 overload, this one converts the item start to local time
                // before comparing it with the shifted range start.
                if (calendarItem.IsAllDayEvent == true && from.GetShiftedTime(dayStartShift) != calendarItem.Start.ToLocalTime())
                    continue;
                var activity = getNewActivity();
                activity.SourceId = calendarItem.ItemId.Id;
                activity.DisplayName = calendarItem.Subject + (String.IsNullOrEmpty(calendarItem.Location) != true ? " (" + calendarItem.Location + ")" : "") +
                    (calendarItem.Categories != null && calendarItem.Categories.Length > 0 ? " [" + String.Join(",", calendarItem.Categories) + "]" : "");
                activity.Group = group;
                activity.AdditionalData = calendarItem.Subject;
                if (calendarItem.IsAllDayEvent == true)
                {
                    activity.StartTime = from;
                    activity.IsActive = false;
                    activity.EndTime = to;
                }
                else
                {
                    activity.StartTime = (from > calendarItem.Start.ToLocalTime()) ? from : calendarItem.Start.ToLocalTime();
                    activity.EndTime = (to < calendarItem.End.ToLocalTime()) ? to : calendarItem.End.ToLocalTime();
                }
                activities.Add(activity);
            }
            return activities.ToArray();
        }

    }
}
