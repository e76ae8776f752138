// Stand-in for the host's timeline side: timelines and their types, the registries a calendar
// plug-in registers with, the entities it makes, and the day view and activity search that ask it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Client.Views.DayView;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Folders;
using Finkit.ManicTime.Plugins.Groups;
using Finkit.ManicTime.Plugins.Timelines;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Plugins.Timelines
{
	public class TimelineType
	{
		private readonly Func<string> _getDefaultDisplayName;

		public TimelineType(string spec, string name, Func<string> getDefaultDisplayName)
		{
			Name = name;
			_getDefaultDisplayName = getDefaultDisplayName;
		}

		public string Name { get; }

		public bool AllowMultipleInstances { get; private set; }

		public TimelineType WithAllowMultipleInstances(bool allow = true)
		{
			AllowMultipleInstances = allow;
			return this;
		}

		public string GetDefaultDisplayName()
		{
			return _getDefaultDisplayName();
		}
	}

	/// <summary>A timeline whose settings persist as its Properties, stored as JSON by the host.</summary>
	public class Timeline
	{
		private readonly Func<Timeline, string> _getDefaultDisplayName;
		private string _displayName;

		public Timeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
		{
			TimelineType = timelineType;
			_getDefaultDisplayName = getDefaultDisplayName;
		}

		public TimelineType TimelineType { get; }
		public Dictionary<string, object> Properties { get; } = new Dictionary<string, object>();
		public string TimelineKey { get; set; }
		public string SourceTypeName { get; set; }
		public string SourceAddress { get; set; }
		public TimeSpan UpdateInterval { get; set; }
		public long Timestamp { get; set; }

		public string DisplayName
		{
			get => _displayName ?? _getDefaultDisplayName(this);
			set => _displayName = value;
		}

		/// <summary>The value set under name, or read back from its stored JSON; the default when none.</summary>
		public T GetPropertyValueOrDefault<T>(string name)
		{
			if (!Properties.TryGetValue(name, out var value) || value == null)
			{
				return default;
			}
			return value is T typed ? typed : (value as JToken ?? JToken.FromObject(value)).ToObject<T>();
		}
	}
}

namespace Finkit.ManicTime.Plugins
{
	public abstract class TimelineEntity
	{
		public string SourceId { get; set; }
		public string DisplayName { get; set; }
	}

	public interface ITimelineEntityFactory
	{
		/// <summary>What the timeline type's registered entity factory makes for T, else a plain T.</summary>
		T Create<T>(Timeline timeline) where T : TimelineEntity;
	}
}

namespace Finkit.ManicTime.Plugins.Activities
{
	public class Activity : TimelineEntity
	{
		public DateTimeOffset StartTime { get; set; }
		public DateTimeOffset EndTime { get; set; }
		public bool IsActive { get; set; } = true;
		public Group Group { get; set; }
		public string AdditionalData { get; set; }
	}

	public class SingleGroupActivity : Activity
	{
	}
}

namespace Finkit.ManicTime.Plugins.Groups
{
	public class Group : TimelineEntity
	{
		public string DisplayKey { get; set; }
		public int Color { get; set; }
	}
}

namespace Finkit.ManicTime.Plugins.Folders
{
	public class Folder
	{
	}
}

namespace Finkit.ManicTime.Client.Views.DayView
{
	public class DayViewLoadResult
	{
		public DayViewLoadResult(Activity[] activities, Folder[] folders, object timestamp)
		{
			Activities = activities;
		}

		public Activity[] Activities { get; }
	}

	public interface IDayViewLoader
	{
		void BeginLoad(Dictionary<Timeline, object> timelinesWithTimestamps, DateTime fromLocalTime, DateTime toLocalTime,
			Action<Dictionary<Timeline, DayViewLoadResult>, Exception> onLoadComplete);
	}
}

namespace Finkit.ManicTime.Client.Plugins
{
	public interface IActivityFetcher
	{
		IEnumerable<Activity> Enumerate(Timeline timeline, int startDate, int endDate, string query, bool matchAdditionalData);
	}

	public class SourceType
	{
		public SourceType(string name, Func<string> getDisplayName, int order)
		{
			Name = name;
		}

		public SourceType(string name, Func<string> getDisplayName, Version version)
		{
			Name = name;
		}

		public SourceType(string name, Func<string> getDisplayName, bool canCreate)
		{
			Name = name;
		}

		public string Name { get; }

		public SourceType WithIcon32Path(string path) => this;

		public SourceType WithHelpTopic(string helpTopic) => this;

		public SourceType WithGetDescription(Func<string> getDescription) => this;
	}

	public interface ISourceTypeRegistry
	{
		void RegisterSourceType(SourceType sourceType);
		void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader);
		void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher);
		void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel);
	}
}

namespace Finkit.ManicTime.Client.ActivityTimelines
{
	public interface ITimelineTypeRegistry
	{
		void RegisterTimeline(TimelineType timelineType);
		void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline;
		void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity;
	}
}

namespace Finkit.ManicTime.Client
{
	using Finkit.ManicTime.Client.ActivityTimelines;
	using Finkit.ManicTime.Client.Plugins;

	/// <summary>The host's registries of timeline and source types, keyed by timeline type name.</summary>
	public class TimelineRegistry : ITimelineTypeRegistry, ISourceTypeRegistry, ITimelineEntityFactory
	{
		private readonly List<string> _log;
		private readonly Dictionary<string, Func<Timeline>> _timelineFactories = new Dictionary<string, Func<Timeline>>();
		private readonly List<(string TypeName, Type Type, Func<TimelineEntity> Create)> _entityFactories = new List<(string, Type, Func<TimelineEntity>)>();
		private readonly Dictionary<string, IDayViewLoader> _dayViewLoaders = new Dictionary<string, IDayViewLoader>();
		private readonly Dictionary<string, IActivityFetcher> _activityFetchers = new Dictionary<string, IActivityFetcher>();

		public TimelineRegistry(List<string> log)
		{
			_log = log;
		}

		public void RegisterTimeline(TimelineType timelineType) => _log.Add("timeline type " + timelineType.Name);

		public void RegisterTimelineFactory<T>(string timelineTypeName, Func<T> createTimeline) where T : Timeline
		{
			_timelineFactories[timelineTypeName] = createTimeline;
			_log.Add($"timeline factory {timelineTypeName}: {typeof(T).Name}");
		}

		public void RegisterTimelineEntityFactory<T>(string timelineTypeName, Func<T> createEntity) where T : TimelineEntity
		{
			_entityFactories.Add((timelineTypeName, typeof(T), createEntity));
			_log.Add($"entity factory {timelineTypeName}: {typeof(T).Name}");
		}

		public void RegisterSourceType(SourceType sourceType) => _log.Add("source type " + sourceType.Name);

		public void RegisterDayViewLoader(string timelineTypeName, IDayViewLoader loader)
		{
			_dayViewLoaders[timelineTypeName] = loader;
			_log.Add($"day-view loader {timelineTypeName}: {loader.GetType().Name}");
		}

		public void RegisterActivityFetcher(string timelineTypeName, IActivityFetcher fetcher)
		{
			_activityFetchers[timelineTypeName] = fetcher;
			_log.Add($"activity fetcher {timelineTypeName}: {fetcher.GetType().Name}");
		}

		public void RegisterAddTimelineViewModelFactory(string timelineTypeName, Func<WizardModel<TimelineEditorWizardState>> createViewModel)
		{
			_log.Add("add-timeline wizard " + timelineTypeName);
		}

		public T Create<T>(Timeline timeline) where T : TimelineEntity
		{
			var factory = _entityFactories.LastOrDefault(f => f.TypeName == timeline.TimelineType.Name && typeof(T).IsAssignableFrom(f.Type));
			return factory.Create != null ? (T)factory.Create() : Activator.CreateInstance<T>();
		}

		/// <summary>A new timeline of the type, made by its registered factory, with its stored key and properties.</summary>
		public Timeline CreateTimeline(string timelineTypeName, string timelineKey, JObject properties)
		{
			var timeline = _timelineFactories[timelineTypeName]();
			timeline.TimelineKey = timelineKey;
			foreach (var property in properties?.Properties() ?? Enumerable.Empty<JProperty>())
			{
				timeline.Properties[property.Name] = property.Value is JValue value ? value.Value : property.Value;
			}
			return timeline;
		}

		public IDayViewLoader DayViewLoader(string timelineTypeName) => _dayViewLoaders[timelineTypeName];

		public IActivityFetcher ActivityFetcher(string timelineTypeName) => _activityFetchers[timelineTypeName];
	}
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
	/// <summary>Saves timelines to the host's store; here it only stamps them, as a save does.</summary>
	public class TimelinesMessageClient
	{
		private static long _lastTimestamp;

		public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
		{
			timeline.Timestamp = Interlocked.Increment(ref _lastTimestamp);
			return Task.FromResult(timeline);
		}
	}
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
	/// <summary>The host's decryption of stored passwords.</summary>
	public interface IPE
	{
		string Decrypt(string encrypted);
	}

	/// <summary>Plain stand-in: passwords are stored as given, so they come back unchanged.</summary>
	public class PlainPE : IPE
	{
		public string Decrypt(string encrypted) => encrypted;
	}
}
