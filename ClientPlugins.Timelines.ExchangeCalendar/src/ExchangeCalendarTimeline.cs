/*
 * Holds the settings of one Exchange calendar timeline. Each property is kept in the base
 * Properties dictionary under its own name and read back through GetPropertyValueOrDefault. The
 * importer reads AccessToken from here, and the username and password directly from Properties, to
 * choose its calendar source.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            // The literal key "Color" is the same string that nameof(Color) writes in the setter,
            // so reads and writes use one entry.
            get => GetPropertyValueOrDefault<int>("Color");
            set => Properties[nameof(Color)] = value;
        }
        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>(nameof(AccessToken));
            set => Properties[nameof(AccessToken)] = value;
        }
        public int[] SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
            set => Properties[nameof(SerializedTokenCache)] = value;
        }
        public string ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string>("ValidUntilUtc");
            set => Properties["ValidUntilUtc"] = value;
        }
        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
            set => Properties["SerializedTokenCacheFormat"] = value;
        }
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
            set => Properties["ExchangeCalendarId"] = value;
        }

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
