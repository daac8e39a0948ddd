/*
 * Lists Office 365 calendars, their items within a date range, and the mailbox time-zone setting
 * through DataAccessApi. Every public method first runs RefreshAccessToken, directly or through
 * GetCalendars, and then reads AccessToken from the shared Office365Credentials object. The
 * refresh renews the token when it expires within five minutes. If a timeline was passed, the new
 * credentials are then copied into that timeline and saved.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;

#endregion

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class Office365CalendarService
{
    readonly Office365Authentication _authentication;
    readonly Office365Credentials _globCredentials;
    readonly TimelinesMessageClient _timelinesMessageClient;
    readonly DataAccessApi _dataAccessApi;

    public Office365CalendarService(Office365Credentials globCredentials,
        Office365Authentication authentication,
        TimelinesMessageClient timelinesMessageClient,
        DataAccessApi dataAccessApi)
    {
        _globCredentials = globCredentials;
        _timelinesMessageClient = timelinesMessageClient;
        _dataAccessApi = dataAccessApi;
        _authentication = authentication;
    }

    /// <summary>
    /// Get exchange events for specified timeline settings
    /// </summary>
    public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(DateTime from,
        DateTime to,
        ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAccessToken(timeline).ConfigureAwait(false);

        var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken!)
                                            .ConfigureAwait(false);

        var selectedCalendars = timeline?.SelectedCalendars;

        // A null or empty selection keeps only calendars flagged IsDefault. Otherwise calendars
        // whose Id is in the selection are kept in API order, and selected Ids with no matching
        // calendar are skipped.
        var filteredCalendars = selectedCalendars.IsNullOrEmpty()
            ? calendars.Where(w => w.IsDefault).ToList()
            : calendars.Where(w => selectedCalendars!.Contains(w.Id)).ToList();

        foreach (var calendar in filteredCalendars)
        {
            // All items of one calendar are collected into an array before that calendar is
            // yielded, so consumers never see a partly filled calendar.
            var items = await GetItemsForCalendar(calendar.Id!, from, to).ToArrayAsync();

            yield return new CalendarWithItems(calendar, items);
        }

        // Relays the API's items for one calendar, reading the token from the shared credentials
        // when enumeration starts.
        async IAsyncEnumerable<CalendarItem> GetItemsForCalendar(string calendarId, DateTime fromDate, DateTime toDate)
        {
            await foreach (var item in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken!, calendarId, fromDate, toDate)
                                                     .ConfigureAwait(false))
                yield return item;
        }
    }

    public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
    {
        var calendars = await GetCalendars().ConfigureAwait(false);

        return calendars.Select(a =>
                        {
                            return new Office365CalendarViewModelItem
                            {
                                Id = a.Id,
                                Name = a.Name,
                                IsChecked = true,
                                CalendarColor = ClientColorHelper.FromArgb((a.Color.IsNullOrEmpty()
                                        ? Office365DefaultCalendarColor.Get()
                                        : ColorHelper
                                            .ToArgb(a.Color)
                                ))
                            };
                        })
                        .ToArray();
    }

    public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAccessToken(timeline).ConfigureAwait(false);

        return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken!)
                                   .ConfigureAwait(false);
    }

    public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline? timeline = null)
    {
        await RefreshAccessToken(timeline).ConfigureAwait(false);

        var timeZoneSetting = await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken!)
                                                  .ConfigureAwait(false);

        return timeZoneSetting;
    }

    private async Task RefreshAccessToken(ExchangeCalendarTimeline? timeline, CancellationToken cancellationToken = default)
    {
        // Refreshes when fewer than five minutes of validity remain: with ValidUntilUtc at 12:03
        // and now 12:00, 12:03 < 12:05 triggers a refresh.
        if (_globCredentials.ValidUntilUtc < DateTime.UtcNow.Add(TimeSpan.FromMinutes(5)))
        {
            // Without a serialized token cache, full authentication runs; with one, a silent
            // refresh is tried, with shouldAuthenticate set to false.
            if (_globCredentials.SerializedTokenCache == null)
                await _authentication.AuthenticateAsync(cancellationToken)
                                     .ConfigureAwait(false);
            else
                await _authentication.RefreshTokenSilentlyAsync(shouldAuthenticate: false, cancellationToken)
                                     .ConfigureAwait(false);

            // The timeline is updated and saved only when a refresh happened and a timeline was
            // given; GetCalendarViewModelItems passes none.
            if (timeline != null)
                UpdateTimelineWithCredentials(timeline);
        }
    }

    private void UpdateTimelineWithCredentials(ExchangeCalendarTimeline timeline)
    {
        timeline.AccessToken = _globCredentials.AccessToken;
        timeline.ValidUntilUtc = SharedDateTimeHelper.FormatIso8601(_globCredentials.ValidUntilUtc);
        // The byte cache is stored as one int per byte, each in the range 0–255; the
        // null-forgiving operator assumes the refresh left a cache.
        timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache!.Select(b => (int) b).ToArray();
        timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

        // Result blocks until the save finishes; the returned timestamp is copied back onto the
        // in-memory timeline.
        var t = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;
        timeline.Timestamp = t.Timestamp;
    }
}
