// Stand-in for the host's shared helpers: caching, URI parsing, IO retry and logging.
namespace Finkit.ManicTime.Shared
{
    /// <summary>
    /// Keeps at most maxItems entries (all when null), dropping the least recently used; an entry
    /// not written or read for itemLifetime is gone.
    /// </summary>
    public class LruCache<TKey, TValue>
    {
        private readonly int? maxItems;
        private readonly TimeSpan? itemLifetime;
        private readonly Dictionary<TKey, (TValue Value, DateTime Used)> items;
        private readonly object @lock = new();

        public LruCache(int? maxItems, TimeSpan? itemLifetime, IEqualityComparer<TKey>? comparer)
        {
            this.maxItems = maxItems;
            this.itemLifetime = itemLifetime;
            items = new Dictionary<TKey, (TValue, DateTime)>(comparer);
        }

        public TValue? GetValueOrDefault(TKey key)
        {
            if (key == null)
                return default;
            lock (@lock)
            {
                if (!items.TryGetValue(key, out var item))
                    return default;
                if (itemLifetime != null && DateTime.UtcNow - item.Used > itemLifetime)
                {
                    items.Remove(key);
                    return default;
                }
                items[key] = (item.Value, DateTime.UtcNow);
                return item.Value;
            }
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (@lock)
                {
                    items[key] = (value, DateTime.UtcNow);
                    if (maxItems != null && items.Count > maxItems)
                        items.Remove(items.MinBy(i => i.Value.Used).Key);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class UriParserHelper
    {
        /// <summary>An absolute URI, or null when the text is not one.</summary>
        public static Uri? TryParse(string? text)
            => Uri.TryCreate(text, UriKind.Absolute, out var uri) ? uri : null;
    }

    public static class IOHelper
    {
        /// <summary>Runs the action, trying again a few times while it fails with an IO error.</summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (System.IO.IOException) when (attempt < 5)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    /// <summary>Writes the host's log to standard error.</summary>
    public static class ApplicationLog
    {
        public static void WriteError(Exception ex) => Console.Error.WriteLine($"error: {ex.GetType().Name}: {ex.Message}");

        public static void WriteInfo(string format, params object[] args) => Console.Error.WriteLine("info: " + string.Format(format, args));
    }
}
