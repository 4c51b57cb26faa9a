/*
 * Turns appointments from the calendar service into timeline activities when the caller iterates.
 * It keeps only those that end after the midnight computed for the start date, and orders them by
 * end time. The constructor stores the factory, credentials and service that Enumerate reads on
 * every pass. The query and node-behavior arguments play no part in the result.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
  using System.Collections.Generic;
  using System.Linq;
  using Finkit.ManicTime.Client.Plugins;
  using Finkit.ManicTime.Common.Servers.Repositories;
  using Finkit.ManicTime.Plugins;
  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Groups;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.Shared.AppSettings;
  using Finkit.ManicTime.Shared.ManicTimeGrammar;
  using Finkit.ManicTime.Shared.Time;
  using ManicTime.Office365Calendar;
  /// <summary>
  /// Supplies calendar appointments as activities for a timeline, one activity per appointment with
  /// its subject and time range.
  /// </summary>
  public class ExchangeCalendarActivityFetcher : IActivityFetcher
  {
    public ExchangeCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory,
      Office365Credentials credentials,
      Office365CalendarService office365CalendarService,
      IPE localServer,
      GlobalAppSettings globalAppSettings)
    {
      this.timelineEntityFactory = timelineEntityFactory;
      this.credentials = credentials;
      this.office365CalendarService = office365CalendarService;
      this.localServer = localServer;
      this.globalAppSettings = globalAppSettings;
    }

    public IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query,
      DefaultNodeBehavior defaultNodeBehavior)
    {
      // The end-time test is strict, so an appointment ending exactly at that midnight is dropped,
      // while one starting earlier but ending later is kept. The factory is called twice for each
      // appointment, once for its Group and once for its TimelineData, both created from the same
      // timeline.
      foreach (var activity in office365CalendarService
        .GetOffice365Appointments(credentials, startDate, endDate)
        .Select(
          activity => new Activity()
          {
            StartTime = activity.DateTimeRange.Start,
            EndTime = activity.DateTimeRange.End,
            Title = activity.Subject,
            Group = timelineEntityFactory.Create<Group>(timeline),
            TimelineData = timelineEntityFactory.Create<TimelineCustomData>(timeline)
          })
        .Where(x => x.EndTime > DayStartShift.GetMidnightForAppropriateDate(startDate))
        .OrderBy(x => x.EndTime))
      {
        // Enumeration is lazy: the service is called only when the caller starts iterating, and
        // again on every new iteration.
        yield return activity;
      }
    }

    private readonly ITimelineEntityFactory timelineEntityFactory;
    /// <summary>
    /// Passed unchanged to each appointment request made by Enumerate.
    /// </summary>
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE localServer;
    private readonly GlobalAppSettings globalAppSettings;
  }
}
