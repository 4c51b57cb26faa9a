/*
 * Registers MsProjectRetriever as a singleton IDocumentRetreiver, so a single instance and its
 * per-window cache live as long as the container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.MsProject;

public class MsProjectPluginServiceConfigurator :IServiceConfigurator
{
    #region IServiceConfigurator Members

    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();
    }

    #endregion
}
