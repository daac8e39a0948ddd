/*
 * Hooks the Outlook calendar timeline into the host entirely through constructor side effects;
 * nothing happens after construction. The constructor gets its day-view loader, activity fetcher
 * and wizard view-model factory as parameters, matching the services the configurator registers,
 * and passes each to a registry. One string serves as both the source type name and the timeline
 * type name, so entries in both registries share a single key.
 */
using System;
using ClientPlugins.Timelines.OutlookCalendar.Wizard;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using ManicTime;
using Microsoft.Extensions.DependencyInjection;

namespace ClientPlugins.Timelines.OutlookCalendar
{
    [Plugin]
    public class OutlookCalendarPlugin
    {
        /// <summary>
        /// Both constants hold the same text, and the registrations below key on them
        /// interchangeably.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        #region Name
        /// <summary>
        /// Translation key for the name shown for both the timeline type and the source type.
        /// </summary>
        const string NameKey = "ManicTime.Plugin.OutlookCalendar.Name";
        #endregion //Name

        /// <summary>
        /// Registers the timeline type, its factory, the source type, the search, the add-timeline
        /// wizard page and the day-view loader, all under the plugin's own type names.
        /// </summary>
        public OutlookCalendarPlugin(
            ITranslator translator,
            ITimelineTypeRegistry timelineTypeRegistry,
            ISourceTypeRegistry sourceTypeRegistry,
            PluginContext pluginContext,
            OutlookCalendarDayViewLoader loader,
            Func<AddOutlookCalendarSourceTimelineViewModel> createAddOutlookCalendarSourceTimelineViewModel,
            OutlookCalendarActivityFetcher outlookCalendarActivityFetcher)
        {
            // The display name is a lambda, so the translation is looked up each time it is asked
            // for rather than once here. Allowing multiple instances lets a user add more than one
            // such timeline.
            var timelineType = new TimelineType(pluginContext.Spec, TimelineTypeName, () => translator.GetTranslation(NameKey)).WithAllowMultipleInstances(true);
            timelineTypeRegistry.RegisterTimeline(timelineType);
            // Each call builds a new timeline with generic type name "Default", named from the
            // timeline type's default display name.
            timelineTypeRegistry.RegisterTimelineFactory(TimelineTypeName, () => new OutlookCalendarTimeline(timelineType, TimelineTypeName, "Default", a => a.TimelineType.GetDefaultDisplayName()));
            // Entities stored on this timeline are created as SingleGroupActivity.
            timelineTypeRegistry.RegisterTimelineEntityFactory(TimelineTypeName, () => new SingleGroupActivity());
            sourceTypeRegistry.RegisterSourceType(new SourceType(SourceTypeName, () => translator.GetTranslation(NameKey), 0).WithHelpTopic(WebTopics.HelpAddOutlookTimeline));
            sourceTypeRegistry.RegisterActivityFetcher(SourceTypeName, outlookCalendarActivityFetcher);
            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(SourceTypeName, createAddOutlookCalendarSourceTimelineViewModel);
            sourceTypeRegistry.RegisterDayViewLoader(SourceTypeName, loader);
        }
    }
}
