using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoCAD
{
    public class AutoCADPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as a singleton, so one retriever instance and its dictionary serve every
            // lookup for the process.
            services
                .AddSingleton<IDocumentRetreiver, AutoCADRetriever>();
        }
    }
}
