// Stand-in for the host program's timelines: the timeline and its stored properties, the
// activities, groups and folders a timeline shows, the registries that parts register their
// timeline types, factories, fetchers, wizard pages and day-view loaders with, and how the host
// loads a day and searches.
using System.Collections.Concurrent;
using System.Text.Json;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.ManicTimeGrammar;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace Finkit.ManicTime.Plugins.Timelines
{
    public class TimelineType
    {
        private readonly Func<string> _getDisplayName;

        public TimelineType(PluginSpec spec, string typeName, Func<string> getDisplayName)
        {
            Spec = spec;
            TypeName = typeName;
            _getDisplayName = getDisplayName;
        }

        public PluginSpec Spec { get; }

        public string TypeName { get; }

        public bool AllowMultipleInstances { get; private set; }

        public TimelineType WithAllowMultipleInstances(bool allowMultipleInstances)
        {
            AllowMultipleInstances = allowMultipleInstances;
            return this;
        }

        public string GetDefaultDisplayName() => _getDisplayName();
    }

    public class Timeline
    {
        private readonly Func<Timeline, string> _getDefaultDisplayName;
        private string _displayName;

        public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
        {
            TimelineType = timelineType;
            TypeName = typeName;
            GenericTypeName = genericTypeName;
            _getDefaultDisplayName = getDefaultDisplayName;
        }

        public TimelineType TimelineType { get; }

        public string TypeName { get; }

        public string GenericTypeName { get; }

        public string TimelineKey { get; set; } = Guid.NewGuid().ToString();

        public string DisplayName
        {
            get => _displayName ?? _getDefaultDisplayName(this);
            set => _displayName = value;
        }

        public string SourceTypeName { get; set; }

        public string SourceAddress { get; set; }

        public TimeSpan UpdateInterval { get; set; }

        /// <summary>Changes with each save.</summary>
        public long Timestamp { get; set; }

        /// <summary>What the part stores with the timeline, by key.</summary>
        public IDictionary<string, object> Properties { get; } = new ConcurrentDictionary<string, object>();

        /// <summary>The stored value read as T (stored JSON is converted), or T's default.</summary>
        public T GetPropertyValueOrDefault<T>(string key) => Properties.TryGetValue(key, out var value) switch
        {
            false => default,
            _ when value is T typed => typed,
            _ when value is JsonElement json => json.Deserialize<T>(),
            _ => (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T))
        };

        /// <summary>The timeline as the part's own timeline class.</summary>
        public T GetControllerAs<T>() where T : Timeline => (T)this;
    }

    public interface ITimelineFactory
    {
        Timeline Create(string typeName, string genericTypeName);
    }

    public interface ITimelineTypeRegistry
    {
        void RegisterTimeline(TimelineType timelineType);

        void RegisterTimelineFactory<T>(string typeName, Func<T> create) where T : Timeline;

        void RegisterTimelineEntityFactory<T>(string typeName, Func<T> create) where T : class;
    }

    public class SourceType
    {
        public SourceType(string typeName, Func<string> getFullName, int sortOrder)
        {
            TypeName = typeName;
            GetFullName = getFullName;
            SortOrder = sortOrder;
        }

        public string TypeName { get; }

        public Func<string> GetFullName { get; }

        public int SortOrder { get; }

        public string HelpTopic { get; private set; }

        public string Icon32Path { get; private set; }

        public Func<string> GetDescription { get; private set; }

        public SourceType WithHelpTopic(string helpTopic)
        {
            HelpTopic = helpTopic;
            return this;
        }

        public SourceType WithIcon32Path(string icon32Path)
        {
            Icon32Path = icon32Path;
            return this;
        }

        public SourceType WithGetDescription(Func<string> getDescription)
        {
            GetDescription = getDescription;
            return this;
        }
    }

    public interface ISourceTypeRegistry
    {
        void RegisterSourceType(SourceType sourceType);

        void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher);

        void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create);

        void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader);
    }

    /// <summary>The host's registries: what each part registered, by type name.</summary>
    public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineFactory, Finkit.ManicTime.Plugins.ITimelineEntityFactory
    {
        private readonly ConcurrentDictionary<string, Func<Timeline>> _timelineFactories = new();
        private readonly ConcurrentDictionary<string, List<Func<object>>> _entityFactories = new();

        public ConcurrentDictionary<string, TimelineType> TimelineTypes { get; } = new();

        public ConcurrentDictionary<string, SourceType> SourceTypes { get; } = new();

        public ConcurrentDictionary<string, IActivityFetcher> ActivityFetchers { get; } = new();

        public ConcurrentDictionary<string, Func<WizardModel<TimelineEditorWizardState>>> AddTimelineViewModelFactories { get; } = new();

        public ConcurrentDictionary<string, IDayViewLoader> DayViewLoaders { get; } = new();

        public void RegisterTimeline(TimelineType timelineType) => TimelineTypes[timelineType.TypeName] = timelineType;

        public void RegisterTimelineFactory<T>(string typeName, Func<T> create) where T : Timeline => _timelineFactories[typeName] = create;

        public void RegisterTimelineEntityFactory<T>(string typeName, Func<T> create) where T : class =>
            _entityFactories.GetOrAdd(typeName, _ => new List<Func<object>>()).Add(create);

        public void RegisterSourceType(SourceType sourceType) => SourceTypes[sourceType.TypeName] = sourceType;

        public void RegisterActivityFetcher(string sourceTypeName, IActivityFetcher activityFetcher) => ActivityFetchers[sourceTypeName] = activityFetcher;

        public void RegisterAddTimelineViewModelFactory(string sourceTypeName, Func<WizardModel<TimelineEditorWizardState>> create) =>
            AddTimelineViewModelFactories[sourceTypeName] = create;

        public void RegisterDayViewLoader(string sourceTypeName, IDayViewLoader dayViewLoader) => DayViewLoaders[sourceTypeName] = dayViewLoader;

        public Timeline Create(string typeName, string genericTypeName) =>
            _timelineFactories.TryGetValue(typeName, out var create)
                ? create()
                : throw new KeyNotFoundException($"No timeline factory is registered under '{typeName}'.");

        /// <summary>Through a factory registered for the timeline's type that makes a T, else T's own constructor.</summary>
        public T Create<T>(Timeline timeline) where T : class, new()
        {
            var factories = _entityFactories.GetValueOrDefault(timeline.TypeName) ?? new List<Func<object>>();
            foreach (var create in factories)
            {
                if (create() is T entity)
                {
                    return entity;
                }
            }

            return new T();
        }
    }
}

namespace Finkit.ManicTime.Plugins
{
    using Finkit.ManicTime.Plugins.Timelines;

    public interface ITimelineEntityFactory
    {
        T Create<T>(Timeline timeline) where T : class, new();
    }
}

namespace Finkit.ManicTime.Plugins.Groups
{
    public class Group
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayKey { get; set; }

        /// <summary>0xRRGGBB.</summary>
        public int Color { get; set; }
    }
}

namespace Finkit.ManicTime.Plugins.Activities
{
    using Finkit.ManicTime.Plugins.Groups;

    public class Activity
    {
        public string SourceId { get; set; }

        public string DisplayName { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset EndTime { get; set; }

        public bool IsActive { get; set; } = true;

        public Group Group { get; set; }

        public string TooltipDescription { get; set; }

        public string DetailsDescription { get; set; }
    }

    /// <summary>An activity that belongs to one group.</summary>
    public class SingleGroupActivity : Activity
    {
    }
}

namespace Finkit.ManicTime.Plugins.Folders
{
    public class Folder
    {
    }
}

namespace Finkit.ManicTime.Shared.ManicTimeGrammar
{
    /// <summary>How a search treats the nodes it does not name.</summary>
    public enum DefaultNodeBehavior
    {
        Include,
        Exclude
    }
}

namespace Finkit.ManicTime.Client.Plugins
{
    using Finkit.ManicTime.Plugins.Activities;

    /// <summary>Gives a timeline's activities for a search over days (day numbers, as DateOnly.DayNumber).</summary>
    public interface IActivityFetcher
    {
        IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, DefaultNodeBehavior defaultNodeBehavior);
    }
}

namespace Finkit.ManicTime.Client.Views.DayView
{
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Folders;

    public class DayViewLoadResult
    {
        public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
        {
            Activities = activities;
            Folders = folders;
            Timestamp = timestamp;
        }

        public Activity[] Activities { get; }

        public Folder[] Folders { get; }

        public object Timestamp { get; }
    }

    /// <summary>Loads the activities of timelines for a period and reports them, or the error, through the callback.</summary>
    public interface IDayViewLoader
    {
        void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
            Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; this stand-in keeps them in memory.</summary>
    public class TimelinesMessageClient
    {
        public ConcurrentDictionary<string, Timeline> Saved { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = DateTime.UtcNow.Ticks;
            Saved[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}
