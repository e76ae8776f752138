// Stand-in for the host's settings: holds the values a user would set in the host, hands out
// snapshots of them and tells subscribers of each change.
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Finkit.ManicTime.Shared.AppSettings
{
	public interface IGlobalAppSettingsSnapshot
	{
		/// <summary>The value stored under key, or the type's default when none is.</summary>
		T Get<T>(string key);

		string DataDir();
	}

	public class GlobalAppSettings
	{
		private readonly string _dataDir;
		private readonly Dictionary<string, JToken> _values = new Dictionary<string, JToken>();
		private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new List<Action<IGlobalAppSettingsSnapshot>>();

		public GlobalAppSettings(string dataDir)
		{
			_dataDir = dataDir;
			DayStartShift.DateTimeHelper.Settings = this;
		}

		public IGlobalAppSettingsSnapshot GetSnapshot()
		{
			lock (_values)
			{
				return new Snapshot(_dataDir, new Dictionary<string, JToken>(_values));
			}
		}

		/// <summary>
		/// The stand-in keeps one profile and no unsaved changes, so both arguments give the same
		/// values as GetSnapshot().
		/// </summary>
		public IGlobalAppSettingsSnapshot GetSnapshot(string profile, bool includeUnsaved)
		{
			return GetSnapshot();
		}

		public void Set(string key, object value)
		{
			Action<IGlobalAppSettingsSnapshot>[] subscribers;
			lock (_values)
			{
				_values[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
				subscribers = _subscribers.ToArray();
			}
			var snapshot = GetSnapshot();
			foreach (var subscriber in subscribers)
			{
				subscriber(snapshot);
			}
		}

		/// <summary>Calls onChanged with a new snapshot after each change, until disposed.</summary>
		public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
		{
			lock (_values)
			{
				_subscribers.Add(onChanged);
			}
			return new Subscription(() =>
			{
				lock (_values)
				{
					_subscribers.Remove(onChanged);
				}
			});
		}

		private class Snapshot : IGlobalAppSettingsSnapshot
		{
			private readonly string _dataDir;
			private readonly Dictionary<string, JToken> _values;

			public Snapshot(string dataDir, Dictionary<string, JToken> values)
			{
				_dataDir = dataDir;
				_values = values;
			}

			public T Get<T>(string key)
			{
				return _values.TryGetValue(key, out var value) ? value.ToObject<T>() : default;
			}

			public string DataDir()
			{
				return _dataDir;
			}
		}

		private class Subscription : IDisposable
		{
			private Action _dispose;

			public Subscription(Action dispose)
			{
				_dispose = dispose;
			}

			public void Dispose()
			{
				_dispose?.Invoke();
				_dispose = null;
			}
		}
	}
}
