namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>The names of the appointment item's COM properties that the importer reads.</summary>
public static class OutlookCalendarAppointmentProperties
{
    public const string Start = "Start";
    public const string End = "End";
    public const string AllDayEvent = "AllDayEvent";
    public const string Subject = "Subject";
    public const string Location = "Location";
    public const string Body = "Body";
    public const string Categories = "Categories";
    public const string EntryId = "EntryID";
}
