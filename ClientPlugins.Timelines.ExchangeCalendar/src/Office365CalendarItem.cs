using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// An event of Microsoft Graph's calendarView, with the fields the importer reads; the names are
    /// Graph's.
    /// </summary>
    public class Office365CalendarItem
    {
        public string id { get; set; }
        public string subject { get; set; }
        public Location location { get; set; }
        public List<string> categories { get; set; }
        public bool? isAllDay { get; set; }
        public DateTimeTimeZone start { get; set; }
        public DateTimeTimeZone end { get; set; }

        public class Location
        {
            public string displayName { get; set; }
        }

        /// <summary>Graph gives the time without offset, in timeZone (UTC unless asked otherwise).</summary>
        public class DateTimeTimeZone
        {
            public DateTime dateTime { get; set; }
            public string timeZone { get; set; }
        }
    }
}
