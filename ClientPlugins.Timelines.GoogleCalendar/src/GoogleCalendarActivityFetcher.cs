/*
 * Walks the integer dates from endDate down to startDate, asks the importer for the events on the
 * timeline's calendars for each date, and yields them one by one. The entity factory supplies new
 * Group and Activity objects bound to the timeline, and global settings supply the day start shift
 * that sets each date's boundaries. Enumeration is lazy, so each date's import runs only when the
 * caller iterates that far.
 */
using System.Collections;
using ClientPlugins.Timelines.GoogleCalendar.Properties;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Time;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Fetches activities from a Google Calendar timeline.
/// </summary>
public class GoogleCalendarActivityFetcher : IActivityFetcher
{
    private readonly ITimelineEntityFactory _timelineEntityFactory;
    private readonly GoogleCalendarImporter _googleCalendarImporter;
    private readonly GlobalAppSettings _globalAppSettings;

    /// <summary>
    /// GoogleCalendarActivityFetcher constructor.
    /// </summary>
    /// <param name="timelineEntityFactory"></param>
    /// <param name="googleCalendarImporter"></param>
    /// <param name="globalAppSettings"></param>
    public GoogleCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GoogleCalendarImporter googleCalendarImporter, GlobalAppSettings globalAppSettings)
    {
        _timelineEntityFactory = timelineEntityFactory;
        _googleCalendarImporter = googleCalendarImporter;
        _globalAppSettings = globalAppSettings;
    }

    /// <summary>
    /// Returns the <see cref="Activity"/>s for the given time range.
    /// </summary>
    /// <param name="timeline"></param>
    /// <param name="startDate"><see cref="Glossary.GrammarDateTimeFormat"/>.</param>
    /// <param name="endDate"><see cref="Glossary.GrammarDateTimeFormat"/>.</param>
    /// <param name="query"></param>
    /// <param name="defaultNodeBehavior"></param>
    /// <returns></returns>
    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string? query, DefaultNodeBehavior defaultNodeBehavior)
    {
        // The shift is read once before the loop, so every date in one enumeration uses the same
        // boundaries.
        var dayStartShift = _globalAppSettings.GetSnapshot(null, false).GetDayStartShift();
        // Counting down returns the latest date first; if startDate is greater than endDate the
        // body never runs and nothing is yielded.
        for (var date = endDate; date >= startDate; date--)
        {
            // The casts throw InvalidCastException unless the timeline is a
            // GoogleCalendarTimeline, and the query and defaultNodeBehavior arguments play no part
            // in the call.
            var activities = _googleCalendarImporter.GetEvents(((GoogleCalendarTimeline)timeline).TimelineKey, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), ((GoogleCalendarTimeline)timeline).CalendarsToShow, date.AsStartDateTime(dayStartShift), date.AsEndDateTime(dayStartShift));
            // Descending EndTime keeps each date's events in the same newest-first direction as
            // the loop.
            foreach (var activity in activities.OrderByDescending(a => a.EndTime))
            {
                yield return activity;
            }
        }
    }
}
