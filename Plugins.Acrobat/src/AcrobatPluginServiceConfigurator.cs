/*
 * Registers the Acrobat document retriever as a singleton, so one AcrobatRetreiver instance and
 * its cached title state serve every lookup.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Acrobat
{
    public class AcrobatPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<IDocumentRetreiver, AcrobatRetreiver>();
        }
    }
}
