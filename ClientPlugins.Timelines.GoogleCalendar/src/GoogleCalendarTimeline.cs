using System;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>
/// Timeline whose settings live in the base Properties bag, so they persist with the timeline under
/// the string keys used below.
/// </summary>
public class GoogleCalendarTimeline : Timeline
{
    public int GroupColor
    {
        get => this.GetPropertyValueOrDefault<int>("GroupColor");
        set => this.Properties["GroupColor"] = value;
    }

    public string[] CalendarsToShow
    {
        // Key must match the setter's; renaming either one loses stored values.
        get => this.GetPropertyValueOrDefault<string[]>("CalendarsToShow");
        set => this.Properties["CalendarsToShow"] = value;
    }

    public string TimelineKey
    {
        get => this.GetPropertyValueOrDefault<string>("TimelineKey");
        set => this.Properties["TimelineKey"] = value;
    }

    public GoogleCalendarTimeline(
        TimelineType timelineType,
        string typeName,
        string genericTypeName,
        Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
