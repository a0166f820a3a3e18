/*
 * Defines a Timeline subclass that exposes typed properties over the base class's Properties
 * dictionary, each stored under a string key equal to its own name. Getters read through
 * GetPropertyValueOrDefault and setters write straight into Properties, so values persist with the
 * timeline. It keeps display color, access token, serialized token cache, expiry text and calendar
 * id.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public static readonly TimeSpan DefaultUpdateInterval = TimeSpan.FromMinutes(5);

        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
            Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }

        public int Color
        {
            get => GetPropertyValueOrDefault<int>("Color");
            set => Properties["Color"] = value;
        }

        public string AccessToken
        {
            get => GetPropertyValueOrDefault<string>("AccessToken");
            set => Properties["AccessToken"] = value;
        }

        /// <summary>
        /// The token cache is kept as an int array, so callers must convert it to and from bytes.
        /// </summary>
        public int[]? SerializedTokenCache
        {
            get => GetPropertyValueOrDefault<int[]?>("SerializedTokenCache");
            set => Properties["SerializedTokenCache"] = value;
        }

        /// <summary>
        /// Expiry is stored as text, so callers must format and parse it themselves.
        /// </summary>
        public string? ValidUntilUtc
        {
            get => GetPropertyValueOrDefault<string?>("ValidUntilUtc");
            set => Properties["ValidUntilUtc"] = value;
        }

        public string SerializedTokenCacheFormat
        {
            get => GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat");
            set => Properties["SerializedTokenCacheFormat"] = value;
        }

        /// <summary>
        /// Identifies which calendar this timeline shows.
        /// </summary>
        public string ExchangeCalendarId
        {
            get => GetPropertyValueOrDefault<string>("ExchangeCalendarId");
            set => Properties["ExchangeCalendarId"] = value;
        }
    }
}
