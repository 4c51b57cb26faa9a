/*
 * Registers the Google Calendar plugin's services with the dependency container. One calendar
 * service is built from the plugin's content directory and shared, along with single fetcher,
 * day-view loader and importer instances. A new wizard view model is created on each request.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar
{
	public class GoogleCalendarPluginServiceConfigurator : IServiceConfigurator
	{
		private readonly PluginContext _pluginContext;

		public GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext)
		{
			_pluginContext = pluginContext;
		}

		public void ConfigureServices(IServiceCollection services)
		{
			// Registered as a ready-made instance, so the container never constructs this service
			// itself.
			services.AddSingleton<GoogleCalendarService>(new GoogleCalendarService(_pluginContext.ContentDir));
			services.AddSingleton<GoogleCalendarActivityFetcher>();
			services.AddSingleton<GoogleCalendarDayViewLoader>();
			services.AddSingleton<GoogleCalendarImporter>();
			services.AddTransient<Wizard.AddGoogleCalendarTimelineViewModel>();
		}
	}
}
