/*
 * Builds one calendar server per test process from a JSON data file with four accounts. Two token
 * accounts share the same events, written in the mailbox zone. A login-and-password account and a
 * Google-style token account, with calendars and colours, are written in the machine's local zone.
 * Start forces the Lazy, so the data file, the server and the CALENDAR_SERVER_URL variable all
 * exist before any plug-in asks for them. Local turns a mailbox wall-clock time into the local
 * time that the plug-ins are expected to report.
 */
using System.Text.Json;

namespace Plugins.Tests;

/// <summary>The calendar server stand-in on this machine, serving the tests' accounts; the plug-ins are pointed at it.</summary>
static class CalendarServerFixture
{
    /// <summary>
    /// Bearer tokens that the server accepts. Each one selects the account below whose token
    /// matches.
    /// </summary>
    public const string Office365Token = "office365-token";
    public const string RenewedToken = "renewed-token";
    public const string GoogleToken = "google-token";
    /// <summary>
    /// Tokyo has no daylight saving, so Local always shifts by UTC+9 minus the local offset. On a
    /// UTC machine, "2026-12-14T09:00:00" becomes 00:00 on the 14th.
    /// </summary>
    public static readonly TimeZoneInfo MailboxTimeZone = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");

    /// <summary>
    /// Lazy's default thread-safety mode runs this factory at most once, even when test classes
    /// start it in parallel. Every caller then shares the same server.
    /// </summary>
    private static readonly Lazy<CalendarServer.CalendarServer> Server = new(() =>
    {
        // The data file goes in a new folder, so no run sees events left by another.
        var dataFile = Path.Combine(TestSupport.NewFolder(), "data.json");
        // The anonymous type's property names become the JSON keys unchanged. The call sites give
        // their arguments in the order of the parameters, not of the resulting object. calendarId
        // stays null except for the Google account, whose events name a calendar.
        object Event(string id, string subject, string? location, string[]? categories, string start, string end, bool isAllDay = false, string? calendarId = null)
            => new { id, subject, location, categories, isAllDay, start, end, calendarId };
        // The cases the tests rely on: o1 has both a location and categories; o2 runs past
        // midnight into the 15th; o3 and o4 are all-day on the 14th and the 15th; o5 falls on the
        // 16th; o6 falls on the 12th, outside a three-day range from the 14th.
        var office365Events = new[]
        {
            Event("o1", "Standup", "Room 4", ["Work", "Team"], "2026-12-14T09:00:00", "2026-12-14T09:30:00"),
            Event("o2", "Late review", "", [], "2026-12-14T23:00:00", "2026-12-15T01:00:00"),
            Event("o3", "Holiday", null, null, "2026-12-14T00:00:00", "2026-12-15T00:00:00", true),
            Event("o4", "Moved holiday", null, null, "2026-12-15T00:00:00", "2026-12-16T00:00:00", true),
            Event("o5", "Planning", "Room 1", null, "2026-12-16T14:00:00", "2026-12-16T15:00:00"),
            Event("o6", "Earlier", null, null, "2026-12-12T10:00:00", "2026-12-12T11:00:00")
        };
        // RenewedToken gets the same events as Office365Token, so a timeline renewed from a token
        // cache sees the same data. The Google calendars are named by id, with the summary
        // upper-cased ("work" gives "WORK"). Their colorId points into the colors map.
        File.WriteAllText(dataFile, JsonSerializer.Serialize(new
        {
            accounts = new object[]
            {
                new { token = Office365Token, timeZone = MailboxTimeZone.Id, events = office365Events },
                new { token = RenewedToken, timeZone = MailboxTimeZone.Id, events = office365Events },
                new
                {
                    login = "user@example.com", password = "secret", timeZone = TimeZoneInfo.Local.Id,
                    events = new[]
                    {
                        Event("e1", "Budget", "Room 2", ["Finance"], "2026-12-14T10:00:00", "2026-12-14T11:00:00"),
                        Event("e2", "Night shift", null, null, "2026-12-13T22:00:00", "2026-12-14T02:00:00"),
                        Event("e3", "Offsite", null, null, "2026-12-14T00:00:00", "2026-12-15T00:00:00", true),
                        Event("e4", "Day before", null, null, "2026-12-13T10:00:00", "2026-12-13T11:00:00"),
                        Event("e5", "Day after", null, null, "2026-12-15T10:00:00", "2026-12-15T11:00:00")
                    }
                },
                new
                {
                    token = GoogleToken, timeZone = TimeZoneInfo.Local.Id,
                    calendars = new[] { ("work", "1"), ("home", "2"), ("holidays", "3") }.Select(c => new { id = c.Item1, summary = c.Item1.ToUpper(), colorId = c.Item2 }),
                    colors = new Dictionary<string, object> { ["1"] = new { background = "#ac725e", foreground = "#1d1d1d" }, ["2"] = new { background = "#d06b64", foreground = "#1d1d1d" }, ["3"] = new { background = "#f83a22", foreground = "#1d1d1d" } },
                    events = new[]
                    {
                        Event("g1", "Review", "Room 3", null, "2026-12-14T13:00:00", "2026-12-14T14:00:00", calendarId: "work"),
                        Event("g2", "Early", null, null, "2026-12-13T23:00:00", "2026-12-14T01:00:00", calendarId: "work"),
                        Event("g3", "Across", null, null, "2026-12-13T22:00:00", "2026-12-15T02:00:00", calendarId: "work"),
                        Event("g4", "Dentist", null, null, "2026-12-14T17:00:00", "2026-12-14T18:00:00", calendarId: "home"),
                        Event("g5", "Birthday", null, null, "2026-12-14T00:00:00", "2026-12-15T00:00:00", true, "home"),
                        Event("g6", "Planning", null, null, "2026-12-16T09:00:00", "2026-12-16T10:00:00", calendarId: "home"),
                        Event("g7", "Feast", null, null, "2026-12-14T00:00:00", "2026-12-15T00:00:00", true, "holidays")
                    }
                }
            }
        }));
        // A free port lets the server run beside other listeners on the machine.
        var server = new CalendarServer.CalendarServer(dataFile, TestSupport.FreePort());
        // The variable is set for the whole process, and only inside the factory. A plug-in
        // created before Start would not see it.
        Environment.SetEnvironmentVariable("CALENDAR_SERVER_URL", server.Url);
        return server;
    });

    /// <summary>
    /// The discard only forces creation. Later calls return at once with the same server.
    /// </summary>
    public static void Start() => _ = Server.Value;

    /// <summary>A mailbox time in local time.</summary>
    public static DateTime Local(string mailboxTime) => TimeZoneInfo.ConvertTime(DateTime.Parse(mailboxTime), MailboxTimeZone, TimeZoneInfo.Local);
}
