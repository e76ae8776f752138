using System.ComponentModel;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    /// <summary>A calendar of the user's list, as the page shows it to be ticked.</summary>
    public class GoogleCalendarListItem : INotifyPropertyChanged
    {
        private bool isChecked;

        public string Id { get; set; }
        public string Name { get; set; }

        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsChecked)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
