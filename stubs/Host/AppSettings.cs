// Stand-in for the host program's settings: values kept as JSON text by key, read as the type the
// caller asks for; the host's data folder comes from STUBS_DATA.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Shared.Logging;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The value stored under the key, or the type's default when there is none.</summary>
        T Get<T>(string key);

        /// <summary>The host's data folder.</summary>
        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string _dataDir;
        private readonly ConcurrentDictionary<string, string> _values;
        private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();

        public GlobalAppSettings(string dataDir, IDictionary<string, string> values)
        {
            _dataDir = dataDir;
            _values = new ConcurrentDictionary<string, string>(values);
        }

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(_dataDir, new Dictionary<string, string>(_values));

        /// <summary>Calls the handler after each change; a handler that throws is logged, not passed on.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            lock (_subscribers)
            {
                _subscribers.Add(handler);
            }

            return new Subscription(() =>
            {
                lock (_subscribers)
                {
                    _subscribers.Remove(handler);
                }
            });
        }

        /// <summary>Stores a value as JSON text and tells the subscribers.</summary>
        public void Update(string key, string json)
        {
            _values[key] = json;
            Action<IGlobalAppSettingsSnapshot>[] subscribers;
            lock (_subscribers)
            {
                subscribers = _subscribers.ToArray();
            }

            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers)
            {
                try
                {
                    subscriber(snapshot);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            }
        }

        private sealed class Snapshot(string dataDir, Dictionary<string, string> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key) =>
                values.TryGetValue(key, out var json) ? JsonSerializer.Deserialize<T>(json) : default;

            public string DataDir() => dataDir;
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }
    }
}
