/*
 * Registers the Exchange calendar timeline and source with the host when the plugin is
 * constructed, using the services passed to the constructor. The timeline type allows multiple
 * instances. Its factory builds each instance as an ExchangeCalendarTimeline holding
 * SingleGroupActivity entities. The source type is registered next, and the activity fetcher, the
 * add-timeline view model factory and the day-view loader are then attached under its id.
 */
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Common;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;

namespace ClientPlugins.Timelines.ExchangeCalendar;

[Plugin]
public class ExchangeCalendarPlugin
{
  /// <summary>
  /// The translation key is resolved inside a lambda, so the lookup happens when the host asks for
  /// the name rather than at registration.
  /// </summary>
  private const string MetadataDisplayName = "ManicTime.Plugin.ExchangeCalendar.Name";

  public ExchangeCalendarPlugin(
    ITranslator translator,
    ITimelineTypeRegistry timelineTypeRegistry,
    ISourceTypeRegistry sourceTypeRegistry,
    PluginContext pluginContext,
    ExchangeCalendarDayViewLoader loader,
    Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
    ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
  {
    TimelineType timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(MetadataDisplayName)).WithAllowMultipleInstances(true);
    timelineTypeRegistry.RegisterTimeline(timelineType);
    // Each new instance is given the type id, the name "Default" and a delegate that reads the
    // type's default display name.
    timelineTypeRegistry.RegisterTimelineFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "Default", a => a.TimelineType.GetDefaultDisplayName()));
    timelineTypeRegistry.RegisterTimelineEntityFactory(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());
    // ConstantTable.GetInt(7) is passed into SourceType exactly as given.
    sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeInfo.FullName"), ConstantTable.GetInt(7)).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("ClientPlugins/Timelines.ExchangeCalendar;component/Resources/Exchange32.png").WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeInfo.Description")));
    // The fetcher, wizard and day-view loader are all keyed by the same type id as the timeline.
    sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
    // The view model is passed as a Func, so the registry creates a view model on demand rather
    // than sharing a single instance.
    sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);
    sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);
  }
}
