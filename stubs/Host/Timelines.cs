// Stand-in for the host client's timeline API: timelines, their entities, the registries that
// plug-ins register timeline types, source types, fetchers and day-view loaders in, and the
// day-view and activity-query contracts.
using System.Text.Json;
using Finkit.ManicTime.Client.Main.Views;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;

namespace Finkit.ManicTime.Plugins
{
    public abstract class TimelineEntity
    {
        public string? SourceId { get; set; }
        public string? DisplayName { get; set; }
    }

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : TimelineEntity, new();
    }

    public interface ITranslator
    {
        string GetTranslation(string key);
    }

    /// <summary>Has no translations: every key stands for itself.</summary>
    public class Translator : ITranslator
    {
        public string GetTranslation(string key) => key;
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    public class Activity : TimelineEntity
    {
        public Group? Group { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public bool IsActive { get; set; } = true;
        public string? DetailsDescription { get; set; }
        public string? TooltipDescription { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group : TimelineEntity
    {
        public string GroupId { get; } = Guid.NewGuid().ToString("N");
        public string? DisplayKey { get; set; }

        /// <summary>Packed as ColorHelper packs it.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder : TimelineEntity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType(string spec, string typeName, Func<string> getDisplayName)
    {
        public string Spec { get; } = spec;
        public string TypeName { get; } = typeName;
        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allow)
        {
            AllowMultipleInstances = allow;
            return this;
        }

        public string GetDefaultDisplayName() => getDisplayName();
    }

    /// <summary>A timeline keeps its values in its Properties dictionary.</summary>
    public class Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    {
        public TimelineType TimelineType { get; } = timelineType;
        public string TypeName { get; } = typeName;
        public string GenericTypeName { get; } = genericTypeName;
        public Dictionary<string, object?> Properties { get; } = new();
        public long Timestamp { get; set; }

        public string DisplayName
        {
            get => GetPropertyValueOrDefault<string>(nameof(DisplayName)) ?? getDefaultDisplayName(this);
            set => Properties[nameof(DisplayName)] = value;
        }

        public string TimelineKey
        {
            get => GetPropertyValueOrDefault<string>(nameof(TimelineKey));
            set => Properties[nameof(TimelineKey)] = value;
        }

        public string SourceTypeName
        {
            get => GetPropertyValueOrDefault<string>(nameof(SourceTypeName));
            set => Properties[nameof(SourceTypeName)] = value;
        }

        public string SourceAddress
        {
            get => GetPropertyValueOrDefault<string>(nameof(SourceAddress));
            set => Properties[nameof(SourceAddress)] = value;
        }

        public TimeSpan UpdateInterval
        {
            get => GetPropertyValueOrDefault<TimeSpan>(nameof(UpdateInterval));
            set => Properties[nameof(UpdateInterval)] = value;
        }

        /// <summary>
        /// The value stored under key as T: a JSON value is read as T, text is converted; default
        /// when nothing is stored.
        /// </summary>
        public T GetPropertyValueOrDefault<T>(string key)
        {
            if (!Properties.TryGetValue(key, out var value) || value == null)
                return default!;
            if (value is T typed)
                return typed;
            if (value is JsonElement json)
                return json.Deserialize<T>()!;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (type == typeof(TimeSpan))
                return (T)(object)TimeSpan.Parse((string)value, System.Globalization.CultureInfo.InvariantCulture);
            return (T)Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class SourceType(string name, Func<string> getDisplayName, int order)
    {
        public string Name { get; } = name;
        public Func<string> GetDisplayName { get; } = getDisplayName;
        public int Order { get; } = order;
        public string? HelpTopic { get; set; }
        public string? Icon32Path { get; set; }
        public Func<string>? GetDescription { get; set; }
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);
        void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline);
        void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity);
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);
        void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader);
    }

    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string sourceTypeName);
    }

    /// <summary>The host's registries: they keep what is registered, and make timelines and their entities.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, ITimelineEntityFactory
    {
        public Dictionary<string, TimelineType> TimelineTypes { get; } = new();
        public Dictionary<string, Func<Timeline>> TimelineFactories { get; } = new();
        public Dictionary<string, Func<Activity>> EntityFactories { get; } = new();
        public Dictionary<string, SourceType> SourceTypes { get; } = new();
        public Dictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();
        public Dictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();
        public Dictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;
        public void RegisterTimelineFactory(string timelineTypeName, Func<Timeline> createTimeline) => TimelineFactories[timelineTypeName] = createTimeline;
        public void RegisterTimelineEntityFactory(string timelineTypeName, Func<Activity> createActivity) => EntityFactories[timelineTypeName] = createActivity;
        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.Name] = sourceType;
        public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher) => ActivityFetchers[timelineTypeName] = fetcher;
        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel) => AddTimelineViewModelFactories[sourceTypeName] = createViewModel;
        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader loader) => DayViewLoaders[sourceTypeName] = loader;

        public Timeline Create(string timelineTypeName, string sourceTypeName)
        {
            var timeline = TimelineFactories[timelineTypeName]();
            timeline.SourceTypeName = sourceTypeName;
            return timeline;
        }

        /// <summary>An activity from the timeline type's registered entity factory; anything else new.</summary>
        public T Create<T>(Timeline timeline) where T : TimelineEntity, new()
            => typeof(T) == typeof(Activity) && EntityFactories.TryGetValue(timeline.TimelineType.TypeName, out var createActivity)
                ? (T)(TimelineEntity)createActivity()
                : new T();
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    public interface IActivityFetcher
    {
        /// <summary>The activities of the days startDate to endDate (day numbers, as DateOnly.DayNumber).</summary>
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }

    public class DayViewLoadResult(Activity[] activities, Folder[] folders, object? state)
    {
        public Activity[] Activities { get; } = activities;
        public Folder[] Folders { get; } = folders;
        public object? State { get; } = state;
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Client.Extensions
{
    public static class SourceTypeExtensions
    {
        public static SourceType WithHelpTopic(this SourceType sourceType, string helpTopic)
        {
            sourceType.HelpTopic = helpTopic;
            return sourceType;
        }

        public static SourceType WithIcon32Path(this SourceType sourceType, string icon32Path)
        {
            sourceType.Icon32Path = icon32Path;
            return sourceType;
        }

        public static SourceType WithGetDescription(this SourceType sourceType, Func<string> getDescription)
        {
            sourceType.GetDescription = getDescription;
            return sourceType;
        }
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines for the host; the stand-in keeps each saved timeline in memory.</summary>
    public class TimelinesMessageClient
    {
        public List<Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            lock (SavedTimelines)
            {
                SavedTimelines.Add(timeline);
                timeline.Timestamp++;
            }
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string protectedPassword);
    }

    /// <summary>The stand-in protects nothing: a stored password is the password.</summary>
    public class PE : IPE
    {
        public string Decrypt(string protectedPassword) => protectedPassword;
    }
}
