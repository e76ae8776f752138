using System;
using System.Collections.Generic;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Common.Servers.Repositories;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Loads day-view results for the given timelines in the background and reports through the
    /// callback, not a return value.
    /// </summary>
    public class ExchangeCalendarDayViewLoader : IDayViewLoader
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarDayViewLoader(
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            _timelineEntityFactory = timelineEntityFactory;
            _credentials = credentials;
            _office365CalenderService = office365CalenderService;
            _ipe = ipe;
            _globalAppSettings = globalAppSettings;
        }

        public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps,
            DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // The work runs on a worker thread, so onLoadComplete is invoked off the calling
            // thread and any UI update it makes needs marshalling.
            ThreadHelper.QueueUserWorkItem(() =>
            {
                try
                {
                    var toReturn = new Dictionary<Timeline, DayViewLoadResult>();

                    // Every requested timeline gets an entry with its events, so the result always
                    // has the same keys as the input; the timestamps are not read.
                    foreach (var timeline in timelinesWithTimestamps.Keys)
                    {
                        var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
                        // The timeline's stored token becomes the shared credentials that the
                        // calendar service sends.
                        if (exchangeCalendarTimeline.AccessToken != null)
                        {
                            _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
                        }

                        toReturn.Add(timeline, new DayViewLoadResult(ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                            () => _timelineEntityFactory.Create<Group>(timeline),
                            () => _timelineEntityFactory.Create<Activity>(timeline),
                            fromLocalTime, toLocalTime, _office365CalenderService, _ipe.Decrypt,
                            _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan()), new Folder[0], null));
                    }

                    onLoadComplete(toReturn, null);
                }
                catch (Exception ex)
                {
                    // Any exception inside the try ends up here, so one failing timeline fails the
                    // whole load. If onLoadComplete itself throws, it is called a second time with
                    // that exception.
                    onLoadComplete(null, ex);
                }
            });
        }
    }
}
