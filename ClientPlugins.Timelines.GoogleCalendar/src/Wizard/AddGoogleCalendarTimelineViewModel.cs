/*
 * Runs the wizard page that links a Google account to a calendar timeline, lists that account's
 * calendars and saves the checked ones on a new or existing timeline. An existing timeline loads
 * its calendar list when the view loads. A new one must first go through the authorize command,
 * which gets a credential under a key made for this page and then loads the list. Finishing goes
 * through CanMoveToNextPage, which runs OnDone on the UI dispatcher. The calendar list, the
 * credential and Error are shared between these steps.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Core;
using Finkit.ManicTime.Common.Localization;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
    public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// A new key for each instance. The credential is requested under it and a newly created
        /// timeline stores it, so later list loads for that timeline pass the same key.
        /// </summary>
        private readonly string timelineKey = Guid.NewGuid().ToString();

        private readonly ITimelineFactory timelineFactory;
        private readonly GoogleCalendarService googleCalendarService;

        /// <summary>
        /// Set by an authorization that completes and cleared when one throws. OnDone will not
        /// create a new timeline while it is null.
        /// </summary>
        private UserCredential userCredential;
        /// <summary>
        /// Non-null only while an authorization is running. OnCancel checks it, and OnAuthorize's
        /// finally block resets it.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource;

        public DelegateCommand AuthorizeCommand { get; private set; }

        private string title;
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

        private bool connectionStatusVisible;
        public bool ConnectionStatusVisible
        {
            get => connectionStatusVisible;
            set
            {
                if (connectionStatusVisible == value) return;
                connectionStatusVisible = value;
                OnPropertyChanged("OnlineServicesVisible");
                OnPropertyChanged("ErrorVisible");
            }
        }

        private Exception error;
        public Exception Error
        {
            get => error;
            set
            {
                if (error == value) return;
                error = value;
                // Each change, including a change back to null, is handed to ViewHelper.ShowError
                // before the bindings are notified.
                ViewHelper.ShowError(WindowHost, error);
                OnPropertyChanged(nameof(Error));
                OnPropertyChanged("ErrorVisible");
            }
        }

        private GoogleCalendarListItem[] calendarList;
        public GoogleCalendarListItem[] CalendarList
        {
            get => calendarList;
            set
            {
                if (calendarList == value) return;
                calendarList = value;
                OnPropertyChanged(nameof(CalendarList));
            }
        }

        private bool calendarListVisible;
        public bool CalendarListVisible
        {
            get => calendarListVisible;
            set
            {
                if (calendarListVisible == value) return;
                calendarListVisible = value;
                OnPropertyChanged(nameof(CalendarListVisible));
            }
        }

        public bool ConnectionSuccessful
        {
            get
            {
                // An edited timeline counts as connected without a new credential, while a new
                // timeline needs one. In both cases a stored Error makes this false. For example,
                // a credential was obtained but the list load then threw.
                if (State.EditedTimeline != null || userCredential != null)
                    return Error == null;
                return false;
            }
        }

        public AddGoogleCalendarTimelineViewModel(ITimelineFactory timelineFactory, GoogleCalendarService googleCalendarService)
        {
            this.timelineFactory = timelineFactory;
            this.googleCalendarService = googleCalendarService;

            Name = Translation.Current["#WindowTitle.AddTimeline#"];
            Title = Translation.Current["#WindowTitle.AddTimeline#"];

            HelpTopic = WebTopics.HelpAddGoogleTimeline;

            AuthorizeCommand = new DelegateCommand(OnAuthorize);
        }

        /// <summary>
        /// Runs as async void, so the load failure is caught here and stored in Error instead of
        /// being left unobserved.
        /// </summary>
        public override async void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            var isNewTimeline = State.EditedTimeline == null;
            if (!isNewTimeline)
            {
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["#String.NewTimeline#"] : State.EditedTimeline.DisplayName;
                try
                {
                    await LoadCalendarList();
                }
                catch (Exception ex)
                {
                    Error = ex;
                }
            }

            // Authorization is offered only for new timelines. An edited one keeps the key it was
            // created with.
            AuthorizeCommand.CanExecute = isNewTimeline;
        }

        private async void OnAuthorize()
        {
            try
            {
                // A new attempt starts with no error, so a success after a failure counts.
                Error = null;
                IsRefreshing = true;
                ShowCancelButton = true;
                cancellationTokenSource = new CancellationTokenSource();
                await AuthorizeAsync(cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                //Ignore
            }
            catch (Exception ex)
            {
                // Only a non-cancellation failure clears the credential. A cancelled attempt never
                // reaches the assignment in AuthorizeAsync, so any earlier credential stays.
                userCredential = null;
                Error = ex;
            }
            finally
            {
                ShowCancelButton = false;
                IsRefreshing = false;
                // Reset after every attempt, so a later OnCancel returns early.
                cancellationTokenSource = null;
            }

            try
            {
                // Runs after every attempt, whatever its outcome. A failure here is stored in
                // Error, which then makes ConnectionSuccessful false.
                await LoadCalendarList();
            }
            catch (Exception ex)
            {
                Error = ex;
            }

            // ConnectionSuccessful is computed, so it is raised by hand once userCredential and
            // Error have settled.
            OnPropertyChanged(nameof(ConnectionSuccessful));
            ConnectionStatusVisible = true;
        }

        private async Task<bool> AuthorizeAsync(CancellationToken cancellationToken)
        {
            // A null result leaves userCredential null and the method returns false.
            userCredential = await googleCalendarService.GetCredentialsAsync(timelineKey, cancellationToken);
            return userCredential != null;
        }

        private async Task LoadCalendarList()
        {
            // An edited timeline that is not a GoogleCalendarTimeline makes this cast throw
            // InvalidCastException.
            var timeline = (GoogleCalendarTimeline) State.EditedTimeline;

            if (timeline == null)
            {
                CalendarList = await googleCalendarService.GetCalendarList(timelineKey);
            }
            else
            {
                // Uses the timeline's own stored key, not the key made by this page.
                CalendarList = await googleCalendarService.GetCalendarList(timeline.TimelineKey);

                if (timeline.CalendarsToShow != null)
                {
                    // Checks the calendars already chosen. With CalendarsToShow {"a","c"} and the
                    // list a, b, c, items a and c are checked and b keeps its loaded state.
                    CalendarList.Each(calendarItem =>
                    {
                        if (timeline.CalendarsToShow.Contains(calendarItem.Id))
                        {
                            calendarItem.IsChecked = true;
                        }
                    });
                }
            }

            // Reached only when GetCalendarList did not throw.
            CalendarListVisible = true;
        }

        private bool OnDone()
        {
            // Hidden before validation and shown again only on the empty-selection path.
            ConnectionStatusVisible = false;

            GoogleCalendarTimeline timeline;
            if (State.EditedTimeline == null)
            {
                // This false is returned through CanMoveToNextPage, so the page is not finished.
                if (userCredential == null)
                    return false;

                timeline = (GoogleCalendarTimeline) timelineFactory.Create("GoogleCalendar", "Google Calendar");
                timeline.TimelineKey = timelineKey;
                timeline.SourceTypeName = "GoogleCalendar";
                timeline.SourceAddress = "";
            }
            else
            {
                timeline = (GoogleCalendarTimeline) State.EditedTimeline;
            }

            timeline.DisplayName = string.IsNullOrEmpty(Title) ? Translation.Current["#String.UntitledTimeline#"] : Title;
            // Every save sets a 30-minute interval, replacing an edited timeline's earlier value.
            timeline.UpdateInterval = TimeSpan.FromMinutes(30);
            
            // The list is null when it failed to load; then nothing is selected.
            var selectedCalendars = (CalendarList ?? new GoogleCalendarListItem[0])
                .Where(item => item.IsChecked)
                .ToArray();

            if (!selectedCalendars.Any())
            {
                // Assigning Error also shows it through ViewHelper, which is how the user learns
                // why finishing was refused.
                Error = new ArgumentException("Must be selected at least one Google calendar.");
                ConnectionStatusVisible = true;
                return false;
            }

            // Only the ids are kept. Checked items x and z give CalendarsToShow {x, z}.
            timeline.CalendarsToShow = selectedCalendars
                .Select(item => item.Id)
                .ToArray();

            // The same test as above picks between adding the timeline and updating the existing
            // one.
            if (State.EditedTimeline == null)
            {
                State.AddTimeline(timeline);
            }
            else
            {
                State.UpdateTimeline(timeline);
            }

            return true;
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // Returning null here, together with IsLastPage, makes this the only page of the
            // wizard.
            return null;
        }

        public override bool IsLastPage => true;

        public override async Task<bool> CanMoveToNextPage()
        {
            // OnDone changes bound properties and may show an error, so it is marshalled onto the
            // UI dispatcher. Its bool becomes the task's result.
            return await Task.Factory.StartNew(() => Application.Current.Dispatcher.Invoke(OnDone));
        }

        protected override void OnCancel()
        {
            // Does nothing unless an authorization is running. Otherwise it cancels the pending
            // credential request and asks for the window to close with Cancel.
            if (cancellationTokenSource == null) return;
            cancellationTokenSource.Cancel();
            OnCloseRequested(MessageButtons.Cancel);
        }
    }
}
