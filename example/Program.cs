// The host's part: one container with the host stand-in's services, every plug-in joined as the
// host joins it, then one job from the command line.
//
//   example [--data-dir DIR] [--server URL] document <process> "<window title>" [processId]
//   example [--data-dir DIR] [--server URL] day <timeline type> <yyyy-MM-dd> [key=value ...]
//   example [--data-dir DIR] [--server URL] search <timeline type> <from yyyy-MM-dd> <to yyyy-MM-dd> [key=value ...]
//
// --server points the calendar clients at a calendar server (the stand-in in stubs/CalendarServer).
// key=value sets a timeline property as text; key=[a,b] sets it as a list.
using System.Globalization;
using System.Reflection;
using ClientPlugins.Timelines.ExchangeCalendar;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Client.Windows.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.GoogleCalendar;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

var arguments = args.ToList();
string TakeOption(string name)
{
    var index = arguments.IndexOf(name);
    if (index < 0 || index + 1 >= arguments.Count)
        return null;
    var value = arguments[index + 1];
    arguments.RemoveRange(index, 2);
    return value;
}

var dataDir = TakeOption("--data-dir") ?? Path.Combine(Path.GetTempPath(), "plugins-example");
var server = TakeOption("--server");
if (arguments.Count < 2)
{
    Console.Error.WriteLine("usage: example [--data-dir DIR] [--server URL] document <process> \"<window title>\" [processId]");
    Console.Error.WriteLine("       example [--data-dir DIR] [--server URL] day <timeline type> <yyyy-MM-dd> [key=value ...]");
    Console.Error.WriteLine("       example [--data-dir DIR] [--server URL] search <timeline type> <from> <to> [key=value ...]");
    return 2;
}

Directory.CreateDirectory(dataDir);
var pluginAssemblies = new[]
{
    "Plugins.MsProject", "Plugins.Visio", "Plugins.CustomTitle", "ClientPlugins.Timelines.OutlookCalendar",
    "Plugins.FileExplorer", "ClientPlugins.Timelines.ExchangeCalendar", "ClientPlugins.Timelines.GoogleCalendar", "Plugins.BluebeamRevu"
}.Select(Assembly.Load).ToArray();
using var host = new PluginHost(new GlobalAppSettings(dataDir), pluginAssemblies);
var services = host.Services;
if (server != null)
{
    services.GetRequiredService<DataAccessApi>().BaseAddress = new Uri(server);
    services.GetRequiredService<GoogleCalendarService>().BaseAddress = new Uri(server);
}

switch (arguments[0])
{
    case "document":
        var application = new ApplicationInfo
        {
            ProcessName = arguments[1],
            WindowTitle = arguments.ElementAtOrDefault(2) ?? "",
            ProcessId = arguments.Count > 3 ? int.Parse(arguments[3]) : null
        };
        // The host asks every registered retriever in call order; the first document wins.
        var document = services.GetServices<IDocumentRetreiver>()
            .OrderBy(r => r.GetType().GetCustomAttribute<DocumentRetreiverAttribute>()?.CallOrder ?? 0)
            .Select(r => r.GetDocument(application))
            .FirstOrDefault(d => d != null);
        Console.WriteLine(document == null
            ? "no document"
            : $"group: {document.DocumentGroupName}{Environment.NewLine}name: {document.DocumentName}{Environment.NewLine}type: {document.DocumentType}");
        return 0;

    case "day":
    case "search":
        var timelineType = arguments[1];
        var isDay = arguments[0] == "day";
        var from = DateTime.ParseExact(arguments[2], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var to = isDay ? from : DateTime.ParseExact(arguments[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
        var timeline = services.GetRequiredService<ITimelineTypeRegistry>().GetTimelineFactory(timelineType)?.Invoke()
            ?? throw new ArgumentException("No timeline type " + timelineType);
        foreach (var property in arguments.Skip(isDay ? 3 : 4).Select(p => p.Split('=', 2)))
            timeline.Properties[property[0]] = property[1].StartsWith('[') && property[1].EndsWith(']')
                ? property[1][1..^1].Split(',', StringSplitOptions.RemoveEmptyEntries)
                : property[1];
        // Runs begin behind sign-in: with the timeline's stored token, as the edit wizard does.
        if (timeline is ExchangeCalendarTimeline { AccessToken: not null } exchangeTimeline)
            services.GetRequiredService<Office365Credentials>().SetGlobalCredentialsFromTimelineOptions(exchangeTimeline);

        var registry = services.GetRequiredService<ISourceTypeRegistry>();
        var activities = isDay ? LoadDay(registry.GetDayViewLoader(timelineType), timeline, from) : registry.GetActivityFetcher(timelineType)
            .Enumerate(timeline, DateHelper.EncodeDate(from), DateHelper.EncodeDate(to), null, DefaultNodeBehavior.Contains).ToArray();
        foreach (var activity in activities)
            Console.WriteLine($"{activity.StartTime:yyyy-MM-dd HH:mm} - {activity.EndTime:yyyy-MM-dd HH:mm}  [{activity.Group?.DisplayName}]  {activity.DisplayName ?? activity.Title}");
        Console.WriteLine(activities.Length + " activities");
        return 0;

    default:
        Console.Error.WriteLine("unknown command " + arguments[0]);
        return 2;
}

// The day view asks the loader for one day and waits for its answer for the timeline.
static Activity[] LoadDay(IDayViewLoader loader, Timeline timeline, DateTime day)
{
    var answer = new TaskCompletionSource<Activity[]>();
    loader.BeginLoad(new Dictionary<Timeline, object> { { timeline, null } }, day, day.AddDays(1), (results, error) =>
    {
        if (error != null)
            answer.TrySetException(error);
        else
            answer.TrySetResult(results[timeline].Activities);
    });
    return answer.Task.GetAwaiter().GetResult();
}
