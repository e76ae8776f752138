/*
 * Saves the wizard's result onto a timeline. When nothing is being edited, that is a new Exchange
 * timeline from the factory; otherwise it is the edited one. It sets the name, update interval and
 * colour, copies in the current Office 365 credentials, and then hands the timeline to the wizard
 * state to add or update.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using System;
    using System.Linq;
    using Finkit.ManicTime.Common.Localization;
    using Finkit.ManicTime.Shared.Helpers;

    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        /// <summary>
        /// Adds the new timeline or updates the edited one, only after a successful connection test.
        /// </summary>
        private bool SetNewTimeline()
        {
            // Without a successful authentication there are no credentials to store, so nothing is
            // saved and the caller gets false.
            if (!this.IsAuthSuccess)
            {
                return false;
            }

            var timeline = this.State.EditedTimeline == null
                ? (ExchangeCalendarTimeline)this.timelineFactory.Create("Exchange", "Exchange calendar")
                : (ExchangeCalendarTimeline)this.State.EditedTimeline;

            // An empty title falls back to the translated default name. int.Parse on the interval
            // below throws when the text is not a whole number.
            timeline.DisplayName = string.IsNullOrEmpty(this.Title) ? Translation.Current["Exchange calendar"] : this.Title;
            // The page shows the interval in seconds.
            timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(this.UpdateInterval));
            timeline.Color = this.GetDefaultColor();

            // Stored as Office365CalendarService.UpdateTimelineCredentials stores them.
            timeline.AccessToken = this.credentials.AccessToken;
            // The UTC expiry is stored as ISO 8601 text, which
            // SetGlobalCredentialsFromTimelineOptions parses back as UTC.
            timeline.ValidUntilUtc = this.credentials.ValidUntilUtc.FormatIso8601();
            // Each cache byte is widened to an int for the timeline, and a null cache stays null.
            timeline.SerializedTokenCache = this.credentials.SerializedTokenCache?.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = this.credentials.SerializedTokenCacheFormat;

            // This repeats the test used above to pick the timeline, so a created timeline is
            // always added and an edited one is always updated.
            if (this.State.EditedTimeline == null)
            {
                this.State.AddTimeline(timeline);
            }
            else
            {
                this.State.UpdateTimeline(timeline);
            }

            return true;
        }
    }
}
