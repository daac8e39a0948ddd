/*
 * Reads appointments from a local Outlook instance through late-bound COM calls and turns them
 * into activities and groups. GetEvents attaches to a running Outlook or starts one, then loads
 * category groups. For each requested calendar it opens the folder, restricts the items to the
 * from–to window and builds one activity per overlapping appointment, clamped to that window.
 * GetAllCalendarFolders starts Outlook and walks its folder tree with the recursive
 * LoadChildFolders to list calendar-type folders with their entry ids. COM objects are released
 * with Marshal.ReleaseComObject, and the application object is released in a finally block.
 */
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using COM = Finkit.ManicTime.Common.Win32.COM;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public static class OutlookCalendarImporter
    {
        /// <summary>
        /// Returns activities for appointments that overlap [from, to] across the given calendars.
        /// useCategories chooses category-based grouping instead of per-subject grouping. The two
        /// factories supply each new Group and Activity.
        /// </summary>
        public static Activity[] GetEvents(List<OutlookCalendar> outlookCalendars, bool useCategories, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, TimeSpan dayStartShift)
        {
            object outlook = null;

            try
            {
                try
                {
                    // Attaches to an already running Outlook first. A FileNotFoundException whose
                    // message mentions mso.dll is logged and the same lookup is retried once.
                    try
                    {
                        outlook = COM.MarshalEx.GetActiveObject("Outlook.Application");
                    }
                    catch (FileNotFoundException ex) when (ex.Message.Contains("mso.dll"))
                    {
                        ApplicationLog.WriteError(ex);
                        outlook = COM.MarshalEx.GetActiveObject("Outlook.Application");
                    }
                }
                catch (Exception ex) when (ex is COMException)
                {
                    ApplicationLog.WriteError(ex);
                    outlook = Activator.CreateInstance(Type.GetTypeFromProgID("Outlook.Application"));
                }

                // The object returned by ActiveInspector is used below only to look up folders by
                // entry id.
                var inspector = outlook.GetType().InvokeMember("ActiveInspector", System.Reflection.BindingFlags.GetProperty, null, outlook, new object[] { });

                var calendarActivities = new List<Activity>();

                // Shared by all calendars: it holds the category groups plus the current
                // calendar's default group.
                var groups = new OutlookGroups();


                // get categories
                var @namespace = outlook.GetType().InvokeMember("GetNamespace", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, outlook, new object[] { "MAPI" });

                // A COMException while reading categories is swallowed and leaves no category
                // groups, so GetGroup later falls back to each calendar's default group.
                try
                {
                    object categories = @namespace.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, @namespace, new object[] { });

                    foreach (var category in categories as System.Collections.IEnumerable)
                    {
                        // Each category becomes a group whose name serves as display name, key and
                        // source id; GetGroup matches it against an appointment's first category.
                        var group = getNewGroup();
                        group.DisplayName = category.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, category, new object[] { }).ToString();

                        group.DisplayKey = group.DisplayName;
                        group.Color = OutlookGroups.MapOutlookColorToColor((int)category.GetType().InvokeMember("Color", System.Reflection.BindingFlags.GetProperty, null, category, new object[] { }));
                        group.SourceId = group.DisplayName;

                        groups.Add(group);
                    }
                    Marshal.ReleaseComObject(categories);
                }
                catch (COMException)
                {
                }

                // Outlook-side restriction that keeps items starting at or before `to` and ending
                // at or after `from`, with both dates in the current culture's short general
                // format. For a window from 09:00 to 17:00, an 08:30–10:00 item passes and a
                // 17:30–18:00 item does not.
                string filter = string.Concat(@"[Start] <= '", to.ToString("g") + @"' AND [End] >= '", from.ToString("g") + @"'");

                foreach (var calendar in outlookCalendars)
                {

                    // Without a stored calendar id, the namespace's Folders member is invoked with
                    // a constant-table argument; otherwise the folder is looked up by its entry id
                    // through the inspector object.
                    object folder = calendar.OutlookCalendarId == null ? @namespace.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, @namespace, new object[] { ConstantTable.GetInt(76) }) : inspector.GetType().InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, inspector, new object[] { calendar.OutlookCalendarId });

                    object items = folder.GetType().InvokeMember("Items", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, folder, null);

                    // A fresh group per calendar carries the calendar's color and name. It becomes
                    // the default and replaces the previous calendar's default in the shared list.
                    Group group = getNewGroup();
                    group.Color = calendar.Color;
                    group.DisplayName = calendar.Name;
                    group.DisplayKey = group.DisplayName;
                    group.SourceId = calendar.OutlookCalendarId;
                    groups.SetDefaultGroup(group);

                    // Invokes on the items collection a member named by a resource string, passing
                    // a second resource string and false, before recurrences are switched on.
                    InvokeCommand(items, ResourceStrings.GetString(4884), System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, ResourceStrings.GetString(4975), false);

                    // Recurrence expansion is set before Restrict so that the restricted
                    // collection yields the individual occurrences of recurring appointments.
                    items.GetType().InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, items, new object[] { true });

                    object restrictedItems = items.GetType().InvokeMember("Restrict", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { filter });

                    // Fetches the first restricted item through a resource-named member. The loop
                    // then advances with GetNext until it returns null.
                    object appointment = InvokeCommand(restrictedItems, ResourceStrings.GetString(4990), System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null);

                    // Per-calendar map from lowercased subject to group, used when categories are
                    // off. Subjects that differ only in case share one group, named after the
                    // first one seen.
                    Dictionary<string, Group> eventGroups = new Dictionary<string, Group>();

                    while (appointment != null)
                    {
                        DateTime start = (DateTime)appointment.GetType().InvokeMember("Start", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });
                        DateTime end = (DateTime)appointment.GetType().InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });
                        bool isAllDayEvent = (bool)appointment.GetType().InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { });

                        // Timed items are checked again in code against the window and must have
                        // positive length. All-day items are kept only when their start, converted
                        // by FromUnshiftedDateTime, is not later than the day start of `from`
                        // under dayStartShift.
                        if ((!isAllDayEvent && start <= to && end >= from && start < end) || (isAllDayEvent && DateTimeHelper.FromUnshiftedDateTime(start) <= from.AsStartDate(dayStartShift)))
                        {
                            var subject = appointment.GetType().InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();
                            // Description, source id and body are read through members whose names
                            // come from resource strings.
                            var description = appointment.GetType().InvokeMember(ResourceStrings.GetString(5006), System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();
                            var location = appointment.GetType().InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();
                            var sourceId = appointment.GetType().InvokeMember(ResourceStrings.GetString(5046), System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();
                            var body = appointment.GetType().InvokeMember(ResourceStrings.GetString(5043), System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();

                            var calendarActivity = getNewActivity();
                            calendarActivity.SourceId = sourceId;
                            // The location is appended in parentheses when present: subject Review
                            // with location Room 2 gives Review (Room 2).
                            calendarActivity.DisplayName = subject + (!string.IsNullOrEmpty(location) ? (" (" + location + ")") : "");

                            var categories = appointment.GetType().InvokeMember("Categories", System.Reflection.BindingFlags.GetProperty, null, appointment, new object[] { }).ToString();
                            if (useCategories)
                            {
                                // The first entry of the appointment's category string picks the
                                // group, with the calendar's default group as the fallback.
                                calendarActivity.Group = groups.GetGroup(categories);
                            }
                            else
                            {
                                var subjectKey = subject;
                                if (!eventGroups.ContainsKey(subjectKey.ToLower()))
                                {
                                    var eventGroup = getNewGroup();
                                    eventGroup.DisplayName = subjectKey;
                                    eventGroup.DisplayKey = eventGroup.DisplayName;
                                    eventGroup.Color = RandomColorGenerator.GetRandomColor(subjectKey);
                                    eventGroup.SourceId = subjectKey;
                                    eventGroups.Add(subjectKey.ToLower(), eventGroup);
                                }

                                calendarActivity.Group = eventGroups[subjectKey.ToLower()];
                            }

                            // Combines description and body. With both present the result is a
                            // resource prefix, the description, a newline and the body. With only
                            // the description it is the prefix plus the description, with only the
                            // body it is the body alone, and with neither it is empty.
                            calendarActivity.TooltipDescription = !string.IsNullOrEmpty(description) || !string.IsNullOrEmpty(body)
                                ? (!string.IsNullOrEmpty(description)
                                    ? (!string.IsNullOrEmpty(body) ? string.Concat(ResourceStrings.GetString(5023), description, Environment.NewLine, body) : ResourceStrings.GetString(5023) + description)
                                    : body)
                                : "";
                            // The combined text is captured before TooltipDescription is
                            // overwritten below, so the details and the tooltip both come from it
                            // and not from each other.
                            string tooltipDescription = calendarActivity.TooltipDescription;

                            calendarActivity.DetailsDescription = calendarActivity.DisplayName.GetPluginDetailsDescription(tooltipDescription);
                            calendarActivity.TooltipDescription = calendarActivity.DisplayName.GetPluginTooltipDescription(tooltipDescription);

                            if (isAllDayEvent)
                            {
                                // An all-day event covers the whole requested window and is
                                // flagged inactive.
                                calendarActivity.StartTime = from;
                                calendarActivity.EndTime = to;
                                calendarActivity.IsActive = false;
                            }
                            else
                            {
                                // A timed event is clamped to the window: with from 09:00 and to
                                // 17:00, an 08:30–10:00 appointment becomes 09:00–10:00.
                                calendarActivity.StartTime = from > start ? from : start;
                                calendarActivity.EndTime = to < end ? to : end;
                            }

                            calendarActivities.Add(calendarActivity);
                        }

                        // Each appointment is released after it is read, whether or not it
                        // produced an activity, before the loop moves on.
                        Marshal.ReleaseComObject(appointment);

                        appointment = restrictedItems.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, restrictedItems, null);
                    }

                    // The per-calendar items and folder are released before the next calendar is
                    // opened.
                    Marshal.ReleaseComObject(items);
                    Marshal.ReleaseComObject(folder);
                }

                Marshal.ReleaseComObject(@namespace); // release used object
                Marshal.ReleaseComObject(inspector);

                return calendarActivities.ToArray();
            }
            finally
            {
                // outlook stays null when both attaching and creating failed, so the release is
                // guarded.
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }
        }

        /// <summary>
        /// Always creates Outlook through its ProgID instead of attaching, and throws
        /// InvalidOperationException when the ProgID is not registered.
        /// </summary>
        public static List<OutlookCalendarFolder> GetAllCalendarFolders()
        {
            object outlook = null;
            try
            {
                var type = Type.GetTypeFromProgID("Outlook.Application");
                if (type == null)
                {
                    throw new InvalidOperationException("Unable to acquire Outlook.Application in background.");
                }

                outlook = Activator.CreateInstance(type);

                // The namespace comes from a resource-named property. Its Folders collection holds
                // the top-level folders, which are walked starting at level 0.
                var @namespace = outlook.GetType().InvokeMember(ResourceStrings.GetString(5561), System.Reflection.BindingFlags.GetProperty, null, outlook, new object[] { });

                object folders = @namespace.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, @namespace, new object[] { });

                var result = new List<OutlookCalendarFolder>();

                LoadChildFolders(result, "", folders, 0);

                Marshal.ReleaseComObject(@namespace);
                Marshal.ReleaseComObject(folders);

                return result;
            }
            finally
            {
                if (outlook != null)
                {
                    Marshal.ReleaseComObject(outlook);
                }
            }


        }

        /// <summary>
        /// Depth-first walk of one folder collection. Each folder whose type value is 1 is recorded
        /// under a name that joins its ancestors' names with a resource-string separator. The walk
        /// descends into every folder at levels 0 and 1, but deeper only beneath folders of type 1.
        /// </summary>
        static void LoadChildFolders(List<OutlookCalendarFolder> result, string parentName, object folders, int level)
        {
            var outlookFolder = folders.GetType().InvokeMember("GetFirst", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, folders, null);

            while (outlookFolder != null)
            {
                try
                {
                    var type = outlookFolder.GetType().InvokeMember(ResourceStrings.GetString(5504), System.Reflection.BindingFlags.GetProperty, null, outlookFolder, new object[] { });

                    var name = outlookFolder.GetType().InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, outlookFolder, new object[] { });

                    // Example: a level-0 folder Mailbox contains Calendar, which has type 1, at
                    // level 1. The entry is recorded as Mailbox, separator, Calendar, and
                    // Calendar's subfolders are then searched at level 2.
                    if ((int)type == 1)
                    {
                        var entryId = outlookFolder.GetType().InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, outlookFolder, new object[] { });
                        var folderName = string.IsNullOrEmpty(parentName) ? name.ToString() : parentName + ResourceStrings.GetString(5603) + (name == null ? null : name.ToString());

                        result.Add(new OutlookCalendarFolder
                        {
                            Name = folderName,
                            Id = entryId.ToString()
                        });
                    }

                    object childFolder = outlookFolder.GetType().InvokeMember("Folders", System.Reflection.BindingFlags.GetProperty, null, outlookFolder, new object[] { });

                    // A level-2 folder of another type is neither recorded nor descended into.
                    if ((int)type == 1 || level <= 1)
                    {
                        LoadChildFolders(result, string.IsNullOrEmpty(parentName) ? name.ToString() : parentName + ResourceStrings.GetString(5603) + (name == null ? null : name.ToString()), childFolder, level + 1);
                    }

                    Marshal.ReleaseComObject(childFolder);
                }
                catch (Exception ex)
                {
                    ApplicationLog.WriteError(ex);
                }
                finally
                {
                    Marshal.ReleaseComObject(outlookFolder);
                    outlookFolder = folders.GetType().InvokeMember("GetNext", System.Reflection.BindingFlags.GetProperty | System.Reflection.BindingFlags.InvokeMethod, null, folders, null);
                }
            }
        }

        /// <summary>
        /// Late-bound call helper: invokes the named member on obj with the given binding flags and
        /// arguments, using the default binder.
        /// </summary>
        static object InvokeCommand(object obj, string name, System.Reflection.BindingFlags arg, params object[] parameters)
        {
            return obj.GetType().InvokeMember(name, arg, null, obj, parameters);
        }
    }
}
