// Stand-in for the host maker's online calendar library. It serves the calendars, items and time
// zone of the mailbox whose access token it is given, from the files $STUBS_DATA/office365/*.json,
// one mailbox a file:
// { "AccessToken": "...", "TimeZone": "Europe/Berlin",
//   "Calendars": [ { "Id": "...", "Name": "...", "Color": "#RRGGBB", "IsDefault": true,
//     "Items": [ { "Id": "...", "Subject": "...", "Location": { "DisplayName": "..." }, "Categories": [ "..." ],
//       "IsAllDay": false, "Start": { "DateTime": "2026-12-14T09:00:00" }, "End": { "DateTime": "..." } } ] } ] }
// Item times are stated in the mailbox's time zone. A token no mailbox holds fails as an
// unauthorised request does.
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar.Models
{
    public class Office365CalendarData
    {
        public string Id { get; set; }

        public string Name { get; set; }

        /// <summary>"#RRGGBB", or null.</summary>
        public string Color { get; set; }

        public bool IsDefault { get; set; }
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    public class CalendarItem
    {
        public string Id { get; set; }

        public string Subject { get; set; }

        public Location Location { get; set; }

        public List<string> Categories { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeTimeZone Start { get; set; }

        public DateTimeTimeZone End { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;

        public CalendarItem[] Items { get; } = items;
    }

    public class Office365TimeZone
    {
        /// <summary>The mailbox's time zone id.</summary>
        public string TimeZone { get; set; }
    }
}

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        public Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            Task.FromResult(GetMailbox(accessToken).Calendars.Select(calendar => (Office365CalendarData)calendar).ToArray());

        /// <summary>The calendar's items that overlap the period, the period in this machine's clock time.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to,
            [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            var mailbox = GetMailbox(accessToken);
            var timeZone = TimeZoneInfo.FindSystemTimeZoneById(mailbox.TimeZone);
            foreach (var item in mailbox.Calendars.Where(calendar => calendar.Id == calendarId).SelectMany(calendar => calendar.Items ?? []))
            {
                if (TimeZoneInfo.ConvertTime(item.Start.DateTime, timeZone, TimeZoneInfo.Local) < to
                    && TimeZoneInfo.ConvertTime(item.End.DateTime, timeZone, TimeZoneInfo.Local) > from)
                {
                    await Task.Yield();
                    yield return item;
                }
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Task.FromResult(new Office365TimeZone { TimeZone = GetMailbox(accessToken).TimeZone });

        private static Mailbox GetMailbox(string accessToken)
        {
            var folder = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "office365");
            var mailbox = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.json")
                    .Select(file => JsonSerializer.Deserialize<Mailbox>(File.ReadAllText(file)))
                    .FirstOrDefault(candidate => accessToken != null && candidate.AccessToken == accessToken)
                : null;
            return mailbox ?? throw new HttpRequestException("Response status code does not indicate success: 401 (Unauthorized).", null, HttpStatusCode.Unauthorized);
        }

        private class Mailbox
        {
            public string AccessToken { get; set; }

            public string TimeZone { get; set; }

            public List<CalendarWithStoredItems> Calendars { get; set; } = new();
        }

        private class CalendarWithStoredItems : Office365CalendarData
        {
            public List<CalendarItem> Items { get; set; }
        }
    }

    public class Office365CalendarItemStartEnd
    {
        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's start and end, stated in the mailbox's time zone, as this machine's clock
        /// times clipped to the period; null when the item lies outside it.
        /// </summary>
        public static Office365CalendarItemStartEnd GetTimes(CalendarItem item, TimeZoneInfo timeZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.Start.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(item.End.DateTime, DateTimeKind.Unspecified), timeZone, TimeZoneInfo.Local);
            if (start >= to || end <= from)
            {
                return null;
            }

            return new Office365CalendarItemStartEnd { StartTime = start < from ? from : start, EndTime = end > to ? to : end };
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>0xAARRGGBB.</summary>
        public static int Get() => unchecked((int)0xFF0078D4);
    }
}

namespace Office365Calendar
{
    /// <summary>Keys under which an older version kept the sign-in cache in a timeline's properties.</summary>
    public static class Office365CredentialCachePropertyHelper
    {
        public const string AccessTokenCacheKey = "Office365/AccessTokenCache";
        public const string AccountCacheKey = "Office365/AccountCache";
    }
}
