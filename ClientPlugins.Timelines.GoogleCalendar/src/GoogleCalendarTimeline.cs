/*
 * Adds two settings to a Timeline, an int group colour and an optional array of calendar names to
 * show, both stored in the inherited Properties collection.
 */
using System.Collections.Concurrent;
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName,
    Func<Timeline, string> getDefaultDisplayName) : Timeline(timelineType, typeName, genericTypeName,
    getDefaultDisplayName)
{
    public int GroupColor
    {
        // The getter and setter use the same looked-up key, so a value that is set is read back.
        get => GetPropertyValueOrDefault<int>(StringTable.Lookup(38406));
        set => Properties[StringTable.Lookup(38406)] = value;
    }

    public string[]? CalendarsToShow
    {
        get => GetPropertyValueOrDefault<string[]>(StringTable.Lookup(38112));
        set => Properties[StringTable.Lookup(38112)] = value;
    }
}
