/*
 * Holds one chosen calendar's name, color and Outlook identifier for a timeline.
 */
namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendar
{
    public string Name { get; set; }
    public int Color { get; set; }
    public string OutlookCalendarId { get; set; }
}
