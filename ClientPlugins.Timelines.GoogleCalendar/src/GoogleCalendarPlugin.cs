/*
 * Registers the Google Calendar integration with the host inside the plugin's constructor. It adds
 * a timeline type that allows multiple instances, factories for its timelines and their entities,
 * and, under the same name, a source type with its activity fetcher, day-view loader and
 * add-timeline view model factory.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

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

		/// <summary>
		/// This is a translation key, not display text; the translator turns it into the shown name
		/// for both the timeline type and the source type.
		/// </summary>
		private const string _pluginName = "ManicTime.Plugin.GoogleCalendar.Name";

		public GoogleCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
			ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, GoogleCalendarDayViewLoader loader, Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel, GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
		{
			// The name is passed as a delegate, so the translation is looked up when the name is
			// requested rather than fixed here.
			var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(_pluginName)).WithAllowMultipleInstances();
			// Each factory call builds a new timeline whose default display name comes from the
			// timeline type.
			timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
				new GoogleCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));
			timelineTypeRegistry.RegisterTimeline(timelineType);
			// The entity factory creates SingleGroupActivity objects for timelines of this type.
			timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
			sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
			sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(_pluginName), 7).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
			sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
			sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
		}
	}
}
