/*
 * Registers the Office 365 and Exchange calendar services for dependency injection. All of them
 * are singletons except the add-timeline wizard view model, which is transient, so each request
 * gets a new instance.
 */
using ManicTime;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		services.AddSingleton<Office365Authentication>();
		services.AddSingleton<DataAccessApi>();
		services.AddSingleton<Office365CalendarService>();
		services.AddSingleton<Office365Credentials>();
		services.AddTransient<Wizard.AddExchangeCalendarSourceTimelineViewModel>();
		services.AddSingleton<ExchangeCalendarActivityFetcher>();
		services.AddSingleton<ExchangeCalendarDayViewLoader>();
	}
}
