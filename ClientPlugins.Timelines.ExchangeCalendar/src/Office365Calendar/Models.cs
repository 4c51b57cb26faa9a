using System.Text.Json.Serialization;

namespace ManicTime.Office365Calendar.Models
{
    /// <summary>A calendar as Microsoft Graph lists it.</summary>
    public class Office365CalendarData
    {
        public string Id { get; set; }
        public string Name { get; set; }

        /// <summary>"#RRGGBB", or empty when the calendar has none.</summary>
        [JsonPropertyName("hexColor")]
        public string Color { get; set; }

        [JsonPropertyName("isDefaultCalendar")]
        public bool IsDefault { get; set; }
    }

    public class CalendarWithItems(Office365CalendarData calendarData, CalendarItem[] items)
    {
        public Office365CalendarData CalendarData { get; } = calendarData;
        public CalendarItem[] Items { get; } = items;
    }

    /// <summary>The mailbox's time zone (Graph answers with { "value": "..." }).</summary>
    public class Office365TimeZone
    {
        [JsonPropertyName("value")]
        public string TimeZone { get; set; }
    }

    /// <summary>An event of a calendar view.</summary>
    public class CalendarItem
    {
        public string Id { get; set; }
        public string Subject { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; }
        public DateTimeTimeZone End { get; set; }
        public Location Location { get; set; }
        public List<string> Categories { get; set; }
    }

    /// <summary>A clock time without offset; its zone is the mailbox's.</summary>
    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
    }

    public class Location
    {
        public string DisplayName { get; set; }
    }

    /// <summary>An event's local start and end.</summary>
    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
}
