/*
 * Plugs a file-explorer document retriever into the host's dependency injection container.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.FileExplorer;

public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Singleton lifetime: one instance serves every request for IDocumentRetreiver.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
