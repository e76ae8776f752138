/*
 * Drives a single-page wizard step that creates or edits a timeline fed from calendar folders. On
 * first load it lists the available folders, pre-checks them from the edited timeline (or checks
 * the only one), and copies the edited timeline's title, interval and category flag into bindable
 * properties. Moving on runs on a worker task that marshals back to the UI dispatcher, normalizes
 * the interval, builds the timeline from the checked folders, does a trial event fetch for today,
 * and only then adds or updates the timeline in the shared wizard state. A false result shows the
 * connection status, and any exception is kept in Error.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.Helpers;
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShift;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly GlobalAppSettings globalAppSettings;
        /// <summary>
        /// Seconds held as text for binding; parsed when moving on, so "900" gives a 15-minute
        /// interval.
        /// </summary>
        private string updateInterval;
        private string title;
        private List<OutlookCalendarModelItem> outlookCalendars;
        private bool connectionStatusVisible;
        private Exception error;
        private bool useCategories;

        public string UpdateInterval
        {
            get => updateInterval;
            set
            {
                if (updateInterval == value) return;
                updateInterval = value;
                OnPropertyChanged(nameof(UpdateInterval));
            }
        }

        public string Title
        {
            get => title;
            set
            {
                if (title == value) return;
                title = value;
                OnPropertyChanged(nameof(Title));
            }
        }

        public List<OutlookCalendarModelItem> OutlookCalendars
        {
            get => outlookCalendars;
            set
            {
                if (outlookCalendars == value)
                {
                    return;
                }

                outlookCalendars = value;
                OnPropertyChanged(nameof(OutlookCalendars));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value)
                {
                    return;
                }

                connectionStatusVisible = value;
                OnPropertyChanged(nameof(ConnectionStatusVisible));
            }
        }
        
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value)
                {
                    return;
                }

                error = value;
                OnPropertyChanged(nameof(Error));
            }
        }
        
        /// <summary>
        /// Derived, so it raises no change notification of its own; OnViewLoaded raises it after
        /// filling the list. True only for two or more folders.
        /// </summary>
        public bool MultipleCalendars => OutlookCalendars != null && OutlookCalendars.Count > 1;

        public bool UseCategories
        {
            get => useCategories;
            set
            {
                if (useCategories == value)
                {
                    return;
                }

                useCategories = value;
                OnPropertyChanged(nameof(UseCategories));
            }
        }

        public AddOutlookCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
            
            this.Name = Translation.Current["Outlook Calendar"];
            Title = Translation.Current["Outlook Calendar"];

            // 600 seconds is ten minutes; CheckConnectionPrim falls back to the same value when
            // the text is empty or not an integer.
            UpdateInterval = "600";
            HelpTopic = WebTopics.HelpAddOutlookTimeline;

            UseCategories = true;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            // On reload the folder query is skipped, so the user's checks and edits are kept; only
            // the first load reads the edited timeline.
            if (!isReloaded)
            {
                //Load available calendar folders
                var outlookCalendarFolders = OutlookCalendarImporter.GetAllCalendarFolders();

                OutlookCalendars = outlookCalendarFolders.Select(x => new OutlookCalendarModelItem
                {
                    OutlookCalendarFolder = x
                }).ToList();

                //A single calendar is checked by default
                if (OutlookCalendars.Count() == 1)
                {
                    OutlookCalendars[0].IsChecked = true;
                }

                //Check the calendars of the edited timeline
                if (State.EditedTimeline != null)
                {
                    OutlookCalendars.Where(IsInEditedTimeline).Each(item => item.IsChecked = true);
                    // An empty stored display name falls back to the translated default title.
                    Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["Outlook Calendar"] : State.EditedTimeline.DisplayName;
                    // A whole-second interval prints without a fraction, e.g. ten minutes gives
                    // "600", which the later int.TryParse accepts.
                    UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();

                    // The edited timeline is cast to the calendar timeline type here and
                    // elsewhere; any other type throws.
                    UseCategories = ((OutlookCalendarTimeline)State.EditedTimeline).UseCategories;
                }
            }

            OnPropertyChanged(nameof(MultipleCalendars));
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // The task starts on the thread pool, but CheckConnection at once invokes back onto
            // the UI dispatcher, so the bound properties are read and written on the UI thread
            // while the caller awaits.
            return Task.Run(() => CheckConnection());
        }

        /// <summary>
        /// Keeps a folder's stored color when the edited timeline already holds that id; new
        /// folders, or any folder of a new timeline, get white from RGB 255,255,255. A duplicated
        /// stored id makes SingleOrDefault throw, which the caller's catch turns into Error.
        /// </summary>
        private int GetColor(string outlookCalendarId)
        {
            OutlookCalendar storedCalendar = null;
            if (State.EditedTimeline != null)
            {
                storedCalendar = (from x in ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                                  where x.OutlookCalendarId == outlookCalendarId
                                  select x).SingleOrDefault();
            }
            
            if (storedCalendar != null)
            {
                return storedCalendar.Color;
            }
            return ColorHelper.RgbValuesToColor(255, 255, 255);
        }

        private bool CanMoveToNextPagePrim()
        {
            try
            {
                var calendars = OutlookCalendars
                    .Where(x => x.IsChecked)
                    .Select(x => new OutlookCalendar
                    {
                        Name = x.OutlookCalendarFolder.Name,
                        OutlookCalendarId = x.OutlookCalendarFolder.Id,
                        Color = GetColor(x.OutlookCalendarFolder.Id)
                    })
                    .ToList();

                // With no checked folder there is nothing to fetch; false is returned without
                // setting Error, yet the connection status is still shown.
                if (calendars.Count() == 0)
                {
                    return false;
                }

                OutlookCalendarTimeline timeline;
                if (State.EditedTimeline == null)
                {
                    // A new timeline is created with empty factory arguments and an empty source
                    // type and address.
                    timeline = (OutlookCalendarTimeline)timelineFactory.Create("", "");
                    timeline.SourceTypeName = "";
                }
                else
                {
                    timeline = (OutlookCalendarTimeline)State.EditedTimeline;
                }
                timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["Outlook Calendar"] : Title;
                // The text was already normalized by CheckConnectionPrim, so "900" gives 15
                // minutes; any parse failure would land in the catch.
                timeline.UpdateInterval = TimeSpan.FromSeconds(string.IsNullOrEmpty(UpdateInterval) ? 600 : int.Parse(UpdateInterval));
                timeline.SourceAddress = "";
                timeline.UseCategories = UseCategories;

                timeline.OutlookCalendars = calendars;

                // Trial fetch over today only: at 14:30 the range runs from today 00:00 to
                // tomorrow 00:00, with the configured day-start shift passed along. The returned
                // events are not kept; the call proves the folders can be read before the wizard
                // state changes.
                OutlookCalendarImporter.GetEvents(
                    calendars,
                    UseCategories,
                    () => timelineEntityFactory.Create<Group>(timeline),
                    () => timelineEntityFactory.Create<Activity>(timeline),
                    Clock.Now().Date,
                    Clock.Now().AddDays(1).Date,
                    globalAppSettings.GetSnapshot(null, false).GetDayStartShiftAsTimeSpan());

                // The wizard state changes only after the fetch has succeeded.
                if (State.EditedTimeline != null)
                {
                    State.UpdateTimeline(timeline);
                }
                else
                {
                    State.AddTimeline(timeline);
                }
            }
            catch (Exception e)
            {
                // Kept for the view; CheckConnectionPrim then sets ConnectionStatusVisible.
                Error = e;
                return false;
            }

            return true;
        }

        /// <summary>
        /// This is the only page, so no next page follows.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage => true;

        /// <summary>
        /// Matches by folder id rather than name, so a renamed folder stays checked.
        /// </summary>
        private bool IsInEditedTimeline(OutlookCalendarModelItem item)
        {
            return ((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars
                .Any(x => x.OutlookCalendarId == item.OutlookCalendarFolder.Id);
        }
        
        private bool CheckConnection()
        {
            // Dispatcher.Invoke blocks the worker task until the UI thread has run the check and
            // returned its result.
            return Application.Current.Dispatcher.Invoke(CheckConnectionPrim);
        }

        private bool CheckConnectionPrim()
        {
            // Empty or non-integer text, including a value too large for int, is reset to "600"
            // before the timeline is built, so "abc" becomes "600" and the later int.Parse gets
            // valid text.
            if (string.IsNullOrEmpty(UpdateInterval))
            {
                UpdateInterval = "600";
            }
            else if (!int.TryParse(UpdateInterval, out _))
            {
                UpdateInterval = "600";
            }

            if (CanMoveToNextPagePrim())
            {
                return true;
            }

            // Shown on any false result, whether no folder was checked or building and fetching
            // threw.
            ConnectionStatusVisible = true;
            return false;
        }
    }
}
