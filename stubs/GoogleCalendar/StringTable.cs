// Stand-in for the plug-in's hidden string table: it decodes nothing, and gives a stable key for
// each number.
namespace ClientPlugins.Timelines.GoogleCalendar;

public static class StringTable
{
    public static string Lookup(int number) => $"String{number}";
}
