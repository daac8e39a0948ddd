// Stand-in for the general helpers of the host maker's shared library: the least-recently-used
// cache, the clock and retried file access.
using System.IO;

namespace Finkit.ManicTime.Shared
{
    /// <summary>Keeps at most maxItems entries, each until timeToLive has passed since it was last used.</summary>
    public class LruCache<TKey, TValue> where TKey : notnull
    {
        private readonly int _maxItems;
        private readonly TimeSpan _timeToLive;
        private readonly Dictionary<TKey, (TValue Value, DateTime LastAccessUtc)> _items = new();

        public LruCache(int maxItems, TimeSpan timeToLive, int? purgeOldestAtItemCount, Func<TKey, int> keyHashFunction,
            TimeSpan? ttlItemSubtractionFromAccessTime, bool autoPurgeTimer)
        {
            _maxItems = maxItems;
            _timeToLive = timeToLive;
        }

        public TValue GetValueOrDefault(TKey key)
        {
            lock (_items)
            {
                if (!_items.TryGetValue(key, out var item))
                {
                    return default;
                }

                if (DateTime.UtcNow - item.LastAccessUtc > _timeToLive)
                {
                    _items.Remove(key);
                    return default;
                }

                _items[key] = (item.Value, DateTime.UtcNow);
                return item.Value;
            }
        }

        public void Set(TKey key, TValue value)
        {
            lock (_items)
            {
                _items[key] = (value, DateTime.UtcNow);
                if (_items.Count > _maxItems)
                {
                    _items.Remove(_items.MinBy(item => item.Value.LastAccessUtc).Key);
                }
            }
        }
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public class Clock
    {
        public static Clock System { get; } = new();

        public DateTime DateTimeToday() => DateTime.Today;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class IOHelper
    {
        /// <summary>Runs the action, again after a short pause while it fails with an I/O error.</summary>
        public static void PerformIOActionWithRetry(Action action, int attempts = 5)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < attempts)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
