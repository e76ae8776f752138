/*
 * Holds calendar data in plain types for the timeline: a group carries an id, title, integer color
 * and its events. FromGoogleEvent copies a Google API Event into a CalendarEvent and turns
 * date-only starts and ends into DateTime values at midnight.
 */
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Util;
using System;
using System.Globalization;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class CalendarGroup
    {
        public string Id { get; set; }
        public string Title { get; set; }
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; }
    }

    public class CalendarEvent
    {
        public string Id { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        public bool IsAllDay { get; set; }

        public static CalendarEvent FromGoogleEvent(Event googleEvent)
        {
            // An event counts as all-day exactly when its start has no DateTime value, which means
            // the event gives only a date string.
            var evt = new CalendarEvent
            {
                Id = googleEvent.Id,
                Summary = googleEvent.Summary,
                Description = googleEvent.Description,
                Location = googleEvent.Location,
                IsAllDay = googleEvent.Start.DateTime.HasValue == false
            };
            
            // Date-only values are parsed with the fixed "yyyy-MM-dd" pattern in invariant culture
            // and come out at midnight with unspecified Kind. ParseExact throws if the string does
            // not match. Start and end are checked separately.
            evt.StartTime = googleEvent.Start.DateTime == null ? System.DateTime.ParseExact(googleEvent.Start.Date,"yyyy-MM-dd",CultureInfo.InvariantCulture) : googleEvent.Start.DateTime.Value;
            evt.EndTime = googleEvent.End.DateTime == null ? System.DateTime.ParseExact(googleEvent.End.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture) : googleEvent.End.DateTime.Value;
            return evt;
        }
    }
}
