/*
 * Turns Exchange or Office 365 calendar items into timeline activities for a from–to range.
 * GetEvents picks the source. A stored user name and password select the legacy Exchange service,
 * an access token selects Office 365, and with neither it throws. Each path fetches items up to
 * one day past the end, then a converter fills activities and groups from the caller's factories.
 * All-day items are kept only when their start matches the day-shifted range start, and they then
 * cover the whole range as inactive activities. Timed items are bounded by the range.
 */
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;
using ClientPlugins.Timelines.ExchangeCalendar.Exchange365WS;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Shared.DayStartShifting;
using Finkit.ManicTime.Shared.Helpers;
using Finkit.ManicTime.Shared.Reporting.ActivityReport;
using Finkit.ManicTime.Shared.TimeProviders;
using ManicTime.Office365Calendar;
using ManicTime.Office365Calendar.Models;
using CalendarItem = ManicTime.Office365Calendar.Models.CalendarItem;
using Location = ManicTime.Office365Calendar.Models.Location;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarImporter
{
	/// <summary>
	/// Credentials take precedence over a token, so a timeline holding both a password and a user
	/// name never reaches the Office 365 path. The stored password goes through decryptPassword
	/// before the legacy call.
	/// </summary>
	public static Activity[] GetEvents(ExchangeCalendarTimeline timeline, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Office365CalendarService office365CalendarService, Func<string, string> decryptPassword, TimeSpan dayStartShift)
	{
		if (timeline.Properties.TryGetValue(SecretTag.Password, out var password))
		{
			// A password without a user name falls through to the token check below.
			if (timeline.Properties.TryGetValue(SecretTag.UserName, out var userName))
			{
				// The fetch window is widened by one day past the end. Items reaching beyond the
				// range are clipped to from/to when they are converted, and those starting after it
				// are dropped.
				var calendarItems = ExchangeCalendarService.GetCalendarItems((string)userName, decryptPassword((string)password), from, to.AddDays(1));
				return LegacyExchangeActivities(getNewActivity, getNewGroup, calendarItems.ToArray(), from, to, dayStartShift);
			}
		}
		if (timeline.AccessToken != null)
		{
			// Result blocks on the asynchronous calls, so the calling thread waits for both
			// requests to finish.
			var calendarItemList = office365CalendarService.GetSelectedCalendarsWithItems(from, to.AddDays(1), timeline).ToArrayAsync().Result;
			var office365TimeZone = office365CalendarService.GetTimezoneSetting(timeline).Result;
			// When no calendars are selected, every calendar's items go to an Uncategorized group.
			return Office365Activities(getNewActivity, getNewGroup, calendarItemList, from, to, dayStartShift,
				office365TimeZone, timeline.SelectedCalendars.IsNullOrEmpty());
		}

		// Reached when there is neither a full user name and password pair nor an access token.
		throw new Exception("To import Exchange events either API access token or credentials should be provided.");
	}

	/// <summary>
	/// Each calendar gets its own group object from getNewGroup, even when every one of them is set
	/// up as Uncategorized.
	/// </summary>
	private static Activity[] Office365Activities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarWithItems[] selectedCalendars, DateTime fromDate, DateTime toDate, TimeSpan dayStartShift, Office365TimeZone timeZone, bool useUncategorizedGroup)
	{
		var calendarActivities = new List<Activity>();

		// Item times are read in the mailbox's time zone, and FindSystemTimeZoneById throws if the
		// system does not know that id.
		var calendarZone = TimeZoneInfo.FindSystemTimeZoneById(timeZone.TimeZone);

		for (var i = 0; i < selectedCalendars.Length; i++)
		{
			var calendar = selectedCalendars[i];
			var group = getNewGroup();
			if (useUncategorizedGroup)
			{
				group.SetGeneratedGroup();
			}
			else
			{
				group.SetGeneratedGroup(calendar.CalendarData.Name, calendar.CalendarData.Color);
			}
			var items = calendar.Items;
			for (var j = 0; j < items.Length; j++)
			{
				var item = items[j];
				// An all-day item is kept only when its start equals fromDate shifted by
				// dayStartShift.
				if (item.IsAllDay && fromDate.GetShiftedTime(dayStartShift) != item.Start.DateTime) continue;
				var dateTimeStartEnd = CalendarItemService.GetTimes(item, calendarZone,
					fromDate.GetShiftedTime(dayStartShift), toDate.GetShiftedTime(dayStartShift));
				// A null result from GetTimes drops a timed item. All-day items ignore it because
				// their times come from the range below.
				if (!item.IsAllDay && dateTimeStartEnd == null)
				{
					continue;
				}

				var activity = getNewActivity();
				activity.SourceId = item.Id;
				// For example, subject Standup, location Room 1 and categories Work and Team give
				// "Standup  (at Room 1)  { Work, Team }".
				activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location?.DisplayName) ? "" : "  (at " + item.Location.DisplayName + ")") +
									   (item.Categories != null && item.Categories.Count > 0 ? "  { " + string.Join(", ", item.Categories) + " }" : "");
				var description = item.Subject;
				activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
				activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);
				activity.Group = group;
				if (item.IsAllDay)
				{
					// All-day items span the unshifted from–to range and are marked inactive.
					activity.StartTime = fromDate;
					activity.EndTime = toDate;
					activity.IsActive = false;
				}
				else
				{
					// This is not null here, because the check above already skipped timed items
					// that have no times.
					activity.StartTime = dateTimeStartEnd!.StartTime;
					activity.EndTime = dateTimeStartEnd.EndTime;
				}
				calendarActivities.Add(activity);
			}
		}
		return calendarActivities.ToArray();
	}

	/// <summary>
	/// SourceId is the constant Uncategorized, so groups from different calendars share one
	/// identity.
	/// </summary>
	private static Group SetGeneratedGroup(this Group group)
	{
		group.DisplayName = "Uncategorized";
		group.DisplayKey = group.DisplayName;
		group.SourceId = "Uncategorized";
		group.Color = ColorHelper.RgbValuesToColor(192, 192, 255);
		return group;
	}

	/// <summary>
	/// SourceId is the calendar name, so calendars with the same name share a group identity. A
	/// null color falls back to the same color as the Uncategorized group.
	/// </summary>
	private static Group SetGeneratedGroup(this Group group, string groupName, string? color)
	{
		group.DisplayName = groupName;
		group.DisplayKey = group.DisplayName;
		group.Color = color != null ? color.ToRgb() : ColorHelper.RgbValuesToColor(192, 192, 255);
		group.SourceId = groupName;
		return group;
	}

	/// <summary>
	/// All items share one group. Timed items are clamped to [from, to], and dropped when they start
	/// at or after to. For example, a 08:00–10:00 meeting shown in a 09:00–17:00 window yields
	/// 09:00–10:00.
	/// </summary>
	private static Activity[] LegacyExchangeActivities(Func<Activity> getNewActivity, Func<Group> getNewGroup, CalendarItemType[] calendarItems, DateTime from, DateTime to, TimeSpan dayStartShift)
	{
		// One group is filled once and shared by every legacy item.
		var group = getNewGroup();
		group.DisplayName = AppConstants.ExchangeCalendarGroup;
		group.SourceId = AppConstants.ExchangeCalendarGroup;
		group.Color = ColorHelper.RgbValuesToColor(192, 192, 255);
		group.DisplayKey = group.DisplayName;
		var calendarActivities = new List<Activity>();
		foreach (var item in calendarItems)
		{
			if (item.IsAllDayEvent)
			{
				// Start is compared in clock local time against the day-shifted from, the same
				// test as the Office 365 path.
				if (from.GetShiftedTime(dayStartShift) != item.Start.ToClockLocalTime()) continue;
			}
			// Timed items that start at or after the range end, on the extra fetched day, are dropped.
			else if (item.Start.ToClockLocalTime() >= to) continue;

			var activity = getNewActivity();
			activity.SourceId = item.ItemId.Id;
			activity.DisplayName = item.Subject + (string.IsNullOrEmpty(item.Location) ? "" : "  (at " + item.Location + ")") +
								   (item.Categories != null && item.Categories.Length != 0
									   ? "  { " + string.Join(", ", item.Categories) + " }"
									   : "");
			var description = item.Subject;
			activity.DetailsDescription = ActivityReportActivityDisplayExtensions.GetPluginDetailsDescription(activity.DisplayName, description);
			activity.TooltipDescription = ActivityReportActivityDisplayExtensions.GetPluginTooltipDescription(activity.DisplayName, description);
			activity.Group = group;
			if (item.IsAllDayEvent)
			{
				activity.StartTime = from;
				activity.EndTime = to;
				activity.IsActive = false;
			}
			else
			{
				activity.StartTime = from > item.Start.ToClockLocalTime() ? from : item.Start.ToClockLocalTime();
				activity.EndTime = to < item.End.ToClockLocalTime() ? to : item.End.ToClockLocalTime();
			}

			calendarActivities.Add(activity);
		}

		return calendarActivities.ToArray();
	}
}
