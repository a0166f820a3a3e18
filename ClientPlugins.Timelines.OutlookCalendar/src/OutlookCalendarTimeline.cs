using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.OutlookCalendar;

/// <summary>
/// Timeline whose settings live in the base Properties bag under fixed string keys, as the Exchange
/// calendar timeline keeps its values.
/// </summary>
public class OutlookCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName) : Timeline(timelineType, typeName, genericTypeName, getDefaultDisplayName)
{
    /// <summary>The calendar folders whose appointments are shown.</summary>
    public List<OutlookCalendar> OutlookCalendars
    {
        get => GetPropertyValueOrDefault<List<OutlookCalendar>>("OutlookCalendars");
        set => Properties["OutlookCalendars"] = value;
    }

    /// <summary>Groups appointments by their first category instead of by subject.</summary>
    public bool UseCategories
    {
        get => GetPropertyValueOrDefault<bool>("UseCategories");
        set => Properties["UseCategories"] = value;
    }
}
