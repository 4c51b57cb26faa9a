using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Registers the File Explorer retriever so the tracker can resolve it alongside other document retrievers.
    /// </summary>
    public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // One shared instance serves every lookup for the life of the container.
            services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
        }
    }
}
