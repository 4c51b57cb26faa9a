using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Visio;

/// <summary>
/// Registers the Visio retriever so the tracker can resolve it alongside other document retrievers.
/// </summary>
public class VisioPluginServiceConfigurator : IServiceConfigurator
{
	public void ConfigureServices(IServiceCollection services)
	{
		// One shared instance serves every lookup for the life of the container.
		services.AddSingleton<IDocumentRetreiver, VisioRetriever>();
	}
}
