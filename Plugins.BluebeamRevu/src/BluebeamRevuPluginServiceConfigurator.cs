/*
 * Registers BluebeamRevuRetriever as the single shared IDocumentRetreiver implementation in the
 * dependency injection container whenever the plugin's services are configured.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.BluebeamRevu;

public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
{
    #region Methods

    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
    }

    #endregion Methods
}
