/*
 * Lists a timeline's activities by asking the Google Calendar importer for its events one day at a
 * time, from endDate back to startDate. Each day's window runs from that day's start to the next
 * day's start, both moved by the day-start shift from the global settings, and within a day events
 * come out latest-ending first.
 */
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.GoogleCalendar
{
  public class GoogleCalendarActivityFetcher : IActivityFetcher
  {
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(
      ITimelineEntityFactory timelineEntityFactory, 
      GoogleCalendarImporter googleCalendarImporter, 
      GlobalAppSettings globalAppSettings)
    {
      _timelineEntityFactory = timelineEntityFactory;
      _googleCalendarImporter = googleCalendarImporter;
      _globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
    {
      // The range is inclusive and walked backwards, so the newest day comes first; if startDate
      // is greater than endDate, nothing is yielded.
      for (var date = endDate; date >= startDate; date--)
      {
        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();
        
        // Both casts throw unless the timeline is a GoogleCalendarTimeline; the two factory
        // callbacks create groups and activities tied to this timeline.
        foreach (var @event in _googleCalendarImporter.GetEvents(
                   ((GoogleCalendarTimeline) timeline).TimelineKey, 
                   () => _timelineEntityFactory.Create<Group>(timeline), 
                   () => _timelineEntityFactory.Create<Activity>(timeline),
                   ((GoogleCalendarTimeline) timeline).CalendarsToShow,
                   date.AsStartDateTime(dayStartShift),
                   (date + 1).AsStartDateTime(dayStartShift))
                 .OrderByDescending(x => x.EndTime))
        {
          // The results are lazy, so a day's events are only fetched once the caller enumerates
          // that far.
          yield return @event;
        }
      }
    }
  }
}
