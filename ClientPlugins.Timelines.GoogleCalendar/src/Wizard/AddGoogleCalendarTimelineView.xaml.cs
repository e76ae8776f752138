/*
 * Code-behind for the view used to add this timeline; it only loads its XAML-defined layout.
 */
using System.Windows.Controls;
using Finkit.ManicTime.Client.Main.Views;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>
/// Interaction logic for AddGoogleCalendarTimelineView.xaml
/// </summary>
public partial class AddGoogleCalendarTimelineView : ViewControl
{
  public AddGoogleCalendarTimelineView()
  {
    InitializeComponent();
  }
}
