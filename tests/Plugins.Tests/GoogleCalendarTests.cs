using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text.Json.Nodes;
using ClientPlugins.Timelines.GoogleCalendar;
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using Google;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using ManicTime.GoogleCalendar;
using Xunit;

namespace Plugins.Tests;

/// <summary>The Google timeline as the host joins it, against the stand-in server, behind consent: tokens are stored as an earlier authorization leaves them.</summary>
public sealed class GoogleCalendarTests : IAsyncLifetime
{
    private const string Type = GoogleCalendarPlugin.TimelineTypeName;

    /// <summary>
    /// Hours may be fractional or run past 24: 9.5 is 09:30, and 25 is 01:00 the next day. The time
    /// carries the local offset.
    /// </summary>
    private static string At(int day, double hour) => new DateTimeOffset(new DateTime(2026, 12, day).AddHours(hour)).ToString("o");

    /// <summary>
    /// A null location becomes an empty string, so those events show no location.
    /// </summary>
    private static string Event(string summary, string location, int day, double from, double to) =>
        $$"""{ "id": "{{summary}}", "summary": "{{summary}}", "location": "{{location}}", "start": { "dateTime": "{{At(day, from)}}" }, "end": { "dateTime": "{{At(day, to)}}" } }""";

    /// <summary>
    /// Only the token "good" is accepted. The "other" calendar is never picked for display, and
    /// "offsite" is all-day, since it has dates but no times.
    /// </summary>
    private static readonly string Data = $$"""
        { "google": { "tokens": ["good"], "calendars": [
          { "id": "work", "summary": "Work", "backgroundColor": "#4986e7", "events": [
            {{Event("Standup", "Room 2", 14, 9, 9.5)}}, {{Event("Night shift", "", 13, 23, 25)}}, {{Event("Planning", null, 15, 10, 11)}},
            { "id": "offsite", "summary": "Offsite", "start": { "date": "2026-12-14" }, "end": { "date": "2026-12-15" } } ] },
          { "id": "team", "summary": "Team", "backgroundColor": "#16a765", "events": [ {{Event("Lunch", "Cafe", 14, 12, 13)}} ] },
          { "id": "other", "summary": "Other", "backgroundColor": "#000000", "events": [ {{Event("Hidden", null, 14, 10, 11)}} ] } ] } }
        """;

    /// <summary>
    /// Tokens go into the plugin's data folder before the plugin loads: key "k" holds the accepted
    /// token and key "revoked" one the server refuses.
    /// </summary>
    private readonly TestHost _host = new((_, dataDir) =>
    {
        var store = new FileDataStore(Path.Combine(dataDir, "Plugins", "ClientPlugins.Timelines.GoogleCalendar"), true);
        // Issued now and valid for an hour, so the stored token is used without a refresh.
        store.StoreAsync("k", new TokenResponse { AccessToken = "good", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        store.StoreAsync("revoked", new TokenResponse { AccessToken = "revoked", ExpiresInSeconds = 3600, IssuedUtc = DateTime.UtcNow }).Wait();
    }, typeof(GoogleCalendarPlugin).Assembly);

    private CalendarServer.CalendarServer _server;

    public async Task InitializeAsync()
    {
        _server = await CalendarServer.CalendarServer.StartAsync(JsonNode.Parse(Data)!.AsObject());
        _host.Get<GoogleCalendarService>().BaseAddress = _server.HttpAddress;
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        _host.Dispose();
    }

    private ISourceTypeRegistry Sources => _host.Get<ISourceTypeRegistry>();

    /// <summary>
    /// The key picks which stored token the timeline uses.
    /// </summary>
    private GoogleCalendarTimeline Timeline(string key, params string[] calendarsToShow)
    {
        var timeline = (GoogleCalendarTimeline)_host.Get<ITimelineTypeRegistry>().GetTimelineFactory(Type)();
        timeline.TimelineKey = key;
        timeline.CalendarsToShow = calendarsToShow;
        return timeline;
    }

    [Fact]
    public async Task Registers_timeline_type_factories_source_loader_fetcher_and_wizard()
    {
        var timelines = _host.Get<ITimelineTypeRegistry>();
        Assert.True(timelines.GetTimelineType(Type).AllowMultipleInstances);
        Assert.Equal(Type, Timeline("k").TimelineType.TypeName);
        Assert.IsType<SingleGroupActivity>(timelines.GetTimelineEntityFactory(Type)());
        Assert.Equal("help-add-google-timeline", Sources.GetSourceType(GoogleCalendarPlugin.SourceTypeName).HelpTopic);
        Assert.IsType<GoogleCalendarDayViewLoader>(Sources.GetDayViewLoader(GoogleCalendarPlugin.SourceTypeName));
        Assert.IsType<GoogleCalendarActivityFetcher>(Sources.GetActivityFetcher(GoogleCalendarPlugin.SourceTypeName));
        // With no authorization running, cancel closes the wizard.
        var wizard = Assert.IsType<AddGoogleCalendarTimelineViewModel>(Sources.GetAddTimelineViewModelFactory(GoogleCalendarPlugin.SourceTypeName)());
        MessageButtons? closed = null;
        wizard.CloseRequested += result => closed = result;
        wizard.Cancel();
        Assert.Equal(MessageButtons.Cancel, closed);
        // What the wizard lists for the key.
        Assert.Equal(["work Work 4986E7", "team Team 16A765", "other Other 000000"],
            (await _host.Get<GoogleCalendarService>().GetCalendarList("k")).Select(c => $"{c.Id} {c.Title} {c.Color:X6}"));
    }

    [Fact]
    public void Day_view_gives_the_timed_events_of_the_shown_calendars_clipped_and_a_failing_timeline_with_its_exception()
    {
        var (good, revoked) = (Timeline("k", "work", "team"), Timeline("revoked", "work"));
        var reports = new BlockingCollection<(Timeline Timeline, DayViewLoadResult Result, Exception Error)>();
        // The callback fires once for each timeline, each time with just that timeline's entry.
        Sources.GetDayViewLoader(Type).BeginLoad(new() { [good] = null!, [revoked] = null! }, new DateTime(2026, 12, 14), new DateTime(2026, 12, 15),
            (results, error) => reports.Add((results.Keys.Single(), results.Values.Single(), error)));
        // Take blocks until a report arrives; the order isn't fixed, so the reports are keyed by
        // timeline.
        var byTimeline = new[] { reports.Take(), reports.Take() }.ToDictionary(r => r.Timeline);

        // All-day events and other days never come back; an event running into the day is clipped to it.
        Assert.Null(byTimeline[good].Error);
        // Night shift (23:00 on the 13th to 01:00) is clipped to 00:00–01:00. Planning (the 15th)
        // and Hidden (an unshown calendar) are absent. Colours come from each calendar's
        // background colour.
        Assert.Equal(["Work 4986E7 Standup (Room 2) 14 09:00-14 09:30", "Work 4986E7 Night shift 14 00:00-14 01:00", "Team 16A765 Lunch (Cafe) 14 12:00-14 13:00"],
            byTimeline[good].Result.Activities.Select(a => $"{a.Group.DisplayName} {a.Group.Color:X6} {a.DisplayName} {a.StartTime:dd HH:mm}-{a.EndTime:dd HH:mm}"));
        Assert.Null(byTimeline[revoked].Result);
        // The refused token surfaces as a 401 from the Google client, wrapped in the reported
        // exception.
        Assert.Equal(HttpStatusCode.Unauthorized, Assert.IsType<GoogleApiException>(byTimeline[revoked].Error.InnerException).HttpStatusCode);
    }

    [Fact]
    public void Search_gives_the_days_newest_first()
    {
        // The end day counts: Planning on the 15th is found.
        var activities = Sources.GetActivityFetcher(Type).Enumerate(Timeline("k", "work"),
            DateHelper.EncodeDate(new DateTime(2026, 12, 13)), DateHelper.EncodeDate(new DateTime(2026, 12, 15)), null, DefaultNodeBehavior.Contains);
        // Night shift crosses midnight, so it appears once for each day, split at 00:00.
        Assert.Equal(["15 10:00 Planning", "14 09:00 Standup (Room 2)", "14 00:00 Night shift", "13 23:00 Night shift"],
            activities.Select(a => $"{a.StartTime:dd HH:mm} {a.DisplayName}"));
    }
}
