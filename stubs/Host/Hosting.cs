// Stand-in for the host application itself: its registries and factories, its container, and
// how it joins plug-ins (configurators first, then each [Plugin] class).
using System.IO;
using System.Reflection;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Common.Servers.Repositories;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Extensions;
using Finkit.ManicTime.Plugins.Sources;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    public class TimelineTypeRegistry : ITimelineTypeRegistry
    {
        private readonly Dictionary<string, TimelineType> _types = new();
        private readonly Dictionary<string, Func<Timeline>> _factories = new();
        private readonly Dictionary<string, Func<object>> _entityFactories = new();

        public void RegisterTimeline(TimelineType timelineType) => _types[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => _factories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<object> createEntity) => _entityFactories[timelineTypeName] = createEntity;
        public TimelineType GetTimelineType(string timelineTypeName) => _types.GetValueOrDefault(timelineTypeName);
        public Func<Timeline> GetTimelineFactory(string timelineTypeName) => _factories.GetValueOrDefault(timelineTypeName);
        public Func<object> GetTimelineEntityFactory(string timelineTypeName) => _entityFactories.GetValueOrDefault(timelineTypeName);
    }
}

namespace Finkit.ManicTime.Plugins.Sources
{
    public class SourceTypeRegistry : ISourceTypeRegistry
    {
        private readonly Dictionary<string, SourceType> _sourceTypes = new();
        private readonly Dictionary<string, IActivityFetcher> _fetchers = new();
        private readonly Dictionary<string, IDayViewLoader> _loaders = new();
        private readonly Dictionary<string, Func<object>> _viewModelFactories = new();

        public void RegisterSourceType(SourceType sourceType) => _sourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) => _fetchers[sourceTypeName] = activityFetcher;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) => _loaders[sourceTypeName] = dayViewLoader;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<object> createViewModel) => _viewModelFactories[sourceTypeName] = createViewModel;
        public SourceType GetSourceType(string sourceTypeName) => _sourceTypes.GetValueOrDefault(sourceTypeName);
        public IActivityFetcher GetActivityFetcher(string sourceTypeName) => _fetchers.GetValueOrDefault(sourceTypeName);
        public IDayViewLoader GetDayViewLoader(string sourceTypeName) => _loaders.GetValueOrDefault(sourceTypeName);
        public Func<object> GetAddTimelineViewModelFactory(string sourceTypeName) => _viewModelFactories.GetValueOrDefault(sourceTypeName);
    }
}

namespace Finkit.ManicTime.Plugins.Extensions
{
    /// <summary>Makes timelines and their entities through what the plug-ins registered.</summary>
    public class TimelineFactory(ITimelineTypeRegistry registry) : ITimelineFactory, ITimelineEntityFactory
    {
        public Timeline Create(string timelineTypeName, string sourceAddress)
        {
            var createTimeline = registry.GetTimelineFactory(timelineTypeName)
                ?? throw new InvalidOperationException("No timeline factory is registered for " + timelineTypeName);
            var timeline = createTimeline();
            timeline.SourceAddress = sourceAddress;
            return timeline;
        }

        /// <summary>The registered entity factory's entity when it is a T, else a plain new T.</summary>
        public T Create<T>(Timeline timeline) where T : class, new() =>
            registry.GetTimelineEntityFactory(timeline.TimelineType.TypeName)?.Invoke() as T ?? new T();
    }

    public class Translator : ITranslator
    {
        /// <summary>This stand-in holds no translations: the key is the answer.</summary>
        public string GetTranslation(string key) => key;
    }

    internal class LocalServer : IPE
    {
    }
}

namespace Finkit.ManicTime.Client
{
    public static class HostServices
    {
        /// <summary>The services the host puts into its container before the plug-ins add theirs.</summary>
        public static IServiceCollection AddHostServices(this IServiceCollection services, GlobalAppSettings settings)
        {
            services.AddSingleton(settings);
            services.AddSingleton<ITimelineTypeRegistry, TimelineTypeRegistry>();
            services.AddSingleton<ISourceTypeRegistry, SourceTypeRegistry>();
            services.AddSingleton<TimelineFactory>();
            services.AddSingleton<ITimelineFactory>(p => p.GetRequiredService<TimelineFactory>());
            services.AddSingleton<ITimelineEntityFactory>(p => p.GetRequiredService<TimelineFactory>());
            services.AddSingleton<ITranslator, Translator>();
            services.AddSingleton<TimeProvider>();
            services.AddSingleton<TimelinesMessageClient>();
            services.AddSingleton<IPE, LocalServer>();
            return services;
        }
    }
}

namespace Finkit.ManicTime.Client.Windows.Plugins
{
    /// <summary>
    /// Joins plug-ins as the host does: one container, every configurator run on it (given its
    /// plug-in's context where it takes one), the container built, then every [Plugin] class made.
    /// </summary>
    public sealed class PluginHost : IDisposable
    {
        private readonly ServiceProvider _provider;
        private readonly List<object> _plugins = new();

        public PluginHost(GlobalAppSettings settings, params Assembly[] pluginAssemblies)
        {
            var dataDir = settings.GetSnapshot().DataDir();
            var contexts = pluginAssemblies.ToDictionary(a => a, a => new PluginContext
            {
                AssemblyDir = Path.GetDirectoryName(a.Location),
                ContentDir = Path.Combine(dataDir, "Plugins", a.GetName().Name),
                Spec = a.GetName().Name
            });
            var services = new ServiceCollection().AddHostServices(settings);
            foreach (var assembly in pluginAssemblies)
                foreach (var type in LoadableTypes(assembly).Where(t => typeof(IServiceConfigurator).IsAssignableFrom(t) && !t.IsAbstract))
                    ((IServiceConfigurator)Create(type, contexts[assembly], null)).ConfigureServices(services);
            _provider = services.BuildServiceProvider();
            foreach (var assembly in pluginAssemblies)
                foreach (var type in LoadableTypes(assembly).Where(t => t.GetCustomAttribute<PluginAttribute>() != null))
                    _plugins.Add(Create(type, contexts[assembly], _provider));
        }

        public IServiceProvider Services => _provider;

        public void Dispose()
        {
            foreach (var plugin in _plugins.OfType<IDisposable>())
                plugin.Dispose();
            _provider.Dispose();
        }

        /// <summary>Types that load here; the WPF views of a plug-in need Windows and are left out elsewhere.</summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null)!;
            }
        }

        private static object Create(Type type, PluginContext context, IServiceProvider provider)
        {
            var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
            var arguments = constructor.GetParameters().Select(p => Resolve(p.ParameterType, context, provider)).ToArray();
            return constructor.Invoke(arguments);
        }

        private static object Resolve(Type type, PluginContext context, IServiceProvider provider)
        {
            if (type == typeof(PluginContext))
                return context;
            if (provider == null)
                throw new InvalidOperationException("A configurator can be given only its plug-in's context, not " + type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Func<>))
                return typeof(PluginHost).GetMethod(nameof(CreateFactory), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [provider]);
            return provider.GetRequiredService(type);
        }

        private static Func<T> CreateFactory<T>(IServiceProvider provider) where T : notnull => () => provider.GetRequiredService<T>();
    }
}
