// Stand-in for the maker's Office 365 calendar library: reads a mailbox's calendar view and time
// zone from the Microsoft Graph calendar endpoints with the bearer token, and converts item times.
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using ManicTime.Office365Calendar.Models;

namespace ManicTime.Office365Calendar
{
    public class DataAccessApi
    {
        private static readonly HttpClient Http = new();
        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        /// <summary>Graph's address; the CALENDAR_SERVER_URL setting points it at another server.</summary>
        private static string BaseAddress =>
            (Environment.GetEnvironmentVariable("CALENDAR_SERVER_URL")?.TrimEnd('/') ?? "https://graph.microsoft.com") + "/v1.0/me/";

        /// <summary>The items of the mailbox's calendar that overlap the range, their times in the mailbox's time zone.</summary>
        public async Task<CalendarItem[]> GetCalendarItems(string accessToken, DateTime from, DateTime to)
        {
            var timeZone = (await GetCalendarTimeZoneSetting(accessToken).ConfigureAwait(false)).TimeZone;
            var items = new List<CalendarItem>();
            string? url = $"{BaseAddress}calendarView?startDateTime={from.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}&endDateTime={to.ToUniversalTime():yyyy-MM-ddTHH:mm:ssZ}";
            while (url != null)
            {
                var page = await Get<CalendarViewPage>(accessToken, url, timeZone).ConfigureAwait(false);
                items.AddRange(page.Value);
                url = page.NextLink;
            }
            return items.ToArray();
        }

        public async Task<Office365TimeZone> GetCalendarTimeZoneSetting(string accessToken)
            => new() { TimeZone = (await Get<TimeZoneValue>(accessToken, BaseAddress + "mailboxSettings/timeZone", null).ConfigureAwait(false)).Value };

        private static async Task<T> Get<T>(string accessToken, string url, string? timeZone)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            if (timeZone != null)
                request.Headers.Add("Prefer", $"outlook.timezone=\"{timeZone}\"");
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return (await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false))!;
        }

        private sealed class CalendarViewPage
        {
            public CalendarItem[] Value { get; set; } = [];

            [JsonPropertyName("@odata.nextLink")]
            public string? NextLink { get; set; }
        }

        private sealed class TimeZoneValue
        {
            public string Value { get; set; } = "";
        }
    }

    public static class CalendarItemService
    {
        /// <summary>
        /// The item's times, from the mailbox's time zone to local time, clipped to from..to; null
        /// when the item lies outside that window.
        /// </summary>
        public static CalendarItemTimes? GetTimes(CalendarItem item, TimeZoneInfo mailboxTimeZone, DateTime from, DateTime to)
        {
            DateTime ToLocal(DateTime time) => TimeZoneInfo.ConvertTime(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), mailboxTimeZone, TimeZoneInfo.Local);
            var start = ToLocal(item.Start.DateTime);
            var end = ToLocal(item.End.DateTime);
            start = start < from ? from : start;
            end = end > to ? to : end;
            return start < end ? new CalendarItemTimes(start, end) : null;
        }
    }

    public record CalendarItemTimes(DateTime StartTime, DateTime EndTime);
}

namespace ManicTime.Office365Calendar.Models
{
    public class CalendarItem
    {
        public string Id { get; set; } = "";
        public string? Subject { get; set; }
        public Location? Location { get; set; }
        public List<string>? Categories { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeTimeZone Start { get; set; } = new();
        public DateTimeTimeZone End { get; set; } = new();
    }

    public class DateTimeTimeZone
    {
        public DateTime DateTime { get; set; }
        public string? TimeZone { get; set; }
    }

    public class Location
    {
        public string? DisplayName { get; set; }
    }

    public class Office365TimeZone
    {
        /// <summary>The mailbox's time zone id, e.g. "W. Europe Standard Time".</summary>
        public string TimeZone { get; set; } = "";
    }
}
