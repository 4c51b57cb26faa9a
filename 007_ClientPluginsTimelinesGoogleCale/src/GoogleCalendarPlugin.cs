using Finkit.ManicTime.Shared.Plugins;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	[Plugin]
	public class GoogleCalendarPlugin
	{
		/// <summary>
		/// The source and timeline type names are the same string, so both identify this plugin.
		/// </summary>
		public const string SourceTypeName = "ManicTime/GoogleCalendar";
		public const string TimelineTypeName = "ManicTime/GoogleCalendar";

		private const string _pluginName = "ManicTime.Plugin.GoogleCalendar.Name";
	}
}
