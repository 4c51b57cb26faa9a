using System.Text.Json.Nodes;
using ClientPlugins.Timelines.ExchangeCalendar;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Office365Calendar;
using Xunit;
using Server = CalendarServer.CalendarServer;

namespace Plugins.Tests;

/// <summary>The Office 365 path against the stand-in Graph server; runs begin behind sign-in with a stored token.</summary>
public class ExchangeCalendarTests : IAsyncLifetime
{
    private const string TypeName = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    /// <summary>
    /// Day is a local date; the day view and the importer ask for Day to Day + 1.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 14);

    // Times are in the mailbox's zone, which here is the machine's own.
    private static readonly string Data = """
        { "graph": { "tokens": ["t1"], "timeZone": "ZONE", "calendars": [
          { "id": "work", "name": "Work", "hexColor": "#3065C0", "isDefaultCalendar": true, "events": [
            { "id": "1", "subject": "Planning", "start": { "dateTime": "2026-12-14T13:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-14T14:30:00", "timeZone": "ZONE" } },
            { "id": "2", "subject": "Standup", "start": { "dateTime": "2026-12-14T09:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-14T09:15:00", "timeZone": "ZONE" },
              "location": { "displayName": "Room 2" }, "categories": ["Team", "Daily"] },
            { "id": "3", "subject": "Conference", "isAllDay": true, "start": { "dateTime": "2026-12-14T00:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-15T00:00:00", "timeZone": "ZONE" } },
            { "id": "4", "subject": "Trip", "isAllDay": true, "start": { "dateTime": "2026-12-13T00:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-16T00:00:00", "timeZone": "ZONE" } },
            { "id": "5", "subject": "Review", "start": { "dateTime": "2026-12-15T10:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-15T11:00:00", "timeZone": "ZONE" } },
            { "id": "6", "subject": "Old", "start": { "dateTime": "2026-12-12T10:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-12T11:00:00", "timeZone": "ZONE" } } ] },
          { "id": "home", "name": "Home", "hexColor": "#C03030", "events": [
            { "id": "7", "subject": "Dentist", "start": { "dateTime": "2026-12-14T16:00:00", "timeZone": "ZONE" }, "end": { "dateTime": "2026-12-14T17:00:00", "timeZone": "ZONE" } } ] } ] } }
        """.Replace("ZONE", TimeZoneInfo.Local.Id);

    private readonly TestHost _host = new(typeof(ExchangeCalendarPlugin).Assembly);
    private Server _server;

    public async Task InitializeAsync()
    {
        var data = JsonNode.Parse(Data)!.AsObject();
        // A calendar of 12 one-hour events: more than one page of the server's answer.
        data["graph"]!["calendars"]!.AsArray().Add(new JsonObject { ["id"] = "many", ["events"] = new JsonArray(Enumerable.Range(0, 12).Select(hour => JsonNode.Parse(
            $$"""{ "subject": "{{hour}}", "start": { "dateTime": "2026-12-14T{{hour:00}}:00:00", "timeZone": "UTC" }, "end": { "dateTime": "2026-12-14T{{hour:00}}:59:00", "timeZone": "UTC" } }""")).ToArray()) });
        // The server must run and DataAccessApi point at it before any timeline loads.
        _server = await Server.StartAsync(data);
        _host.Get<DataAccessApi>().BaseAddress = _server.HttpAddress;
    }

    public async Task DisposeAsync()
    {
        _host.Dispose();
        await _server.DisposeAsync();
    }

    /// <summary>A timeline from the registered factory holding a token valid for 11 more minutes, loaded as the wizard loads it.</summary>
    private ExchangeCalendarTimeline Timeline(string token = "t1", params string[] selectedCalendars)
    {
        var timeline = (ExchangeCalendarTimeline)_host.Get<ITimelineFactory>().Create(TypeName, "");
        timeline.AccessToken = token;
        // Eleven minutes is past the ten-minute margin, so no sign-in or renewal runs during a
        // test.
        timeline.ValidUntilUtc = DateTime.UtcNow.AddMinutes(11).FormatIso8601();
        if (selectedCalendars.Length > 0)
            timeline.SelectedCalendars = selectedCalendars;
        // Sets the global credentials from the timeline, as the wizard does.
        _host.Get<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(timeline);
        return timeline;
    }

    [Fact]
    public void JoinedPluginRegistersItsTimelineTypeAndParts()
    {
        var timelineTypes = _host.Get<ITimelineTypeRegistry>();
        var sourceTypes = _host.Get<ISourceTypeRegistry>();

        Assert.True(timelineTypes.GetTimelineType(TypeName).AllowMultipleInstances);
        var timeline = Assert.IsType<ExchangeCalendarTimeline>(timelineTypes.GetTimelineFactory(TypeName)());
        // The timeline's TypeName is this fixed GUID string, not the timeline type name.
        Assert.Equal("5762b32e-7af2-4a89-9f15-fdfaaa6086a7", timeline.TypeName);
        Assert.IsType<SingleGroupActivity>(_host.Get<ITimelineEntityFactory>().Create<Activity>(timeline));
        Assert.IsType<ExchangeCalendarDayViewLoader>(sourceTypes.GetDayViewLoader(TypeName));
        Assert.IsType<ExchangeCalendarActivityFetcher>(sourceTypes.GetActivityFetcher(TypeName));
        // With no sign-in running, cancel closes the wizard.
        var wizard = Assert.IsType<AddExchangeCalendarSourceTimelineViewModel>(sourceTypes.GetAddTimelineViewModelFactory(TypeName)());
        MessageButtons? closed = null;
        wizard.CloseRequested += result => closed = result;
        wizard.Cancel();
        Assert.Equal(MessageButtons.Cancel, closed);
    }

    private async Task<(Dictionary<Timeline, DayViewLoadResult> Results, Exception Error)> LoadDay(Timeline timeline)
    {
        // TrySetResult takes the first report only; the 20-second wait makes a missing callback
        // fail the test instead of hanging it.
        var reported = new TaskCompletionSource<(Dictionary<Timeline, DayViewLoadResult>, Exception)>();
        // The day view asks for the day's range, from its start to the next day's start.
        _host.Get<ISourceTypeRegistry>().GetDayViewLoader(TypeName).BeginLoad(new Dictionary<Timeline, object> { { timeline, null } },
            Day, Day.AddDays(1), (results, error) => reported.TrySetResult((results, error)));
        return await reported.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    [Fact]
    public async Task DayViewShowsTheDefaultCalendarsAppointmentsOfTheDay()
    {
        var timeline = Timeline();

        var (results, error) = await LoadDay(timeline);

        Assert.Null(error);
        var activities = results[timeline].Activities;
        // Only the default Work calendar, in the server's order: Review (Dec 15) and Old (Dec 12)
        // lie outside the day; Trip (Dec 13-16) overlaps it.
        Assert.Equal(["Planning", "Standup", "Conference", "Trip"], activities.Select(a => a.Title));
        // Standup runs 09:00-09:15, so Day + 9 h to Day + 9.25 h.
        Assert.Equal((Day.AddHours(9), Day.AddHours(9.25)), (activities[1].StartTime, activities[1].EndTime));
    }

    [Fact]
    public async Task DayViewReportsAFailedLoadWithItsExceptionAndNoResult()
    {
        // The server refuses an unknown token with 401; the error arrives wrapped in an
        // AggregateException with null results.
        var (results, error) = await LoadDay(Timeline("unknown token"));

        Assert.Null(results);
        Assert.Contains("401", Assert.IsType<AggregateException>(error).InnerException!.Message);
    }

    [Fact]
    public void SearchGivesActivitiesEndingAfterTheFirstDaysMidnightInOrderOfEnd()
    {
        // Search covers encoded days Day to Day + 1. Ends: Standup 09:15, Planning 14:30,
        // Conference Dec 15 00:00, Review Dec 15 11:00, Trip Dec 16 00:00; Old ends Dec 12 and is
        // left out.
        var day = DateHelper.EncodeDate(Day);

        var activities = _host.Get<ISourceTypeRegistry>().GetActivityFetcher(TypeName)
            .Enumerate(Timeline(), day, day + 1, "", DefaultNodeBehavior.Contains).ToArray();

        Assert.Equal(["Standup", "Planning", "Conference", "Review", "Trip"], activities.Select(a => a.Title));
        Assert.All(activities, a => Assert.True(a.EndTime > Day));
    }

    [Fact]
    public async Task GraphClientReadsEveryPageOfACalendarView()
    {
        // The 12 items span more than one page; all come back in order.
        var items = await _host.Get<DataAccessApi>().GetCalendarItemsForCalendar("t1", "many", Day.AddDays(-1), Day.AddDays(2)).ToArrayAsync();

        Assert.Equal(Enumerable.Range(0, 12).Select(hour => hour.ToString()), items.Select(i => i.Subject));
    }

    /// <summary>
    /// The password function returns its input unchanged, and the extra span is zero.
    /// </summary>
    private Activity[] Import(ExchangeCalendarTimeline timeline) => ExchangeCalendarImporter.GetEvents(timeline, () => new Group(), () => new Activity(),
        Day, Day.AddDays(1), _host.Get<Office365CalendarService>(), password => password, TimeSpan.Zero);

    [Fact]
    public void ImporterGivesAGroupPerSelectedCalendarAndKeepsItemsOfTheRange()
    {
        var timeline = Timeline("t1", "home", "work");

        var activities = Import(timeline);

        // Groups follow the server's calendar order, not the order of selection. Location and
        // categories are added to the display name.
        Assert.Equal([("Work", "Planning"), ("Work", "Standup  (at Room 2)  { Team, Daily }"), ("Work", "Conference"), ("Home", "Dentist")],
            activities.Select(a => (a.Group.DisplayName, a.DisplayName)));
        // The group color is hexColor #3065C0 as an integer.
        Assert.Equal(0x3065C0, activities[0].Group.Color);
        // The all-day item fills the day, inactive; Trip (from the day before) and Review (the next day) are left out.
        Assert.Equal((Day, Day.AddDays(1), false), (activities[2].StartTime, activities[2].EndTime, activities[2].IsActive));
        // The token was valid for more than ten minutes: no sign-in ran, so the timeline was not renewed and saved.
        Assert.Equal(("t1", 0L), (timeline.AccessToken, timeline.Timestamp));
    }

    [Fact]
    public void ImporterPutsTheDefaultCalendarIntoOneGroupWhenNoneIsSelectedAndNeedsCredentialsOrAToken()
    {
        var activities = Import(Timeline());

        // Without selected calendars, only the default calendar is read, into one group with
        // SourceId "Uncategorized"; Trip and Review fall outside the range.
        Assert.Equal([("Uncategorized", "Planning"), ("Uncategorized", "Standup  (at Room 2)  { Team, Daily }"), ("Uncategorized", "Conference")],
            activities.Select(a => (a.Group.SourceId, a.DisplayName)));

        var empty = (ExchangeCalendarTimeline)_host.Get<ITimelineFactory>().Create(TypeName, "");
        // A timeline with neither token nor credentials fails with a message naming credentials.
        Assert.Contains("credentials", Assert.Throws<Exception>(() => Import(empty)).Message);
    }
}
