/*
 * Checks the plug-in in two layers. Through a PluginHost, it covers what the plug-in registers and
 * how timeline settings are parsed. Directly, it covers the OutlookGroups collection: replacing
 * the default group, choosing a group by category string, and mapping colours.
 */
using ClientPlugins.Timelines.OutlookCalendar;
using Example;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class OutlookCalendarTests
{
    [Fact]
    public void PluginRegistersTimelineWhoseDayReachesOutlookAndReportsItsFailure()
    {
        var host = new PluginHost(TestSupport.NewFolder(), [typeof(OutlookCalendarPlugin).Assembly]);
        // The registry is taken from the host's service container to see what the plug-in
        // registered.
        var registry = host.Services.GetRequiredService<TimelineRegistry>();

        // Settings are "Name=value" strings. OutlookCalendars holds a JSON list, here with a null
        // calendar id.
        var timeline = host.CreateTimeline(OutlookCalendarPluginConstants.TimelineTypeName,
            ["""OutlookCalendars=[{"OutlookCalendarId":null,"Name":"Calendar","Color":255}]""", "UseCategories=true"]);
        // In the test environment the fetch cannot reach the calendar source, so it must report an
        // error and return no activities.
        var (activities, error) = host.Day(timeline, new DateOnly(2026, 12, 14));

        var outlookTimeline = Assert.IsType<OutlookCalendarTimeline>(timeline);
        Assert.Equal(("Calendar", 255, true), (outlookTimeline.OutlookCalendars.Single().Name, outlookTimeline.OutlookCalendars[0].Color, outlookTimeline.UseCategories));
        Assert.Contains(OutlookCalendarPluginConstants.SourceTypeName, registry.SourceTypes.Keys);
        // Fetchers are keyed by timeline type name.
        Assert.IsType<OutlookCalendarActivityFetcher>(registry.ActivityFetchers[OutlookCalendarPluginConstants.TimelineTypeName]);
        Assert.Null(activities);
        Assert.NotNull(error);
    }

    private static Group Named(string name) => new() { DisplayName = name };

    [Fact]
    public void DefaultGroupIsSwappedAndCategoryGroupsStay()
    {
        // "Red" is added as an ordinary category group, ahead of any default.
        var groups = new OutlookGroups { Named("Red") };
        var first = Named("Calendar 1");
        var second = Named("Calendar 2");

        groups.SetDefaultGroup(first);
        // The second call replaces the first default rather than adding to it, and the category
        // group keeps its place.
        groups.SetDefaultGroup(second);

        Assert.Equal(["Red", "Calendar 2"], groups.Select(g => g.DisplayName));
        Assert.Same(second, groups.DefaultGroup);
    }

    /// <summary>
    /// Only the first comma-separated category counts. "Work,Red" gives Work, while "Unknown, Red"
    /// falls back to the default rather than to the later Red. "red" also falls back, so names
    /// match case-sensitively, and an empty string gives the default.
    /// </summary>
    [Theory]
    [InlineData("Red, Work", "Red")]
    [InlineData("Work,Red", "Work")]
    [InlineData("Unknown, Red", "Calendar")]
    [InlineData("red", "Calendar")]
    [InlineData("", "Calendar")]
    public void FirstCategoryPicksGroupAndUnknownFallsBackToDefault(string categories, string group)
    {
        var groups = new OutlookGroups { Named("Red"), Named("Work") };
        groups.SetDefaultGroup(Named("Calendar"));

        Assert.Equal(group, groups.GetGroup(categories).DisplayName);
    }

    [Fact]
    public void GroupWithoutDefaultAndUnknownColourThrow()
    {
        // With no default group, an unknown category throws the base Exception type exactly.
        Assert.Throws<Exception>(() => new OutlookGroups().GetGroup("Red"));
        Assert.Equal(0xFF0000, OutlookGroups.MapOutlookColorToColor(OutlookCalendarColorCategories.olRed));
        // Zero is not a colour category and is rejected.
        Assert.Throws<ArgumentOutOfRangeException>(() => OutlookGroups.MapOutlookColorToColor(0));
    }
}
