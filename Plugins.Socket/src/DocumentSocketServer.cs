/*
 * Sets up the socket server on construction: two browser-message caches keyed by process name and
 * by id, a repeating timer that runs CleanupBrowserMessageCache every
 * _browserMessageCacheCleanupInterval minutes, and then the socket itself.
 */
using Finkit.ManicTime.Shared;
using Timer = System.Timers.Timer;

namespace Plugins.Socket;

public partial class DocumentSocketServer
{
    public DocumentSocketServer()
    {
        DocumentCacheByProcessName = new LruCache<string, BrowserMessage>(null, TimeSpan.FromMinutes(_browserMessageCacheCleanupInterval), null);

        DocumentCacheById = new LruCache<int?, BrowserMessage>(null, TimeSpan.FromMinutes(_browserMessageCacheCleanupInterval), null);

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
