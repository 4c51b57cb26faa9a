/*
 * Builds one JumpListRecentFileRetriever and one CustomTitleRetreiver from the plugin's assembly
 * and content directories, and registers them as singletons. The plugin constructor and any
 * IDocumentRetreiver consumer then receive these same instances.
 */
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle
{
	public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
	{
		private readonly PluginContext pluginContext;

		public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
		{
			this.pluginContext = pluginContext;
		}

		public void ConfigureServices(IServiceCollection services)
		{
			var jumpListRetreiver = new JumpListRecentFileRetriever();
			var retreiver = new CustomTitleRetreiver(pluginContext.AssemblyDir, pluginContext.ContentDir, jumpListRetreiver);
			services.AddSingleton(retreiver);
			// Registering the existing object under the interface makes requests for
			// IDocumentRetreiver and for the concrete type share one instance.
			services.AddSingleton<IDocumentRetreiver>(retreiver);
		    services.AddSingleton(jumpListRetreiver);
		}
	}
}
