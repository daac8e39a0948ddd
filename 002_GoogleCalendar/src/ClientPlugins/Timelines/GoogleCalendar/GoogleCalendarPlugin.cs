using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using ManicTime.GoogleCalendar;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.GoogleCalendar;

/// <summary>Google calendar plugin class</summary>
[Plugin]
public class GoogleCalendarPlugin
{
    public const string SourceTypeName = "ManicTime/GoogleCalendar";
    /// <summary>
    /// The timeline type name is the same string as the source type name.
    /// </summary>
    public const string TimelineTypeName = $"{SourceTypeName}";

    private const string TimelineNameKey = "ManicTime.Plugin.GoogleCalendar.Name";
}

public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    private readonly Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    /// <summary>
    /// Registers the calendar service and the plugin's loaders as singletons, so one instance
    /// serves every request.
    /// </summary>
    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // The service is built here from the plugin's content directory, which the container could
        // not supply by itself.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
    }
}
