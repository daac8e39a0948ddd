/*
 * Defines a timeline type whose calendar settings, colour and sign-in token data are kept as named
 * entries in the base timeline's property store, so they are saved with the timeline itself.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarTimeline : Timeline
    {
        public int Color
        {
            get { return this.GetPropertyValueOrDefault<int>("Color"); }
            // The setter writes the same key string the getter reads, so the two must be changed
            // together.
            set { Properties["Color"] = value; }
        }
        public string AccessToken
        {
            get { return this.GetPropertyValueOrDefault<string>("AccessToken"); }
            set { Properties["AccessToken"] = value; }
        }
        /// <summary>
        /// The token cache is held here as an int array, while the authentication code works with
        /// byte arrays.
        /// </summary>
        public int[] SerializedTokenCache
        {
            get { return this.GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
            set { Properties["SerializedTokenCache"] = value; }
        }
        /// <summary>
        /// Kept as a string rather than a date, so whoever reads it must parse it.
        /// </summary>
        public string ValidUntilUtc
        {
            get { return this.GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
            set { Properties["ValidUntilUtc"] = value; }
        }
        /// <summary>
        /// Names the serialization format of the stored token cache, so the cache can be read back
        /// correctly.
        /// </summary>
        public string SerializedTokenCacheFormat
        {
            get { return this.GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
            set { Properties["SerializedTokenCacheFormat"] = value; }
        }
        public string ExchangeCalendarId
        {
            get { return this.GetPropertyValueOrDefault<string>("ExchangeCalendarId"); }
            set { Properties["ExchangeCalendarId"] = value; }
        }
        public string[] SelectedCalendars
        {
            get { return this.GetPropertyValueOrDefault<string[]>("SelectedCalendars"); }
            set { Properties["SelectedCalendars"] = value; }
        }

        /// <summary>
        /// Adds no logic of its own and passes every argument to the base timeline.
        /// </summary>
        public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
