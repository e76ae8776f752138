/*
 * Holds one Office 365 sign-in: the access token, its UTC expiry, and the serialized token cache
 * with the name of its format. SetGlobalCredentials fills it from a fresh authentication result,
 * and SetGlobalCredentialsFromTimelineOptions fills it from a stored timeline. The wizard copies
 * these values back onto the timeline in the stored form.
 */
using System;
using System.Globalization;
using System.Linq;
using Microsoft.Identity.Client;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// The Office 365 sign-in that the authentication, the calendar service and the loaders share.
    /// </summary>
    public class Office365Credentials
    {
        public string AccessToken { get; private set; }
        public DateTime ValidUntilUtc { get; private set; }
        public byte[] SerializedTokenCache { get; private set; }
        public string SerializedTokenCacheFormat { get; private set; }

        public void SetGlobalCredentials(AuthenticationResult authenticationResult, byte[] tokenCache, string format)
        {
            AccessToken = authenticationResult.AccessToken;
            // ExpiresOn is a DateTimeOffset, and UtcDateTime turns it into UTC. That matches the
            // way the stored expiry is parsed back below.
            ValidUntilUtc = authenticationResult.ExpiresOn.UtcDateTime;
            SerializedTokenCache = tokenCache;
            SerializedTokenCacheFormat = format;
        }

        /// <summary>
        /// The reverse of what Office365CalendarService.UpdateTimelineCredentials stores; a missing
        /// expiry counts as expired.
        /// </summary>
        public void SetGlobalCredentialsFromTimelineOptions(ExchangeCalendarTimeline timeline)
        {
            AccessToken = timeline.AccessToken;
            // AssumeUniversal reads text without an offset as UTC, and AdjustToUniversal converts
            // text with an offset. For example, "10:00+02:00" becomes 08:00 UTC.
            ValidUntilUtc = string.IsNullOrEmpty(timeline.ValidUntilUtc)
                ? DateTime.MinValue
                : DateTime.Parse(timeline.ValidUntilUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            // The timeline keeps the cache as one int per byte, and each int is narrowed back to a
            // byte. A null cache stays null.
            SerializedTokenCache = timeline.SerializedTokenCache?.Select(b => (byte)b).ToArray();
            SerializedTokenCacheFormat = timeline.SerializedTokenCacheFormat;
        }
    }
}
