using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Shared.Plugins;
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
        /// The source and timeline type names are the same string.
        /// </summary>
        public const string SourceTypeName = "ManicTime/OutlookCalendar";
        public const string TimelineTypeName = "ManicTime/OutlookCalendar";

        #region Name
        /// <summary>
        /// Key for the plugin's display name, not the name text itself.
        /// </summary>
        const string NameKey = "ManicTime.Plugin.OutlookCalendar.Name";
        #endregion //Name
    }
}
