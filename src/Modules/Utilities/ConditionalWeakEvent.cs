using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;

namespace Veltedor.Modules.Utilities;

/// <summary>
/// An event that uses a <see cref="ConditionalWeakTable"/> to prevent memory leaks
/// </summary>
public class ConditionalWeakEvent<THandler> : IEnumerable<THandler> where THandler : Delegate
{
	/// <summary>
	/// Handlers are keyed by owner without keeping the owner alive; once the owner is collected,
	/// its handlers drop out too.
	/// </summary>
	private readonly ConditionalWeakTable<object, LinkedList<THandler>> _handlers = [ ];

	#region Enumerable

	IEnumerator<THandler> IEnumerable<THandler>.GetEnumerator() => GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

	#endregion

	/// <summary>
	/// Adds a delegate to the event
	/// </summary>
	/// <param name="owner">The object that dictates the lifetime of the delegate</param>
	/// <param name="handler">The delegate being invoked when the event occurs</param>
	public void Add(object owner, THandler handler)
	{
		// Creates the owner's list on first add; the same handler added twice is stored and
		// invoked twice.
		_handlers.GetOrCreateValue(owner).AddLast(handler);
	}
	
	/// <summary>
	/// Removes a delegate from the event
	/// </summary>
	/// <param name="owner">The object that owns the delegate</param>
	/// <param name="handler">The delegate to remove</param>
	public bool Remove(object owner, THandler handler)
	{
		if (_handlers.TryGetValue(owner, out LinkedList<THandler>? handlers))
			return handlers.Remove(handler);

		return false;
	}

	/// <summary>
	/// Removes all of the delegates from the event by an object
	/// </summary>
	/// <param name="owner">The object that owns the delegates to remove</param>
	/// <returns>Whether or not any delegates were removed</returns>
	public bool Remove(object owner)
	{
		return _handlers.Remove(owner);
	}

	/// <summary>
	/// Invokes the event by calling each invoker delegate
	/// </summary>
	/// <param name="invoker">How to call <see cref="THandler"/></param>
	public void Invoke(Action<THandler> invoker) => Invoke(invoker, CancellationToken.None);

	/// <summary>
	/// Invokes the event by calling each invoker delegate
	/// </summary>
	/// <param name="invoker">How to call <see cref="THandler"/></param>
	/// <param name="cancellationToken">Stops invoking the remaining delegates once cancelled</param>
	public void Invoke(Action<THandler> invoker, CancellationToken cancellationToken)
	{
		// Order across owners follows the table's enumeration; within one owner, handlers run in
		// the order added.
		foreach ((_, LinkedList<THandler> handlers) in _handlers)
		{
			if (cancellationToken.IsCancellationRequested)
				break;
			
			// Cancellation is checked before each handler, so a handler that cancels the token
			// stops the ones after it. The handlers are copied first, so one may add or remove
			// handlers of the same owner.
			foreach (THandler handler in handlers.ToArray().TakeWhile(_ => !cancellationToken.IsCancellationRequested))
				invoker(handler);
		}
	}
	
	/// <summary>
	/// Removes all handlers from the event
	/// </summary>
	public void Clear()
	{
		_handlers.Clear();
	}

	/// <summary>
	/// Enumerates all handlers of the event
	/// </summary>
	/// <returns>The enumeratable</returns>
	public IEnumerator<THandler> GetEnumerator() => _handlers.SelectMany(pair => pair.Value.ToArray()).GetEnumerator();
}
