/*
 * Timeline subtype that keeps a group color and the calendars to show in the base Properties
 * collection, keyed by each property's name.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{

  public int GroupColor
  {
    // Reads through the base helper, so an unset key does not throw.
    get => GetPropertyValueOrDefault<int>(nameof(GroupColor));
    set => Properties[nameof(GroupColor)] = value;
  }

  //Configuration params
  public string[] CalendarsToShow
  {
    get => GetPropertyValueOrDefault<string[]>(nameof(CalendarsToShow));
    // Stores the array reference as given; a null assignment is stored too.
    set => Properties[nameof(CalendarsToShow)] = value;
  }

  /// <summary>
  /// Passes every argument unchanged to the base constructor and sets no state of its own.
  /// </summary>
  public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
  {
  }
}
