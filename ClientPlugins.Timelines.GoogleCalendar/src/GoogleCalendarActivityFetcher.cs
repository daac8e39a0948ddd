/*
 * Streams calendar events as activities for a range of day numbers, from the newest day to the
 * oldest. For each day it builds that day's start and end times using the global day-start shift.
 * It then asks the importer for the events in that window, passing factories so the groups and
 * activities it creates belong to the given timeline.
 */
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

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// This is a lazy iterator, so nothing is fetched and no settings are read until enumeration
    /// starts. With startDate 10 and endDate 12, the days run 12, 11, 10, and if startDate exceeds
    /// endDate nothing is yielded.
    /// </summary>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior)
    {
        DayStartShift dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
        for (int date = endDate; date >= startDate; date--)
        {
            // Sorting each day by end time, latest first, keeps the whole sequence in
            // newest-to-oldest order. A timeline that is not a GoogleCalendarTimeline makes the
            // cast throw.
            foreach (Activity item in _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, date.AsStartDateTime((TimeSpan)dayStartShift), date.AsEndDateTime((TimeSpan)dayStartShift)).OrderByDescending((Activity a) => a.EndTime))
            {
                yield return item;
            }
        }
    }
}
