using System.Diagnostics.CodeAnalysis;

namespace Veltedor.Modules.Eventing;

/// <summary>
///     A collection of <see cref="WeakEvent{TDelegate}" /> indexed by a key
/// </summary>
/// <typeparam name="TKey">The type of the key used to index the events</typeparam>
/// <typeparam name="TDelegate">The type of the delegate specified in an event, enforced to be a delegate</typeparam>
public interface IKeyedWeakEvent<TKey, TDelegate>
	where TDelegate : Delegate
{
#region Properties

	/// <summary>
	///     Gets the delegate which invokes every handler registered under a key, or null if the key has no event
	/// </summary>
	/// <param name="key">The key of the event</param>
	TDelegate? this[TKey key] { get; }

#endregion

#region Methods

	/// <summary>
	///     Registers a handler of an owner under a key
	/// </summary>
	/// <param name="key">The key of the event</param>
	/// <param name="owner">The object that dictates the lifetime of the handler</param>
	/// <param name="handler">The handler to invoke when the event occurs</param>
	void Add(TKey key, object owner, TDelegate handler);

	/// <summary>
	///     Unregisters a handler of an owner under a key
	/// </summary>
	/// <returns>True if the handler was found and removed</returns>
	bool Remove(TKey key, object owner, TDelegate handler);

	/// <summary>
	///     Unregisters every handler of an owner under a key
	/// </summary>
	/// <returns>True if the owner had handlers registered under the key</returns>
	bool Remove(TKey key, object owner);

	/// <summary>
	///     Unregisters every handler of an owner under every key
	/// </summary>
	/// <returns>True if the owner had handlers registered under any key</returns>
	bool Remove(object owner);

	/// <summary>
	///     Removes every event
	/// </summary>
	void Clear();

	/// <summary>
	///     Removes the event of a key
	/// </summary>
	/// <param name="key">The key of the event</param>
	void Clear(TKey key);

	/// <summary>
	///     Gets the event instance of a key, to register and unregister handlers on it
	/// </summary>
	/// <param name="key">The key of the event</param>
	/// <param name="value">The event of the key, or null when the key has none</param>
	/// <returns>True if the key has an event</returns>
	bool TryGetEvent(TKey key, [NotNullWhen(true)] out WeakEvent<TDelegate>? value);

#endregion
}
