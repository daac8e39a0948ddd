using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    /// <summary>
    /// One selectable entry in the wizard's calendar list, pairing a calendar folder with a checked
    /// flag. Each setter raises PropertyChanged only when the value actually changes, so bound
    /// controls are notified of real changes only.
    /// </summary>
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        bool isChecked;

        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                // Skipping equal values prevents redundant notifications and repeated binding
                // updates.
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        OutlookCalendarFolder outlookCalendarFolder;

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get { return this.outlookCalendarFolder; }
            set
            {
                if (outlookCalendarFolder != value)
                {
                    outlookCalendarFolder = value;
                    OnPropertyChanged(nameof(OutlookCalendarFolder));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Starting with an empty delegate lets OnPropertyChanged invoke the event without a null
        /// check, even when nothing has subscribed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
