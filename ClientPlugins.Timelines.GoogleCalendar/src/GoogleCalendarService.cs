using System.IO;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Shared.Helpers;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Google.Apis.Util.Store;

namespace ManicTime.GoogleCalendar;

/// <summary>
/// The user's Google calendars through the Calendar API, signed in per timeline key: each key's
/// token is kept in the plug-in's content folder.
/// </summary>
public class GoogleCalendarService(string contentDir)
{
    /// <summary>The Calendar API's base address.</summary>
    public Uri BaseAddress { get; set; } = new("https://www.googleapis.com/calendar/v3/");

    /// <summary>The key's stored token; without one, the user's consent in a browser, then kept for the key.</summary>
    public Task<UserCredential> GetCredentialsAsync(string timelineKey, CancellationToken cancellationToken) =>
        GoogleWebAuthorizationBroker.AuthorizeAsync(new ClientSecrets { ClientId = Resources.ClientId, ClientSecret = Resources.ClientSecret },
            [CalendarService.Scope.CalendarReadonly], timelineKey, cancellationToken, new FileDataStore(contentDir, true));

    public async Task<GoogleCalendarListItem[]> GetCalendarList(string timelineKey)
    {
        using var service = await CreateService(timelineKey);
        return (await service.CalendarList.List().ExecuteAsync()).Items
            .Select(c => new GoogleCalendarListItem { Id = c.Id, Title = c.Summary, Color = c.BackgroundColor.ToRgb() }).ToArray();
    }

    /// <summary>Per listed calendar of <paramref name="calendarIds"/>, its events that overlap from..to (local times).</summary>
    public async Task<GoogleCalendarEvents[]> GetCalendarEvents(string timelineKey, DateTime from, DateTime to, string[] calendarIds)
    {
        using var service = await CreateService(timelineKey);
        var calendars = (await service.CalendarList.List().ExecuteAsync()).Items.Where(c => calendarIds.Contains(c.Id));
        return await Task.WhenAll(calendars.Select(async calendar =>
        {
            var request = service.Events.List(calendar.Id);
            request.TimeMin = new DateTimeOffset(from).ToString("o");
            request.TimeMax = new DateTimeOffset(to).ToString("o");
            request.SingleEvents = true;
            return new GoogleCalendarEvents
            {
                Id = calendar.Id,
                Title = calendar.Summary,
                Color = calendar.BackgroundColor.ToRgb(),
                CalendarEvents = (await request.ExecuteAsync()).Items.Select(e => new GoogleCalendarEvent
                {
                    Id = e.Id,
                    Summary = e.Summary,
                    Location = e.Location,
                    Description = e.Description,
                    IsAllDay = e.Start.Date != null,
                    // A timed event's moment, or an all-day event's local midnight, as local time.
                    StartTime = DateTimeOffset.Parse(e.Start.DateTime ?? e.Start.Date).ToLocalTime(),
                    EndTime = DateTimeOffset.Parse(e.End.DateTime ?? e.End.Date).ToLocalTime()
                }).ToArray()
            };
        }));
    }

    private async Task<CalendarService> CreateService(string timelineKey) => new(new BaseClientService.Initializer
    {
        HttpClientInitializer = await GetCredentialsAsync(timelineKey, CancellationToken.None),
        BaseUri = BaseAddress.ToString()
    });
}

public class GoogleCalendarListItem
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public bool IsChecked { get; set; }
}

/// <summary>One calendar and its events.</summary>
public class GoogleCalendarEvents
{
    public string Id { get; set; }
    public string Title { get; set; }
    public int Color { get; set; }
    public GoogleCalendarEvent[] CalendarEvents { get; set; }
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
