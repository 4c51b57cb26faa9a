/*
 * Registers the Exchange calendar timeline with the host when the plugin is constructed, using
 * services supplied by dependency injection. Every registration is keyed by TimelineTypeName. It
 * covers the timeline type and its factory, the entity factory, the activity fetcher, the source
 * type shown when adding timelines, the day view loader and the factory for the add-timeline
 * wizard view model. The timeline type object is created first because both the timeline factory
 * and the type registration use it.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
	private const string NameTranslationKey = "ManicTime.Plugin.ExchangeCalendar.Name";

	public ExchangeCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
		ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, ExchangeCalendarDayViewLoader loader,  Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel, ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
	{
		// WithAllowMultipleInstances lets several Exchange calendar timelines exist at once. The
		// name is looked up through the translator each time it is requested.
		var timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NameTranslationKey)).WithAllowMultipleInstances();
		// Each new timeline gets the same fixed identifier string for two constructor arguments,
		// and takes its display name from the timeline type's default.
		timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
			new ExchangeCalendarTimeline(timelineType, "5762b32e-7af2-4a89-9f15-fdfaaa6086a7", "5762b32e-7af2-4a89-9f15-fdfaaa6086a7", timeline => timeline.TimelineType.GetDefaultDisplayName()));
		timelineTypeRegistry.RegisterTimeline(timelineType);
		// Entities of this timeline are created as SingleGroupActivity, so each activity belongs
		// to one group.
		timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
		sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, exchangeCalendarActivityFetcher);
		// The source type has a translated name and description, a help topic and an icon from
		// this assembly's resources.
		sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(NameTranslationKey), 7).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("ClientPlugins.Timelines.ExchangeCalendar;component/Images/icon.png")
			.WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.RegisterDescription")));
		sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, loader);
		sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, createAddExchangeCalendarSourceTimelineViewModel);
	}

}
