/*
 * Reads Office 365 calendars and their items through DataAccessApi, using one shared set of
 * credentials (_globCredentials) for every request. Each public entry point first calls
 * EnsureAuthenticatedAsync, which renews the token when it is near expiry and, if a timeline was
 * passed, copies the new token data into that timeline and saves it. GetSelectedCalendarsWithItems
 * picks calendars by the timeline's selection, or the default ones without it, and yields each
 * with its items. GetOffice365Appointments combines that with the mailbox time zone to produce
 * local-time appointment ranges for a span of days.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Main.Logic;
using Finkit.ManicTime.Client.Timelines.Messaging;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.TimeProviders;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class Office365CalendarService
    {
        /// <summary>
        /// All of these are set once in the constructor; _globCredentials is the credentials object
        /// that authentication renews and every API call reads its access token from.
        /// </summary>
        private readonly Office365Authentication _authentication;
        private readonly Office365Credentials _globCredentials;
        private readonly TimelinesMessageClient _timelinesMessageClient;
        private readonly DataAccessApi _dataAccessApi;
        private readonly TimeProvider _timeProvider;

        public Office365CalendarService(Office365Credentials globCredentials, Office365Authentication authentication, TimelinesMessageClient timelinesMessageClient, DataAccessApi dataAccessApi, TimeProvider timeProvider)
        {
            _globCredentials = globCredentials;
            _authentication = authentication;
            _timelinesMessageClient = timelinesMessageClient;
            _dataAccessApi = dataAccessApi;
            _timeProvider = timeProvider;
        }

        /// <summary>
        /// Yields one CalendarWithItems per chosen calendar, in the order the API returned the
        /// calendars.
        /// </summary>
        public async IAsyncEnumerable<CalendarWithItems> GetSelectedCalendarsWithItems(
            DateTime from, DateTime to, ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);

            var calendars = await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
            List<Office365CalendarData> results;

            string[] calendarIds = timeline?.SelectedCalendars;
            // When no timeline is given or it has no selected ids, only calendars flagged as
            // default are used; ids that match no returned calendar are skipped.
            if (!calendarIds.IsNullOrEmpty())
                results = calendars.Where(x => calendarIds.Contains(x.Id)).ToList();
            else
                results = calendars.Where(x => x.IsDefault).ToList();

            foreach (var item in results)
            {
                // All items of a calendar are collected before it is yielded, so calendars are
                // fetched one after another, never in parallel.
                var calendarItems = GetCalendarItemsAsync(item.Id, from, to).ToArrayAsync();

                yield return new CalendarWithItems(item, await calendarItems);
            }

            async IAsyncEnumerable<CalendarItem> GetCalendarItemsAsync(string calendarId, DateTime fromDate, DateTime toDate)
            {
                await foreach (var calendarItem in _dataAccessApi.GetCalendarItemsForCalendar(_globCredentials.AccessToken, calendarId, fromDate, toDate).ConfigureAwait(false))
                    yield return calendarItem;
            }
        }

        /// <summary>
        /// The default calendar's appointments of days startDate to endDate, in local time.
        /// </summary>
        public IEnumerable<(string Subject, (DateTime Start, DateTime End) DateTimeRange)> GetOffice365Appointments(Office365Credentials credentials, int startDate, int endDate)
        {
            // The end is decoded from endDate + 1, one day past endDate.
            DateTime fromDate = DateHelper.DecodeDate(startDate), toDate = DateHelper.DecodeDate(endDate + 1);
            // The mailbox time zone id must be known to the system, or FindSystemTimeZoneById
            // throws; this call blocks on the async setting request.
            var calendarZone = TimeZoneInfo.FindSystemTimeZoneById(GetTimezoneSetting().Result.TimeZone);
            // No timeline is passed, so only default calendars are read.
            return from calendar in GetSelectedCalendarsWithItems(fromDate, toDate).ToArrayAsync().Result
                from item in calendar.Items
                let times = CalendarItemService.GetTimes(item, calendarZone, fromDate, toDate)
                where times != null
                select (item.Subject, (times.StartTime, times.EndTime));
        }

        public async Task<Office365CalendarData[]> GetCalendars(ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendars(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        public async Task<Office365CalendarViewModelItem[]> GetCalendarViewModelItems()
        {
            var result = await GetCalendars().ConfigureAwait(false);

            return result.Select(c => new Office365CalendarViewModelItem(){
                Id = c.Id,
                Name = c.Name,
                IsChecked = false,
                CalendarColor = ClientColorHelper.FromArgb((c.Color.IsNullOrEmpty() ? Office365DefaultCalendarColor.Get() : ColorHelper.ToArgb(c.Color))),
            }).ToArray();
        }

        public async Task<Office365TimeZone> GetTimezoneSetting(ExchangeCalendarTimeline timeline = null)
        {
            await EnsureAuthenticatedAsync(timeline).ConfigureAwait(false);
            return await _dataAccessApi.GetCalendarTimeZoneSetting(_globCredentials.AccessToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Renews the shared credentials when they expire within ten minutes, e.g. ValidUntilUtc
        /// 12:05 at now 12:00 gives 12:05 &lt; 12:10, so a renewal runs.
        /// </summary>
        private async Task EnsureAuthenticatedAsync(ExchangeCalendarTimeline timeline, CancellationToken cancellationToken = default)
        {
            var limitTime = TimeSpan.FromMinutes(10);

            if (_globCredentials.ValidUntilUtc < _timeProvider.GetUtcDateTimeNow() + limitTime)
            {
                // Without a serialized token cache there is nothing to refresh silently, so a full
                // authentication runs instead.
                if (_globCredentials.SerializedTokenCache == null)
                    await _authentication.AuthenticateAsync(cancellationToken).ConfigureAwait(false);
                else
                    await _authentication.RefreshTokenSilentlyAsync(false, cancellationToken).ConfigureAwait(false);

                // The timeline is updated only after a renewal, not on every call.
                UpdateTimeline(timeline);
            }
        }

        private void UpdateTimeline(ExchangeCalendarTimeline timeline)
        {
            if (timeline is not null)
            {
                timeline.AccessToken = _globCredentials.AccessToken;
                timeline.ValidUntilUtc = _globCredentials.ValidUntilUtc.FormatIso8601();
                // The token cache bytes are stored as an int array on the timeline.
                timeline.SerializedTokenCache = _globCredentials.SerializedTokenCache.Select(b => (int)b).ToArray();
                timeline.SerializedTokenCacheFormat = _globCredentials.SerializedTokenCacheFormat;

                var savedTimeline = _timelinesMessageClient.SaveTimeline(timeline, CancellationToken.None).Result;

                // The timestamp returned by the save is copied back so the in-memory timeline
                // matches the stored one.
                timeline.Timestamp = savedTimeline.Timestamp;
            }
        }
    }
}
