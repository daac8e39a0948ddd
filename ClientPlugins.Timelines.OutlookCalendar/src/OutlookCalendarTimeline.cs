/*
 * A timeline that keeps its settings, the chosen calendars and whether to use categories, in the
 * base class's property bag instead of in fields. Both getters fill in a default when no value is
 * found, so callers never get null.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarTimeline : Timeline
    {
        public List<OutlookCalendar> OutlookCalendars { 
            // When the lookup yields null, the getter assigns a new empty list through the setter
            // and returns that same list.
            get => GetPropertyValueOrDefault<List<OutlookCalendar>>(ResourceStrings.GetString(4502)) ?? (OutlookCalendars = new List<OutlookCalendar>()); 
            set => Properties[ResourceStrings.GetString(5087)] = value; 
        }

        public bool UseCategories
        {
            // A missing value defaults to true, which is written back through the setter before it
            // is returned.
            get => GetPropertyValueOrDefault<bool?>(ResourceStrings.GetString(4707)) ?? (UseCategories = true);
            set => Properties[ResourceStrings.GetString(4733)] = value;
        }

        public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName) 
            : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
        {
        }
    }
}
