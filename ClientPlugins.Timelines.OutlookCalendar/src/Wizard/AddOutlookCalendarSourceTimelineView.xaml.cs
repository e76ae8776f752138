using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        /// <summary>
        /// The page's fields are in the markup, bound to the wizard page's view model.
        /// </summary>
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
