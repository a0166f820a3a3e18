// Stand-in for the Google Calendar API client (Google.Apis.Calendar.v3): the service over the served
// Google.Apis core and the data types the plug-in reads.
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3
{
    public class CalendarService(BaseClientService.Initializer initializer) : BaseClientService(initializer)
    {
        public override string Name => "calendar";

        /// <summary>Google's address; the CALENDAR_SERVER_URL setting points it at another server.</summary>
        public override string BaseUri => (Environment.GetEnvironmentVariable("CALENDAR_SERVER_URL")?.TrimEnd('/') ?? "https://www.googleapis.com") + "/calendar/v3/";

        public override string BasePath => "calendar/v3/";

        public override IList<string> Features => [];

        public static class Scope
        {
            public const string CalendarReadonly = "https://www.googleapis.com/auth/calendar.readonly";
        }
    }
}

namespace Google.Apis.Calendar.v3.Data
{
    public class CalendarList
    {
        public IList<CalendarListEntry> Items { get; set; } = [];
    }

    public class CalendarListEntry
    {
        public string Id { get; set; } = "";
        public string? Summary { get; set; }
        public string? Description { get; set; }
        public string? ColorId { get; set; }

        /// <summary>"#rrggbb".</summary>
        public string? BackgroundColor { get; set; }
    }

    public class Colors
    {
        /// <summary>The calendar colours by colour id.</summary>
        public IDictionary<string, ColorDefinition> Calendar { get; set; } = new Dictionary<string, ColorDefinition>();
    }

    public class ColorDefinition
    {
        public string? Background { get; set; }
        public string? Foreground { get; set; }
    }

    public class Events
    {
        public IList<Event> Items { get; set; } = [];
    }

    public class Event
    {
        public string Id { get; set; } = "";
        public string? Summary { get; set; }
        public string? Location { get; set; }
        public string? Description { get; set; }
        public EventDateTime Start { get; set; } = new();
        public EventDateTime End { get; set; } = new();
    }

    public class EventDateTime
    {
        /// <summary>"yyyy-mm-dd", for an all-day event.</summary>
        public string? Date { get; set; }
        public DateTimeOffset? DateTime { get; set; }
    }
}
