using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Remembers the document last found for each application, by process id, for as long as its
/// window title stays the same.
/// </summary>
public class RecentFileCache
{
    private readonly Dictionary<int, (string WindowTitle, DocumentInfo Document)> documents = new();

    /// <summary>The cached document while the title is unchanged; a changed title drops the entry.</summary>
    public DocumentInfo? GetOrClearFromCache(ApplicationInfo application)
    {
        var processId = application.ProcessId.GetValueOrDefault();
        if (!documents.TryGetValue(processId, out var cached))
            return null;
        if (cached.WindowTitle == application.WindowTitle)
            return cached.Document;
        documents.Remove(processId);
        return null;
    }

    public void Cache(ApplicationInfo application, DocumentInfo documentInfo)
        => documents[application.ProcessId.GetValueOrDefault()] = (application.WindowTitle, documentInfo);

    /// <summary>Whether a document without a jump-list path may be cached once the retries are used up.</summary>
    public bool CheckJumpListFileRetryExceeded(bool isRetryExceeded) => isRetryExceeded;
}
