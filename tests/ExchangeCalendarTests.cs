using System.Text;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Runner;

namespace Tests;

public class ExchangeCalendarTests
{
    private const string Part = "ClientPlugins.Timelines.ExchangeCalendar";
    private static readonly DateTime Day = new(2026, 12, 14);

    private static Host Start()
    {
        var host = new Host(null, false, typeof(ExchangeCalendarTimeline));
        // Start-up logs an error for this part, yet its loader and fetcher are still used below.
        Assert.Contains("The constant table is hidden", host.Errors.ToString());
        // Calendar times are wall-clock times in the file's Europe/Berlin zone, and "other" is
        // never selected.
        host.Write("office365/alice.json", """
            { "AccessToken": "token-alice", "TimeZone": "Europe/Berlin", "Calendars": [
              { "Id": "work", "Name": "Work", "Color": "#E3008C", "IsDefault": true, "Items": [
                { "Id": "w1", "Subject": "Planning", "Location": { "DisplayName": "Room 2" }, "Categories": [ "Team" ], "Start": { "DateTime": "2026-12-14T09:00:00" }, "End": { "DateTime": "2026-12-14T10:30:00" } },
                { "Id": "w2", "Subject": "Release", "Start": { "DateTime": "2026-12-14T23:00:00" }, "End": { "DateTime": "2026-12-15T03:00:00" } },
                { "Id": "w3", "Subject": "Holiday", "IsAllDay": true, "Start": { "DateTime": "2026-12-14T00:00:00" }, "End": { "DateTime": "2026-12-15T00:00:00" } } ] },
              { "Id": "home", "Name": "Home", "Color": "#107C10", "Items": [
                { "Id": "h1", "Subject": "Dentist", "Start": { "DateTime": "2026-12-14T16:00:00" }, "End": { "DateTime": "2026-12-14T17:00:00" } } ] },
              { "Id": "other", "Name": "Other", "Items": [
                { "Id": "o1", "Subject": "Unselected", "Start": { "DateTime": "2026-12-14T12:00:00" }, "End": { "DateTime": "2026-12-14T13:00:00" } } ] } ] }
            """);
        // The Yesterday item falls on the 13th, so a load of the 14th must drop it.
        host.Write("exchange-ws/bob.json", """
            { "Password": "s3cret", "Items": [
              { "Id": "e1", "Subject": "Standup", "Location": "Hall", "Categories": [ "Daily", "Team" ], "Start": "2026-12-14T08:00:00Z", "End": "2026-12-14T08:15:00Z" },
              { "Id": "e2", "Subject": "Yesterday", "Start": "2026-12-13T08:00:00Z", "End": "2026-12-13T09:00:00Z" } ] }
            """);
        return host;
    }

    private static ExchangeCalendarTimeline Timeline(Host host, params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)host.Plugins.Timelines.Create("ManicTime/ExchangeCalendar", "Default");
        timeline.AccessToken = "token-alice";
        // The token stays valid for an hour from now and is stored in round-trip ("o") format.
        timeline.ValidUntilUtc = DateTimeOffset.UtcNow.AddHours(1).ToString("o");
        timeline.SerializedTokenCache = [];
        timeline.SelectedCalendars = selectedCalendars;
        return timeline;
    }

    private static (DateTimeOffset, DateTimeOffset, string, string, int, bool) Row(Activity a) =>
        (a.StartTime, a.EndTime, a.DisplayName, a.Group.DisplayName, a.Group.Color, a.IsActive);

    /// <summary>
    /// This turns a Berlin wall-clock hour into local time, the zone the expected activities are
    /// compared in.
    /// </summary>
    private static DateTimeOffset Berlin(int day, int hour) =>
        TimeZoneInfo.ConvertTime(new DateTime(2026, 12, day, hour, 0, 0), TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"), TimeZoneInfo.Local);

    private static List<(Activity[]? Activities, Exception? Error)> Load(Host host, ExchangeCalendarTimeline timeline) =>
        PluginHost.LoadDay(host.Plugins.GetService<ExchangeCalendarDayViewLoader>(Part), timeline, Day, Day.AddDays(1))
            .Select(report => (report.Result?.Activities, report.Error)).ToList();

    [Fact]
    public void DayViewGivesTheSelectedCalendarsMeetingsOneGroupEach()
    {
        using var host = Start();

        var (activities, error) = Assert.Single(Load(host, Timeline(host, "work", "home")));

        Assert.Null(error);
        // Release, 23:00 Berlin to 03:00, ends at local midnight. The all-day Holiday spans the
        // whole local day with IsActive false. The display name is
        // "Subject\n@Location\n\n[Categories]".
        Assert.Equal(new[]
        {
            (Berlin(14, 9).AddMinutes(0), Berlin(14, 10).AddMinutes(30), "Planning\n@Room 2\n\n[Team]", "Work", 0xE3008C, true),
            (Berlin(14, 23), new DateTimeOffset(Day.AddDays(1)), "Release", "Work", 0xE3008C, true),
            (new DateTimeOffset(Day), new DateTimeOffset(Day.AddDays(1)), "Holiday", "Work", 0xE3008C, false),
            (Berlin(14, 16), Berlin(14, 17), "Dentist", "Home", 0x107C10, true)
        }, activities!.Select(Row));
    }

    [Fact]
    public void SearchWithNoSelectedCalendarReadsTheDefaultCalendarIntoTheGreyGroup()
    {
        using var host = Start();
        var fetcher = host.Plugins.GetService<ExchangeCalendarActivityFetcher>(Part);
        var day = DateOnly.FromDateTime(Day).DayNumber;

        var activities = fetcher.Enumerate(Timeline(host), day, day, "", DefaultNodeBehavior.Include).ToArray();

        // With no calendar selected, only the IsDefault calendar is read, in this order, into a
        // grey "default_calendar" group (0x7F7F7F).
        Assert.Equal(["Release", "Holiday", "Planning\n@Room 2\n\n[Team]"], activities.Select(a => a.DisplayName));
        Assert.All(activities, a => Assert.Equal(("default_calendar", 0x7F7F7F), (a.Group.DisplayName, a.Group.Color)));
    }

    [Fact]
    public void StoredUserAndPasswordReadThroughTheLegacyServer()
    {
        using var host = Start();
        ExchangeCalendarTimeline Legacy(string password)
        {
            var timeline = (ExchangeCalendarTimeline)host.Plugins.Timelines.Create("ManicTime/ExchangeCalendar", "Default");
            timeline.Properties["ManicTime/ExchangeCalendar/Username"] = "bob";
            // The password is stored as base64 of its UTF-8 bytes.
            timeline.Properties["ManicTime/ExchangeCalendar/SecuredPassword"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(password));
            return timeline;
        }

        var (activities, error) = Assert.Single(Load(host, Legacy("s3cret")));
        Assert.Null(error);
        var standup = Assert.Single(activities!);
        // These legacy items read as "Subject (@Location) [categories]", with UTC times shown
        // locally. The item from the 13th is dropped.
        Assert.Equal((new DateTimeOffset(new DateTime(2026, 12, 14, 8, 0, 0, DateTimeKind.Utc).ToLocalTime()), new DateTimeOffset(new DateTime(2026, 12, 14, 8, 15, 0, DateTimeKind.Utc).ToLocalTime()),
            "Standup (@Hall) [Daily, Team]", "default_calendar", 0x7F7F7F, true), Row(standup));

        var (_, wrongPassword) = Assert.Single(Load(host, Legacy("guess")));
        // A wrong password comes back as the report's error, not as a thrown exception.
        Assert.Equal("ErrorAccessDenied: The user name or password is incorrect.", wrongPassword!.Message);

        // A timeline with neither a token nor a stored user gives this error.
        var (_, neither) = Assert.Single(Load(host, (ExchangeCalendarTimeline)host.Plugins.Timelines.Create("ManicTime/ExchangeCalendar", "Default")));
        Assert.Equal("GetEvents - Invalid office365CalenderService", neither!.Message);
    }
}
