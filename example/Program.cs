using Example;
using Finkit.ManicTime.Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;

var dataIndex = Array.IndexOf(args, "--data");
var dataDir = Path.GetFullPath(dataIndex >= 0 ? args[dataIndex + 1] : "data");
Directory.CreateDirectory(dataDir);
var host = new PluginHost(dataDir);
Console.WriteLine("ready");

string? line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
        continue;
    switch (words[0])
    {
        case "document" when words.Length >= 3:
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
        case "quit":
            return;
        default:
            Console.WriteLine("unknown command");
            break;
    }
}
