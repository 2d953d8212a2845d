/*
 * Maps each key to a ConcurrentSet of values and creates the set on the first Add for that key.
 * Setting the indexer to null removes the key. Removing a single value leaves an empty set under
 * its key, so ContainsKey can still return true for it.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Utilities;

public class ConcurrentMultiDictionary<TKey, TValue>
{
	public ConcurrentSet<TValue>? this[TKey key]
	{
		get => _dictionary.GetValueOrDefault(key);

		set
		{
			if (value != null)
				_dictionary[key] = value;
			else
				_dictionary.TryRemove(key, out _);
		}
	}
	
	public bool Add(TKey key, TValue value)
	{
		// GetOrAdd returns whichever set ends up stored, so under contention the value still lands
		// in the one kept set.
		return _dictionary.GetOrAdd(key, _ => new ConcurrentSet<TValue>()).Add(value);
	}

	public bool Remove(TKey key, TValue value)
	{
		return _dictionary.TryGetValue(key, out ConcurrentSet<TValue>? set) && set.Remove(value);
	}

	public bool Remove(TKey key)
	{
		return _dictionary.TryRemove(key, out _);
	}
	
	public bool Contains(TKey key, TValue value)
	{
		return _dictionary.TryGetValue(key, out ConcurrentSet<TValue>? set) && set.Contains(value);
	}
	
	public bool Contains(TValue value)
	{
		// Checks every key's set in turn, so the cost grows with the number of keys.
		return _dictionary.Values.Any(set => set.Contains(value));
	}

	public bool ContainsKey(TKey key)
	{
		return _dictionary.ContainsKey(key);
	}

	public void Clear()
	{
		_dictionary.Clear();
	}

	public bool Clear(TKey key)
	{
		return _dictionary.TryRemove(key, out _);
	}
	
	public bool TryGetValues(TKey key, [NotNullWhen(true)] out ConcurrentSet<TValue>? set)
	{
		return _dictionary.TryGetValue(key, out set);
	}

	private readonly ConcurrentDictionary<TKey, ConcurrentSet<TValue>> _dictionary = [];
}
