using System;
using System.Collections.Generic;
using System.Linq;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    /// <summary>   Outlook activity fetcher implementation. </summary>
    /// <remarks>   Most of the work is done in <see cref="OutlookCalendarImporter"/>. </remarks>
    public class OutlookCalendarActivityFetcher : IActivityFetcher
    {
        private readonly ITimelineEntityFactory timelineEntityFactory;
	    
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>   Constructor. </summary>
        /// <param name="timelineEntityFactory">    The activity factory. Required by OutlookCalendarImporter. </param>
        /// <param name="globalAppSettings">        The global application settings. </param>
        public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
            this.globalAppSettings = globalAppSettings;
        }

	    /// <inheritdoc cref="IActivityFetcher.Enumerate(Timeline,int,int,string,DefaultNodeBehavior)" />
        /// <remarks>   Days are fetched from the end date back to the start date, each day ordered by descending end time. </remarks>
        public IEnumerable<Activity> Enumerate(
            Timeline timeline, 
            int startDate, 
            int endDate, 
            string query, 
            DefaultNodeBehavior defaultNodeBehavior)
        {
            // The shift is read once per enumeration, so every day in the range uses the same day
            // boundary even if the setting changes while the caller is still iterating.
            var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
            // Walking from endDate down to startDate yields the latest day first; an empty
            // sequence results when startDate is greater than endDate.
            for (var date = endDate; date >= startDate; date--)
            {
                // The cast throws InvalidCastException for any timeline that is not an
                // OutlookCalendarTimeline, and only when the first item is requested, since this
                // is an iterator.
                var outlookTimeline = (OutlookCalendarTimeline)timeline;

                // Each day is fetched separately with its own shifted bounds, so ordering by
                // EndTime applies within a day only. With days 3 to 5 the output is day 5's events
                // latest-ending first, then day 4's, then day 3's.
                foreach (var activity in OutlookCalendarImporter.GetEvents(outlookTimeline.OutlookCalendars, outlookTimeline.UseCategories, 
	                         () => timelineEntityFactory.Create<Group>(outlookTimeline), () => timelineEntityFactory.Create<Activity>(outlookTimeline), 
                             date.AsStartDateTime((TimeSpan)dayStartShift), date.AsEndDateTime((TimeSpan)dayStartShift), (TimeSpan)dayStartShift)
                             .OrderByDescending(a => a.EndTime))
                {
                    yield return activity;
                }
            }
        }
    }
}
