/*
 * Registers the Exchange calendar plugin's services with the dependency container. Authentication,
 * credentials, the calendar service, the fetcher and the day-view loader are each shared as a
 * single instance.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Office365Calendar;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Identity.Client;
using ManicTime;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<Office365Authentication>();

        services.AddSingleton<DataAccessApi>();
        services.AddSingleton<Office365Credentials>();
        services.AddSingleton<Office365CalendarService>();
        services.AddSingleton<ExchangeCalendarActivityFetcher>();
        services.AddSingleton<ExchangeCalendarDayViewLoader>();
        // Transient, unlike the others, so each request for the add-source view model gets a fresh
        // object with no state left from an earlier run.
        services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
    }
}
