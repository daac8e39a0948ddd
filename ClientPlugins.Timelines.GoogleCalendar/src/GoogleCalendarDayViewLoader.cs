/*
 * Loads calendar events for the day view on a background work item and reports them per timeline
 * through a callback. BeginLoad returns at once. The worker fetches each timeline's events for the
 * whole requested range and calls onLoadComplete with a one-entry dictionary holding those events,
 * no folders and a null third value.
 */
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
        ThreadHelper.QueueUserWorkItem(delegate
        {
            try
            {
                // If one timeline fails, that timeline is reported with a null result and its
                // exception, and the loop moves on. With three timelines where the second fails,
                // the callback runs three times, and only the second call carries an error.
                foreach (Timeline timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        onLoadComplete(new Timeline[1] { timeline }.ToDictionary((Timeline a) => a, (Timeline _) => new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, fromLocalTime, toLocalTime), new Folder[0], null)), null);
                    }
                    catch (Exception ex)
                    {
                        onLoadComplete(new Timeline[1] { timeline }.ToDictionary((Timeline a) => a, (Timeline _) => (DayViewLoadResult)null), ex);
                    }
                }
            }
            catch (Exception ex2)
            {
                // This is reached when something outside the per-timeline handling throws, such as
                // the callback inside the inner catch. Every timeline, including any already
                // reported, then gets a null result with that exception.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary((Timeline a) => a, (Timeline _) => (DayViewLoadResult)null), ex2);
            }
        });
    }
}
