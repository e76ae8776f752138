/*
 * Reads calendars and their events from Google Calendar for one timeline at a time. Each public
 * call builds a new CalendarService and disposes of it afterwards. The service's credentials are
 * the tokens stored under the timeline key, or a browser sign-in when none are stored. Calendar
 * lists and event lists are fetched page by page until Google returns no next-page token. Events
 * are grouped per requested calendar id, titled and coloured from the matching calendar list
 * entry, and converted through CalendarEvent.FromGoogleEvent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>
    /// Reads the user's Google calendars. Each timeline is authorized on its own: its tokens are kept
    /// under its key in the content folder.
    /// </summary>
    public class GoogleCalendarService
    {
        /// <summary>
        /// Both names are relative to contentDir. The first is the OAuth client secrets file, and
        /// the second is the folder where FileDataStore keeps each key's tokens.
        /// </summary>
        private const string ClientSecretsFileName = "client_secrets.json";
        private const string TokensFolderName = "Tokens";

        private readonly string contentDir;

        public GoogleCalendarService(string contentDir)
        {
            this.contentDir = contentDir;
        }

        // Google Calendar's address; a run may point it at another server through the environment.
        private static string BaseUri => Environment.GetEnvironmentVariable("GOOGLE_CALENDAR_ADDRESS");

        /// <summary>
        /// Google's installed-application authorization: the tokens kept for the key, else a sign-in
        /// in the browser.
        /// </summary>
        public async Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken)
        {
            // The secrets file is read again on every call. The timeline key is the user name for
            // AuthorizeAsync: tokens stored under it are reused or refreshed, and otherwise a
            // browser sign-in starts. The true argument makes FileDataStore take the path as a
            // full path.
            var clientSecrets = await GoogleClientSecrets.FromFileAsync(Path.Combine(contentDir, ClientSecretsFileName), cancellationToken);
            return await GoogleWebAuthorizationBroker.AuthorizeAsync(clientSecrets.Secrets,
                new[] { CalendarService.Scope.CalendarReadonly }, timelineKey, cancellationToken,
                new FileDataStore(Path.Combine(contentDir, TokensFolderName), true));
        }

        public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
        {
            using var service = await CreateService(timelineKey);
            return (await ListCalendars(service))
                .Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Name = calendar.Summary })
                .ToArray();
        }

        /// <summary>
        /// One group per calendar id with its events over the period, recurring events as their single
        /// occurrences; no calendars when none were saved (null).
        /// </summary>
        public async Task<CalendarGroup[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
        {
            // Null means no calendars were saved. An empty array also yields no groups, but only
            // after the service has been created and the calendar list has been read.
            if (calendarIds == null)
            {
                return new CalendarGroup[0];
            }

            using var service = await CreateService(timelineKey);
            var calendars = await ListCalendars(service);
            var calendarGroups = new List<CalendarGroup>();
            foreach (var calendarId in calendarIds)
            {
                // A saved id that is no longer in the user's list still has its events requested.
                // Its group then takes the id as its title and white as its colour.
                var calendar = calendars.FirstOrDefault(c => c.Id == calendarId);
                var events = new List<Event>();
                string pageToken = null;
                do
                {
                    var request = service.Events.List(calendarId);
                    request.TimeMin = from;
                    request.TimeMax = to;
                    // SingleEvents expands recurring events into their occurrences. TimeMin and
                    // TimeMax select the events that overlap the period.
                    request.SingleEvents = true;
                    request.PageToken = pageToken;
                    var page = await request.ExecuteAsync();
                    // A page with no events may have null Items, so an empty array stands in.
                    events.AddRange(page.Items ?? new Event[0]);
                    pageToken = page.NextPageToken;
                } while (pageToken != null);

                calendarGroups.Add(new CalendarGroup
                {
                    Id = calendarId,
                    Title = calendar?.Summary ?? calendarId,
                    Color = ToColor(calendar?.BackgroundColor),
                    CalendarEvents = events.Select(CalendarEvent.FromGoogleEvent).ToArray()
                });
            }

            return calendarGroups.ToArray();
        }

        /// <summary>
        /// Credentials are fetched anew for every service, and each caller disposes of the service
        /// through using.
        /// </summary>
        private async Task<CalendarService> CreateService(string timelineKey)
        {
            return new CalendarService(new BaseClientService.Initializer
            {
                HttpClientInitializer = await GetCredentialsAsync(timelineKey, CancellationToken.None),
                BaseUri = BaseUri
            });
        }

        /// <summary>
        /// Follows NextPageToken until it is null, so a calendar list longer than one page is read
        /// in full.
        /// </summary>
        private static async Task<List<CalendarListEntry>> ListCalendars(CalendarService service)
        {
            var calendars = new List<CalendarListEntry>();
            string pageToken = null;
            do
            {
                var request = service.CalendarList.List();
                request.PageToken = pageToken;
                var page = await request.ExecuteAsync();
                calendars.AddRange(page.Items ?? new CalendarListEntry[0]);
                pageToken = page.NextPageToken;
            } while (pageToken != null);

            return calendars;
        }

        // Google gives a calendar's colour as "#rrggbb".
        private static int ToColor(string color)
        {
            // A missing colour, or any text that is not exactly seven characters long, gives
            // white.
            if (string.IsNullOrEmpty(color) || color.Length != 7)
            {
                return ColorHelper.RgbValuesToColor(255, 255, 255);
            }

            // Parses the six hex digits after '#'. For "#3366cc", rgb is 0x3366CC: red = rgb >> 16
            // = 51, green = (rgb >> 8) & 0xFF = 102, blue = rgb & 0xFF = 204. Non-hex digits make
            // int.Parse throw.
            var rgb = int.Parse(color.Substring(1), NumberStyles.HexNumber);
            return ColorHelper.RgbValuesToColor(rgb >> 16, (rgb >> 8) & 0xFF, rgb & 0xFF);
        }
    }
}
