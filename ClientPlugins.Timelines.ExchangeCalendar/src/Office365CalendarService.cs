/*
 * Fetches calendar events for a time range from Microsoft Graph's calendar view, after making sure
 * the shared credentials are fresh. GetCalendarItems first calls EnsureAuthenticated, which runs a
 * full authentication when no token cache exists and a silent refresh otherwise. The access token
 * is then read from the shared credentials object for every page request. When a timeline is
 * passed and a refresh happened, the new credentials are copied onto it, saved through the
 * messaging client, and the stored timestamp is copied back.
 */
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Json;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;

        public Office365CalendarService(
            Office365Credentials globCredentials,
            Office365Authentication authentication,
            TimelinesMessageClient timelinesMessageClient)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
        }

        // Microsoft Graph's address; a run may point it at another server through the environment.
        private static string GraphAddress => Environment.GetEnvironmentVariable("EXCHANGE_GRAPH_ADDRESS") ?? "https://graph.microsoft.com";

        /// <summary>
        /// Returns the events of every page in the order the server sends them; a failed page
        /// throws, and items from earlier pages are dropped.
        /// </summary>
        public async Task<Office365CalendarItem[]> GetCalendarItems(DateTime from, DateTime to, ExchangeCalendarTimeline? timeline = null)
        {
            // This has to run before the header is built, since the bearer token is read right
            // after it.
            await EnsureAuthenticated(timeline).ConfigureAwait(false);

            var authenticationHeaderValue = new AuthenticationHeaderValue("Bearer", _globCredentials.AccessToken);
            using var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Authorization = authenticationHeaderValue;
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            // This Prefer header asks the server for event bodies as plain text rather than HTML.
            httpClient.DefaultRequestHeaders.Add("Prefer", "outlook.body-content-type=\"text\"");
            // The offset is part of the format, e.g. 09:30 local at UTC+2 becomes
            // "09:30:00.000+02:00", so the server gets an unambiguous instant; it is escaped, since
            // a plain '+' in a query reads as a space.
            var url = $"{GraphAddress}/v1.0/me/calendarview?startDateTime={Uri.EscapeDataString($"{from:yyyy-MM-ddTHH:mm:ss.fffzzz}")}&endDateTime={Uri.EscapeDataString($"{to:yyyy-MM-ddTHH:mm:ss.fffzzz}")}";
            var calendarItems = new List<Office365CalendarItem>();
            // The server gives the events a page at a time; each page links the next.
            while (url != null)
            {
                var response = await httpClient.GetAsync(url).ConfigureAwait(false);
                var resultString = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                    throw new Exception($"Status code: {response.StatusCode}, Content: {resultString}");

                var jResult = JToken.Parse(resultString);
                // Each page's "value" array is appended; the null-forgiving operators assume every
                // page has one.
                calendarItems.AddRange(JsonConvert.DeserializeObject<Office365CalendarItem[]>(jResult["value"]!.ToString(), JsonSettings.Default)!);
                // A page without a next link casts to null, which ends the loop.
                url = (string?)jResult["@odata.nextLink"];
            }
            return calendarItems.ToArray();
        }

        private async Task EnsureAuthenticated(ExchangeCalendarTimeline? timeline)
        {
            // This refreshes one minute before expiry: valid until 10:00:30 and now 09:59:45 gives
            // 10:00:45, which is later, so it refreshes.
            if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(1)))
            {
                if (_globCredentials.SerializedTokenCache == null)
                    await _authentication.AuthenticateAsync().ConfigureAwait(false);
                else
                    await _authentication.RefreshTokenSilentlyAsync(false).ConfigureAwait(false);

                // The timeline copy is only rewritten when a refresh actually happened.
                if (timeline != null)
                    UpdateTimelineCredentials(timeline);
            }
        }

        private void UpdateTimelineCredentials(ExchangeCalendarTimeline timeline)
        {
            timeline.AccessToken = _globCredentials.AccessToken;
            timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();
            // Each cache byte is widened to an int, so byte 200 becomes 200.
            timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
            timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;
            // Result blocks until the save finishes; the returned timestamp is copied back onto
            // the caller's timeline.
            var updatedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
            timeline.Timestamp = updatedTimeline.Timestamp;
        }
    }

}
