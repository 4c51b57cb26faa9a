/*
 * Loads appointments from an Office 365 calendar service as day-view activities for each requested
 * timeline. The constructor stores its dependencies, and BeginLoad hands the work to
 * ThreadHelper.QueueUserWorkItem, turns the local time range into encoded day numbers, fetches
 * appointments once per timeline and maps each to an Activity. The caller gets the outcome only
 * through the onLoadComplete callback: a result for every timeline, or the exception that stopped
 * the load.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Finkit.ManicTime.Client.Views.DayView;
  using Finkit.ManicTime.Common.Servers.Repositories;
  using Finkit.ManicTime.Plugins;
  using Finkit.ManicTime.Plugins.Activities;
  using Finkit.ManicTime.Plugins.Folders;
  using Finkit.ManicTime.Plugins.Groups;
  using Finkit.ManicTime.Plugins.Timelines;
  using Finkit.ManicTime.ServerCrossplatform.Settings;
  using Finkit.ManicTime.Shared.AppSettings;
  using Finkit.ManicTime.Shared.Helpers;
  using Finkit.ManicTime.Shared.Time;
  using ManicTime.Office365Calendar;

  public class ExchangeCalendarDayViewLoader : IDayViewLoader
  {
    public ExchangeCalendarDayViewLoader(ITimelineEntityFactory timelineEntityFactory,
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

    public void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime,
      DateTime toLocalTime, Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete)
    {
      ThreadHelper.QueueUserWorkItem(() =>
      {
        try
        {
          // For a range from the start of day D to the start of day D+1, startDate and endDate
          // both encode day D, so only one day is requested.
          int startDate = DateHelper.EncodeDate(fromLocalTime);
          // The range ends at the next day's start, which is not a day of its own.
          int endDate = DateHelper.EncodeDate(toLocalTime.AddTicks(-1));
          Dictionary<Timeline, DayViewLoadResult> result = new Dictionary<Timeline, DayViewLoadResult>();

          // Only the keys are used and the timestamp values are ignored; each timeline triggers
          // its own fetch with the same credentials and range.
          foreach (var timeline in timelinesWithTimestamps.Select(pair => pair.Key))
          {
            var activities = office365CalendarService
              .GetOffice365Appointments(credentials, startDate, endDate)
              .Select(
                activity => new Activity()
                {
                  StartTime = activity.DateTimeRange.Start,
                  EndTime = activity.DateTimeRange.End,
                  Title = activity.Subject,
                  Group = timelineEntityFactory.Create<Group>(timeline),
                  TimelineData = timelineEntityFactory.Create<TimelineCustomData>(timeline)
                }).ToArray();
            // Calendar results carry no folders, so an empty array is passed.
            result.Add(timeline, new DayViewLoadResult(activities, new Folder[0], null));
          }

          onLoadComplete(result, null);
        }
        catch (System.Exception e)
        {
          // A failure in any timeline's fetch or mapping drops every result gathered so far and
          // passes a null result with the exception.
          onLoadComplete(null, e);
        }
      });
    }

    private readonly ITimelineEntityFactory timelineEntityFactory;
    private readonly Office365Credentials credentials;
    private readonly Office365CalendarService office365CalendarService;
    private readonly IPE localServer;
    private readonly GlobalAppSettings globalAppSettings;
  }
}
