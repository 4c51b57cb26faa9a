using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.Helpers;
using Xunit;
using Server = CalendarServer.CalendarServer;

namespace Plugins.Tests;

/// <summary>
/// The importer's Exchange Web Services path against the stand-in endpoint over HTTPS; the
/// certificate is the one stubs/CalendarServer/make-cert.sh makes and trusts.
/// </summary>
public class ExchangeLegacyTests : IAsyncLifetime
{
    /// <summary>
    /// The items sit on and around this day; ranges in the tests are built from it.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 14);

    /// <summary>
    /// Ann's server password is "secret". Items 6 and 7 fall outside every imported range, and item
    /// 2 starts the evening before.
    /// </summary>
    private const string Data = """
        { "ews": { "users": { "ann@example.com": "secret" }, "items": [
          { "id": "1", "subject": "Standup", "start": "2026-12-14T09:00:00", "end": "2026-12-14T09:15:00", "location": "Room 2", "categories": ["Team", "Daily"] },
          { "id": "2", "subject": "Night shift", "start": "2026-12-13T22:00:00", "end": "2026-12-14T06:00:00" },
          { "id": "3", "subject": "Workshop", "start": "2026-12-14T15:00:00", "end": "2026-12-14T19:00:00" },
          { "id": "4", "subject": "Conference", "isAllDay": true, "start": "2026-12-14T00:00:00", "end": "2026-12-15T00:00:00" },
          { "id": "5", "subject": "Holiday", "isAllDay": true, "start": "2026-12-15T00:00:00", "end": "2026-12-16T00:00:00" },
          { "id": "6", "subject": "Old", "start": "2026-12-12T10:00:00", "end": "2026-12-12T11:00:00" },
          { "id": "7", "subject": "Tomorrow", "start": "2026-12-15T10:00:00", "end": "2026-12-15T11:00:00" } ] } }
        """;

    private readonly TestHost _host = new(typeof(ExchangeCalendarPlugin).Assembly);
    private Server _server;

    public async Task InitializeAsync()
    {
        var certificate = X509CertificateLoader.LoadPkcs12FromFile("/tmp/calendar-server/loopback.pfx", "loopback");
        _server = await Server.StartAsync(JsonNode.Parse(Data)!.AsObject(), certificate: certificate);
        ExchangeCalendarService.ServiceAddress = new Uri(_server.HttpsAddress!, "EWS/Exchange.asmx");
    }

    public async Task DisposeAsync()
    {
        _host.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>Imports the day, with the host's secret keys holding the user name and the stored (reversed) password.</summary>
    private Activity[] Import(string storedPassword, DateTime from, DateTime to)
    {
        var timeline = (ExchangeCalendarTimeline)_host.Get<ITimelineFactory>().Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "");
        timeline.Properties[SecretTag.UserName] = "ann@example.com";
        timeline.Properties[SecretTag.Password] = storedPassword;
        // The unprotect delegate reverses the stored value, so "terces" reaches the server as
        // "secret". The time offset is zero, so times stay as the server sent them.
        return ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(), from, to,
            _host.Get<Office365CalendarService>(), stored => new string(stored.Reverse().ToArray()), TimeSpan.Zero);
    }

    [Fact]
    public void LegacyPathGivesOneGroupWithTimedItemsClampedAndAllDayItemsOnTheirOwnDay()
    {
        // Starting at 01:00 clips Night shift (22:00 the day before to 06:00) to 01:00–06:00, and
        // ending at 18:00 cuts Workshop (15:00–19:00) to 15:00–18:00.
        var from = Day.AddHours(1);
        var activities = Import("terces", from, Day.AddHours(18));

        Assert.All(activities, a => Assert.Equal(AppConstants.ExchangeCalendarGroup, a.Group.DisplayName));
        // A display name is the subject, then "(at location)" and "{ categories }", each set off
        // by two spaces.
        Assert.Equal([("Standup  (at Room 2)  { Team, Daily }", Day.AddHours(9), Day.AddHours(9.25)), ("Night shift", from, Day.AddHours(6)),
            ("Workshop", Day.AddHours(15), Day.AddHours(18))], activities.Select(a => (a.DisplayName, a.StartTime, a.EndTime)));

        // All-day items count only when the range starts at their day's start.
        var allDay = Assert.Single(Import("terces", Day, Day.AddDays(1)), a => a.DisplayName is "Conference" or "Holiday");
        // Holiday begins on the next day and is left out; the all-day item comes back inactive.
        Assert.Equal(("Conference", Day, Day.AddDays(1), false), (allDay.DisplayName, allDay.StartTime, allDay.EndTime, allDay.IsActive));
    }

    [Fact]
    public void AnErrorResponseThrowsWithTheServersCodeAndText()
    {
        // "secret" reversed is "terces", which the server doesn't know, so it answers
        // ErrorAccessDenied.
        var error = Assert.Throws<Exception>(() => Import("secret", Day, Day.AddDays(1)));

        Assert.Equal("Couldn't find items. Error code: ErrorAccessDenied, message: The user name or password is not known.", error.Message);
    }
}
