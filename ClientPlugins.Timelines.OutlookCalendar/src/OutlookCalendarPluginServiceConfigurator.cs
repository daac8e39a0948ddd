using ClientPlugins.Timelines.OutlookCalendar.Wizard;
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
            // Transient so every opening of the add-timeline wizard gets a fresh view model.
            services.AddTransient<AddOutlookCalendarSourceTimelineViewModel>();
        }
    }
}
