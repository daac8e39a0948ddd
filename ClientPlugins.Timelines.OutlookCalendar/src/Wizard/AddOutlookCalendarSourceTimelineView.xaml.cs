/*
 * Code-behind for the add-calendar wizard view; its constructor only loads the layout defined in
 * the markup.
 */
using Finkit.ManicTime.Client.Main;
using Finkit.ManicTime.Client.Main.Views;
using ManicTime;
using ManicTime.Api;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
