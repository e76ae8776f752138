using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;
using Finkit.ManicTime.Common.Servers.Repositories;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Supplies activities for a timeline over a date range, built from the injected factory,
    /// Office 365 credentials, calendar service, IPE and global app settings.
    /// </summary>
    public class ExchangeCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory _timelineEntityFactory;
        private readonly Office365Credentials _credentials;
        private readonly Office365CalendarService _office365CalenderService;
        private readonly IPE _ipe;
        private readonly GlobalAppSettings _globalAppSettings;

        public ExchangeCalendarActivityFetcher(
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

        /// <summary>
        /// Iterator method: nothing runs until the caller enumerates. Days run from endDate down to
        /// startDate, so the newest day comes first; query and matchAdditionalData are not read.
        /// </summary>
        public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData)
        {
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)timeline;
            // The timeline's stored token becomes the shared credentials that the calendar service
            // sends.
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                _credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            for (var date = endDate; date >= startDate; date--)
            {
                var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShiftAsTimeSpan();

                // Each day spans its shifted start to the next day's shifted start; events are
                // sorted within the day, latest end first.
                foreach (var activity in ExchangeCalendarImporter.GetEvents(exchangeCalendarTimeline,
                             () => _timelineEntityFactory.Create<Group>(timeline),
                             () => _timelineEntityFactory.Create<Activity>(timeline),
                             date.AsStartDateTime(dayStartShift), (date + 1).AsStartDateTime(dayStartShift),
                             _office365CalenderService, _ipe.Decrypt, dayStartShift)
                         .OrderByDescending(x => x.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
