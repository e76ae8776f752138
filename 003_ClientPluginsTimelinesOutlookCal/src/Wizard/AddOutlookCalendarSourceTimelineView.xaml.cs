using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// Empty view; its content comes from the base view control.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
