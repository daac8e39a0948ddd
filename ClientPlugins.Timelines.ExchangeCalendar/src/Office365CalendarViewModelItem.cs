using System.ComponentModel;
using System.Windows.Media;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// One calendar of the mailbox as the wizard lists it; checking it selects it for the timeline.
    /// </summary>
    public class Office365CalendarViewModelItem : INotifyPropertyChanged
    {
        bool isChecked;

        public string Id { get; set; }

        public string Name { get; set; }

        public Color CalendarColor { get; set; }

        public bool IsChecked
        {
            get { return this.isChecked; }
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
    }
}
