/*
 * Drives PluginHost from standard input. The data folder comes from --data, or defaults to data
 * under the working directory, and ready is printed once the plug-ins are loaded. Each line is one
 * command, read until end of input or quit. A command with the wrong number of words falls through
 * to unknown command, and any exception prints as error: with its innermost message, so the loop
 * keeps going. Timelines are numbered from 1 in creation order, and day and activities refer to
 * them by that number.
 */
using Example;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

var dataIndex = Array.IndexOf(args, "--data");
var dataDir = Path.GetFullPath(dataIndex >= 0 ? args[dataIndex + 1] : "data");
Directory.CreateDirectory(dataDir);
var host = new PluginHost(dataDir);
var timelines = new List<Timeline>();
Console.WriteLine("ready");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    try
    {
        switch (words[0])
        {
            case "document" when words.Length >= 3:
                // The window title is the remaining words joined by single spaces, so runs of
                // spaces collapse and an empty title is allowed.
                var document = host.Document(words[1], int.Parse(words[2]), string.Join(' ', words.Skip(3)));
                Console.WriteLine(document == null ? "none" : $"{document.DocumentType}\t{document.DocumentGroupName}\t{document.DocumentName}");
                break;
            case "status" when words.Length == 3:
                Console.WriteLine(host.Status(words[1], int.Parse(words[2]))?.ToString() ?? "none");
                break;
            case "set" when words.Length >= 3:
                host.Services.GetRequiredService<GlobalAppSettings>().Set(words[1], string.Join(' ', words.Skip(2)));
                Console.WriteLine("ok");
                break;
            case "timeline" when words.Length >= 2:
                timelines.Add(host.CreateTimeline(words[1], words.Skip(2)));
                Console.WriteLine($"timeline {timelines.Count}");
                break;
            case "day" when words.Length == 3:
                var (activities, error) = host.Day(timelines[int.Parse(words[1]) - 1], DateOnly.Parse(words[2]));
                Console.WriteLine(error != null ? $"error: {error.GetBaseException().Message}" : string.Join(Environment.NewLine, activities!.Select(Describe).Append("end")));
                break;
            case "activities" when words.Length == 4:
                foreach (var activity in host.Activities(timelines[int.Parse(words[1]) - 1], DateOnly.Parse(words[2]), DateOnly.Parse(words[3])))
                    Console.WriteLine(Describe(activity));
                Console.WriteLine("end");
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("unknown command");
                break;
        }
    }
    catch (Exception ex)
    {
        Console.WriteLine($"error: {ex.GetBaseException().Message}");
    }
}

// Prints tab-separated start, end, name and group name, then the group colour's low 24 bits as six
// hex digits, so Color 0x7F3366CC prints #3366CC. With no group the colour part is just #, and an
// inactive activity ends with a tab and inactive.
static string Describe(Activity a) =>
    $"{a.StartTime:yyyy-MM-dd HH:mm}\t{a.EndTime:yyyy-MM-dd HH:mm}\t{a.DisplayName}\t{a.Group?.DisplayName} #{a.Group?.Color & 0xFFFFFF:X6}{(a.IsActive ? "" : "\tinactive")}";
