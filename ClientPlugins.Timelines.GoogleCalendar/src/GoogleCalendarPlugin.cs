/*
 * Registers the Google Calendar source and timeline with ManicTime and wires up the services it
 * needs. The plugin class, built with its dependencies injected, records the timeline type, a
 * timeline factory, an activity entity factory, the source type, the activity fetcher, the wizard
 * view model factory and the day-view loader. These are all keyed by the same type name. The
 * configurator adds the calendar service and the fetcher, loader and importer as shared
 * singletons.
 */
using ClientPlugins.Timelines.GoogleCalendar.Wizard;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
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
    /// Timeline and source type names are identical, so each registry lookup below uses one key.
    /// </summary>
    public const string TimelineTypeName = $"{SourceTypeName}";

    private const string TimelineNameKey = "ManicTime.Plugin.GoogleCalendar.Name";

    /// <summary>
    /// Registers the timeline type, its factory, the source type, the search, the add-timeline
    /// wizard page and the day-view loader, all under the plugin's own type names.
    /// </summary>
    public GoogleCalendarPlugin(
        ITranslator translator,
        ITimelineTypeRegistry timelineTypeRegistry,
        ISourceTypeRegistry sourceTypeRegistry,
        Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext,
        GoogleCalendarDayViewLoader loader,
        Func<AddGoogleCalendarTimelineViewModel> createAddGoogleCalendarTimelineViewModel,
        GoogleCalendarActivityFetcher googleCalendarActivityFetcher)
    {
        // The display name is looked up through the translator each time it is needed, not fixed
        // at registration.
        var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(TimelineNameKey)).WithAllowMultipleInstances(true);
        timelineTypeRegistry.RegisterTimeline(timelineType);
        // Every timeline made by this factory is named "Default" and takes its display name from
        // the timeline type's default.
        timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new GoogleCalendarTimeline(timelineType, TimelineTypeName, "Default", a => a.TimelineType.GetDefaultDisplayName()));
        // Activities of this timeline are created as SingleGroupActivity instances, each belonging
        // to one group.
        timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
        sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(TimelineNameKey), 0).WithHelpTopic(WebTopics.HelpAddGoogleTimeline));
        sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, googleCalendarActivityFetcher);
        sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddGoogleCalendarTimelineViewModel);
        sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
    }
}

/// <summary>
/// Supplies the dependency registrations that the plugin constructor and the importer receive.
/// </summary>
public class GoogleCalendarPluginServiceConfigurator : ManicTime.IServiceConfigurator
{
    private readonly Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext;

    public GoogleCalendarPluginServiceConfigurator(Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager.PluginContext pluginContext)
    {
        this.pluginContext = pluginContext;
    }

    public void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
    {
        // The service is built once here with the plugin's content directory and shared by every
        // consumer.
        services.AddSingleton(new GoogleCalendarService(pluginContext.ContentDir));
        // These three are singletons, so the loader, fetcher and importer each exist once and
        // share the same calendar service.
        services.AddSingleton<GoogleCalendarDayViewLoader>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarImporter>();
        // Transient so every opening of the add-timeline wizard gets a fresh view model.
        services.AddTransient<AddGoogleCalendarTimelineViewModel>();
    }
}
