/*
 * View model for the wizard page that creates or edits an Exchange calendar timeline through
 * Office 365. It exposes a title and an update interval for binding, along with status properties
 * for a connection test. The test refreshes the token silently and then fetches today's calendar
 * items. When an existing timeline is being edited, OnViewLoaded copies its values and credentials
 * into the page and runs the test at once. On finish, CanMoveToNextPage hops to the UI thread,
 * repairs the interval text and lets SetNewTimeline decide whether the wizard may close.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using Finkit.ManicTime.Client.Main.Views;
    using Finkit.ManicTime.Client.Views;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Common.Servers.Repositories;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;

    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Media;
    using Finkit.ManicTime.Common.Core;

    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        private readonly ITimelineFactory timelineFactory;
        private readonly ITimelineEntityFactory timelineEntityFactory;
        private readonly Office365Authentication authentication;
        private readonly Office365Credentials credentials;
        private readonly Office365CalendarService office365Service;
        private readonly IPE ipe;
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>
        /// Becomes true only when OnViewLoaded loads an edited timeline. TestConnection passes its
        /// negation to RefreshTokenSilentlyAsync, so a new timeline passes true and an edited one
        /// passes false.
        /// </summary>
        private bool isGlobalCredentialsSet;
        private DelegateCommand testConnectionCommand;
        /// <summary>
        /// Kept as text because it binds to an input box; it is only checked to be an integer when
        /// the wizard finishes.
        /// </summary>
        private string updateInterval;
        private string title;
        private bool connectionStatusVisible;
        private bool isAuthSuccess;
        private Exception error;

        public DelegateCommand TestConnectionCommand
        {
            get => this.testConnectionCommand;
            set => this.testConnectionCommand = value;
        }

        public string UpdateInterval
        {
            get => this.updateInterval;
            set
            {
                // Each setter here raises PropertyChanged only when the value actually changes, so
                // bindings don't refresh on repeated assignments.
                if (this.updateInterval == value)
                {
                    return;
                }

                this.updateInterval = value;

                this.OnPropertyChanged(nameof(this.UpdateInterval));
            }
        }

        public string Title
        {
            get => this.title;

            set
            {
                if (this.title == value)
                {
                    return;
                }

                this.title = value;

                this.OnPropertyChanged(nameof(this.Title));
            }
        }

        public bool ConnectionStatusVisible
        {
            get => this.connectionStatusVisible;
            set
            {
                if (this.connectionStatusVisible == value)
                {
                    return;
                }

                this.connectionStatusVisible = value;

                this.OnPropertyChanged(nameof(this.ConnectionStatusVisible));
            }
        }

        public bool IsAuthSuccess
        {
            get => this.isAuthSuccess;
            set
            {
                if (this.isAuthSuccess == value)
                {
                    return;
                }

                this.isAuthSuccess = value;
                this.OnPropertyChanged(nameof(this.IsAuthSuccess));
            }
        }

        public Exception Error
        {
            get => this.error;
            set
            {
                // Uses the static object.Equals, which tolerates null on either side, so clearing
                // an already-null error raises nothing.
                if (Equals(this.error, value))
                {
                    return;
                }

                this.error = value;
                this.OnPropertyChanged(nameof(this.Error));
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(
            ITimelineFactory timelineFactory,
            ITimelineEntityFactory timelineEntityFactory,
            Office365Credentials credentials,
            Office365Authentication authentication,
            Office365CalendarService office365CalenderService,
            IPE ipe,
            GlobalAppSettings globalAppSettings)
        {
            this.timelineFactory = timelineFactory;
            this.timelineEntityFactory = timelineEntityFactory;
            this.credentials = credentials;
            this.authentication = authentication;
            this.office365Service = office365CalenderService;
            this.ipe = ipe;
            this.globalAppSettings = globalAppSettings;

            this.Name = Translation.Current["Exchange calendar"];
            this.Title = Translation.Current["Exchange calendar"];
            this.UpdateInterval = "5";
            this.HelpTopic = WebTopics.HelpAddExchangeTimeline;

            this.IsAuthSuccess = false;

            // CanExecute is fixed to true, so the test command stays enabled even while a test is
            // running.
            this.TestConnectionCommand = new DelegateCommand(this.TestConnection) { CanExecute = true };
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            //Update current view from the editted timeline

            if (this.State.EditedTimeline is null)
                return;

            this.Title = string.IsNullOrEmpty(this.State.EditedTimeline.DisplayName) ? Translation.Current["Exchange"] : this.State.EditedTimeline.DisplayName;

            // The var pattern always matches, so this always runs. The interval is shown in
            // seconds, so a five-minute interval becomes "300".
            if (this.State.EditedTimeline.UpdateInterval is var ts)
            {
                this.UpdateInterval = ts.TotalSeconds.ToString();
            }

            // The cast throws if the edited timeline is not an ExchangeCalendarTimeline.
            var exchangeCalendarTimeline = (ExchangeCalendarTimeline)this.State.EditedTimeline;

            //Set user credentials from timeline options 
            if (exchangeCalendarTimeline.AccessToken != null)
            {
                // Stored credentials are copied into the shared credentials object only when the
                // timeline carries an access token.
                this.credentials.SetGlobalCredentialsFromTimelineOptions(exchangeCalendarTimeline);
            }

            this.isGlobalCredentialsSet = true;
            // Editing an existing timeline runs the connection test immediately, so the user sees
            // whether the saved credentials still work.
            this.TestConnection();
        }

        /// <summary>
        /// async void: every exception must be caught inside, which the catch-all below does. Error
        /// and status are cleared first so a retry does not show the stale result.
        /// </summary>
        private async void TestConnection()
        {
            try
            {
                this.Error = null;
                this.ConnectionStatusVisible = false;

                // Because of ConfigureAwait(false), the code after this await may run on a
                // thread-pool thread. The property setters below then raise PropertyChanged from
                // that thread.
                await this.authentication.RefreshTokenSilentlyAsync(!this.isGlobalCredentialsSet).ConfigureAwait(false);   

                // Fetches only today's items as a probe; the result is discarded and only success
                // or failure matters.
                await this.office365Service.GetCalendarItems(Clock.Now().Date, Clock.Now().Date);
                this.IsAuthSuccess = true;

            }
            catch (Exception exception)
            {
                // Any failure is exposed to the view, logged, and makes the status panel visible.
                this.Error = exception;

                this.IsAuthSuccess = false;
                ApplicationLog.WriteError(exception);
                this.ConnectionStatusVisible = true;
            }
        }

        public override Task<bool> CanMoveToNextPage()
        {
            // Runs on the pool, but IsCanMoveToNextPage immediately marshals back to the UI
            // dispatcher.
            return Task.Run(this.IsCanMoveToNextPage);
        }

        private int GetDefaultColor()
        {
            // The edited timeline keeps its own colour; a new one gets the fixed RGB value 25,
            // 123, 189.
            return this.State.EditedTimeline != null
                ? ((ExchangeCalendarTimeline)this.State.EditedTimeline).Color
                : ColorHelper.RgbValuesToColor(25, 123, 189);
        }

        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            // No further page, matching IsLastPage.
            return null;
        }

        public override bool IsLastPage => true;

        bool IsCanMoveToNextPage()
        {
            return Application.Current.Dispatcher.Invoke(this.IsCanMoveToNextPageInUIContext);
        }

        bool IsCanMoveToNextPageInUIContext()
        {
            // Empty or non-integer text such as "abc" is reset to "5". Text like "-3" still
            // parses, so it is kept.
            if (string.IsNullOrEmpty(this.UpdateInterval) || !int.TryParse(this.UpdateInterval, out _))
            {
                this.UpdateInterval = "5";
            }

            if (this.SetNewTimeline())
            {
                return true;
            }

            // When SetNewTimeline fails, the connection status panel is shown and the wizard stays
            // on this page.
            this.ConnectionStatusVisible = true;
            return false;
        }
    }
}
