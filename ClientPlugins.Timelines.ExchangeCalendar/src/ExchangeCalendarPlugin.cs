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
    // Multiple instances are allowed, so a user can add more than one calendar timeline.
    TimelineType timelineType = new TimelineType(pluginContext.Spec, "ManicTime/ExchangeCalendar", (Func<string>) (() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Name"))).WithAllowMultipleInstances(true);
    timelineTypeRegistry.RegisterTimeline(timelineType);
    // The factory makes a new timeline each time, with the default name taken from the type's
    // translated name.
    timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>("ManicTime/ExchangeCalendar", (Func<ExchangeCalendarTimeline>) (() => new ExchangeCalendarTimeline(timelineType, "ManicTime/ExchangeCalendar", "Default", (Func<Timeline, string>) (a => a.TimelineType.GetDefaultDisplayName()))));
    timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>("ManicTime/ExchangeCalendar", (Func<SingleGroupActivity>) (() => new SingleGroupActivity()));
    // ConstantTable.GetInt(7) is passed into SourceType exactly as given.
    sourceTypeRegistry.RegisterSourceType(new SourceType("ManicTime/ExchangeCalendar", (Func<string>) (() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeInfo.FullName")), ConstantTable.GetInt(7)).WithHelpTopic(WebTopics.HelpAddExchangeTimeline).WithIcon32Path("ClientPlugins/Timelines.ExchangeCalendar;component/Resources/Exchange32.png").WithGetDescription((Func<string>) (() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.SourceTypeInfo.Description"))));
    // The fetcher, wizard and day-view loader are all keyed by the same type id as the timeline,
    // so any change to that id must be made in every registration at once.
    sourceTypeRegistry.RegisterActivityFetcher("ManicTime/ExchangeCalendar", (IActivityFetcher) exchangeCalendarActivityFetcher);
    sourceTypeRegistry.RegisterAddTimelineViewModelFactory("ManicTime/ExchangeCalendar", (Func<WizardModel<TimelineEditorWizardState>>) createAddExchangeCalendarSourceTimelineViewModel);
    sourceTypeRegistry.RegisterDayViewLoader("ManicTime/ExchangeCalendar", (IDayViewLoader) loader);
  }
}
