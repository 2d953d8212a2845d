/*
 * Keeps a set as the keys of a ConcurrentDictionary whose values are all null. Add, Remove and
 * Contains each map to one dictionary call. The public Add reports whether the item was new, while
 * the ICollection Add discards that result.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// A thread-safe set
/// </summary>
public class ConcurrentSet<TType> : ICollection<TType>, IReadOnlyCollection<TType>
{
	/// <summary>
	/// One shared instance, exposed only through the read-only interface.
	/// </summary>
	public static readonly IReadOnlyCollection<TType> Empty = new ConcurrentSet<TType>();
	public bool IsEmpty => _dictionary.IsEmpty;

	#region Collection

	void ICollection<TType>.Add(TType item) => Add(item);
	public void Clear() => _dictionary.Clear();
	public bool Contains(TType item) => _dictionary.ContainsKey(item);
	public void CopyTo(TType[] array, int arrayIndex) => _dictionary.Keys.CopyTo(array, arrayIndex);
	public bool Remove(TType item) => _dictionary.TryRemove(item, out _);
	public int Count => _dictionary.Count;
	bool ICollection<TType>.IsReadOnly => false;

	#endregion

	#region Enumerable

	public IEnumerator<TType> GetEnumerator() => _dictionary.Keys.GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	#endregion

	private readonly ConcurrentDictionary<TType, object?> _dictionary = [];

	public bool Add(TType item) => _dictionary.TryAdd(item, null);
	/// <summary>
	/// Items that appear twice in other, or that are absent, simply fail to remove.
	/// </summary>
	public void ExceptWith(IEnumerable<TType> other) { foreach (TType item in other) Remove(item); }
	/// <summary>
	/// Copies other into a HashSet first, so other is enumerated only once. It then removes each
	/// stored item that the copy lacks.
	/// </summary>
	public void IntersectWith(IEnumerable<TType> other) { HashSet<TType> retained = [.. other]; foreach (TType item in _dictionary.Keys) if (!retained.Contains(item)) Remove(item); }
}
