using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    /// <summary>Reads calendars, their events and the mailbox time zone through the Microsoft Graph REST API.</summary>
    public class DataAccessApi
    {
        /// <summary>
        /// One client is shared by all instances, so the bearer token goes on each request rather
        /// than on DefaultRequestHeaders.
        /// </summary>
        private static readonly HttpClient HttpClient = new();

        /// <summary>Where the Graph API is served; requests go to paths under it.</summary>
        public Uri BaseAddress { get; set; } = new("https://graph.microsoft.com/v1.0/");

        public async Task<Office365CalendarData[]> GetCalendars(string accessToken) =>
            (await Get<Page<Office365CalendarData>>(accessToken, "me/calendars").ConfigureAwait(false)).Value;

        /// <summary>The events within from..to, page by page as the server hands them out.</summary>
        public async IAsyncEnumerable<CalendarItem> GetCalendarItemsForCalendar(string accessToken, string calendarId, DateTime from, DateTime to)
        {
            // Times are sent as UTC with Z; ToUniversalTime takes an Unspecified DateTime as
            // local.
            var address = $"me/calendars/{Uri.EscapeDataString(calendarId)}/calendarView?startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
            while (address != null)
            {
                var page = await Get<Page<CalendarItem>>(accessToken, address).ConfigureAwait(false);
                foreach (var item in page.Value)
                    yield return item;
                address = page.NextLink;
            }
        }

        public Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken) =>
            Get<Office365TimeZone>(accessToken, "me/mailboxSettings/timeZone");

        private async Task<T> Get<T>(string accessToken, string address)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(BaseAddress, address));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            using var response = await HttpClient.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // Web defaults match property names case-insensitively, so "value" fills Value.
            return await response.Content.ReadFromJsonAsync<T>().ConfigureAwait(false);
        }

        private class Page<T>
        {
            public T[] Value { get; set; }

            [JsonPropertyName("@odata.nextLink")]
            public string NextLink { get; set; }
        }
    }
}
