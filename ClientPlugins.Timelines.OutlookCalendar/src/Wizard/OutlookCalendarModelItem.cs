/*
 * Wraps one Outlook calendar folder as a checkable item that notifies data bindings when either
 * property changes.
 */
using System.ComponentModel;
using Finkit.ManicTime.Client.Plugins.MicrosoftOutlook;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public class OutlookCalendarModelItem : INotifyPropertyChanged
    {
        private bool _isChecked;
        private OutlookCalendarFolder _outlookCalendarFolder;

        public bool IsChecked
        {
            get => _isChecked;

            set
            {
                // Assigning the current value raises no event, so bindings are not refreshed
                // needlessly.
                if (_isChecked == value)
                {
                    return;
                }

                _isChecked = value;

                OnPropertyChanged("IsChecked");
            }
        }

        public OutlookCalendarFolder OutlookCalendarFolder
        {
            get => _outlookCalendarFolder;

            set
            {
                // The check is by reference, so a different folder object with equal contents
                // still counts as a change and raises the event.
                if (ReferenceEquals(_outlookCalendarFolder, value))
                {
                    return;
                }

                _outlookCalendarFolder = value;
                OnPropertyChanged("OutlookCalendarFolder");
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the delegate is null and nothing is invoked.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
