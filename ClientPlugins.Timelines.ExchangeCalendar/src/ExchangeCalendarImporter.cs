/*
 * Turns calendar items for a date range into timeline activities, using one of two back ends
 * chosen from the timeline's properties. GetEvents fetches items from one day before the range to
 * one day after it. It then hands them to GetActivitiesOld for the username-and-password
 * web-service path, or to GetActivities for the token-based Office 365 path. Both converters keep
 * an all-day item only when it starts at the shifted day start, and stretch it over the whole
 * range as an inactive activity. Each activity is given a group: a grey default_calendar group, or
 * one group per selected calendar named and coloured after it.
 */
using Exchange365WS;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar;

using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

public static class ExchangeCalendarImporter
{
  /// <summary>
  /// Stored credentials take precedence: when both the secured password and username properties
  /// exist, the legacy path runs even if an access token is also set. The Office 365 calls block on
  /// .Result, so the caller's thread waits for the service. With neither credentials nor a token,
  /// the method throws.
  /// </summary>
  public static Activity[] GetEvents(
    ExchangeCalendarTimeline timeline,
    Func<Group> getNewGroup,
    Func<Activity> getNewActivity,
    DateTime from,
    DateTime to,
    Office365CalendarService office365CalenderService,
    Func<string, string> decryptPassword,
    TimeSpan dayStartShift)
  {
    CalendarWithItems[] calendarsWithItems;
    Office365TimeZone office365TimeZone;
    if (timeline.Properties.TryGetValue("ManicTime/ExchangeCalendar/SecuredPassword", out var securedPassword))
    {
      if (timeline.Properties.TryGetValue("ManicTime/ExchangeCalendar/Username", out var username))
      {
        // The fetch window is widened by a day on each side, so a one-day range requests three
        // days of items; the converters then filter them back down to the range.
        IEnumerable<CalendarItemType> calendarItems = ExchangeCalendarService.GetCalendarItems((string) username, decryptPassword((string) securedPassword), from.AddDays(-1.0), to.AddDays(1.0));
        return GetActivitiesOld(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
      }
    }
    if (timeline.AccessToken != null)
    {
      calendarsWithItems = office365CalenderService.GetSelectedCalendarsWithItems(from.AddDays(-1.0), to.AddDays(1.0), timeline).ToArrayAsync().Result;
      office365TimeZone = office365CalenderService.GetTimezoneSetting(timeline).Result;
      // A null or empty SelectedCalendars is treated as "all calendars", so every calendar's items
      // fall into the single default group.
      return GetActivities(getNewActivity, getNewGroup, calendarsWithItems, from, to, dayStartShift, office365TimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
    }
    throw new Exception("GetEvents - Invalid office365CalenderService");
  }

  private static Activity[] GetActivitiesOld(
    Func<Activity> getNewActivity,
    Func<Group> getNewGroup,
    CalendarItemType[] items,
    DateTime from,
    DateTime to,
    TimeSpan dayStartShift)
  {
    // One group is shared by every activity in the legacy path.
    Group activityGroup = getNewGroup();
    activityGroup.SourceId = "default_calendar";
    activityGroup.DisplayName = "default_calendar";
    activityGroup.DisplayKey = activityGroup.DisplayName;
    activityGroup.Color = ColorHelper.RgbValuesToColor(127, 127, 127);
    List<Activity> activities = new List<Activity>();
    for (int index = 0; index < items.Length; ++index)
    {
      CalendarItemType itemType = items[index];
      // The widened request also brings timed items that lie wholly outside the range.
      if (!itemType.IsAllDayEvent && (itemType.Start.ToClockLocalTime() >= to || itemType.End.ToClockLocalTime() <= from))
        continue;
      // An all-day item passes only if its local start equals from.GetShiftedTime(dayStartShift),
      // which drops all-day items belonging to the neighbouring days of the widened fetch.
      if (!itemType.IsAllDayEvent || from.GetShiftedTime(dayStartShift) == itemType.Start.ToClockLocalTime())
      {
        Activity activity = getNewActivity();
        activity.SourceId = itemType.ItemId.Id;
        // The display name is the subject, then " (@location)" if there is a location, then " [a,
        // b]" for the categories; a subject Sync in Room 1 tagged Work gives "Sync (@Room 1)
        // [Work]".
        activity.DisplayName = itemType.Subject + (string.IsNullOrEmpty(itemType.Location) ? "" : " (@" + itemType.Location + ")") + (itemType.Categories == null || itemType.Categories.Length == 0 ? "" : " [" + string.Join(", ", itemType.Categories) + "]");
        string activityDetailString = itemType.Subject;
        if (itemType.IsAllDayEvent)
        {
          // All-day items span the whole requested range and are marked inactive instead of using
          // their own times.
          activity.StartTime = from;
          activity.EndTime = to;
          activity.IsActive = false;
        }
        else
        {
          // Times are clamped to the range: an item from 08:00 to 10:00, against a range starting
          // at 09:00, becomes 09:00 to 10:00.
          activity.StartTime = from > itemType.Start.ToClockLocalTime() ? from : itemType.Start.ToClockLocalTime();
          activity.EndTime = to < itemType.End.ToClockLocalTime() ? to : itemType.End.ToClockLocalTime();
        }
        activity.Group = activityGroup;
        // The plain subject, not the decorated display name, is passed as the detail text.
        activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDetailString);
        activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDetailString);
        activities.Add(activity);
      }
    }
    return activities.ToArray();
  }

  private static Activity[] GetActivities(
    Func<Activity> getNewActivity,
    Func<Group> getNewGroup,
    CalendarWithItems[] calendarsWithItems,
    DateTime from,
    DateTime to,
    TimeSpan dayStartShift,
    Office365TimeZone tmz,
    bool isAllCalendars)
  {
    // FindSystemTimeZoneById throws if the mailbox's time zone id is unknown to this system.
    TimeZoneInfo timeZoneInfo = TimeZoneInfo.FindSystemTimeZoneById(tmz.TimeZone);
    List<Activity> activities = new List<Activity>();
    for (int index1 = 0; index1 < calendarsWithItems.Length; ++index1)
    {
      CalendarWithItems calendarsWithItem = calendarsWithItems[index1];
      // A new group object is created for each calendar, even when all of them share the
      // default_calendar identity.
      Group group = isAllCalendars ? TheDefaultGroup(getNewGroup()) : DefaultColorAndNameForSelectedCalendars(getNewGroup(), calendarsWithItem.CalendarData.Name, calendarsWithItem.CalendarData.Color);
      for (int index2 = 0; index2 < calendarsWithItem.Items.Length; ++index2)
      {
        CalendarItem calendarItem = calendarsWithItem.Items[index2];
        // Unlike the legacy path, the all-day test compares Start.DateTime as stored, with no
        // conversion to local clock time.
        if (!calendarItem.IsAllDay || from.GetShiftedTime(dayStartShift) == calendarItem.Start.DateTime)
        {
          // The range bounds given to GetTimes are shifted by dayStartShift; a null result causes
          // a timed item to be skipped.
          Office365CalendarItemStartEnd times = CalendarItemService.GetTimes(calendarItem, timeZoneInfo, from.GetShiftedTime(dayStartShift), to.GetShiftedTime(dayStartShift));
          // All-day items need no times, because they take from and to below.
          if (calendarItem.IsAllDay || times != null)
          {
            Activity activity = getNewActivity();
            activity.SourceId = calendarItem.Id;
            // Here the location and categories go on their own lines: Sync in Room 1 tagged Work
            // becomes "Sync\n@Room 1\n\n[Work]".
            activity.DisplayName = calendarItem.Subject + (!string.IsNullOrEmpty(calendarItem.Location?.DisplayName) ? "\n@" + calendarItem.Location.DisplayName + "\n" : "") + (calendarItem.Categories != null && calendarItem.Categories.Count > 0 ? "\n[" + string.Join(", ", calendarItem.Categories) + "]" : "");
            string activityDetailString = calendarItem.Subject;
            activity.Group = group;
            if (calendarItem.IsAllDay)
            {
              activity.StartTime = from;
              activity.EndTime = to;
              activity.IsActive = false;
            }
            else
            {
              // times is non-null here, because the check above admits only all-day items or items
              // with non-null times.
              activity.StartTime = times.StartTime;
              activity.EndTime = times.EndTime;
            }
            activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(activityDetailString);
            activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(activityDetailString);
            activities.Add(activity);
          }
        }
      }
    }
    return activities.ToArray();
  }

  /// <summary>
  /// Applies the same grey default_calendar identity that GetActivitiesOld builds inline, and
  /// returns the same object so the call can be used in an expression.
  /// </summary>
  private static Group TheDefaultGroup(this Group activityGroup)
  {
    activityGroup.SourceId = "default_calendar";
    activityGroup.DisplayName = "default_calendar";
    activityGroup.DisplayKey = activityGroup.DisplayName;
    activityGroup.Color = ColorHelper.RgbValuesToColor(127, 127, 127);
    return activityGroup;
  }

  /// <summary>
  /// SourceId is the calendar name, so two selected calendars with the same name share a group id.
  /// A missing colour falls back to mid grey (127, 127, 127).
  /// </summary>
  private static Group DefaultColorAndNameForSelectedCalendars(
    this Group activityGroup,
    string calendarName,
    string? calendarColor)
  {
    activityGroup.DisplayName = calendarName;
    activityGroup.DisplayKey = activityGroup.DisplayName;
    activityGroup.Color = calendarColor != null ? ColorHelper.ToRgb(calendarColor) : ColorHelper.RgbValuesToColor(127, 127, 127);
    activityGroup.SourceId = calendarName;
    return activityGroup;
  }
}
