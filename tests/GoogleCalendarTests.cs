/*
 * Tests the calendar timeline plug-in against a local calendar server fixture. Each test builds a
 * PluginHost over a fresh data folder and writes an unexpired token file into the plug-in's store
 * under a random key. It then creates the timeline with that TimelineKey, so the plug-in loads its
 * grant from disk instead of asking for sign-in. Results come back as activities, which are
 * flattened to tuples so whole rows compare by value.
 */
using ClientPlugins.Timelines.GoogleCalendar;
using Example;
using Finkit.ManicTime.Plugins.Activities;

namespace Plugins.Tests;

public class GoogleCalendarTests
{
    /// <summary>
    /// Expected start and end times below are offsets from midnight of this date.
    /// </summary>
    private static readonly DateOnly Day = new(2026, 12, 14);
    /// <summary>
    /// xUnit makes a new instance per test, so every test gets its own data folder and token files
    /// never meet.
    /// </summary>
    private readonly string dataDir = TestSupport.NewFolder();
    private readonly PluginHost host;

    public GoogleCalendarTests()
    {
        // Started before the host so the plug-in has a server to reach.
        CalendarServerFixture.Start();
        host = new PluginHost(dataDir, [typeof(GoogleCalendarPlugin).Assembly]);
    }

    /// <summary>A timeline whose stored grant (an unexpired token in the plug-in's store) holds the token.</summary>
    private GoogleCalendarTimeline Timeline(string token, params string[] calendars)
    {
        // A fresh key per timeline gives each grant file its own name, so a timeline picks up only
        // the token written for it.
        var key = Guid.NewGuid().ToString("N");
        // The folder and file name must match where the plug-in's store reads grants. An
        // expires_in of a year, issued now, keeps the token from counting as expired during the
        // test.
        File.WriteAllText(Path.Combine(dataDir, "ClientPlugins.Timelines.GoogleCalendar", $"Google.Apis.Auth.OAuth2.Responses.TokenResponse-{key}"),
            $$"""{"access_token":"{{token}}","token_type":"Bearer","expires_in":31536000,"IssuedUtc":"{{DateTime.UtcNow:o}}"}""");
        // The TimelineKey setting ties the timeline to the grant file just written.
        var timeline = (GoogleCalendarTimeline)host.CreateTimeline(GoogleCalendarPlugin.TimelineTypeName, [$"TimelineKey={key}"]);
        timeline.CalendarsToShow = calendars;
        return timeline;
    }

    /// <summary>
    /// Group is asserted non-null here; an activity without a group would throw and fail the test.
    /// </summary>
    private static (DateTime, DateTime, string?, string?, int, bool) Row(Activity a)
        => (a.StartTime, a.EndTime, a.DisplayName, a.Group!.DisplayName, a.Group.Color, a.IsActive);

    [Fact]
    public void DayListsChosenCalendarsOneGroupPerCalendar()
    {
        var (activities, error) = host.Day(Timeline(CalendarServerFixture.GoogleToken, "work", "home"), Day);

        Assert.Null(error);
        var day = Day.ToDateTime(TimeOnly.MinValue);
        // Both sides are sorted by display name, so only the set of rows is checked, not the
        // plug-in's order. All-day events span midnight to the next midnight.
        Assert.Equal(new[]
        {
            (day, day.AddHours(1), "Early", "WORK", 0xAC725E, true),
            (day, day.AddDays(1), "Across", "WORK", 0xAC725E, true),
            (day.AddHours(13), day.AddHours(14), "Review (Room 3)", "WORK", 0xAC725E, true),
            (day.AddHours(17), day.AddHours(18), "Dentist", "HOME", 0xD06B64, true),
            (day, day.AddDays(1), "Birthday", "HOME", 0xD06B64, true)
        }.OrderBy(r => r.Item3), activities!.Select(Row).OrderBy(r => r.Item3));
        // Every activity of a calendar shares one group, so two calendars yield exactly two
        // distinct groups.
        Assert.Equal(2, activities!.Select(a => a.Group).Distinct().Count());
    }

    [Fact]
    public void ActivitiesOverThreeDaysComeNewestDayFirst()
    {
        var names = host.Activities(Timeline(CalendarServerFixture.GoogleToken, "home"), Day, Day.AddDays(2)).Select(a => a.DisplayName);

        // Compared in the plug-in's own order, not sorted, so the newest day's event must come
        // first.
        Assert.Equal(["Planning", "Birthday", "Dentist"], names);
    }

    [Fact]
    public void RefusedStoredGrantIsTheTimelinesError()
    {
        // The server refuses this token. The failure must come back as the day's error, not as a
        // thrown exception.
        var (activities, error) = host.Day(Timeline("wrong", "work"), Day);

        Assert.Null(activities);
        // GetBaseException reaches the innermost exception, whose message carries the HTTP status.
        Assert.Contains("401", error!.GetBaseException().Message);
    }

    [Fact]
    public void CalendarChoiceAndColorSavedOnTimelineReadBack()
    {
        // No settings and no stored grant are given, since only the property round trip is
        // checked.
        var timeline = (GoogleCalendarTimeline)host.CreateTimeline(GoogleCalendarPlugin.TimelineTypeName, []);

        timeline.CalendarsToShow = ["work", "home"];
        timeline.GroupColor = 0x123456;

        Assert.Equal(["work", "home"], timeline.CalendarsToShow);
        Assert.Equal(0x123456, timeline.GroupColor);
    }
}
