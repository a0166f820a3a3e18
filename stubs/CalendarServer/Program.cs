// Starts the calendar server stand-in: CalendarServer <data file> [port]
using var server = new CalendarServer.CalendarServer(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample-data.json"),
    args.Length > 1 ? int.Parse(args[1]) : 5055);
Console.WriteLine($"serving on {server.Url}; press Enter to stop");
Console.ReadLine();
