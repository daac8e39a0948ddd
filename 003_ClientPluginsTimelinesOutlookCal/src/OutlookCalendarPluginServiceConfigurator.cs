using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            // Registered as singletons, so every timeline shares one loader and one fetcher.
            services.AddSingleton<OutlookCalendarDayViewLoader>();
            services.AddSingleton<OutlookCalendarActivityFetcher>();
        }
    }
}
