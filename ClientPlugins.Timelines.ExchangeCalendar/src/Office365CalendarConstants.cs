namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class Office365CalendarConstants
{
    /// <summary>The source type's 32×32 icon, a resource of this assembly.</summary>
    public const string CalendarIconPath = "pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Resources/Calendar32.png";
}
