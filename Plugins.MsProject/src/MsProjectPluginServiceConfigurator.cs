/*
 * Registers MsProjectRetriever as a singleton IDocumentRetreiver, so one instance, and with it its
 * title cache, serves every request from the container.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.MsProject
{
    public class MsProjectPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, MsProjectRetriever>();   
        }
    }
}
