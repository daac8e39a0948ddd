/*
 * Loads Outlook calendar events for the day view on a background work item, one timeline at a
 * time. For each timeline it reads the day start shift from a settings snapshot and asks
 * OutlookCalendarImporter for activities between the requested local times. Results go back
 * through the callback, which may be called several times: once per timeline with either its
 * activities or a null result plus the exception. If something fails outside the per-timeline
 * handling, it is called again with null for every timeline.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Finkit.ManicTime.Client.Views.DayView;
    using Finkit.ManicTime.Common;
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;
    using Finkit.ManicTime.Plugins.Groups;
    using Finkit.ManicTime.Plugins.Timelines;
    using Finkit.ManicTime.Shared.AppSettings;
    using Finkit.ManicTime.Shared.DayStartShifting;
    using Finkit.ManicTime.Shared.Helpers;
    using Finkit.ManicTime.Shared.Logging;

    /// <summary>   Implementation of day view loader. </summary>
    public class OutlookCalendarDayViewLoader : IDayViewLoader
    {
        /// <summary>
        /// Captured by the factory lambdas below, so the importer creates groups and activities
        /// that belong to the timeline being loaded.
        /// </summary>
        private readonly ITimelineEntityFactory timelineEntityFactory;
        
        private readonly GlobalAppSettings globalAppSettings;

        /// <summary>   Constructor. </summary>
        /// <param name="timelineEntityFactory">    The timeline entity factory. Required by <see cref="OutlookCalendarImporter"/>. </param>
        /// <param name="globalAppSettings">        The global application settings. </param>
        public OutlookCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
        {
            this.timelineEntityFactory = timelineEntityFactory;
	        this.globalAppSettings = globalAppSettings;
        }

	    /// <summary>   Begin load. </summary>
	    /// <param name="timelinesWithTimestamps">  The timelines with timestamps. </param>
	    /// <param name="fromLocalTime">            The load start. </param>
	    /// <param name="toLocalTime">              The load end. </param>
	    /// <param name="onLoadComplete">           The loading result. </param>
	    public void BeginLoad(
            Dictionary<Timeline, object> timelinesWithTimestamps, 
            DateTime fromLocalTime, 
            DateTime toLocalTime, 
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
        {
            // BeginLoad returns before any result exists, and onLoadComplete is invoked from the
            // worker thread, not the caller's.
            ThreadHelper.QueueUserWorkItem(() =>
                {
                    try
                    {
                        foreach (var timeline in timelinesWithTimestamps.Keys)
                        {
                            // A failure here is limited to this timeline, so one broken calendar
                            // does not stop the remaining ones from loading.
                            try
                            {
                                // Any other timeline type throws InvalidCastException, which the
                                // catch below reports as a null result for this timeline only.
                                var outlookTimeline = (OutlookCalendarTimeline)timeline;

                                Func<Group> createGroup = () => timelineEntityFactory.Create<Group>(outlookTimeline);
                                Func<Activity> createActivity = () => timelineEntityFactory.Create<Activity>(outlookTimeline);

                                // The snapshot is taken inside the loop, so each timeline uses the
                                // shift current when it is loaded.
                                var dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                                var activities = OutlookCalendarImporter.GetEvents(
                                    outlookTimeline.OutlookCalendars, 
                                    outlookTimeline.UseCategories, 
                                    createGroup, 
                                    createActivity, 
                                    fromLocalTime, 
                                    toLocalTime, 
                                    (TimeSpan)dayStartShift);

                                // Each success report holds just this one timeline with an empty
                                // folder array. If the callback itself throws, the catch below
                                // reports the same timeline again with null.
                                onLoadComplete(
                                    new[] { timeline }
                                        .ToDictionary(a => a, a => new DayViewLoadResult(activities, new Folder[0], null)), 
                                    null);
                            }
                            catch (Exception e)
                            {
                                ApplicationLog.WriteError(e);

                                onLoadComplete(
                                    new[] { timeline }
                                        .ToDictionary(a => a, a => (DayViewLoadResult)null), 
                                    e);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Reached if enumerating the keys fails, or if the callback throws inside
                        // the inner catch. Every timeline then gets null, including ones already
                        // reported.
                        ApplicationLog.WriteError(e);

                        onLoadComplete(
                            timelinesWithTimestamps.Keys.ToDictionary(a => a, a => (DayViewLoadResult)null), 
                            e);
                    }
                });
        }
    }
}
