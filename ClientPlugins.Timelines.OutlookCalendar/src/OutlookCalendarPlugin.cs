/*
 * Registers an Outlook calendar timeline type and source type with the host registries. Both use
 * the same type-name string. The plugin constructor wires in the factories, the activity fetcher,
 * the day-view loader and the add-timeline view-model factory it receives as parameters. The
 * service configurator registers those same loader, fetcher and view-model types. Each timeline
 * keeps its selected calendars and its category flag in its Properties dictionary, so they are
 * stored with the timeline's other settings.
 */
using ManicTime;

using ClientPlugins.Timelines.OutlookCalendar.Wizard;

using Finkit.ManicTime.Client;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Windows.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Extensions;
using Finkit.ManicTime.Plugins.Sources;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

using Microsoft.Extensions.DependencyInjection;

using System.Collections.Concurrent;

namespace ClientPlugins.Timelines.OutlookCalendar;

[Plugin]
public class OutlookCalendarPlugin
{
    private const string PluginNameKey = "ManicTime.Plugin.OutlookCalendar.Name";
    public const string SourceTypeName = "ManicTime/OutlookCalendar";
    public const string TimelineTypeName = "ManicTime/OutlookCalendar";

    public OutlookCalendarPlugin(ITranslator translator, ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry, PluginContext pluginContext, OutlookCalendarDayViewLoader loader, Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel, OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
    {
        // The display name is a delegate, so the translation is looked up each time the name is
        // needed. WithAllowMultipleInstances permits more than one Outlook timeline.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(PluginNameKey)).WithAllowMultipleInstances();
        // Every call builds a new timeline, but all of them share the single timelineType created
        // above. The same string is passed as both the type name and the generic type name.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () =>
            new OutlookCalendarTimeline(timelineType, TimelineTypeName, TimelineTypeName, timeline => timeline.TimelineType.GetDefaultDisplayName()));
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Entities loaded for this timeline type are created as SingleGroupActivity instances.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(PluginNameKey), 7).WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
    }
}

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singletons: one loader and one fetcher are shared by every timeline of this type.
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
        // Transient, so each resolution yields a fresh wizard view model instead of reusing state
        // from an earlier run.
        services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
    }
}

public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}

public class OutlookCalendarTimeline : Timeline
{
    /// <summary>
    /// Equal to the plugin's source type name, which links this timeline to its registered fetcher
    /// and loader.
    /// </summary>
    public const string SourceName = OutlookCalendarPlugin.SourceTypeName;

    public List<OutlookCalendar> OutlookCalendars
    {
        get
        {
            // A missing value is replaced by an empty list that is stored back into Properties.
            // Because of that, items added to the returned list persist with the timeline, even on
            // a first read.
            var outlookCalendars = GetPropertyValueOrDefault<List<OutlookCalendar>>(nameof(OutlookCalendars));
            if (outlookCalendars == null)
                outlookCalendars = OutlookCalendars = new List<OutlookCalendar>();

            return outlookCalendars;
        }
        set => Properties[nameof(OutlookCalendars)] = value;
    }

    public bool UseCategories
    {
        // An absent property reads as null, so categories default to on (true).
        get => GetPropertyValueOrDefault<bool?>(nameof(UseCategories)) ?? true;
        set => Properties[nameof(UseCategories)] = value;
    }

    public OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName) { }
}
