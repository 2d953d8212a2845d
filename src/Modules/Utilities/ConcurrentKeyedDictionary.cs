using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// A thread-safe dictionary whose entries are keyed by a pair of keys.
/// </summary>
public class ConcurrentKeyedDictionary<TKey1, TKey2, TValue> : ConcurrentDictionary<(TKey1, TKey2), TValue>
{
	/// <summary>
	/// Adds the entry, or replaces the value already stored under the same pair.
	/// </summary>
	public void SetValue(TKey1 key1, TKey2 key2, TValue value) => this[(key1, key2)] = value;

	public bool TryGetValue(TKey1 key1, TKey2 key2, [MaybeNullWhen(false)] out TValue value) =>
		TryGetValue((key1, key2), out value);

	/// <summary>
	/// Returns false when no entry was stored under the pair.
	/// </summary>
	public bool Remove(TKey1 key1, TKey2 key2) => TryRemove((key1, key2), out _);
}
