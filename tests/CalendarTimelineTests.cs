using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.OutlookCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using ManicTime.GoogleCalendar;
using Runner;

namespace Tests;

/// <summary>The Google and Outlook timelines: registration, and the loads that stop at their hidden property names.</summary>
public class CalendarTimelineTests
{
    [Theory]
    [InlineData(typeof(GoogleCalendarPlugin), "ManicTime/GoogleCalendar", typeof(ClientPlugins.Timelines.GoogleCalendar.Wizard.AddGoogleCalendarTimelineViewModel))]
    [InlineData(typeof(OutlookCalendarPlugin), "ManicTime/OutlookCalendar", typeof(ClientPlugins.Timelines.OutlookCalendar.Wizard.AddOutlookCalendarSourceTimelineViewModel))]
    public void StartUpRegistersTheTimelineAndStopsAtTheHiddenPropertyNames(Type part, string typeName, Type wizardPage)
    {
        using var host = new Host(null, part);
        var timelines = host.Plugins.Timelines;

        Assert.Equal(typeName, timelines.TimelineTypes[typeName].TypeName);
        Assert.Equal(typeName, timelines.SourceTypes[typeName].TypeName);
        // Each wizard-page factory is a delegate, and calling it builds the page.
        Assert.IsType(wizardPage, timelines.AddTimelineViewModelFactories[typeName]());
        var timeline = timelines.Create(typeName, typeName);
        Assert.Equal(typeName, timeline.TypeName);

        // The day-view load reports its failure through the error slot of a single report instead
        // of throwing.
        var (result, error) = Assert.Single(PluginHost.LoadDay(timelines.DayViewLoaders[typeName], timeline, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15)));
        Assert.Null(result);
        Assert.Contains("ResourceTable", error!.Message);
        var day = DateOnly.FromDateTime(new DateTime(2026, 12, 14)).DayNumber;
        // Enumerate is lazy, so ToArray is needed for the exception to surface inside
        // Assert.Throws.
        Assert.Throws<TypeInitializationException>(() => timelines.ActivityFetchers[typeName].Enumerate(timeline, day, day, "", DefaultNodeBehavior.Include).ToArray());
    }

    [Fact]
    public async Task GoogleImporterGivesOneGroupPerCalendarClippedToTheDay()
    {
        using var host = new Host(null, typeof(GoogleCalendarPlugin));
        // Only "work" and "family" are requested below, so the "other" calendar's event must not
        // appear.
        host.Write("google/calendars.json", """
            { "Account": "me@example.com", "Calendars": [
              { "Id": "work", "Title": "Work", "Color": "#3366CC", "Events": [
                { "Id": "1", "Summary": "Review", "Location": "Room 4", "Description": "Quarterly", "StartTime": "2026-12-14T09:00:00", "EndTime": "2026-12-14T10:00:00" },
                { "Id": "2", "Summary": "Deploy", "StartTime": "2026-12-14T22:00:00", "EndTime": "2026-12-15T02:00:00" },
                { "Id": "5", "Summary": "Offsite", "StartTime": "2026-12-13T20:00:00", "EndTime": "2026-12-15T08:00:00" } ] },
              { "Id": "family", "Title": "Family", "Color": "#DC2127", "Events": [
                { "Id": "3", "Summary": "Birthday", "IsAllDay": true, "StartTime": "2026-12-14T00:00:00", "EndTime": "2026-12-15T00:00:00" } ] },
              { "Id": "other", "Title": "Other", "Color": "#000000", "Events": [
                { "Id": "4", "Summary": "Unchosen", "StartTime": "2026-12-14T12:00:00", "EndTime": "2026-12-14T13:00:00" } ] } ] }
            """);
        var service = host.Plugins.GetService<GoogleCalendarService>("ClientPlugins.Timelines.GoogleCalendar");
        var importer = host.Plugins.GetService<GoogleCalendarImporter>("ClientPlugins.Timelines.GoogleCalendar");
        var day = new DateTime(2026, 12, 14);
        Activity[] Import(string key) => importer.GetEvents(key, () => new Group(), () => new Activity(), ["work", "family"], day, day.AddDays(1));

        // Credentials are obtained for "key-1" only, so importing with "key-2" must fail.
        Assert.NotNull(await service.GetCredentialsAsync("key-1", CancellationToken.None));
        var activities = Import("key-1");

        // Events are clipped to the day. Deploy, 22:00 to 02:00, ends at midnight, and Offsite,
        // from the 13th to the 15th, becomes the whole day. Ids are "calendar-event", the location
        // is appended as "[Room 4]", and "#3366CC" becomes 0x3366CC.
        Assert.Equal(new (string, DateTimeOffset, DateTimeOffset, string, string, int)[]
        {
            ("work-1", day.AddHours(9), day.AddHours(10), "Review [Room 4]", "Work", 0x3366CC),
            ("work-2", day.AddHours(22), day.AddDays(1), "Deploy", "Work", 0x3366CC),
            ("work-5", day, day.AddDays(1), "Offsite", "Work", 0x3366CC),
            ("family-3", day, day.AddDays(1), "Birthday", "Family", 0xDC2127)
        }, activities.Select(a => (a.SourceId, a.StartTime, a.EndTime, a.DisplayName, a.Group.DisplayName, a.Group.Color)));
        Assert.Contains("Quarterly", activities[0].TooltipDescription);
        // The failure arrives wrapped in an AggregateException whose inner exception is an
        // InvalidOperationException.
        Assert.IsType<InvalidOperationException>(Assert.Throws<AggregateException>(() => Import("key-2")).InnerException);
    }

    [Fact]
    public void OutlookGroupsPickTheCategoryGroupOrTheCalendarsDefault()
    {
        Group Named(string name) => new() { DisplayName = name };
        var groups = new OutlookGroups { Named("Work"), Named("Travel") };
        var first = Named("First calendar");
        var second = Named("Second calendar");

        groups.SetDefaultGroup(first);
        // A second default replaces the first rather than being added, so only "Second calendar"
        // ends the list.
        groups.SetDefaultGroup(second);

        Assert.Equal(["Work", "Travel", "Second calendar"], groups.Select(g => g.DisplayName));
        // Categories are split on ';' and trimmed. Travel wins over Work, which comes first in the
        // list, because only the first category counts.
        Assert.Same(groups[1], groups.GetGroup(" Travel ; Work"));
        // Matching is case-sensitive, so "work" falls back to the default group.
        Assert.Same(second, groups.GetGroup("work"));
        // Work exists but is the second category, so the default is given.
        Assert.Same(second, groups.GetGroup("Unknown;Work"));
        Assert.Same(second, groups.GetGroup(""));
    }
}
