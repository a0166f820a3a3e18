/*
 * Runs the Exchange calendar timeline plug-in in a PluginHost against the calendar server fixture
 * and checks the activities loaded for 14 Dec 2026. The cases are a token sign-in, a stored
 * Exchange login, refused or missing credentials, and renewal of an expired token from a
 * serialized token cache. The constructor starts the fixture before creating the host, so the
 * server's URL variable is already set. Timeline properties are space-separated Key=Value pairs,
 * split into an array.
 */
using System.Text;
using System.Text.Json;
using ClientPlugins.Timelines.ExchangeCalendar;
using Example;
using Finkit.ManicTime.Client.Timelines.Messaging;
using Finkit.ManicTime.Plugins.Activities;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.Tests;

public class ExchangeCalendarTests
{
    private const string TimelineType = ExchangeCalendarLoaderPluginConstants.TimelineTypeName;
    private static readonly DateOnly Day = new(2026, 12, 14);
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own host and data folder.
    /// </summary>
    private readonly PluginHost host;

    public ExchangeCalendarTests()
    {
        CalendarServerFixture.Start();
        host = new PluginHost(TestSupport.NewFolder(), [typeof(ExchangeCalendarPlugin).Assembly]);
    }

    /// <summary>
    /// Values may contain no spaces, since the properties are split on spaces. The compact JSON
    /// array used for the cache has none.
    /// </summary>
    private static string Office365Token(string token, string validUntil, string cache = "[]")
        => $"AccessToken={token} ValidUntilUtc={validUntil} SerializedTokenCache={cache}";

    private Activity[] LoadDay(string properties)
    {
        var (activities, error) = host.Day(host.CreateTimeline(TimelineType, properties.Split(' ')), Day);
        Assert.Null(error);
        return activities!;
    }

    private static (DateTime, DateTime, string?, bool) Row(Activity a) => (a.StartTime, a.EndTime, a.DisplayName, a.IsActive);

    [Fact]
    public void Office365DayListsEventsInLocalTimeClippedToTheDay()
    {
        // The far-future expiry keeps this from being treated as an expired sign-in, so no renewal
        // is tried.
        var activities = LoadDay(Office365Token(CalendarServerFixture.Office365Token, "2099-01-01T00:00:00Z"));

        var day = Day.ToDateTime(TimeOnly.MinValue);
        // Mailbox times are converted to local time, clipped to the local day, and dropped if
        // nothing remains. On a machine at UTC-10, Standup at 09:00 Tokyo becomes 14:00 on the
        // 13th and is dropped. The all-day Holiday keeps the whole local day and is inactive.
        // Moved holiday, on the 15th, is not expected at all.
        var expected = new[]
        {
            (CalendarServerFixture.Local("2026-12-14T09:00:00"), CalendarServerFixture.Local("2026-12-14T09:30:00"), "Standup (Room 4) [Work, Team]", true),
            (CalendarServerFixture.Local("2026-12-14T23:00:00"), CalendarServerFixture.Local("2026-12-15T01:00:00"), "Late review", true),
            (day, day.AddDays(1), "Holiday", false)
        }.Select(e => (e.Item1 < day ? day : e.Item1, e.Item2 > day.AddDays(1) ? day.AddDays(1) : e.Item2, e.Item3, e.Item4))
         .Where(e => e.Item1 < e.Item2);
        // Both sides are sorted by start, so the plug-in's own order is not under test.
        Assert.Equal(expected.OrderBy(e => e.Item1), activities.Select(Row).OrderBy(e => e.Item1));
        Assert.All(activities, a => Assert.Equal(("Outlook", 0x5AA333), (a.Group?.DisplayName, a.Group?.Color)));
    }

    [Fact]
    public void ActivitiesOverThreeDaysComeFromTheFetcher()
    {
        // A range from the 14th to the 16th takes in o5 (Planning, on the 16th) and leaves out o6
        // (on the 12th).
        var timeline = host.CreateTimeline(TimelineType, Office365Token(CalendarServerFixture.Office365Token, "2099-01-01T00:00:00Z").Split(' '));

        var names = host.Activities(timeline, Day, Day.AddDays(2)).Select(a => a.DisplayName).ToList();

        Assert.Contains("Late review", names);
        Assert.Contains("Planning (Room 1)", names);
        Assert.DoesNotContain("Earlier", names);
    }

    [Fact]
    public void StoredExchangeLoginListsLegacyItemsAndIsPreferredOverToken()
    {
        // The token is one the server refuses, so a document list at all shows that the login was
        // used instead.
        var activities = LoadDay("ExchangeLogin=user@example.com ExchangePassword=secret " + Office365Token("wrong", "2099-01-01T00:00:00Z"));

        var day = Day.ToDateTime(TimeOnly.MinValue);
        // The login account's times are local, so no conversion applies. Night shift, 22:00 to
        // 02:00, is clipped to 00:00 to 02:00, and the events of the 13th and 15th are left out.
        Assert.Equal(new[]
        {
            (day, day.AddHours(2), "Night shift", true),
            (day.AddHours(10), day.AddHours(11), "Budget (Room 2) [Finance]", true),
            (day, day.AddDays(1), "Offsite", false)
        }.OrderBy(e => e.Item3), activities.Select(Row).OrderBy(e => e.Item3));
    }

    [Theory]
    [InlineData("AccessToken=wrong ValidUntilUtc=2099-01-01T00:00:00Z SerializedTokenCache=[]", "401")]
    [InlineData("ExchangeLogin=user@example.com ExchangePassword=wrong", "401")]
    [InlineData("ExchangeLogin=user@example.com", "Please authenticate")]
    public void RefusedOrMissingCredentialIsTheTimelinesError(string properties, string message)
    {
        // A failure comes back as the error with no activities. The message is read from the
        // innermost exception.
        var (activities, error) = host.Day(host.CreateTimeline(TimelineType, properties.Split(' ')), Day);

        Assert.Null(activities);
        Assert.Contains(message, error!.GetBaseException().Message);
    }

    /// <summary>
    /// A past expiry and an unparsable one must both lead to renewal.
    /// </summary>
    [Theory]
    [InlineData("2020-01-01T00:00:00Z")]
    [InlineData("not-a-date")]
    public void ExpiredSignInIsRenewedFromTokenCacheAndSavedToTimeline(string validUntil)
    {
        // Bytes are cast to int because System.Text.Json writes a byte array as a base64 string,
        // not as a JSON array of numbers.
        var cache = JsonSerializer.Serialize(TokenCache(DateTimeOffset.UtcNow.AddYears(1)).Select(b => (int)b));
        var timeline = (ExchangeCalendarTimeline)host.CreateTimeline(TimelineType, Office365Token("expired", validUntil, cache).Split(' '));

        var (activities, error) = host.Day(timeline, Day);

        Assert.Null(error);
        Assert.NotEmpty(activities!);
        // After renewal, the timeline is sent to be saved with the cache's token, an expiry about
        // a year ahead, the cache bytes unchanged, and the format name "MsalV3".
        Assert.Contains(timeline, host.Services.GetRequiredService<TimelinesMessageClient>().SavedTimelines);
        Assert.Equal(CalendarServerFixture.RenewedToken, timeline.AccessToken);
        Assert.True(DateTimeOffset.Parse(timeline.ValidUntilUtc!) > DateTimeOffset.UtcNow.AddMonths(11));
        Assert.Equal(cache, JsonSerializer.Serialize(timeline.SerializedTokenCache));
        Assert.Equal("MsalV3", timeline.SerializedTokenCacheFormat);
    }

    /// <summary>A sign-in cache in MSAL's format holding an access token for the plug-in's client, unexpired until expiresOn.</summary>
    private static byte[] TokenCache(DateTimeOffset expiresOn)
    {
        const string environment = "login.microsoftonline.com", tenant = "22222222-2222-2222-2222-222222222222";
        // The account key is the object id, a dot, and the tenant. local_account_id takes its
        // first 36 characters, the object id alone.
        const string account = "11111111-1111-1111-1111-111111111111." + tenant, scopes = "calendars.read calendars.read.shared user.read";
        var client = AuthenticationConstants.ClientId;
        // The cache stores times as Unix seconds in strings.
        var (now, expires) = (DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(), expiresOn.ToUnixTimeSeconds().ToString());
        // Each entry is keyed by its fields joined with dashes. The refresh-token key ends in "--"
        // because realm and target are empty there. The access token's secret is RenewedToken,
        // which the fixture's second account accepts, so a renewal served from this cache reads
        // that account's events.
        var cache = new Dictionary<string, Dictionary<string, Dictionary<string, string>>>
        {
            ["Account"] = new() { [$"{account}-{environment}-{tenant}"] = new() { ["home_account_id"] = account, ["environment"] = environment, ["realm"] = tenant, ["local_account_id"] = account[..36], ["username"] = "user@example.com", ["authority_type"] = "MSSTS" } },
            ["AccessToken"] = new() { [$"{account}-{environment}-accesstoken-{client}-{tenant}-{scopes}"] = new() { ["home_account_id"] = account, ["environment"] = environment, ["client_id"] = client, ["secret"] = CalendarServerFixture.RenewedToken, ["credential_type"] = "AccessToken", ["realm"] = tenant, ["target"] = scopes, ["cached_at"] = now, ["expires_on"] = expires, ["extended_expires_on"] = expires } },
            ["RefreshToken"] = new() { [$"{account}-{environment}-refreshtoken-{client}--"] = new() { ["home_account_id"] = account, ["environment"] = environment, ["client_id"] = client, ["secret"] = "refresh", ["credential_type"] = "RefreshToken" } },
            ["AppMetadata"] = new() { [$"appmetadata-{environment}-{client}"] = new() { ["environment"] = environment, ["client_id"] = client } }
        };
        return Encoding.UTF8.GetBytes(JsonSerializer.Serialize(cache));
    }
}
