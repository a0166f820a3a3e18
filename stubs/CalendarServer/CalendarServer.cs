// Stand-in for the calendar services the calendar plug-ins call: the Microsoft Graph calendar
// endpoints, the Exchange web service (over plain JSON) and the Google Calendar API, served on 127.0.0.1 from a JSON data
// file of accounts. A request without an account's token, or login and password, is refused.
using System.Net;
using System.Text;
using System.Text.Json;

namespace CalendarServer;

public sealed class CalendarServer : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener listener = new();
    private readonly Account[] accounts;

    public CalendarServer(string dataFile, int port)
    {
        accounts = JsonSerializer.Deserialize<CalendarData>(File.ReadAllText(dataFile), Json)!.Accounts;
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(Serve);
    }

    /// <summary>The address to give the plug-ins in CALENDAR_SERVER_URL.</summary>
    public string Url { get; }

    public void Dispose() => listener.Close();

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (!listener.IsListening)
            {
                return;
            }
            try
            {
                var (status, body) = Answer(context.Request);
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, Json));
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine(ex);
            }
            context.Response.Close();
        }
    }

    private (HttpStatusCode, object) Answer(HttpListenerRequest request)
    {
        var authorization = request.Headers["Authorization"] ?? "";
        var path = request.Url!.AbsolutePath;
        if (path == "/EWS/Exchange.asmx" && request.HttpMethod == "POST")
        {
            var login = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization[6..])) : "";
            var account = accounts.FirstOrDefault(a => a.Login != null && $"{a.Login}:{a.Password}" == login);
            if (account == null)
                return Refused("The login or password is wrong.");
            var view = JsonSerializer.Deserialize<CalendarView>(request.InputStream, Json)!;
            return (HttpStatusCode.OK, account.EventsBetween(view.StartDate, view.EndDate).Take(view.MaxEntriesReturned).Select(e => new
            {
                ItemId = new { e.Id },
                e.Subject,
                e.Location,
                e.Categories,
                IsAllDayEvent = e.IsAllDay,
                Start = account.ToUtc(e.Start),
                End = account.ToUtc(e.End)
            }));
        }

        var bearer = authorization.StartsWith("Bearer ") ? authorization[7..] : null;
        var tokenAccount = accounts.FirstOrDefault(a => a.Token != null && a.Token == bearer);
        if (tokenAccount == null)
            return Refused("The access token is missing or wrong.");
        if (path.StartsWith("/calendar/v3/"))
            return AnswerGoogle(tokenAccount, path["/calendar/v3/".Length..], request);
        // calendarView here returns every overlapping event in one response with no paging link,
        // and gives times in the mailbox's time zone whatever Prefer header is sent; Microsoft
        // Graph pages its results and gives UTC unless that header asks for another zone.
        return path switch
        {
            "/v1.0/me/mailboxSettings/timeZone" => (HttpStatusCode.OK, new { value = tokenAccount.TimeZone }),
            "/v1.0/me/calendarView" => (HttpStatusCode.OK, new
            {
                value = tokenAccount.EventsBetween(
                    Utc(request.QueryString["startDateTime"]!),
                    Utc(request.QueryString["endDateTime"]!)).Select(e => new
                {
                    e.Id,
                    e.Subject,
                    Location = new { DisplayName = e.Location },
                    e.Categories,
                    e.IsAllDay,
                    Start = new { DateTime = e.Start, tokenAccount.TimeZone },
                    End = new { DateTime = e.End, tokenAccount.TimeZone }
                })
            }),
            _ => (HttpStatusCode.NotFound, new { error = new { message = $"No endpoint {path}" } })
        };
    }

    private static (HttpStatusCode, object) AnswerGoogle(Account account, string path, HttpListenerRequest request)
    {
        var colors = account.Colors ?? new Dictionary<string, ColorDefinition>();
        if (path == "users/me/calendarList")
            return (HttpStatusCode.OK, new { items = (account.Calendars ?? []).Select(c => new { c.Id, c.Summary, c.Description, c.ColorId, BackgroundColor = colors.GetValueOrDefault(c.ColorId)?.Background }) });
        // The event colour table here is always empty, whereas the Google Calendar API's colors
        // answer lists event colours as well as calendar colours.
        if (path == "colors")
            return (HttpStatusCode.OK, new { calendar = colors, @event = new { } });
        var calendarId = path.StartsWith("calendars/") && path.EndsWith("/events") ? Uri.UnescapeDataString(path[10..^7]) : null;
        if (calendarId == null || account.Calendars?.Any(c => c.Id == calendarId) != true)
            return (HttpStatusCode.NotFound, new { error = new { message = $"No endpoint {path}" } });
        var timeZone = TimeZoneInfo.FindSystemTimeZoneById(account.TimeZone);
        object Time(DateTime time, bool isAllDay) => isAllDay
            ? new { date = time.ToString("yyyy-MM-dd") }
            : new { dateTime = new DateTimeOffset(time, timeZone.GetUtcOffset(time)) };
        // Events come in one response with no nextPageToken, and query parameters other than
        // timeMin and timeMax are ignored; the Google Calendar API pages its results and honours
        // options such as singleEvents and orderBy.
        return (HttpStatusCode.OK, new
        {
            items = account.EventsBetween(Utc(request.QueryString["timeMin"]!),
                    Utc(request.QueryString["timeMax"]!))
                .Where(e => e.CalendarId == calendarId)
                .Select(e => new { e.Id, Summary = e.Subject, e.Location, e.Description, Start = Time(e.Start, e.IsAllDay), End = Time(e.End, e.IsAllDay) })
        });
    }

    /// <summary>A query's time (RFC 3339) in UTC.</summary>
    private static DateTime Utc(string time) => DateTime.Parse(time, null, System.Globalization.DateTimeStyles.AdjustToUniversal);

    private static (HttpStatusCode, object) Refused(string message) => (HttpStatusCode.Unauthorized, new { error = new { code = "Unauthorized", message } });

    private sealed record CalendarData(Account[] Accounts);

    private sealed record CalendarView(DateTime StartDate, DateTime EndDate, int MaxEntriesReturned);

    /// <summary>
    /// A mailbox: its token, or its login and password, its time zone, its events and, for Google,
    /// its calendars and their colour table.
    /// </summary>
    private sealed record Account(string? Token, string? Login, string? Password, string TimeZone, Event[] Events,
        Calendar[]? Calendars, Dictionary<string, ColorDefinition>? Colors)
    {
        public DateTime ToUtc(DateTime time) => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(time, DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById(TimeZone));

        /// <summary>The events that overlap the range, given in UTC.</summary>
        public IEnumerable<Event> EventsBetween(DateTime fromUtc, DateTime toUtc)
            => Events.Where(e => ToUtc(e.End) > fromUtc.ToUniversalTime() && ToUtc(e.Start) < toUtc.ToUniversalTime());
    }

    /// <summary>An event, its times in its mailbox's time zone.</summary>
    private sealed record Event(string Id, string Subject, string? Location, string[]? Categories, bool IsAllDay, DateTime Start, DateTime End,
        string? CalendarId, string? Description);

    private sealed record Calendar(string Id, string Summary, string? Description, string ColorId);

    private sealed record ColorDefinition(string Background, string Foreground);
}
