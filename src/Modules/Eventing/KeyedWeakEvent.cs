using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Eventing;

/// <summary>
///     Represents a collection of <see cref="WeakEvent{TDelegate}" /> indexed by a key
/// </summary>
/// <typeparam name="TKey">The type of the key used to index the events</typeparam>
/// <typeparam name="TDelegate">The type of the delegate specified in an event, enforced to be a delegate</typeparam>
public class KeyedWeakEvent<TKey, TDelegate> : IKeyedWeakEvent<TKey, TDelegate>
	where TDelegate : Delegate
{
#region Fields

	/// <summary>
	/// One WeakEvent per key, created on the first Add for that key. Clear(key) drops that key's
	/// event together with all its handlers.
	/// </summary>
	private readonly ConcurrentDictionary<TKey, WeakEvent<TDelegate>> _lists = [];

#endregion

#region Properties

	/// <inheritdoc />
	/// <remarks>
	///     This should only be used to invoke the delegates, use <see cref="TryGetEvent" /> to get the event instance to
	///     register and unregister delegates
	/// </remarks>
	public TDelegate? this[TKey key] => _lists.GetValueOrDefault(key)?.Invoke;

#endregion

#region Methods

	/// <inheritdoc />
	public void Add(TKey key, object owner, TDelegate handler)
	{
		// Due to the list being thread-safe it is unlikely for the value request callback to execute multiple times, even if executed twice, the worst case scenario is two copies being added
		_lists.GetOrAdd(key, _ => new WeakEvent<TDelegate>()).Add(owner, handler);
	}

	/// <inheritdoc />
	public bool Remove(TKey key, object owner, TDelegate handler)
	{
		// An unknown key returns false and does not create an event for it.
		return _lists.TryGetValue(key, out var list) && list.Remove(owner, handler);
	}

	/// <inheritdoc />
	public bool Remove(TKey key, object owner)
	{
		return _lists.TryGetValue(key, out var list) && list.Remove(owner);
	}

	/// <inheritdoc />
	public bool Remove(object owner)
	{
		// There is no early exit, so an owner registered under several keys is removed from all of
		// them. The result is true if any one removal succeeded.
		var wasRemoved = false;

		// ConcurrentDictionary enumeration does not lock, so keys added or removed during the loop
		// may or may not be visited.
		foreach (var (_, list) in _lists)
		{
			if (list.Remove(owner))
				wasRemoved = true;
		}

		return wasRemoved;
	}

	/// <inheritdoc />
	public void Clear() => _lists.Clear();

	/// <inheritdoc />
	public void Clear(TKey key) => _lists.Remove(key, out _);

	/// <inheritdoc />
	public bool TryGetEvent(TKey key, [NotNullWhen(true)] out WeakEvent<TDelegate>? value) =>
		_lists.TryGetValue(key, out value);

#endregion
}
