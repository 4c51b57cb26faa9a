/*
 * Exposes the plugin's calendar settings and saved sign-in data as typed properties over the base
 * timeline's string-keyed Properties collection. Each getter reads its key through
 * GetPropertyValueOrDefault and each setter writes the same key, so the getter and setter of a
 * property must always use the same literal.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get { return GetPropertyValueOrDefault<int>("color"); }
            set { Properties["color"] = value; }
        }

        public string AccessToken
        {
            get { return GetPropertyValueOrDefault<string>("access_token"); }
            set { Properties["access_token"] = value; }
        }

        public int[] SerializedTokenCache
        {
            get { return GetPropertyValueOrDefault<int[]>("serialized_token_cache"); }
            set { Properties["serialized_token_cache"] = value; }
        }

        public string ValidUntilUtc
        {
            get { return GetPropertyValueOrDefault<string>("valid_until_utc"); }
            set { Properties["valid_until_utc"] = value; }
        }

        public string SerializedTokenCacheFormat
        {
            get { return GetPropertyValueOrDefault<string>("serialized_token_cache_format"); }
            set { Properties["serialized_token_cache_format"] = value; }
        }

        /// <summary>
        /// The key "office_365_calendar_id" does not follow the property name; renaming it would
        /// detach the getter from values already stored under the old key.
        /// </summary>
        public string ExchangeCalendarId
        {
            get { return GetPropertyValueOrDefault<string>("office_365_calendar_id"); }
            set { Properties["office_365_calendar_id"] = value; }
        }

        public string[] SelectedCalendars
        {
            get { return GetPropertyValueOrDefault<string[]>("selected_calendars"); }
            set { Properties["selected_calendars"] = value; }
        }

        /// <summary>
        /// All arguments go unchanged to the base constructor; this class adds no fields of its
        /// own.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
    }
}
