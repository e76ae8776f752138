/*
 * Code-behind for the Exchange calendar wizard page's view; its constructor only loads the
 * XAML-defined layout through InitializeComponent, and all page behaviour lives in the view model.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media.Animation;

    using Finkit.ManicTime.Client.Main.Views;

    /// <summary>
    /// Interaction logic for AddExchangeCalendarSourceTimelineView.xaml
    /// </summary>
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            this.InitializeComponent();
        }
    }
}
