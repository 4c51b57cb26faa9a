/*
 * Identifier strings for this plugin; the source type name and the timeline type name are equal.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarLoaderPluginConstants
{
	public const string SourceTypeName = "ManicTime/ExchangeCalendar";
	public const string TimelineTypeName = "ManicTime/ExchangeCalendar";
}
