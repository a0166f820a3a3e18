namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>A calendar folder shown on a timeline: its entry id (null for the default calendar), name and group colour.</summary>
public class OutlookCalendar
{
    public string? OutlookCalendarId { get; set; }
    public string? Name { get; set; }
    public int Color { get; set; }
}
