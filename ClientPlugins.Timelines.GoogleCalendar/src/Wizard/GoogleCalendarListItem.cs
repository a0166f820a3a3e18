using System.Windows.Media;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

/// <summary>A calendar in the wizard's list, checked when its events are to be shown.</summary>
public class GoogleCalendarListItem
{
    public bool IsChecked { get; set; }
    public string Id { get; set; } = "";
    public string? Summary { get; set; }
    public string? Description { get; set; }
    public Brush? BackgroundColor { get; set; }
}
