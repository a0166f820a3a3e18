using Finkit.ManicTime.Shared.Logging;
using JumpList.Automatic;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds a document's full path in the user's automatic jump lists, by its file name.
/// </summary>
public class JumpListRecentFileRetriever
{
    /// <summary>Lookups for one process and document before isRetryExceeded is true.</summary>
    private const int MaxAttempts = 3;

    private readonly string jumpListFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
    private readonly Dictionary<string, AutomaticDestinationWithTimestamp> jumpLists = new();
    private readonly Dictionary<(int, string), int> attempts = new();
    private readonly object @lock = new();

    public bool IsEnabled { get; private set; }

    public void SetIsEnabled(bool isEnabled) => IsEnabled = isEnabled;

    /// <summary>
    /// The path of the most recent jump-list entry whose file name is documentGroupName, or null;
    /// isRetryExceeded is true from the last of a fixed number of lookups for this process and document.
    /// </summary>
    public (string? path, bool isRetryExceeded) GetRecentFilePathDocument(string documentGroupName, int processId)
    {
        lock (@lock)
        {
            var key = (processId, documentGroupName);
            attempts[key] = attempts.GetValueOrDefault(key) + 1;
            var path = LoadJumpLists()
                .SelectMany(l => l.AutomaticDestination.DestListEntries)
                .Where(e => string.Equals(e.Path.Split('\\').Last(), documentGroupName, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(e => e.LastModified)
                .FirstOrDefault()?.Path;
            return (path, attempts[key] >= MaxAttempts);
        }
    }

    /// <summary>Every jump list in the folder, parsed again only when its file has changed.</summary>
    private IEnumerable<AutomaticDestinationWithTimestamp> LoadJumpLists()
    {
        var files = Directory.Exists(jumpListFolder) ? Directory.GetFiles(jumpListFolder, "*.automaticDestinations-ms") : [];
        foreach (var gone in jumpLists.Keys.Except(files).ToList())
            jumpLists.Remove(gone);
        foreach (var file in files)
        {
            var timestamp = File.GetLastWriteTimeUtc(file);
            if (jumpLists.TryGetValue(file, out var parsed) && parsed.Timestamp == timestamp)
                continue;
            try
            {
                jumpLists[file] = new AutomaticDestinationWithTimestamp(AutomaticDestination.Load(file), timestamp);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }
        }
        return jumpLists.Values.ToList();
    }
}
