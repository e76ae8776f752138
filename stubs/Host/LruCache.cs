// Stand-in for the host's bounded cache.
using System;
using System.Collections.Generic;

namespace Finkit.ManicTime.Shared
{
	/// <summary>
	/// Keeps at most capacity entries, dropping the least recently used first; an entry expires
	/// expireAfter after it was set (or, with slidingExpiration, last read).
	/// </summary>
	public class LruCache<TKey, TValue>
	{
		private readonly object _gate = new object();
		private readonly int _capacity;
		private readonly TimeSpan? _expireAfter;
		private readonly Action<TKey, TValue> _onRemoved;
		private readonly Func<DateTime> _now;
		private readonly bool _slidingExpiration;
		private readonly Dictionary<TKey, LinkedListNode<Entry>> _entries;
		private readonly LinkedList<Entry> _recentFirst = new LinkedList<Entry>();

		public LruCache(int? capacity, TimeSpan? expireAfter, IEqualityComparer<TKey> comparer,
			Action<TKey, TValue> onRemoved, Func<DateTime> now, bool slidingExpiration)
		{
			_capacity = capacity ?? 1000;
			_expireAfter = expireAfter;
			_onRemoved = onRemoved;
			_now = now ?? (() => DateTime.UtcNow);
			_slidingExpiration = slidingExpiration;
			_entries = new Dictionary<TKey, LinkedListNode<Entry>>(comparer ?? EqualityComparer<TKey>.Default);
		}

		public TValue this[TKey key]
		{
			set
			{
				lock (_gate)
				{
					if (_entries.TryGetValue(key, out var old))
					{
						Remove(old);
					}
					_entries[key] = _recentFirst.AddFirst(new Entry { Key = key, Value = value, Touched = _now() });
					if (_entries.Count > _capacity)
					{
						Remove(_recentFirst.Last);
					}
				}
			}
		}

		/// <summary>The value kept under key; the default for a null, missing or expired key.</summary>
		public TValue GetValueOrDefault(TKey key)
		{
			if (key == null)
			{
				return default;
			}
			lock (_gate)
			{
				if (!_entries.TryGetValue(key, out var node))
				{
					return default;
				}
				if (_expireAfter.HasValue && _now() - node.Value.Touched > _expireAfter.Value)
				{
					Remove(node);
					return default;
				}
				_recentFirst.Remove(node);
				_recentFirst.AddFirst(node);
				if (_slidingExpiration)
				{
					node.Value.Touched = _now();
				}
				return node.Value.Value;
			}
		}

		private void Remove(LinkedListNode<Entry> node)
		{
			_recentFirst.Remove(node);
			_entries.Remove(node.Value.Key);
			_onRemoved?.Invoke(node.Value.Key, node.Value.Value);
		}

		private class Entry
		{
			public TKey Key;
			public TValue Value;
			public DateTime Touched;
		}
	}
}
