using Finkit.ManicTime.Shared;
using Timer = System.Timers.Timer;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    public DocumentSocketServer()
    {
        TimeSpan? locktimeout = TimeSpan.FromMinutes(_browserMessageCacheCleanupInterval);

        int? maxItems = null;

        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(maxItems, locktimeout, null);

        locktimeout = TimeSpan.FromMinutes(_browserMessageCacheCleanupInterval);
        maxItems = null;

        DocumentCacheById = new LruCache<int?, BrowserMessage>(maxItems, locktimeout, null);

        Timer timer = new Timer()
        {
            AutoReset = true,
            Interval = TimeSpan.FromMinutes(_browserMessageCacheCleanupInterval).TotalMilliseconds
        };
        timer.Elapsed += CleanupBrowserMessageCache;
        timer.Start();

        StartSocket();
    }
}
