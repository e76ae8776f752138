/*
 * Extends the host timeline with two settings kept in its Properties dictionary: the chosen
 * Outlook calendars and whether categories are used. When an entry is missing, each getter returns
 * a default and stores it through its setter.
 */
using System;
using System.Collections.Generic;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarTimeline : Timeline
{
    public List<OutlookCalendar> OutlookCalendars
    {
        // A missing or null entry stores a new empty list and returns it, so later reads get that
        // stored list instead of null.
        get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars") ?? (OutlookCalendars = new List<OutlookCalendar>());
        set => Properties["OutlookCalendars"] = value;
    }

    public bool UseCategories
    {
        get => GetPropertyValueOrDefault<bool?>("UseCategories") ?? (UseCategories = false);
        set => Properties["UseCategories"] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
