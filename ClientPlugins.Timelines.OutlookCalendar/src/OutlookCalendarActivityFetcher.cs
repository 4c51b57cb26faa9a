/*
 * Lists a timeline's Outlook calendar events for a range of day numbers, one day at a time with
 * the newest day first, and yields each day's events in descending end-time order. Day boundaries
 * come from the day-start shift, which is read from global settings once when enumeration begins.
 * As an iterator it fetches nothing until the caller enumerates, and a caller that stops early
 * never queries the older days.
 */
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Time;
using System.Collections.Generic;
using System.Linq;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarActivityFetcher : IActivityFetcher
	{
		private readonly ITimelineEntityFactory timelineEntityFactory;
		private readonly GlobalAppSettings globalAppSettings;

		public OutlookCalendarActivityFetcher(ITimelineEntityFactory timelineEntityFactory, GlobalAppSettings globalAppSettings)
		{
			this.timelineEntityFactory = timelineEntityFactory;
			this.globalAppSettings = globalAppSettings;
		}

		public IEnumerable<Activity> Enumerate(
			Timeline timeline,
			int startDate,
			int endDate,
			string query,
			Finkit.ManicTime.Shared.ManicTimeGrammar.DefaultNodeBehavior defaultNodeBehavior)
		{
			DayStartShift dayStartShift = globalAppSettings.GetSnapshot().GetDayStartShift();

			// Counts down through the range inclusively, so endDate 5 and startDate 3 give days 5,
			// 4 and 3; a startDate above endDate yields nothing.
			for (int day = endDate; day >= startDate; day--)
			{
				// The cast throws if the timeline is any type other than OutlookCalendarTimeline.
				var outlookCalendarsTimeline = (OutlookCalendarTimeline)timeline;
				var activities = OutlookCalendarImporter.GetEvents(
					outlookCalendarsTimeline.OutlookCalendars,
					outlookCalendarsTimeline.UseCategories,
					() => timelineEntityFactory.Create<Group>(outlookCalendarsTimeline),
					() => timelineEntityFactory.Create<Activity>(outlookCalendarsTimeline),
					day.AsStartDateTime(dayStartShift),
					day.AsEndDateTime(dayStartShift),
					dayStartShift);

				// Orders events within a single day only, so the output stays newest-first across
				// the whole range.
				foreach (Activity activity in activities.OrderByDescending(a => a.EndTime))
				{
					yield return activity;
				}
			}
		}
	}
}
