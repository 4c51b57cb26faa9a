/*
 * Converts Google Calendar events fetched for a timeline into activities grouped by calendar.
 * GetEvents waits on the service's asynchronous result and creates one group per returned calendar
 * through the caller's factory. It drops all-day events and timed events that fall wholly outside
 * the day-shifted range, then clips each remaining event to from..to.
 */
using System;
using System.Linq;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.Time;
using ManicTime.GoogleCalendar;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarImporter
	{
		private readonly GoogleCalendarService _googleCalendarService;
		private readonly GlobalAppSettings _settings;

		public GoogleCalendarImporter(GoogleCalendarService googleCalendarService, GlobalAppSettings globalAppSettings)
		{
			_googleCalendarService = googleCalendarService;
			_settings = globalAppSettings;
		}

		public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
		{
			// .Result blocks the calling thread until the fetch finishes; a failed fetch is
			// rethrown here wrapped in an AggregateException.
			return _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result
				.SelectMany(calendarEventGroup =>
				{
					Group group = createGroup();
					group.Color = calendarEventGroup.Color;
					group.SourceId = calendarEventGroup.Id;
					group.DisplayName = calendarEventGroup.Title;
					// The day-start shift is read once per calendar group and is used only by the
					// filter below to move from and to.
					DayStartShift dayStartShift = _settings.GetSnapshot(null, false).GetDayStartShift();
					group.DisplayKey = group.DisplayName;

					return calendarEventGroup.CalendarEvents
						.Where(calendarEvent =>
						{
							if (!calendarEvent.IsAllDay)
							{
								var startTime = calendarEvent.StartTime;
								var endTime = calendarEvent.EndTime;

								// Keeps any event that overlaps the shifted range. An event that
								// merely touches a boundary still passes, because only strictly
								// later starts or strictly earlier ends are rejected.
								if (startTime.DateTime.FromUnshiftedDateTime() > to.AsStartDate(dayStartShift) || endTime.DateTime.FromUnshiftedDateTime() < from.AsStartDate(dayStartShift))
									return false;

								return true;
							}

							return false;
						})
						.Select(calendarEvent =>
						{
							var activity = createActivity();
							// Prefixing the calendar id keeps events with equal ids in different
							// calendars distinct.
							activity.SourceId = $"{group.SourceId}/{calendarEvent.Id}";
							activity.DisplayName = calendarEvent.Summary + (string.IsNullOrEmpty(calendarEvent.Location) ? "" : $" ({calendarEvent.Location})");
							activity.DetailsDescription = activity.DisplayName.GetPluginDetailsDescription(calendarEvent.Description);
							activity.Group = group;

							if (calendarEvent.IsAllDay)
							{
								activity.StartTime = from;
								activity.EndTime = to;
								activity.IsActive = false;
							}
							else
							{
								// Clips the event to the requested range. For example, an event
								// from 09:00 to 11:00 with from at 10:00 starts at 10:00.
								activity.StartTime = from > calendarEvent.StartTime.DateTime ? from : calendarEvent.StartTime.DateTime;
								activity.EndTime = to < calendarEvent.EndTime.DateTime ? to : calendarEvent.EndTime.DateTime;
							}

							activity.TooltipDescription = activity.DisplayName.GetPluginTooltipDescription(calendarEvent.Description);

							return activity;
						});
				})
				.ToArray();
		}
	}
}
