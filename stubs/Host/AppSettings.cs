// Stand-in for the host's application settings: named values that subscribers are told about.
namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The value stored under name, converted to T; default when none is stored.</summary>
        T Get<T>(string name);

        /// <summary>The host's data folder.</summary>
        string DataDir();
    }

    public class GlobalAppSettings
    {
        private readonly string dataDir;
        private readonly Dictionary<string, object?> values = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = new();

        public GlobalAppSettings(string dataDir)
        {
            this.dataDir = dataDir;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(bool throwExceptionIfDefaultsNotRegistered = true)
        {
            lock (values)
                return new Snapshot(new Dictionary<string, object?>(values), dataDir);
        }

        /// <summary>Stores the value and tells every subscriber.</summary>
        public void Set(string name, object? value)
        {
            lock (values)
                values[name] = value;
            var snapshot = GetSnapshot();
            foreach (var subscriber in subscribers.ToArray())
                subscriber(snapshot);
        }

        /// <summary>Calls onChange after each later change, until the result is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChange)
        {
            subscribers.Add(onChange);
            return new Subscription(() => subscribers.Remove(onChange));
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, object?> values, string dataDir) : IGlobalAppSettingsSnapshot
        {
            public string DataDir() => dataDir;

            public T Get<T>(string name)
            {
                if (!values.TryGetValue(name, out var value) || value == null)
                    return default!;
                if (value is T typed)
                    return typed;
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
