/*
 * A timeline type with two settings, a group color and an array of calendar names, stored in the
 * base Properties collection under keys read from resource strings.
 */
using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline : Timeline
{
    public int GroupColor
    {
        get => GetPropertyValueOrDefault<int>(ResourceStrings.GetString(19601));
        set => this.Properties[ResourceStrings.GetString(19612)] = value;
    }

    public string[] CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(ResourceStrings.GetString(19595));
        set => this.Properties[ResourceStrings.GetString(19643)] = value;
    }

    /// <summary>
    /// Every argument goes straight to the base constructor; this class keeps no fields of its own.
    /// </summary>
    public GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
