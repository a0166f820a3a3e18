// Stand-in for the maker's Google calendar library: asks the Calendar API for the calendar list,
// the colour table and the chosen calendars' events, and groups the events per calendar.
using System.Globalization;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;

namespace ManicTime.GoogleCalendar
{
    public class CalendarEventGroup
    {
        public string Id { get; set; } = "";
        public string? Title { get; set; }

        /// <summary>Packed as 0xRRGGBB.</summary>
        public int Color { get; set; }
        public CalendarEvent[] CalendarEvents { get; set; } = [];
    }

    /// <summary>An event, its times in local time; an all-day event runs from its first day's midnight to its end day's.</summary>
    public class CalendarEvent
    {
        public string Id { get; set; } = "";
        public string? Summary { get; set; }
        public string? Location { get; set; }
        public string? Description { get; set; }
        public bool IsAllDay { get; set; }
        public DateTimeOffset StartTime { get; set; }
        public DateTimeOffset EndTime { get; set; }
    }

    public static class GoogleApiService
    {
        public static Task<CalendarList> GetCalendarListAsync(CalendarService service) => Get<CalendarList>(service, "users/me/calendarList");

        /// <summary>The calendar colour table, by colour id.</summary>
        public static async Task<IDictionary<string, ColorDefinition>> GetColorsAsync(CalendarService service)
            => (await Get<Colors>(service, "colors").ConfigureAwait(false)).Calendar;

        /// <summary>
        /// The single events of each chosen calendar (every calendar when none are chosen) that
        /// overlap from..to, one group per calendar in its colour.
        /// </summary>
        public static async Task<CalendarEventGroup[]> GetCalendarEventsAsync(CalendarService service, DateTime from, DateTime to,
            string[]? calendarIds, IDictionary<string, ColorDefinition> colors)
        {
            var groups = new List<CalendarEventGroup>();
            foreach (var calendar in (await GetCalendarListAsync(service).ConfigureAwait(false)).Items.Where(c => calendarIds == null || calendarIds.Contains(c.Id)))
            {
                var events = await Get<Events>(service, $"calendars/{Uri.EscapeDataString(calendar.Id)}/events?singleEvents=true&maxResults=2500" +
                    $"&timeMin={Uri.EscapeDataString(from.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))}&timeMax={Uri.EscapeDataString(to.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"))}").ConfigureAwait(false);
                var color = colors.TryGetValue(calendar.ColorId ?? "", out var definition) ? definition.Background : calendar.BackgroundColor;
                groups.Add(new CalendarEventGroup
                {
                    Id = calendar.Id,
                    Title = calendar.Summary,
                    Color = Convert.ToInt32((color ?? "#000000").TrimStart('#'), 16),
                    CalendarEvents = events.Items.Select(e => new CalendarEvent
                    {
                        Id = e.Id,
                        Summary = e.Summary,
                        Location = e.Location,
                        Description = e.Description,
                        IsAllDay = e.Start.Date != null,
                        StartTime = ToLocal(e.Start),
                        EndTime = ToLocal(e.End)
                    }).ToArray()
                });
            }
            return groups.ToArray();
        }

        private static DateTimeOffset ToLocal(EventDateTime time) => time.Date != null
            ? new DateTimeOffset(DateTime.ParseExact(time.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal))
            : time.DateTime!.Value.ToLocalTime();

        private static async Task<T> Get<T>(CalendarService service, string path)
        {
            using var response = await service.HttpClient.GetAsync(service.BaseUri + path).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            return await service.DeserializeResponse<T>(response).ConfigureAwait(false);
        }
    }
}
