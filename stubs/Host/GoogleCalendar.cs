// Stand-in for the host maker's Google calendar library and for the Google sign-in service. The
// account's calendars and events come from $STUBS_DATA/google/calendars.json:
// { "Account": "me@example.com", "Calendars": [ { "Id": "...", "Title": "...", "Color": "#RRGGBB",
//   "Events": [ { "Id": "...", "Summary": "...", "Location": "...", "Description": "...", "IsAllDay": false,
//     "StartTime": "2026-12-14T09:00:00", "EndTime": "..." } ] } ] }
// Signing a key in keeps it, with that account, in the content folder the service was made with;
// the calendar list and events of a key that never signed in fail.
using System.IO;
using System.Text.Json;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;

namespace ManicTime.GoogleCalendar
{
    public class GoogleCalendarListItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public bool IsChecked { get; set; }
    }

    public class GoogleCalendarEvent
    {
        public string Id { get; set; }

        public string Summary { get; set; }

        public string Location { get; set; }

        public string Description { get; set; }

        public bool IsAllDay { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }
    }

    /// <summary>One chosen calendar and its events in the requested period.</summary>
    public class GoogleCalendarEventGroup
    {
        public string Id { get; set; }

        public string Title { get; set; }

        /// <summary>0xRRGGBB.</summary>
        public int Color { get; set; }

        public GoogleCalendarEvent[] CalendarEvents { get; set; }
    }

    public class GoogleCalendarService
    {
        private readonly string _contentDir;

        public GoogleCalendarService(string contentDir)
        {
            _contentDir = contentDir;
        }

        /// <summary>Signs the key in to the account of the data files and keeps that sign-in.</summary>
        public Task<UserCredential> GetCredentialsAsync(string key, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var account = ReadAccount().Account;
            Directory.CreateDirectory(_contentDir);
            File.WriteAllText(SignInFile(key), account);
            var flow = new GoogleAuthorizationCodeFlow(new GoogleAuthorizationCodeFlow.Initializer
            {
                ClientSecrets = new ClientSecrets { ClientId = "stand-in", ClientSecret = "stand-in" }
            });
            return Task.FromResult(new UserCredential(flow, account, new TokenResponse { AccessToken = key, IssuedUtc = DateTime.UtcNow }));
        }

        public Task<GoogleCalendarListItem[]> GetCalendarList(string key) =>
            Task.Run(() => ReadSignedIn(key).Calendars
                .Select(calendar => new GoogleCalendarListItem { Id = calendar.Id, Name = calendar.Title, IsChecked = true })
                .ToArray());

        /// <summary>Each chosen calendar with its events that overlap the period.</summary>
        public Task<GoogleCalendarEventGroup[]> GetCalendarEvents(string key, DateTime from, DateTime to, string[] calendarIds) =>
            Task.Run(() => ReadSignedIn(key).Calendars
                .Where(calendar => calendarIds.Contains(calendar.Id))
                .Select(calendar => new GoogleCalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Title,
                    Color = ColorHelper.ToRgb(calendar.Color),
                    CalendarEvents = calendar.Events.Where(e => e.StartTime.DateTime < to && e.EndTime.DateTime > from).ToArray()
                })
                .ToArray());

        private string SignInFile(string key) => Path.Combine(_contentDir, $"signin-{key}.txt");

        private StoredAccount ReadSignedIn(string key)
        {
            var account = ReadAccount();
            if (!File.Exists(SignInFile(key)) || File.ReadAllText(SignInFile(key)) != account.Account)
            {
                throw new InvalidOperationException($"The key '{key}' has not signed in.");
            }

            return account;
        }

        private static StoredAccount ReadAccount() => JsonSerializer.Deserialize<StoredAccount>(
            File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? "", "google", "calendars.json")));

        private class StoredAccount
        {
            public string Account { get; set; }

            public List<Calendar> Calendars { get; set; } = new();
        }

        private class Calendar
        {
            public string Id { get; set; }

            public string Title { get; set; }

            public string Color { get; set; }

            public List<GoogleCalendarEvent> Events { get; set; } = new();
        }
    }
}
