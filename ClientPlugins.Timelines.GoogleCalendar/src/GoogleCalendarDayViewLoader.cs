using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Helpers;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// GoogleCalendarDayViewLoader.
/// </summary>
public class GoogleCalendarDayViewLoader : IDayViewLoader
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;

    /// <summary>
    /// GoogleCalendarDayViewLoader constructor.
    /// </summary>
    /// <param name="timelineEntityFactory"></param>
    /// <param name="googleCalendarImporter"></param>
    public GoogleCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
    }

    /// <summary>
    /// Begins execution of the given enumerator.
    /// </summary>
    /// <param name="timelinesWithTimestamps">The timelines to load data from and their timestamps.</param>
    /// <param name="fromLocalTime">Begins getting results from this local time.</param>
    /// <param name="toLocalTime">Ends getting results to this local time.</param>
    /// <param name="onLoadComplete">Called when results are loaded or an error occurs.</param>
    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception?> onLoadComplete)
    {
        // The work runs on a background thread, so onLoadComplete is called off the caller's
        // thread and BeginLoad returns before any result exists.
        ThreadHelper.QueueUserWorkItem(() =>
        {
            try
            {
                // Each timeline is reported through its own onLoadComplete call, so the callback
                // may run once per timeline rather than once in total.
                foreach (var timeline in timelinesWithTimestamps.Keys)
                {
                    try
                    {
                        // A failing timeline is caught here, so one timeline's error does not stop
                        // the rest from loading.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, new DayViewLoadResult(_googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, fromLocalTime, toLocalTime), [], null) } }, null);
                    }
                    catch (Exception exception)
                    {
                        // The failed timeline is reported with a null result alongside its
                        // exception.
                        onLoadComplete(new Dictionary<Timeline, DayViewLoadResult> { { timeline, null! } }, exception);
                    }
                }
            }
            catch (Exception exception)
            {
                // An error outside the per-timeline handling reports every timeline as null with
                // the same exception, so timelines already reported may be reported again.
                onLoadComplete(timelinesWithTimestamps.Keys.ToDictionary<Timeline, Timeline, DayViewLoadResult>(t => t, t => null!), exception);
            }
        });
    }
}
