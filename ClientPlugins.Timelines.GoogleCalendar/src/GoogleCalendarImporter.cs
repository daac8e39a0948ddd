/*
 * Turns the events of one or more Google calendars into ManicTime activities for a time range. The
 * calendar service is asked for events grouped by calendar, and the call blocks on its result.
 * Each calendar becomes a group built by the caller's factory and filled from the calendar's id,
 * title and colour. The calendar's events are kept when they are all-day or overlap the
 * day-start-shifted range. Each kept event becomes an activity in that group, clipped to the
 * range, and all activities return as one flat array.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarImporter
{
    private readonly Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings;

    private readonly GoogleCalendarService googleCalendarService;

    public GoogleCalendarImporter(GoogleCalendarService googleCalendarService,
        Finkit.ManicTime.Shared.AppSettings.GlobalAppSettings globalAppSettings)
    {
        this.googleCalendarService = googleCalendarService;
        this.globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Both factories must return a fresh object on each call, because every calendar and every
    /// event gets its own instance; createGroup must not return null.
    /// </summary>
    public Activity[] GetEvents(string timelineKey, Func<Group?> createGroup, Func<Activity> createActivity,
        string[] calendarIds, DateTime from, DateTime to)
    {
        // Reading Result waits synchronously for the service; a failing call surfaces here wrapped
        // in an AggregateException.
        var calendarEventGroups = googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;
        // Declared outside the lambdas so the event filter below reads the shift that was set for
        // the calendar being processed.
        DayStartShift dayStartShift;
        return calendarEventGroups
            .SelectMany(calendar =>
            {
                Group group = createGroup()!;
                // A fresh settings snapshot is read for each calendar, so a day-start change made
                // during the import is picked up by later calendars.
                dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();
                group.SourceId = calendar.Id;
                group.DisplayName = calendar.Title;
                group.Color = calendar.Color;
                group.DisplayKey = group.DisplayName;
                // All-day events always pass; a timed event passes if it starts before the shifted
                // range end and ends after the shifted range start.
                return calendar.CalendarEvents
                    .Where(calendarEvent =>
                        calendarEvent.IsAllDay ||
                        (DateTimeHelper.FromUnshiftedDateTime(calendarEvent.StartTime.DateTime) <
                         to.AsStartDate((TimeSpan)dayStartShift) &&
                         DateTimeHelper.FromUnshiftedDateTime(calendarEvent.EndTime.DateTime) >
                         from.AsStartDate((TimeSpan)dayStartShift)))
                    .Select(calendarEvent =>
                    {
                        var activity = createActivity();
                        // Prefixing the calendar id keeps ids unique across calendars, for example
                        // calendar "work" and event "abc" give "work-abc".
                        activity.SourceId = group.SourceId + "-" + calendarEvent.Id;
                        // Summary "Standup" with location "Room 2" gives "Standup [Room 2]"; a
                        // null or empty location gives just "Standup".
                        activity.DisplayName = $"{calendarEvent.Summary}{(!string.IsNullOrEmpty(calendarEvent.Location) ? $" [{calendarEvent.Location}]" : "")}";
                        if (calendarEvent.IsAllDay)
                        {
                            // All-day events take the whole requested range, whatever dates they
                            // carry, and are marked active.
                            activity.StartTime = from;
                            activity.EndTime = to;
                            activity.IsActive = true;
                        }
                        else
                        {
                            // Timed events are clipped to the range, for example range 08:00–18:00
                            // and event 07:00–09:00 give 08:00–09:00.
                            activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
                            activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
                        }
                        
                        activity.Group = group;
                        var description = calendarEvent.Description;
                        // The same event description feeds both the tooltip and the details text,
                        // each built around the display name.
                        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(description);
                        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(description);
                        return activity;
                    });
            })
            .ToArray();
    }
}
