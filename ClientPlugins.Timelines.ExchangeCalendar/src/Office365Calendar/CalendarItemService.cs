using ManicTime.Office365Calendar.Models;
using Finkit.ManicTime.Shared.Helpers;

namespace ManicTime.Office365Calendar
{
    public static class CalendarItemService
    {
        /// <summary>The item's start and end moved from the calendar's zone to local time, or null when they miss from..to.</summary>
        public static CalendarItemTimes GetTimes(CalendarItem item, TimeZoneInfo calendarZone, DateTime from, DateTime to)
        {
            var start = TimeZoneInfo.ConvertTime(item.Start.DateTime, calendarZone, TimeZoneInfo.Local);
            var end = TimeZoneInfo.ConvertTime(item.End.DateTime, calendarZone, TimeZoneInfo.Local);
            return end > from && start < to ? new CalendarItemTimes(start, end) : null;
        }
    }

    public static class Office365DefaultCalendarColor
    {
        /// <summary>ARGB colour of a calendar that has none of its own.</summary>
        public static int Get() => ColorHelper.ToArgb("#C0C0FF");
    }
}
